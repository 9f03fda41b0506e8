/*
 * Wraps an event log service for one log file name. Open, Close and WriteEvent forward to it with
 * that name, and writes are serialized by locking on the instance. LogLevel gates the Brief,
 * Verbose and Debug checks by enum order.
 */
using System;

namespace TalriVia
{
	class HTTP_SVC_EVENT_LOG
	{
		public Utils.LogLevels LogLevel = HTTP_SERVER_CONFIG.default_log_level;
		public bool LogBrief   { get { return LogLevel >= Utils.LogLevels.Brief;   } }
		public bool LogVerbose { get { return LogLevel >= Utils.LogLevels.Verbose; } }
		public bool LogDebug   { get { return LogLevel >= Utils.LogLevels.Debug;   } }

		string LogFileName;

		public EVENT_LOG_SERVICE_API LogSvcApi;

		public HTTP_SVC_EVENT_LOG(EVENT_LOG_SERVICE_API log_svc_api, string log_file_name)
		{
			LogSvcApi = log_svc_api;
			LogFileName = log_file_name;
		}

		public void Open() { LogSvcApi.open(LogFileName); }
		public void Close() { LogSvcApi.close(LogFileName); }

		public void WriteEvent(string Message, string Debug)
		{
			WriteEvent(LogFileName,Message,Debug);
		}

		public void WriteEvent(string Message)
		{
			WriteEvent(LogFileName,Message,null);
		}

		/// <summary>
		/// The one- and two-argument overloads pass the log file name as Process; the file written
		/// always comes from the constructor.
		/// </summary>
		public void WriteEvent(string Process, string Message, string Debug)
		{
			lock (this)
			{
				LogSvcApi.write_event(LogFileName,Process,Message,Debug);
			}
		}

		public string log_level_str
		{
			get { return LogLevel.ToString(); }
			// Parsing ignores case; an unparsable name, null included, falls back to the default
			// level instead of throwing.
			set
			{
				try
				{
					LogLevel = (Utils.LogLevels)Enum.Parse
						(typeof(Utils.LogLevels),value,true);
				}
				catch
				{
					LogLevel = HTTP_SERVER_CONFIG.default_log_level;
				}
			}
		}
	}
}
