using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;

namespace TalriVia.LogServices
{
	public class UniversalLogWriter : IDisposable
	{
		private string className;
		public string DefaultClassName
		{
			get { return className; }
			protected set { className = value; }
		}
		/// <summary>
		/// Log name taken from a "$name" destination; Write embeds it into each event's Source.
		/// </summary>
		public string InProcessTargetLog { get; set; }
		private string sourceName;
		public string DefaultSourceName
		{
			get { return sourceName; }
			protected set { sourceName = value; }
		}
		/// <summary>
		/// Set for an empty destination or one starting with "$"; such writers have no backend
		/// writer.
		/// </summary>
		private bool UseInProcessLogService;
		private LogEventType logLevel;
		public LogEventType LogLevel
		{
			get { return logLevel; }
			protected set { logLevel = value; }
		}
		private RootLogWriter backendWriter;
		public RootLogWriter BackEndWriter
		{
			// Walks the chain of nested writers to the first with a backend writer. An in-process
			// link yields a new InProcessLogWriter on each call, and the result is null if the
			// chain ends without either.
			get
			{
				UniversalLogWriter next = this;
				RootLogWriter retVal = null;
				while (retVal == null)
				{
					if (next.backendWriter != null)
						retVal = next.backendWriter;
					else if (next.UseInProcessLogService)
						return new InProcessLogWriter(next.InProcessTargetLog, next.LogLevel, next.sourceName, next.className);
					else if (next.nestedWriter != null)
						next = next.nestedWriter;
					else
						break;
				}
				return retVal;
			}
		}
		/// <summary>
		/// Writer that receives every event passing this writer's level; it is not disposed here.
		/// </summary>
		private UniversalLogWriter nestedWriter;

		/// <summary>
		/// Casts the integer to LogEventType; the constructor below skips this extra frame when
		/// finding the caller.
		/// </summary>
		public UniversalLogWriter(UniversalLogWriter logDest, int logLevel, string logSource, string logClass)
			: this(logDest, (LogEventType)logLevel, logSource, logClass)
			{ }

		public UniversalLogWriter(UniversalLogWriter logDest, LogEventType logLevel, string logSource, string logClass)
		{
			// The first frame outside this class's constructors is the caller. Its module and type
			// supply the default source and class names when none are given.
			var frame = 1;
			var method = new StackFrame(frame).GetMethod();
			while (method.IsConstructor && method.DeclaringType == typeof(UniversalLogWriter))
				method = new StackFrame(++frame).GetMethod();
			if (string.IsNullOrEmpty(logSource))
				logSource = method.Module.Name;
			if (string.IsNullOrEmpty(logClass))
				logClass = method.ReflectedType.Name;
			LogLevel = logLevel;
			DefaultSourceName = logSource;
			DefaultClassName = logClass;
			nestedWriter = logDest;
		}

		//logDest == empty, use in-process logger
		//logDest == $, use in-process logger, default (system) path
		//logDest == $log, use in-process logger, custom log target
		//for all other targets use triade notation like: type://details?param1=val1&param2=val2
		//csv://pathToFile
		//csvzip://pathToFile
		public UniversalLogWriter(string logDest,
			LogEventType logLevel, string logSource, string logClass)
		{
			var frame = 1;
			var method = new StackFrame(frame).GetMethod();
			while (method.IsConstructor && method.DeclaringType == typeof(UniversalLogWriter))
				method = new StackFrame(++frame).GetMethod();
			// Default names come from the caller found above, as in the other constructor.
			if (string.IsNullOrEmpty(logSource))
				logSource = method.Module.Name;
			if (string.IsNullOrEmpty(logClass))
				logClass = method.ReflectedType.Name;
			LogLevel = logLevel;
			DefaultSourceName = logSource;
			DefaultClassName = logClass;
			// "" or "$" selects the default in-process log; "$CUSTOMLOG$" is trimmed of $ at both
			// ends to the target "CUSTOMLOG".
			if (string.IsNullOrEmpty(logDest))
				UseInProcessLogService = true;
			else if (logDest.StartsWith("$"))
			{
				UseInProcessLogService = true;
				InProcessTargetLog = logDest.Trim("$".ToCharArray());
			}
			else
			{
				var proto = logDest.Split(new[] { "://" }, StringSplitOptions.RemoveEmptyEntries);
				var destDetails = proto[1].Split(new[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
				var dest_params = new Dictionary<string, string>();
				if (destDetails.Length > 1)
				{
					foreach (string p in destDetails[1].Split('&'))
					{
						var nameval = p.Split('=');
						// Parameter names are lowercased, values are not; a repeated name makes
						// Dictionary.Add throw.
						dest_params.Add(nameval[0].ToLower(), nameval[1]);
					}
				}
				switch (proto[0])
				{
					case "csv":
						// Either no parameters, or exactly two that must be maxsize and maxcount;
						// any other pair fails the dictionary lookup.
						if (dest_params.Count == 0)
						{
							backendWriter = new CSVLogWriter(logLevel, logSource, logClass, destDetails[0], false);
						}
						else if (dest_params.Count == 2)
						{
							backendWriter = new CSVLogWriter(logLevel, logSource, logClass, destDetails[0], false,
								int.Parse(dest_params["maxsize"]), int.Parse(dest_params["maxcount"]));
						}
						else
							throw new InvalidOperationException("Unrecognized log target parameters.");
						break;
					case "csvzip":
						if (dest_params.Count == 0)
						{
							// Identical to csv except that true is passed as the fifth argument.
							backendWriter = new CSVLogWriter(logLevel, logSource, logClass, destDetails[0], true);
						}
						else if (dest_params.Count == 2)
						{
							backendWriter = new CSVLogWriter(logLevel, logSource, logClass, destDetails[0], true,
								int.Parse(dest_params["maxsize"]), int.Parse(dest_params["maxcount"]));
						}
						else
							throw new InvalidOperationException("Unrecognized log target parameters.");
						break;
					case "tcp":
						string[] server_port = destDetails[0].Split(':');
						// Buffering is chosen only when the value is "true" in any letter case;
						// any other value or none gives LogWriter.
						if (dest_params.ContainsKey("buffered") && dest_params["buffered"].ToLowerInvariant() == "true")
						{
							backendWriter = new BufferedLogWriter(logLevel, logSource, logClass, server_port[0], int.Parse(server_port[1]));
						}
						else
						{
							backendWriter = new LogWriter(logLevel, logSource, logClass, server_port[0], int.Parse(server_port[1]));
						}
						break;
					case "trace":
						backendWriter = new TraceLogWriter(logLevel, logSource, logClass);
						break;
					case "event":
						// The text after :// is passed unchanged to EventLogWriter.
						backendWriter = new EventLogWriter(logLevel, logSource, logClass, destDetails[0]);
						break;
					default:
						throw new ArgumentException("The log desination uri must specify a valid implementation.");
				}
			}
		}

		/// <summary>
		/// Integer level overload for string destinations, cast to LogEventType.
		/// </summary>
		public UniversalLogWriter(string logDest, int logLevel, string logSource, string logClass)
			: this(logDest, (LogEventType)logLevel, logSource, logClass)
			{ }

		#region "Simple Writes"
		/// <summary>
		/// These overloads fill source and class from the defaults unless passed, and leave
		/// DataType None.
		/// </summary>
		public void Write(LogEventType eType, string eMessage)
		{
			var ev = new LogEvent(eType, DefaultSourceName, DefaultClassName, eMessage);
			Write(ev);
		}

		public void Write(LogEventType eType, string eMessage, string eCategory)
		{
			var ev = new LogEvent(eType, DefaultSourceName, DefaultClassName, eMessage, eCategory);
			Write(ev);
		}
		public void Write(LogEventType eType, string eMessage, string eCategory, string eSource, string eClass)
		{
			var ev = new LogEvent(eType, eSource, eClass, eMessage, eCategory);
			Write(ev);
		}

		#region "Write with Data"
		/// <summary>
		/// Assigning through the Data setter lets the payload choose DataType, e.g. Xml for an
		/// XmlNode or Binary for a byte array.
		/// </summary>
		public void WriteWithData(LogEventType eType, string eMessage, object eData)
		{
			var ev = new LogEvent(eType, DefaultSourceName, DefaultClassName, eMessage);
			ev.Data = eData;
			Write(ev);
		}
		public void WriteWithData(LogEventType eType, string eMessage, string eCategory, object eData)
		{
			var ev = new LogEvent(eType, DefaultSourceName, DefaultClassName, eMessage, eCategory);
			ev.Data = eData;
			Write(ev);
		}
		public void WriteWithData(LogEventType eType, string eMessage, string eCategory, 
			string eSource, string eClass, object eData)
		{
			var ev = new LogEvent(eType, eSource, eClass, eMessage, eCategory);
			ev.Data = eData;
			Write(ev);
		}

		public void WriteWithData(LogEventType eType, string eMessage, string eData, bool xmlString)
		{
			var ev = new LogEvent(eType, DefaultSourceName, DefaultClassName, eMessage);
			ev.Data = eData;
			// Overrides after the setter, which would have classed the plain string as Text.
			if (xmlString)
				ev.DataType = LogEventDataType.Xml;
			Write(ev);
		}

		public void WriteWithData(LogEventType eType, string eMessage, string eData, LogEventDataType stringDataType)
		{
			// Only text-based types are accepted; the type is set after the setter so it replaces
			// the guessed one.
			if (stringDataType == LogEventDataType.None || stringDataType == LogEventDataType.Binary)
				throw new ArgumentException("Must specify a string based LogEventDataType (JSON, XML, HTML, TEXT) to use this method.");
			var ev = new LogEvent(eType, DefaultSourceName, DefaultClassName, eMessage);
			ev.Data = eData;
			ev.DataType = stringDataType;
			Write(ev);
		}

		public void WriteWithData(LogEventType eType, string eMessage, string eCategory,
			string eData, bool xmlString)
		{
			var ev = new LogEvent(eType, DefaultSourceName, DefaultClassName, eMessage, eCategory);
			ev.Data = eData;
			if (xmlString)
				ev.DataType = LogEventDataType.Xml;
			Write(ev);
		}
		public void WriteWithData(LogEventType eType, string eMessage, string eCategory,
			string eData, LogEventDataType stringDataType)
		{
			if (stringDataType == LogEventDataType.None || stringDataType == LogEventDataType.Binary)
				throw new ArgumentException("Must specify a string based LogEventDataType (JSON, XML, HTML, TEXT) to use this method.");
			var ev = new LogEvent(eType, DefaultSourceName, DefaultClassName, eMessage, eCategory);
			ev.Data = eData;
			ev.DataType = stringDataType;
			Write(ev);
		}
		public void WriteWithData(LogEventType eType, string eMessage, string eCategory,
			string eSource, string eClass, string eData, bool xmlString)
		{
			var ev = new LogEvent(eType, eSource, eClass, eMessage, eCategory);
			ev.Data = eData;
			if (xmlString)
				ev.DataType = LogEventDataType.Xml;
			Write(ev);
		}
		public void WriteWithData(LogEventType eType, string eMessage, string eCategory,
			string eSource, string eClass, string eData, LogEventDataType stringDataType)
		{
			if (stringDataType == LogEventDataType.None || stringDataType == LogEventDataType.Binary)
				throw new ArgumentException("Must specify a string based LogEventDataType (JSON, XML, HTML, TEXT) to use this method.");
			var ev = new LogEvent(eType, eSource, eClass, eMessage, eCategory);
			ev.Data = eData;
			ev.DataType = stringDataType;
			Write(ev);
		}
		#endregion

		#endregion

		/// <summary>
		/// Every overload above ends here, and events passed in directly get the same defaults and
		/// filtering.
		/// </summary>
		public void Write(LogEvent ev)
		{
			// Defaults are written into the caller's event object before filtering.
			if (string.IsNullOrEmpty(ev.Class))
				ev.Class = DefaultClassName;
			if (string.IsNullOrEmpty(ev.Source))
				ev.Source = DefaultSourceName;
			// An event is passed on only when its type is not above this writer's level.
			if (logLevel >= ev.EventType)
			{
				if (nestedWriter != null)
				{
					// The nested writer applies its own defaults and level check again, so the
					// stricter level of the two wins.
					nestedWriter.Write(ev);
				}
				else if (UseInProcessLogService)
				{
					//embed target log name into source
					if (!string.IsNullOrEmpty(InProcessTargetLog))
						if (ev.Source == null || !ev.Source.Contains("$"))
							ev.Source = "$" + InProcessTargetLog + "$" + ev.Source;
					LocalLoggingClient.WriteToLog(ev);
				}
				else
					backendWriter.Write(ev);
			}
		}

		/// <summary>
		/// In-process writers have nothing to flush; nested writers pass the call down the chain.
		/// </summary>
		public void Flush()
		{
			if (UseInProcessLogService)
				return;
			if (nestedWriter != null)					
				nestedWriter.Flush();
			else
				backendWriter.Flush();
		}

		/// <summary>
		/// Only a writer that built its own backend disposes it; nested writers are left to their
		/// owner.
		/// </summary>
		public void Dispose()
		{
			if (!UseInProcessLogService && nestedWriter == null)
				backendWriter.Dispose();
		}

		/// <summary>
		/// A using block calls this explicit implementation, which does the same as the public
		/// Dispose.
		/// </summary>
		void IDisposable.Dispose()
		{
			if (!UseInProcessLogService && nestedWriter == null)
				backendWriter.Dispose();
		}

		#region "Testing"
		/// <summary>
		/// Signalling this event ends the loop in Tests; it is created on first run if unset.
		/// </summary>
		public static ManualResetEvent TestsAbort = null;
		public static void Tests()
		{
			List<object> data = new List<object>();
			data.Add("Data String");
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			doc.LoadXml("<record>\r\n<event_id>20100802143348778</event_id>\r\n<time_date_stamp>2010-08-02 14:33:48</time_date_stamp>\r\n<message_type>0</message_type>\r\n<receiver_address>15550100000</receiver_address>\r\n<receiver_name /></record>");
			data.Add(doc);
			data.Add(doc.DocumentElement);
			data.Add(SharedUtility.TAGLIST.Deserialize(doc.DocumentElement));
			data.Add(System.Text.Encoding.UTF8.GetBytes(doc.OuterXml.ToCharArray()));
			data.Add(new System.Drawing.Point(99, 99));

			var tests = new string[] { "$CUSTOMLOG$" };
			LogEvent test1 = new LogEvent(LogEventType.Error, "SS", "CC", "TestTest");
			// SetData keeps Xml as given, where the Data setter would derive the type from the
			// document.
			test1.SetData(doc, LogEventDataType.Xml);
			var t1str = test1.ToString();

			if (TestsAbort == null)
				TestsAbort = new ManualResetEvent(false);

			// WaitOne returns false after each 500 ms timeout, so passes repeat until TestsAbort
			// is set.
			while (!TestsAbort.WaitOne(500))
			{
				foreach (var testLog in tests)
				{
					// A new writer is built and disposed on each pass, at level 4 with names taken
					// from this calling method.
					using (var logWriter = new UniversalLogWriter(testLog, 4, null, null))
					{
						logWriter.Write(LogEventType.Error, "this is an error");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Error, "this is an error", "category1");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Error, "this is an error", "category1", "overrideSource", "overrideClass");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Warning, "this is a warning");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Warning, "this is a warning", "category1");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Warning, "this is a warning", "category1", "overrideSource", "overrideClass");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Brief, "this is a brief");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Brief, "this is a brief", "category1");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Brief, "this is a brief", "category1", "overrideSource", "overrideClass");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Verbose, "this is a Verbose");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Verbose, "this is a Verbose", "category1");
						System.Threading.Thread.Sleep(500);
						logWriter.Write(LogEventType.Verbose, "this is a Verbose", "category1", "overrideSource", "overrideClass");
						System.Threading.Thread.Sleep(500);
					}
				}
			}
		}
		#endregion
	}
}
