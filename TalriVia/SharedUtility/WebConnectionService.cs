using System;
using System.Xml;
using System.Collections.Generic;

namespace TalriVia.SharedUtility
{
	public class WebConnectionService : IConnectionService
	{
		Dictionary<string, ServiceDispatcher> services;
		HttpService http;
		public string LoaderEnvironmentDispatchElement;
		public string LoaderEnvironmentAccessPassword;

		RequestReceivedEventHandler RequestHandler;

		public WebConnectionService(string[] uriList)
		{
			services = new Dictionary<string, ServiceDispatcher>();
			http = new HttpService(uriList);
		}

		public void RegisterService(string serviceName, ServiceDispatcher dispatch)
		{
			services["/"+serviceName] = dispatch;
		}

		/// <summary>
		/// Start processing
		/// </summary>
		public void Start()
		{
			RequestHandler = new RequestReceivedEventHandler(HttpService_RequestReceived);
			http.RequestReceived += RequestHandler;
			http.Start();
			http.StartWaitRequest();
		}
		public void Stop()
		{
			http.Stop();
		}

		void HttpService_RequestReceived(object sender, RequestReceivedEventArgs e)
		{
			XmlTextReader tr = HttpService.GetRequestReader(e.Context);
			try
			{
				// Don't resolve external entities or process DTDs from the request
				if(tr != null)
				{
					tr.DtdProcessing = DtdProcessing.Prohibit;
					tr.XmlResolver = null;
				}

				// Load up XML from request stream
				System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
				xdoc.XmlResolver = null;
				xdoc.Load(tr);
				System.Xml.XmlNode root = xdoc.DocumentElement;
				if(root==null)
					throw new Exception("Invalid Command Format");

				// Deserialize from XML to get taglist #, and TAGLIST data
				TAGLIST request = TAGLIST.Deserialize(root);

				// Check for loader secondary protocol and password; with a password set, a request
				// without the dispatch element is checked too
				if(!string.IsNullOrEmpty(LoaderEnvironmentDispatchElement) && (request.ContainsKey(LoaderEnvironmentDispatchElement) || !string.IsNullOrEmpty(LoaderEnvironmentAccessPassword)))
				{
					if(!string.IsNullOrEmpty(LoaderEnvironmentAccessPassword))
					{
						// Check access password if we're using LOADER environment
						object p = request.GetProperty("Password");
						if(p==null)
							throw new Exception("Invalid password");

						if(p is PW2)
						{
							// Convert to pw2
							if(((PW2)p).Value != PW2.pw2(LoaderEnvironmentAccessPassword, true))
								throw new Exception("Invalid password");
						}
						else // clear text
						{
							if(p.ToString()!=LoaderEnvironmentAccessPassword)
								throw new Exception("Invalid password");
						}
					}

					// dispatch into taglist of this element
					request = request.GetProperty<TAGLIST>(LoaderEnvironmentDispatchElement, request);
				}

				// Now we've got a dispatch request, go handle it!
				TAGLIST response = Dispatch(e.Context.Request.RawUrl, request);

				// Send response back out
				using(XmlTextWriter outputStream = HttpService.GetResponseWriter(e.Context))
				{
					// support loader secondary protocol encoding
					if(!string.IsNullOrEmpty(LoaderEnvironmentDispatchElement))
					{
						outputStream.WriteStartElement("HttpService");
						outputStream.WriteStartElement(LoaderEnvironmentDispatchElement);
						TAGLIST.Serialize(outputStream, response, null, true);
						outputStream.WriteEndElement();
						outputStream.WriteEndElement();
					}
					else
					{
						outputStream.WriteStartElement("TAGLIST");
						TAGLIST.Serialize(outputStream, response, null, true);
						outputStream.WriteEndElement();
					}
				}
			}
			catch(Exception ex)
			{
				// Send error response
				using(XmlTextWriter outputStream = HttpService.GetResponseWriter(e.Context))
				{
					if(!string.IsNullOrEmpty(LoaderEnvironmentDispatchElement))
					{
						outputStream.WriteStartElement("HttpService");
						if(ex.Message == "Invalid password")
						{
							outputStream.WriteElementString("Status", "Invalid Password");
							outputStream.WriteElementString("StatusNum", new FB_ERROR(USER_SERVICE_MSG_CLASS.INVALID_PASSWORD).error_number.ToString());
						}
						else
						{
							outputStream.WriteStartElement(LoaderEnvironmentDispatchElement);
							outputStream.WriteElementString("EXCEPTION", ex.Message);
							outputStream.WriteEndElement();
						}
						outputStream.WriteEndElement();
					}
					else
					{
						outputStream.WriteStartElement("TAGLIST");
						outputStream.WriteElementString("EXCEPTION", ex.Message);
						outputStream.WriteEndElement();
					}
				}
			}

			http.StartWaitRequest();
		}

		public TAGLIST Dispatch(string serviceName, TAGLIST request)
		{
			return services[serviceName].Invoke(request);
		}

		public void UnregisterService(string serviceName)
		{
			if(services.ContainsKey("/"+serviceName))
			{
				services.Remove("/"+serviceName);
			}
		}
	}
}
