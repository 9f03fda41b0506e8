/*
 * Exposes a WEB_SERVER through the HTTP_SERVICE_API contract. The constructor creates the server
 * and stores this instance in the inherited http_service member. start hands the configuration
 * document to WEB_SERVER.Start and, only on success, caches the URLs, address and ports in
 * inherited fields; stop shuts the server down. An in-memory table of registered service users,
 * keyed by user name and guarded by lock(this), is kept alongside.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using Microsoft.Win32;

namespace TalriVia
{
  public class HTTP_SERVICE : HTTP_SERVICE_API
  {
    // registered service stuff
		private ListDictionary m_registered_services = new ListDictionary();

    private WEB_SERVER web_server;

    public HTTP_SERVICE()
    {
      web_server = new WEB_SERVER();
      http_service = this;
    }

		public override void dispatch(XmlTextReader xml_input, XmlTextWriter xml_output)
    {
      // Each call gets a fresh _DISPATCH_INFO, so no dispatch state carries over between calls.
      web_server.Dispatch(new _DISPATCH_INFO(), xml_input, xml_output, null);
    }

  	public override string get_server_name()
		{
			return web_server.config.server_name;
		}

		public override string get_server_url()
		{
      return web_server.ServerUrl;
		}

    public override string get_server_ssl_url()
    {
      return web_server.ServerSslUrl;
    }

  	public override string get_server_api_path()
		{
			return "HttpService.api";
		}

  	public override string get_server_host_name()
		{
      return web_server.ServerHostName;
		}

		public override string get_server_host_address()
		{
			return web_server.ServerIp4Address;
		}

		public override int get_server_port_number()
		{
			return web_server.config.server_port;
		}

    public override int get_server_ssl_port_number()
    {
      return web_server.config.server_ssl_port;
    }

		/// <summary>
		/// Returns true only when the name was newly added; a name that is already present keeps
		/// its first record and returns false, and any exception also gives false.
		/// </summary>
		public override bool register_service_user(string user_name, string password)
		{
      try
      {
			 	SMALL_PROPS request_info = new SMALL_PROPS();
				request_info.Add("Id", "1234567887654321");
				request_info.Add("UserName", user_name);
				request_info.Add("Password", password);

        lock (this)
        {
          if (!m_registered_services.Contains(user_name))
          {
					  m_registered_services.Add(user_name, request_info);
            return true;
          }
        }
      }
      catch
      {
      }
			return false;
		}

		/// <summary>
		/// Always reports true, whether or not the name was present; ListDictionary.Remove ignores
		/// missing keys, and a null key's exception is swallowed.
		/// </summary>
		public override bool unregister_service_user(string user_name)
		{
      try
      {
        lock (this)
        {
				 	m_registered_services.Remove(user_name);
        }
			}
      catch
			{
      }
			return true;
		}


    /// <summary>
    /// Returns null when the name is not registered, since the ListDictionary indexer gives null
    /// for a missing key, and also when any exception occurs.
    /// </summary>
    internal SMALL_PROPS lookup_registered_service_user_by_name(string user_name)
		{
      SMALL_PROPS request_info = null;
      try
      {
        lock (this)
        {
					request_info = (SMALL_PROPS)m_registered_services[user_name];
        }
      }
      catch
      {
      }

      return request_info;
    }

    internal FB_ERROR start(XmlDocument cfg_xml_doc)
    {
      FB_ERROR fb_error = web_server.Start(cfg_xml_doc);
      if (fb_error == null)
      {
        // These cached values stay at their previous contents when Start returns an error.
        server_url = get_server_url();
        server_ssl_url = get_server_ssl_url();
        server_host_address = get_server_host_address();
        server_port_number = get_server_port_number();
        server_ssl_port_number = get_server_ssl_port_number();
      }
      return fb_error;
    }

    internal void stop()
    {
      web_server.Stop();
    }



    // helper functions
    public static string GetURLFileName(string request_path)
    {
			if (request_path != null)
			{
				int slash = request_path.LastIndexOf('/');

				if (slash >= 0)
				{
					return request_path.Substring(slash+1);
        }
      }
      return request_path;
		}
	}
}
