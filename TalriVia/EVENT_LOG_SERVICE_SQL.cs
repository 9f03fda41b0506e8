/*
 * Keeps named event logs in two SQL tables, one row per log and one row per event, and answers XML
 * commands that create logs, add events, list them, read them and clear them. set_config, which
 * install also runs after creating the database, reads the server and database names from the
 * config. It then loads the LOGS_TABLE rows into two in-memory lookups, one keyed by id and one by
 * name, and counts each log's events. Every later database call takes a lock on the shared sql
 * object, opens the connection, does its work and closes the connection again. The cached
 * EventCount drives trimming: once a log goes past its MaxEvents, DefaultPurgeCount of its rows
 * are deleted. open_log_file_extraction copies the stored events out through an
 * EVENT_LOG_SERVICE_FILE instance, page by page.
 */
using System;
using System.Text;
using System.Collections;
using System.Xml;
using System.IO;


namespace TalriVia
   {
   //********************************************************************
   internal class EVENT_LOG_SERVICE_SQL: EVENT_LOG_SERVICE_API
   //********************************************************************
      {
      /// <summary>
      /// open_log uses this value when a caller passes -1 for MaxEvents, so a log created through
      /// open() is capped at 1000 events.
      /// </summary>
      public int DefaultMaxEvents = 1000;
      /// <summary>
      /// Trimming deletes this many rows at a time and subtracts the same amount from the cached
      /// count. With MaxEvents 1000, the 1001st write raises the count to 1001, which is above
      /// 1000, so 25 rows are deleted and the count drops to 976. The next trim comes 25 writes
      /// later.
      /// </summary>
      public int DefaultPurgeCount = 25;

      /// <summary>
      /// read_config fills all three fields. SqlLogDatabase is the database every runtime call
      /// opens, and DatabasePath is used only by install to place the new database file.
      /// </summary>
      private string   SqlLogDatabase;
      private string   SqlLogServer;
      private string   DatabasePath;

      /// <summary>
      /// Columns for an insert whose Debug column is left to its default or filled by a later
      /// stream write. The brackets quote Date as an SQL Server identifier.
      /// </summary>
      private string[] EventTableColumns          = {"[Date]", "LogId", "Process", "Message", "IsDebug"};
      /// <summary>
      /// Used only when debug text is passed inline, so Debug is stored in the same insert as the
      /// rest of the row.
      /// </summary>
      private string[] EventTableColumnsWithDebug = {"[Date]", "LogId", "Process", "Message", "IsDebug", "Debug"};

      /// <summary>
      /// Cached copy of one LOGS_TABLE row plus a running event count. The same instance goes into
      /// both hashtables, so a change to EventCount made through one lookup is seen through the
      /// other.
      /// </summary>
      public class LogInfo
         {
         public Int32  Id;
         public String Name;
         public String Description;
         /// <summary>
         /// -1 turns trimming off in WriteEvent. open_log replaces -1 with DefaultMaxEvents before
         /// storing it, but rows loaded by set_config keep whatever value the table holds.
         /// </summary>
         public Int32  MaxEvents;
         /// <summary>
         /// Not stored in the database. set_config computes it from the table, each successful
         /// write adds one, a trim subtracts DefaultPurgeCount and ClearLog sets it to zero.
         /// </summary>
         public Int32  EventCount;      
         }

      /// <summary>
      /// Created by set_config, and also the lock object for all database work. Methods that lock
      /// it need set_config to have run first, because locking a null reference throws.
      /// </summary>
      private SQL_UTIL  sql;

      /// <summary>
      /// Hashtable lookups return null for a missing key, and callers rely on that to detect
      /// unknown logs. Add throws if the key is already present.
      /// </summary>
      private Hashtable LogIdTable;
      private Hashtable LogNameTable;

      /// <summary>
      /// Column definitions given to create_table by install. The UNIQUE constraint on Name makes
      /// the database reject a second log with the same name.
      /// </summary>
      private static string[] LOGS_TABLE    = 
           {"Id int IDENTITY(1,1) PRIMARY KEY", 
            "Name varchar(64) UNIQUE",
            "Description varchar(128) NULL",
            "MaxEvents int"};

      /// <summary>
      /// The 64-character Process and 128-character Message widths match the truncation in
      /// WriteEvent. Debug is a binary IMAGE column that holds the debug payload. IsDebug is set to
      /// 1 on rows that were written with debug data.
      /// </summary>
      private static string[] EVENT_TABLE   =  
           {"Id int IDENTITY(1,1) PRIMARY KEY", 
            "Date datetime", 
            "LogId int",
            "Process varchar(64)",
            "Message varchar(128)",
            "IsDebug int",
            "Debug IMAGE DEFAULT '(0x00)'"};

      
      /// <summary>
      /// The character that GetCurrentSQLDate trims off the end of the "u" format.
      /// </summary>
      private char[] z_array = new char[] {'Z'};

      //==================================================================
      private string GetCurrentSQLDate()
      //==================================================================
         {
         // Takes the time in UTC, so stored events carry UTC timestamps.
         DateTime t = DateTime.UtcNow;
         
         // The "u" format has the pattern yyyy-MM-dd HH:mm:ss followed by Z. The Z is trimmed, a
         // dot and the millisecond number are appended, and the whole value is wrapped in single
         // quotes so it can go straight into add_record as a literal.
         return "'" + t.ToString("u").TrimEnd(z_array) + "." + t.Millisecond + "'";
         }
      
      
      
      //=================================================================
      public override FB_ERROR set_config
      //=================================================================
      (XmlDocument cfg_xml_doc)
      //-----------------------------------------------------------------
         {
         // Stays null on success. The inner and outer catch blocks each replace it with an
         // MC_EVENT_LOG error that carries the exception text.
         FB_ERROR ret_error = null;

         try
            {
            // Fills the server, database and path fields. If the config is incomplete, its error
            // is returned and no connection is attempted.
            ret_error = read_config(cfg_xml_doc);
            
            if (ret_error == null)
               {
               // A new SQL_UTIL on every call replaces the object, which is also the lock target
               // used by the other methods.
               sql = new SQL_UTIL(false);
               sql.include_milliseconds = true;
               
               // A null return means the server could not be initialised. The driver string
               // returned on success is recorded later as the debug text of the startup event.
               String sql_driver = sql.init_server(SqlLogServer);
            
               if (sql_driver == null)
                  throw new Exception("EventLogService: " + sql.last_error_str);
               
               // An exception thrown here goes to the outer catch, so the lookups are not rebuilt
               // and no startup event is written.
               if (!sql.open_connection(SqlLogDatabase))
                  throw new Exception("EventLogService: " + sql.last_error_str);

               try
                  {
                  // The lookups are recreated before the query. If the query fails they stay
                  // empty, and every later write is silently dropped because no log name resolves.
                  LogIdTable   = new Hashtable();
                  LogNameTable = new Hashtable();

                  // Each record comes back as an object[] in the order of the listed columns, and
                  // the indexes used below depend on that order.
                  object[] logs = sql.query("LOGS_TABLE", -1,
                                            new string[] {"Id",
                                                          "Name",
                                                          "Description",
                                                          "MaxEvents"},
                                            null,
                                            null);
                  
                  // A null result is turned into an exception that names the database and server,
                  // and the catch below converts it to the returned error.
                  if (logs == null)
                     throw new Exception("ERROR(" + SqlLogDatabase + " on " + SqlLogServer + "):" + sql.last_error_str);
                  
                  // The casts assume Id and MaxEvents come back as int, matching the int columns
                  // in LOGS_TABLE.
                  foreach (object[] record in logs)
                     {
                     LogInfo log     = new LogInfo();
                     log.Id          = (int)record[0];
                     log.Name        = record[1].ToString();
                     log.Description = record[2].ToString();
                     log.MaxEvents   = (int)record[3];
                     // Counts this log's existing rows so the trimming threshold in WriteEvent
                     // starts from the real table size.
                     log.EventCount  = sql.get_record_count("EVENT_TABLE", "LogId='" + log.Id + "'");
                           
                     // If the same id or name is added twice, Add throws and loading stops at that
                     // row. Rows already loaded stay in the lookups.
                     LogIdTable.Add(log.Id, log);
                     LogNameTable.Add(log.Name, log);
                     }
                  }

               catch (Exception e)
                  {
                  // An error while loading is recorded, but the connection is still closed and the
                  // startup event is still attempted.
                  ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG,
                                           e.ToString());
                  }

               // Connections are not kept open between calls. Every operation opens its own
               // connection under the lock.
               sql.close_connection();
               
               // The startup event goes to the log named "EventLogService". WriteEvent drops
               // events for unknown names, so nothing is written unless LOGS_TABLE already has
               // that log. A non-empty driver string makes the row store it as Debug with IsDebug
               // set to 1.
               WriteEvent("EventLogService", "InitLogging", "Started", sql_driver, null);
               }
            }
         
         catch (Exception e)
            {
            // Catches failures from read_config's caller path, init_server and open_connection.
            // Anything written to ret_error earlier is replaced.
            ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG,
                                     e.ToString());
            }

         // null means the service is configured and its lookups are loaded.
         return ret_error;
         }



      //=================================================================
      private FB_ERROR read_config
      //=================================================================
      (XmlDocument cfg_xml_doc)
      //-----------------------------------------------------------------
         {
         // Stays null only when the section exists and all three required elements have text.
         FB_ERROR ret_error = null;

         try
            {
            // The section must be a direct child of the document's root element.
            XmlNode svc_node = cfg_xml_doc.DocumentElement.SelectSingleNode("EventLogService");
            
            // When the whole section is missing, the error names only the section, not the
            // individual elements.
            if (svc_node == null)
               ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_CONFIG_FILE_ERROR,
                                        "EventLogService");
            else
               {
               // All missing element paths are collected so that a single error reports every one
               // of them. For example, missing Database and DatabasePath gives
               // "EventLogService/Database,EventLogService/DatabasePath".
               ArrayList missing_list = new ArrayList();
               
               // The fields are assigned even when validation later fails, so they can hold
               // partial values after an error.
               SqlLogDatabase = Utils.GetElementText(svc_node, "Database");
            
               if (String.IsNullOrEmpty(SqlLogDatabase))
                  missing_list.Add("EventLogService/Database");
               
               SqlLogServer   = Utils.GetElementText(svc_node, "SqlServer");
               
               if (String.IsNullOrEmpty(SqlLogServer))
                  missing_list.Add("EventLogService/SqlServer");

               // Required here even though only install uses it, so runtime configuration also
               // needs this element.
               DatabasePath   = Utils.GetElementText(svc_node, "DatabasePath");
               
               if (String.IsNullOrEmpty(DatabasePath))
                  missing_list.Add("EventLogService/DatabasePath");

               // The ArrayList is converted to string[] so string.Join can take it.
               if (missing_list.Count > 0)
                  ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_CONFIG_ELEMENT_MISSING,
                                           string.Join(",",(string[])missing_list.ToArray(typeof(string))));
               }
            }
            
         catch (Exception e)
            {
            // For example, an XmlDocument with no root makes DocumentElement null and lands here.
            ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG,
                                     e.ToString());
            }
         
         // The caller checks this for null before it connects to anything.
         return ret_error;
         }
         
         
	      
      //----------------------------------------------------------------
      private void WriteEvent
      ( string LogName,
        string Process,
        string Message,
        string Debug,
        Stream Debug_stream)
      //----------------------------------------------------------------
         {
         // The lock serialises use of the shared connection and the updates to the cached
         // EventCount. Writes from several threads therefore run one at a time.
         lock (sql)
            {
            // When the name is unknown or the connection fails to open, the event is dropped
            // without any error. The public write_event methods always return null, so callers
            // cannot tell that it happened.
            LogInfo log = (LogInfo)LogNameTable[LogName];
            
            if (log != null && sql.open_connection(SqlLogDatabase))
               {
               // The empty catch below swallows any failure while inserting or trimming, so the
               // connection is still closed afterwards.
               try
                  {
                  // Make sure the log parameters don't exceed column widths
                  if (Process.Length > 64)
                     Process = Process.Substring(0, 64);

                  // A null Process or Message throws on Length. The catch below swallows it, so
                  // nothing is stored.
                  if (Message.Length > 128)
                     Message = Message.Substring(0, 128);

                  // Three storage paths: non-empty inline debug text, then a debug stream, then no
                  // debug data. Inline text wins when both text and a stream are given.
                  if (Debug != null && Debug != "")
                     {
                     // Text values go through format_data before insertion. The date and the
                     // numbers are passed as ready literals.
                     sql.add_record("EVENT_TABLE", 
                                    EventTableColumnsWithDebug,
                                    new string[] {GetCurrentSQLDate(), 
                                                  log.Id.ToString(), 
                                                  sql.format_data(Process),
                                                  sql.format_data(Message),
                                                  "1",
                                                  sql.format_data(Debug)});
                     }
                     
                  else
                     if (Debug_stream != null)
                     {
                     // The row is inserted first so that its key exists. add_record's return value
                     // then identifies the row whose Debug column receives the stream.
                     int insert_key = sql.add_record("EVENT_TABLE", 
                                                     EventTableColumns,
                                                     new string[] {GetCurrentSQLDate(), 
                                                                   log.Id.ToString(), 
                                                                   sql.format_data(Process),
                                                                   sql.format_data(Message),
                                                                   "1"});

                     // The stream is written into the Debug column of the row just inserted, found
                     // by the returned key.
                     sql.save_stream_to_column("EVENT_TABLE",
                                               "Id=" + insert_key,
                                               "Debug",
                                               Debug_stream);
                     }
                  else
                     {
                     // IsDebug is 0, and Debug keeps the column default given in EVENT_TABLE.
                     sql.add_record("EVENT_TABLE", 
                                    EventTableColumns,
                                    new string[] {GetCurrentSQLDate(), 
                                                  log.Id.ToString(), 
                                                  sql.format_data(Process),
                                                  sql.format_data(Message),
                                                  "0"});
                     }
               
                  // Reached only when the insert did not throw, so a failed write does not raise
                  // the count.
                  log.EventCount++;
               
                  // The count is compared only after the increment, so a log holds MaxEvents + 1
                  // rows for a moment before each trim.
                  if (log.MaxEvents != -1 && log.EventCount > log.MaxEvents)
                     {
                     // Deletes DefaultPurgeCount rows of this log, selected by Id order. The
                     // cached count is reduced by the full purge amount whatever number of rows
                     // the call actually removed.
                     sql.delete_ordered_records("EVENT_TABLE", "Id", DefaultPurgeCount, "LogId=" + log.Id);
                     log.EventCount -= DefaultPurgeCount;
                     }
                  }
               catch
                  {
                  }
               
               // Runs whether or not the insert succeeded, because the catch above swallows all
               // exceptions.
               sql.close_connection();
               }
            }
         }



      //=================================================================
      public override void dispatch
      //=================================================================
      (DISPATCH_INFO di,
       XmlTextReader xml_input, 
       XmlTextWriter xml_output)
      //-----------------------------------------------------------------
         {
         try
            {
            // Whitespace nodes are dropped so that each Read lands on elements or end tags.
            xml_input.WhitespaceHandling = WhitespaceHandling.None;
            
            // If we are on the root node, read to the first element node, else
            //  read the element itself
            if (xml_input.Depth == 0)
               xml_input.Read();
               
            // The depth of the first command element. When the reader climbs above this level, the
            // request body has been fully read.
            int command_depth = xml_input.Depth;
            
            // Set after an unknown command. Later elements are then read past without being
            // dispatched.
            bool done = false;
            // Each handler is expected to move the reader past its own element. Handlers that only
            // write a response leave the reader where it was, and this loop reads on from there.
            while (xml_input.Read())
               {
               // All done with the element?
               if (xml_input.Depth < command_depth)
                  break;
               
               // Stop handling instructions once an unknown command was seen
               if (!done && xml_input.NodeType == XmlNodeType.Element)
                  {
                  // ReadEvent and ClearLog write only their own response element, so they are
                  // wrapped here in an EventLogService section with a fixed success status.
                  // WriteEvent and QueryEvents build their own section. OpenLog, CloseLog and
                  // QueryLogs write their responses with no wrapper.
                  switch (xml_input.LocalName)
                     {
                     case "OpenLog" :
                        OpenLog(xml_input, xml_output);
                        break;

                     case "WriteEvent" :
                        write_event(xml_input, xml_output);
                        break;
                        
                     case "ReadEvent" :
                        xml_output.WriteStartElement("EventLogService");
                        ReadEvent(xml_input, xml_output);
                        xml_output.WriteElementString("StatusNum","0");
                        xml_output.WriteElementString("Status","No Errors");
                        xml_output.WriteEndElement(); //EventLogService
                        break;

                     case "CloseLog" :
                        close_log(xml_input, xml_output);
                        break;

                     case "QueryEvents" :
                        query_events(xml_input, xml_output);
                        break;
                        
                     case "QueryLogs" :
                        QueryLogs(xml_input, xml_output);
                        break;
                        
                     case "ClearLog" :
                        xml_output.WriteStartElement("EventLogService");
                        ClearLog(xml_input, xml_output);
                        xml_output.WriteElementString("StatusNum","0");
                        xml_output.WriteElementString("Status","No Errors");
                        xml_output.WriteEndElement(); //EventLogService
                        break;
                        
                     default:
                        // An unknown command gets a -1 status in its own section. The loop keeps
                        // reading to the end of the request but dispatches nothing more.
                        DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
                        response.set_status(-1, "Unknown command: " + xml_input.LocalName,"");
                        close_dispatch_response(response);
                        done = true;
                        break;
                     }
                  }
               }
            }
         // catch any unexpected exceptions to ensure that request processing gets finished
         catch (Exception e)
            {
            // Any exception from a handler still produces a complete error section with the
            // message and stack trace. Output the handler had already written stays in front of
            // it.
            DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
            
            response.set_status(-1, e.Message, e.StackTrace);

            close_dispatch_response(response);
            }
         }



      //=================================================================
      private DISPATCH_RESPONSE open_dispatch_response
      //=================================================================
      (XmlTextWriter xml_output)
      //-----------------------------------------------------------------
         {
         // Every dispatch response starts an EventLogService section. close_dispatch_response must
         // be called to add the status and close the section.
         DISPATCH_RESPONSE response = new DISPATCH_RESPONSE(xml_output);
         response.BeginSection("EventLogService");
         return response;         
         }

      //-----------------------------------------------------------------
      private void close_dispatch_response
      //-----------------------------------------------------------------
      (DISPATCH_RESPONSE response)
      //-----------------------------------------------------------------
         {
         // The final status is added before the section ends, so it sits inside the
         // EventLogService element.
         response.add_final_status();
         response.EndSection();
         }
         
         

      //----------------------------------------------------------------
      private void OpenLog(XmlTextReader RequestReader, XmlTextWriter Response)
      //----------------------------------------------------------------
         {
         // Loading the XmlDocument consumes the whole current element and leaves the reader past
         // it.
         XmlDocument doc = new XmlDocument();
			doc.Load(RequestReader);

         // GetElementInt defaults MaxEvents to -1 when the element is absent, and open_log turns
         // that into DefaultMaxEvents.
         string log_name = XmlDoc.GetElementText(doc, "Name");
         string log_desc = XmlDoc.GetElementText(doc, "Description");
         int max_events  = XmlDoc.GetElementInt(doc, "MaxEvents", -1);
      
         // older version used this tag, so try it as second choice
         if (log_name == null)
            log_name = XmlDoc.GetElementText(doc, "LogFile");

         // The response is written as a bare OpenLogResponse element, outside any EventLogService
         // section.
         Response.WriteStartElement("OpenLogResponse");
         
         try
            {
            // Throws when the database cannot be opened. A null name also throws, because a
            // Hashtable rejects null keys. The catch below reports either case as status -1.
            int LogId = open_log(log_name, log_desc, max_events);
            
            // The id is written as open_log returned it. For an existing name that is the cached
            // id, and the new description and MaxEvents are ignored.
            Response.WriteElementString("LogId",LogId.ToString());
            Response.WriteElementString("Status", "Log opened successfully");
            Response.WriteElementString("StatusNum", "0");
            }
         
         catch (Exception e)
            {
            // Only the exception message is reported here, not the stack trace.
            Response.WriteElementString("Status", e.Message);
            Response.WriteElementString("StatusNum", "-1");
            }
            
         Response.WriteEndElement();
         }
         

         
      //=================================================================
      public int open_log
      //=================================================================
      ( string LogName,
        string LogDescription,
        int MaxEvents)
      //-----------------------------------------------------------------
         {
         // The cache is checked first. A known name returns its id with no database access.
         LogInfo log = (LogInfo)LogNameTable[LogName];
         
         if (log == null)
            {
            // -1 stands for the default. Any other value, including 0, is stored as given.
            if (MaxEvents == -1)
               MaxEvents = DefaultMaxEvents;
               
            // Stays -1 when the insert is rejected. That value is returned without being cached,
            // so a later call retries the insert.
            int log_id = -1;
            
            // Only the insert runs under the lock. The cache check above runs outside it.
            lock (sql)
               {
               if (sql.open_connection(SqlLogDatabase))
                  {
                  // add_record's return value is used as the new row's Id, and a positive value
                  // counts as success.
                  log_id = sql.add_record("LOGS_TABLE",
                                         new string[] {"Name",
                                                       "Description",
                                                       "MaxEvents"},
                                         new string[] {sql.format_data(LogName),
                                                       sql.format_data(LogDescription),
                                                       MaxEvents.ToString()});
                  // Closed before the result is checked, so the connection is released on both
                  // outcomes.
                  sql.close_connection();
                  
                  // we get -1 back if a unique constraint was violated, this probably means
                  //  that an attempt was made to create a duplicate name
                  if (log_id > 0)
                     {
                     // EventCount keeps its default of 0, which is right for a log that has no
                     // rows yet.
                     log = new LogInfo();
                  
                     log.Id          = log_id;
                     log.Name        = LogName;
                     log.Description = LogDescription;
                     log.MaxEvents   = MaxEvents;
                     
                     // Both lookups receive the same instance so they stay consistent.
                     LogIdTable.Add(log_id, log);
                     LogNameTable.Add(LogName, log);
                     }
                  // Returns the id, or -1 when the insert was rejected.
                  return log_id;
                  }
               }
            
            // Reached only when the connection could not be opened.
            throw new Exception("Unable to open log: " + LogName);          
            }
         
         else
            return log.Id;
         }



      //=================================================================
      public override FB_ERROR open
      //=================================================================
      (string log_base_name)
      //-----------------------------------------------------------------
         {
         // Opens or looks up the log with an empty description and the default event limit. It
         // always returns null, so any exception from open_log propagates to the caller instead of
         // becoming an FB_ERROR.
         open_log(log_base_name, "", -1);
         
         return null;
         }
      
      

      //=================================================================
      public override FB_ERROR open
      //=================================================================
      ( string log_base_name,
        int max_file_size,
        int max_file_count)
      //-----------------------------------------------------------------
         {
         // The file-size and file-count parameters do not apply to SQL storage and are ignored.
         // The behaviour is the same as the one-argument overload.
         open_log(log_base_name, "", -1);
         
         return null;
         }
       
      
      
      //----------------------------------------------------------------
      private void close_log
      //----------------------------------------------------------------
      ( XmlTextReader Request,
        XmlTextWriter Response) 
      //----------------------------------------------------------------
         {
         // The request is not read. The reply always reports success, since logs live only in the
         // cache and in the tables and each call closes its own connection.
         Response.WriteStartElement("CloseLogResponse");
         
         Response.WriteElementString("Status","Log closed successfully");
         Response.WriteElementString("StatusNum","0");
         
         Response.WriteEndElement();
         }
         

         
      //=================================================================
      public override void close(string log_base_name)
      //=================================================================
         {
         }
         
         
         
      
      //================================================================
      private void write_event
      //================================================================
      (XmlTextReader xml_input, XmlTextWriter xml_output)
      //----------------------------------------------------------------
         {
         // WriteEventResponse is nested inside the EventLogService section that this call opens.
         DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
         
         response.BeginSection("WriteEventResponse");

         try
            {
            // The depth of the WriteEvent element. The loop below stops once the reader climbs
            // back above it.
            int depth      = xml_input.Depth;
            // null means no event is pending. A LogFile element starts an event, and a Debug
            // element or the end of the request writes it.
            string log_fn  = null;
            string process = "";
            string message = "";

            // ReadElementString, ReadInnerXml and Skip each move past the element they handle. The
            // loop therefore calls Read itself only for nodes that no case consumed.
            while (!xml_input.EOF)
               {
               if (xml_input.NodeType == XmlNodeType.Element)
                  {
                  switch(xml_input.LocalName)
                     {
                     // Process and Message are not reset between events. A later event that omits
                     // them reuses the previous values.
                     case "LogFile":
                        log_fn = xml_input.ReadElementString();
                        break;

                     case "Process":
                        process = xml_input.ReadElementString();
                        break;

                     case "Message":
                        message = xml_input.ReadElementString();
                        break;

                     // Debug completes the pending event, with its inner XML as the debug text,
                     // and clears log_fn so the next event needs its own LogFile. A Debug element
                     // with no pending event is skipped.
                     case "Debug":
                        if (log_fn != null)
                           {
                           write_event(log_fn, process, message, xml_input.ReadInnerXml());
                           log_fn = null;
                           }
                        else
                           xml_input.Skip();
                        break;
                     
                     default:
                        // Unrecognised child elements are stepped into rather than skipped, so
                        // their children are examined too.
                        xml_input.Read();
                        break;
                     }
                  }
               else 
                  xml_input.Read();
               
               // All done with the element?
               if (xml_input.Depth < depth)
                  break;
               }
         
            // A pending event with no Debug is written without debug data. For example, LogFile A,
            // Process p, Message m, Debug d, then LogFile B writes A with d and then B with p and
            // m and no debug data.
            if (log_fn != null)
               write_event(log_fn, process, message);
            }
      
         catch (Exception e)
            {
            // Any XML read error is reported as status -1 inside WriteEventResponse.
            response.set_status(-1, e.Message, e.StackTrace);
            }
      
         // The inner section gets its own status and end here. close_dispatch_response then does
         // the same for the outer EventLogService section.
         response.add_final_status();
         response.EndSection();

         close_dispatch_response(response);
         }
      
      
      
      //=================================================================
      public override FB_ERROR write_event
      //=================================================================
      (string log_base_name,
       string process_str,
       string message_str)
      //-----------------------------------------------------------------
         {
         // The cast picks the string overload, because a bare null would match both the string and
         // the Stream overloads.
         return write_event(log_base_name, process_str, message_str, (string)null);
         }



      //=================================================================
      public override FB_ERROR write_event
      //=================================================================
      (string log_base_name,
       string process_str,
       string message_str,
       string xml_debug)
      //-----------------------------------------------------------------
         {
         // Always returns null, because WriteEvent swallows its errors.
         WriteEvent(log_base_name, process_str, message_str, xml_debug, null);
         return null;
         }



      //=================================================================
      public override FB_ERROR write_event
      //=================================================================
      (string log_base_name,
       string process_str,
       string message_str,
       Stream xml_input)
      //-----------------------------------------------------------------
         {
         // Sends the stream as debug data, so the row is inserted first and the stream is then
         // written into its Debug column.
         WriteEvent(log_base_name, process_str, message_str, null, xml_input);
         return null;
         }



      //=================================================================
      public override FB_ERROR query_events
      //=================================================================
      (XmlTextReader xml_input, XmlTextWriter xml_output)
      //-----------------------------------------------------------------
         {
         // Stays 0 when no name is given or the name is unknown. Identity values in LOGS_TABLE
         // start at 1, so the query then matches no rows.
         int log_id     = 0;
         
         // Returned to the client as Key. It ends up as the Id of the last record written, or the
         // parsed request key when there are no records.
         int last_event = 0;
         // "0" means start from the beginning. An empty Key element is also mapped back to "0".
         string key     = "0";
         // Passed to query as the row limit. It stays 0 when Count is absent or not a number.
         int count      = 0;
         
         DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
         
         response.BeginSection("QueryEventsResponse");

         try
            {
            int depth = xml_input.Depth;
            
            while (!xml_input.EOF )
               {
               if (xml_input.NodeType == XmlNodeType.Element)
                  {
                  switch(xml_input.LocalName)
                     {
                     case "LogName":
                     case "LogFile":
                        // An unknown name leaves log_id at whatever it held before.
                        object obj = LogNameTable[xml_input.ReadElementString()];
                        
                        if (obj != null)
                           log_id = ((LogInfo)obj).Id;
                        
                        break;
                     
                     case "Key":
                        key = xml_input.ReadElementString();
                        
                        if (key == null || key == "")
                           key = "0";
                        break;
                     
                     case "Count":
                        // A non-numeric or empty Count makes Convert throw, the empty catch
                        // swallows it, and count keeps its previous value.
                        try
                           {
                           count = Convert.ToInt32(xml_input.ReadElementString());
                           }
                        catch {}
                        break;
                     
                     default:
                        xml_input.Read();
                        break;
                     }
                  }
               else 
                  xml_input.Read();
               
               // All done with the element?
               if (xml_input.Depth < depth)
                  break;
               }

            // The lock covers the whole query and response writing, so events written meanwhile
            // wait for it.
            lock (sql)
               {
               if (sql.open_connection(SqlLogDatabase))
                  {
                  try
                     {
                     // LogId is written first, so it appears even when the query fails.
                     response.xml_text_writer.WriteElementString("LogId",log_id.ToString());
                     // A non-numeric key throws here into the empty catch below. No events are
                     // written and Key is returned as 0.
                     last_event = Convert.ToInt32(key);
                     
                     object[] records;
                     
                     // Only rows with Id above the key are returned. A client can send back the
                     // returned Key to fetch only the events that come after it.
                     records = sql.query("EVENT_TABLE",
                                         count,
                                         new string[] {"Id",
                                                       "[Date]",
                                                       "Process", 
                                                       "Message",
                                                       "IsDebug"},
                                         "LogId='" + log_id + "' and Id>'" + last_event.ToString() + "'",
                                         null);
                                       
                     if (records != null)
                        {
                        foreach (object[] record in records)
                           {
                           
                           // Each record's Id replaces last_event, so after the loop it holds the
                           // Id of the last record written.
                           last_event = (int)record[0];
                           
                           response.xml_text_writer.WriteStartElement("Event");
                           response.xml_text_writer.WriteElementString("Id",last_event.ToString());
                           
                           response.xml_text_writer.WriteElementString("Date",record[1].ToString());
                           response.xml_text_writer.WriteElementString("Process",record[2].ToString());
                           response.xml_text_writer.WriteElementString("Message",record[3].ToString());
                           response.xml_text_writer.WriteElementString("IsDebug",record[4].ToString());
                        
                           response.xml_text_writer.WriteEndElement();
                           }
                        }
                     }
                  catch
                     {
                     }

                  // Written even when the query failed. If there were no new rows, the request's
                  // key is echoed back, so sending Key 120 with nothing newer returns 120.
                  response.xml_text_writer.WriteElementString("Key",last_event.ToString());
                  
                  sql.close_connection();
                  }
               }
            }
      
         catch (Exception e)
            {
            // Only exceptions thrown outside the inner try, such as XML read errors, reach this
            // status.
            response.set_status(-1, e.Message, e.StackTrace);
            }
      
         response.add_final_status();
         response.EndSection();
         close_dispatch_response(response);
         // The result is carried in the XML response. The return value is always null.
         return null;
         }
      
      
      

      //----------------------------------------------------------------
      public void QueryLogs(XmlTextReader Request, XmlTextWriter Response) 
      //----------------------------------------------------------------
         {

         // Built from the cache alone, with no database query. Hashtable order is unspecified, so
         // the logs can appear in any order.
         Response.WriteStartElement("QueryLogsResponse");
         
         foreach (LogInfo log in LogIdTable.Values)
            {
            Response.WriteStartElement("Log");
            
            Response.WriteElementString("Id",log.Id.ToString());
            Response.WriteElementString("Name", log.Name);
            // A null description becomes an empty string so the Description element is still
            // written.
            Response.WriteElementString("Description", log.Description == null ? "" : log.Description);
            Response.WriteElementString("MaxEvents", log.MaxEvents.ToString());
            // The cached count, which can differ from the table after a failed trim or a ClearLog
            // whose connection did not open.
            Response.WriteElementString("EventCount", log.EventCount.ToString());
            
            Response.WriteEndElement();
            }
            
         Response.WriteEndElement();
         }       
         


      //=================================================================
      public override void close_all()
      //=================================================================
         {
         }

      
      
      //=================================================================
      public override void flush(string log_base_name)
      //=================================================================
         {
         }

      
      
      //----------------------------------------------------------------
      public void ClearLog(XmlTextReader Request, XmlTextWriter Response)
      //----------------------------------------------------------------
         {
         // Defaults describe success. They change only when no log can be identified.
         int ret         = 0;
         string ret_str  = "Log entries successfully deleted";
         LogInfo log     = null;
         
         Response.WriteStartElement("ClearLogResponse");
         
         // Loading the XmlDocument consumes the ClearLog element from the reader.
         XmlDocument doc = new XmlDocument();
			doc.Load(Request);

         // LogId takes precedence, with -1 meaning absent. LogName is used only when no LogId is
         // given.
         int LogId = XmlDoc.GetElementInt(doc.DocumentElement, "LogId", -1);

         if (LogId == -1)
            {
            string name = XmlDoc.GetElementText(doc, "LogName");
            
            if (name != null)
               log = (LogInfo)LogNameTable[name];
            }
         else
            log = (LogInfo)LogIdTable[LogId];
               
         // Neither key resolved to a cached log, so nothing is deleted and status -1 is returned.
         if (log == null)
            {
            ret_str = "Invalid LogName or LogId";
            ret     = -1;
            }
         else
            {
            // Deletes every event row of this log and then zeroes the cached count to match.
            lock (sql)
               {
               if (sql.open_connection(SqlLogDatabase))
                  {
                  sql.delete_record("EVENT_TABLE","LogId='" + log.Id + "'");
                  sql.close_connection();
                           
                  log.EventCount = 0;
                  }
               }
            }
         
         // Status goes inside ClearLogResponse, and dispatch then adds its own status around it.
         Response.WriteElementString("Status",ret_str);
         Response.WriteElementString("StatusNum",ret.ToString());
         
         Response.WriteEndElement();       
         }       



      //-----------------------------------------------------------------
      public void ReadEvent(XmlTextReader Request, XmlTextWriter Response)
      //-----------------------------------------------------------------
         {
         int ret         = 0;
         string ret_str  = "Command Complete";

            
         // The response element is opened before the request is parsed, so it is written in every
         // case.
         Response.WriteStartElement("ReadEventResponse");
         
         XmlDocument doc = new XmlDocument();
			doc.Load(Request);

         // EventId is required. -1 means the element is absent.
         int EventId = XmlDoc.GetElementInt(doc.DocumentElement, "EventId", -1);
         
         if (EventId == -1)
            {
            ret_str = "Invalid EventId";
            ret     = -1;
            }
         else
            {
            object[] records = null;
                     
            // Buffers the debug data so that it can be written out after the lock is released.
            XmlSmartStream xml_stream = new XmlSmartStream();
            
            lock (sql)
               {
               if (sql.open_connection(SqlLogDatabase))
                  {
                  // A limit of 1 is enough, because Id is the primary key.
                  records = sql.query("EVENT_TABLE",
                                      1,
                                      new string[] {"Id",
                                                    "[Date]",
                                                    "Process", 
                                                    "Message",
                                                    "IsDebug"},
                                      "Id='" + EventId.ToString() + "'",
                                      null);

                  // Debug is read only for rows flagged with IsDebug 1. Rows without the flag
                  // leave the stream empty.
                  if (records != null && records.Length > 0 &&
                      (int)(((object[])records[0])[4]) == 1)
                     sql.read_stream_from_column("EVENT_TABLE",
                                                 "Id='" + EventId.ToString() + "'",
                                                 "Debug",
                                                 xml_stream);
                           
                  sql.close_connection();
                  }
               }
            
            
            // The response is written from the buffered record after the connection has been
            // closed.
            if (records != null && records.Length > 0)
               {
               object[] record = (object[])records[0];
               
               //these elements have the same name as the original event fields
               Response.WriteStartElement("Event");
               // Unlike query_events, there is no IsDebug element. A Debug element is written only
               // for flagged rows.
               Response.WriteElementString("Id",record[0].ToString());
               Response.WriteElementString("Date",record[1].ToString());
               Response.WriteElementString("Process",record[2].ToString());
               Response.WriteElementString("Message",record[3].ToString());
               
               if ((int)record[4] == 1)
                  {
                  Response.WriteStartElement("Debug");
            
                  // Rewinds the stream so that reading starts at its first byte.
                  xml_stream.Seek(0,SeekOrigin.Begin);
                  
                  // The debug data is copied in 4096-byte chunks. The first chunk is used only to
                  // find an XML declaration.
                  byte[] bytes = new byte[4096];
                  int num_read;
                  
                  // The first buffer of bytes is decoded to see whether the data starts with an
                  // XML declaration, and where that declaration ends.
                  num_read = xml_stream.Read(bytes, 0, bytes.Length);
                  
                  // The character index of "?>" in the decoded text is used as a byte offset, and
                  // the two match while everything before it is ASCII. For the declaration <?xml
                  // version="1.0"?> the index is 19, so reading resumes at byte 21, just past ">".
                  if (num_read > 0)
                     {
                     string header = new string(Encoding.UTF8.GetChars(bytes, 0, num_read));
                     
                     // Skip any xml declaration so the debug data can be nested
                     int decl_end = header.IndexOf("?>");
                     if (header.StartsWith("<?xml") && decl_end >= 0)
                        xml_stream.Seek(decl_end + 2, SeekOrigin.Begin);
                     else
                        xml_stream.Seek(0, SeekOrigin.Begin);
                     }
                  
                  // The first real read starts at the position chosen above, so the declaration is
                  // never copied.
                  num_read = xml_stream.Read(bytes, 0, bytes.Length);
                  
                  // WriteRaw emits the bytes unescaped, so the stored debug XML nests as markup
                  // inside the Debug element.
                  while (num_read > 0)
                     {
                     char[] chars = Encoding.UTF8.GetChars(bytes, 0, num_read);
                     Response.WriteRaw(chars, 0, chars.Length);
                     
                     num_read = xml_stream.Read(bytes, 0, bytes.Length);
                     }
               
                  // Closes Debug, and the next line closes Event.
                  Response.WriteEndElement();
                  }
               Response.WriteEndElement();
               }
            else
               {
               // The EventId was parsed but no row matched.
               ret_str = "ERROR: Record not found";
               ret     = -1;
               }
            }
         
         // Written inside ReadEventResponse, and dispatch then adds its own status around it.
         Response.WriteElementString("Status",ret_str);
         Response.WriteElementString("StatusNum",ret.ToString());
         
         Response.WriteEndElement();       
         }       

   
   
      //=================================================================
      public override FB_ERROR install
      //=================================================================
      ( string ConfigName,
        bool DestroyAnyExistingData)
      //-----------------------------------------------------------------
         {
         // Each step runs only while this is still null, so the first failure stops the rest.
         FB_ERROR ret_error = null;

         try
            {
            XmlDocument cfg_doc = new XmlDocument();
            
            // The config file name is taken relative to FB_PATH.fb_utils_dir_name.
            cfg_doc.Load(Path.Combine(FB_PATH.fb_utils_dir_name,ConfigName));

            ret_error = read_config(cfg_doc);
            
            if (ret_error == null)
               {
               // The destroy path connects to the server without a database, with up to 5
               // attempts, and drops the log database before it is recreated.
               if (DestroyAnyExistingData)
                  {
                  // This local SQL_UTIL is separate from the sql field, which is neither used nor
                  // locked here.
                  SQL_UTIL sql = new SQL_UTIL(false);
                  
                  if (sql.init_server(SqlLogServer) == null)
                     ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG_SQL_OPEN_FAILED,
                                     SqlLogServer, 
                                     sql.last_error_str);

                  else if (!sql.open_connection_with_retries(null,5))
                     ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG_SQL_OPEN_FAILED,
                                     SqlLogServer, 
                                     sql.last_error_str);

                  else
                     {
                     // The result of the drop is not checked. Any failure shows up later, when the
                     // database is created.
                     sql.delete_database(SqlLogDatabase);
                     sql.close_connection();
                     }
                  }
      
               if (ret_error == null)
                  {
                  // The database file is placed in DatabasePath and named after the database. The
                  // table names and column arrays are paired by index.
                  FB_ERROR ret = CreateDatabaseAndTables(SqlLogServer,
                                                         SqlLogDatabase,             // db name
                                                         Path.Combine(DatabasePath, SqlLogDatabase),    // db filename
                                                         new string[] {"LOGS_TABLE", "EVENT_TABLE"},
                                                         new string[][]{LOGS_TABLE, EVENT_TABLE});
                  ret_error = ret;
               
                  // After the tables exist, set_config opens the runtime connection and loads the
                  // log lookups.
                  if (ret == null)
                     ret_error = set_config(cfg_doc);
                  }
               }
            }

         catch (Exception e)
            {
            ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG,
                                     e.ToString());
            }
         
         return ret_error;
         }



      //=================================================================
      public override FB_ERROR uninstall
      //=================================================================
      ( bool DestroyAnyExistingData)
      //-----------------------------------------------------------------
         {
         // Nothing is removed, whatever DestroyAnyExistingData says.
         return null;
         }



      //=================================================================
      private FB_ERROR CreateDatabaseAndTables
      //=================================================================
      ( string   sql_server,
        string   database_name,
        string   database_path_and_filename,
        string[] table_names,
        string[][] table_columns)
      //-----------------------------------------------------------------
         {
         // Stays null only when the database and every table were created.
         FB_ERROR ret_error = null;;

         try
            {
            // Declared through the base type DATABASE_UTIL, so everything used here must exist on
            // that type.
            DATABASE_UTIL sql = new SQL_UTIL(false);
            
            // A failed server initialisation and a failed connection both report
            // MC_EVENT_LOG_SQL_OPEN_FAILED with the server name.
            if (sql.init_server(sql_server) == null)
               ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG_SQL_OPEN_FAILED,
                                sql_server, 
                                sql.last_error_str);

            else if (!sql.open_connection_with_retries(null,3))
                  ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG_SQL_OPEN_FAILED,
                                   sql_server, 
                                   sql.last_error_str);
            else
               {
               // The CI_AS collation setting is passed to create_database along with the database
               // name and file path.
               if (!sql.create_database(database_name,
                                        database_path_and_filename, GreekTools.SQL_COLLATION.CI_AS))
                  ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG_DB_CREATE_FAILED,
                                  sql_server, 
                                  sql.last_error_str);

               else if (!sql.change_database(database_name))
                  ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG_DB_CHANGE_FAILED,
                                  database_name, 
                                  sql.last_error_str);
               else
                  {
                  // Tables are created in array order and the loop stops at the first failure.
                  // Tables created before the failure are left in place.
                  for (int i=0; i < table_names.Length; i++)
                     {
                     if (!sql.create_table(table_names[i], table_columns[i]))
                        {
                        ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG_TABLE_CREATE_FAILED,
                                         database_name, 
                                         table_names[i],
                                         sql.last_error_str);
                        break;
                        }
                     }
                  }
           
               // Reached on every path after a successful connection, including create failures.
               sql.close_connection();
               }
            }
            
         catch (Exception e)
            {
            ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG,
                                     e.ToString());
            }
         
         return ret_error;
         }



      //=================================================================
      public override FB_ERROR open_log_file_extraction
      //=================================================================
      (out ArrayList file_list)
      //-----------------------------------------------------------------
         {
         // A failure at any step becomes the returned error, and file_list is left null.
         FB_ERROR ret_error = null;
         
         // Assigned before anything else because it is an out parameter. It gets a value only from
         // the file service at the end.
         file_list = null;
         
         try
            {
            // Builds a Config/EventLogService/LogPath document that points the file service at the
            // Tmp_Sql_Logs directory under the utils directory.
            XML_TEXT_TAGLIST xml = new XML_TEXT_TAGLIST();

            xml.BeginSection("Config");
            xml.BeginSection("EventLogService");
         
            xml.AddTag("LogPath", Path.Combine(FB_PATH.fb_utils_dir_name, "Tmp_Sql_Logs"));
         
            xml.EndSection();
            xml.EndSection();
      
            EVENT_LOG_SERVICE_FILE EventLog = new EVENT_LOG_SERVICE_FILE();
            
            // The file service is configured from the generated document before any rows are read.
            ret_error = EventLog.set_config(xml.GetXmlDocument());

            if (ret_error == null)
               {
               // The lock is held for the whole extraction, so event writes wait until it
               // finishes.
               lock (sql)
                  {
                  if (!sql.open_connection(SqlLogDatabase))
                     ret_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MC_EVENT_LOG_SQL_OPEN_FAILED,
                                              SqlLogServer,
                                              sql.last_error_str);
                  else
                     {
                     // This function will extract one record at a time and then commit
                     //  the SQL event to file to keep the memory footprint low
                     
                     EXTRACT_FIELDS fields = new EXTRACT_FIELDS();
                     
                     try
                        {
                        string where     = null;
                        int last_event_id = 0;
                        
                        // Reads pages of up to 250 rows ordered by extract_order and moves a
                        // cursor forward. After a page that ends at Id 250, the next where clause
                        // is "Id>250".
                        while (true)
                           {
                           object[] records = sql.query("EVENT_TABLE",
                                                        250,
                                                        fields.field_names,
                                                        where,
                                                        extract_order);
                        
                           // A null or empty page ends the loop, so a failing query stops
                           // extraction without an error.
                           if (records == null || records.Length == 0)
                              break;

                           foreach (object[] record in records)
                              {
                              // Points the typed property accessors at the current row.
                              fields.values = record;
                              last_event_id = fields.Id;
                           
                              // Only rows whose LogId is still in the cache are copied. Others are
                              // skipped but still move the cursor forward.
                              LogInfo log = (LogInfo)LogIdTable[fields.LogId];

                              // If the extract log id is no longer valid, then ignore it
                              if (log != null)
                                 {
                                 MemoryStream stream = null;
                                 
                                 // Debug data is read into memory one event at a time, so only one
                                 // payload is held at once.
                                 if (fields.IsDebug > 0)
                                    {
                                    stream = new MemoryStream(4096);
                                    sql.read_stream_from_column("EVENT_TABLE", "Id=" + last_event_id,"Debug",stream);
                              
                                    // All done with the xml debug data
                                    stream.Seek(0,SeekOrigin.Begin);
                                    }
                                 
                                 // The stored date is converted back to a DateTime, and the log
                                 // name is passed so the file service can group events by log.
                                 EventLog.write_event(Convert.ToDateTime(fields.Date), log.Name, fields.Process,
                                                      fields.Message, stream);
                                 }
                              }
                           
                           where = "Id>" + last_event_id;
                           }
                        }
                     
                     catch (Exception e)
                        {
                        // An error in the middle of a page stops extraction. Events already
                        // written to files stay there.
                        ret_error = new FB_ERROR(e.ToString());
                        }
                  
                     sql.close_connection();
                     }
                  }
            
               // The file list is requested only after every page was written without error.
               if (ret_error == null)
                  ret_error = EventLog.open_log_file_extraction(out file_list);
               }
         
            // Runs after both success and failure, unless an exception has jumped to the outer
            // catch.
            EventLog.close_all();
            }
      
         catch (Exception e)
            {
            // Any failure clears file_list, so the caller gets either files or an error, never
            // both.
            ret_error = new FB_ERROR(e.ToString());

            file_list = null;
            }

         return ret_error;
         }


      
      //=================================================================
      private class EXTRACT_FIELDS
      //=================================================================
         {
         /// <summary>
         /// The property indexes below follow this column order, so changing one means changing the
         /// other.
         /// </summary>
         public string[] field_names = {"Id","[Date]","LogId","Process","Message","IsDebug"};
         
         /// <summary>
         /// Set to each record in turn before the properties are read.
         /// </summary>
         public object[] values;
         
         public int Id
            {
            get {return((int)values[0]);}
            }

         public string Date
            {
            get {return((string)values[1]);}
            }

         public int LogId
            {
            get {return((int)values[2]);}
            }

         public string Process
            {
            get {return((string)values[3]);}
            }

         public string Message
            {
            get {return((string)values[4]);}
            }

         public int IsDebug
            {
            get {return((int)values[5]);}
            }
         }
         
      /// <summary>
      /// The ordering passed to query. It keeps the Id-based paging cursor moving forward.
      /// </summary>
      private string[] extract_order = new string[] {"Id"};
      
      
      /// <summary>
      /// Deletes the extracted files and then the directory of the first one. Directory.Delete
      /// without recursion fails when other files remain, and the empty catch swallows that and any
      /// other error.
      /// </summary>
      public override void close_log_file_extraction
      (ArrayList file_list)
         {
         if (file_list != null && file_list.Count > 0)
            {
            try
               {
               DirectoryInfo dir = null;
               
               foreach (string file in file_list)
                  {
                  if (dir == null)
                     dir = new DirectoryInfo(Path.GetDirectoryName(file));
                  
                  File.Delete(file);
                  }
               
               if (dir != null)
                  dir.Delete();
               }
            catch {}
            }
         }
      }
   }
