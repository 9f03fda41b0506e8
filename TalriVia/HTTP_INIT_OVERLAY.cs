/*
 * Loads and unloads the HTTP service module under a loader. With /U it unregisters the two
 * exported interfaces, then stops the service and its logs. Otherwise it reads the configuration
 * XML, creates the event log service, starts the HTTP service, registers GetHttpServiceAPI and
 * GetEventLogServiceAPI, and reports the server URLs. The static loaded flag and the shared
 * services are changed only under one lock, so load and unload calls run one at a time. Every
 * outcome, success or failure, is returned as an FB_ERROR and also written to the loader output.
 */
using System;
using System.Threading;
using System.Xml;

namespace TalriVia
{
	public class HTTP_INIT_OVERLAY : LOADER_INTERFACE
	{
		static bool loaded;

		internal static EVENT_LOG_SERVICE_API log_svc;
		static readonly object lock_obj = new object();
		public static HTTP_SERVICE http_svc;
		[ Obsolete ]
		public static ManualResetEvent start_server;

		static Object loader_callback_ptr;

		public static FB_ERROR init_overlay
		(
			Object loader_callback_ptr, string cmd_line
		)
		{
			FB_ERROR fb_error = null;
			HTTP_INIT_OVERLAY.loader_callback_ptr = loader_callback_ptr;
			try
			{
				lock (lock_obj)
				{
					string start_message = get_module_signon_message
						(FB_MSG_CLASSES.HTTP_SERVER_MSGS,HTTP_SERVICE_MSG_CLASS.START);
					loader_output(loader_callback_ptr,0,start_message + "\r\n");

					// /U is matched anywhere in the command line and ignores case, so any argument
					// containing it selects unload.
					if (cmd_line.IndexOf("/U",StringComparison.OrdinalIgnoreCase) >= 0)
					{
						if (!loaded)
						{
							fb_error = new FB_ERROR(GENERIC_MSG_CLASS.NOT_LOADED);
						}
						else
						{
							unregister_module_interface(loader_callback_ptr,"GetHttpServiceAPI");
							unregister_module_interface(loader_callback_ptr,"GetEventLogServiceAPI");
							http_svc.stop();
							log_svc.close_all();
							loaded = false;
							fb_error = new FB_ERROR(GENERIC_MSG_CLASS.UNLOADED);
						}
					}
					else if (loaded)
					{
						fb_error = new FB_ERROR(GENERIC_MSG_CLASS.ALREADY_LOADED);
					}
					else
					{
						string config_file_name = LOADER_SERVER.config_filename;

						int retries = 0;
 						XmlDocument config_xml;
						

						// Failed loads are retried with 250 ms sleeps. A missing file fails at
						// once; otherwise the fourth failure records CANT_LOAD_CONFIG and rethrows
						// to the outer catch, which keeps that error.
						for (;;)
						{
							try
							{
								config_xml = new XmlDocument();
								config_xml.Load(config_file_name);
								break;
							}
							catch (Exception e)
							{
								if (retries >= 3 || e is System.IO.FileNotFoundException)
								{
									fb_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.CANT_LOAD_CONFIG,config_file_name);
									fb_error.detailed_error_message = e.Message;
									throw;
								}
								Thread.Sleep(250);
							}
							++retries;
						}
 

						log_svc = EVENT_LOG_SERVICE_API.new_event_log_service(null,out fb_error);
						if (fb_error == null)
						{
							http_svc = new HTTP_SERVICE();
							if ((fb_error = http_svc.start(config_xml)) == null)
							{
								if (fb_error == null)
								{
									if (register_module_interface
										(loader_callback_ptr,"GetHttpServiceAPI") == 0 &&
										register_module_interface
										(loader_callback_ptr,"GetEventLogServiceAPI") == 0)
									{
										log_server_url(
											http_svc.server_url, http_svc.server_port_number,
											false);
										int server_ssl_port = http_svc.server_ssl_port_number;
										if (server_ssl_port > 0)
											log_server_url(
												http_svc.server_ssl_url, server_ssl_port, false);
										loaded = true;
										fb_error = new FB_ERROR(GENERIC_MSG_CLASS.LOADED);
									}
									else
									{
										fb_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.NOT_REGISTERED);
									}
								}
								// Unwinds a partial start: if registration failed, the started
								// server is stopped here and the log service closed below, so
								// nothing keeps running while loaded is false.
								if (!loaded)
									http_svc.stop();
							}
							if (!loaded)
								log_svc.close_all();
						}
					}
				}
			}
			catch (Exception e)
			{
				// An error set before the throw, such as CANT_LOAD_CONFIG, is kept; otherwise one
				// is built from the exception.
				if (fb_error == null)
				{
					if (e is FB_EXCEPTION)
						fb_error = ((FB_EXCEPTION)e).fb_error;
					else
					{
						fb_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.LOAD_FAILED,e.Message);
						fb_error.detailed_error_message = e.ToString();
					}
				}
			}
			loader_output(loader_callback_ptr,0,fb_error);
			return fb_error;
		}

		static void log_server_url
		(string url, int port_number, bool casx)
		{
			loader_log("Host: " + http_svc.server_host_address + ":" + port_number + "\r\n");
			loader_log("Server Url: " + url + "\r\n");
			if (casx)
			{
				url = url.Substring(0,url.LastIndexOf("/")+1);
				loader_log("CAS Url: " + url + "casxml.api\r\n");
			}
		}

		internal static void loader_log(string str)
		{
			loader_output(loader_callback_ptr,0,str);
		}

		public static object GetEventLogServiceAPI(object Request)
		{
			return log_svc;
		}

		public static object GetHttpServiceAPI(object Request)
		{
			return http_svc;
		}
	}
}
