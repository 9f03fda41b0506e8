/*
 * Builds an HTTP_SERVER_CONFIG from an XML configuration node, accepting either of two layouts.
 * When the node has a web_site child, the whole node is deserialized straight into
 * HTTP_SERVER_CONFIG. Otherwise it is deserialized into HTTP_SERVICE_OLD_CONFIG, and those values
 * are copied field by field into a new config with a single web site rooted at "/". With either
 * layout, an empty server header value is then filled from the server name and the web server
 * version string.
 */
using System;
using System.Xml;

namespace TalriVia
{
  /// <summary>
  /// Flat settings layout that FB_XML_DESERIALIZER fills when the config node has no web_site
  /// child; read_http_server_config then copies it into HTTP_SERVER_CONFIG.
  /// </summary>
  public class HTTP_SERVICE_OLD_CONFIG
  {
    public string   ServerName;

    public string   WwwRoot;

    public string   TempFilePath;

    public bool     KeepTempFiles;

    public string[] SecurityPackages;

    /// <summary>
    /// Integer flag; only the value 1 becomes true in no_user_lookup, so 0, 2 or -1 all become
    /// false.
    /// </summary>
    public int      NoUserLookup;

    public int      NS6UserLookup;

    public string   LogLevel;

    public int      ListenPort = 88;

    public string   DefaultDocument = string.Empty;

    public int      MaxThreadCount = 50;
  }

  /// <summary>
  /// Current settings layout, with per-site options held in the nested FB_WEB_SITE.
  /// </summary>
  public class HTTP_SERVER_CONFIG
  {
    public class PROXY_CONFIG
    {
      public string name;

      public string url;
    };

    public static Utils.LogLevels default_log_level = Utils.LogLevels.Brief;

    public FB_WEB_SITE web_site = new FB_WEB_SITE();

    public string   server_name = string.Empty;

    /// <summary>
    /// Left empty in configuration to get the default built at the end of read_http_server_config.
    /// </summary>
    public string   server_hdr_value = string.Empty;

    public int      server_port = 88;
    public int      server_ssl_port;

    public string   ssl_cert_subject = string.Empty;

    public string   ssl_cert_filename = string.Empty;

    public string   ssl_cert_password = string.Empty;

    public string   temp_path = string.Empty;

    public bool     keep_temp_files;

    public int      max_thread_count = 50;

    public bool     no_user_lookup;

    public bool     ns6_user_lookup;

    public bool     sql_service = true;

    public int      receive_timeout_msecs = 120000;

    public bool     utf8_conversion = true;

    public bool     route_casxml_to_casdrive;

    public FB_WEB_LOG_LEVEL log_level;

    public bool     save_xmlbin_temp;

    public bool     temp_in_memory;

    public int      thread_stack_size = 131072;

    public int      initial_thread_count = 2;

    public int      initial_io_buf_count = 4;

    public int      start_server_on_signal;

    public HTTP_SERVER_CONFIG.PROXY_CONFIG [] proxy;

    /// <summary>
    /// Returns a new config for either XML layout; the only caller input is the service's XML node.
    /// </summary>
    public static HTTP_SERVER_CONFIG read_http_server_config(XmlNode http_svc_cfg_node)
    {
      HTTP_SERVER_CONFIG http_svc_cfg = new HTTP_SERVER_CONFIG();

      // The presence of a web_site child is the only test that decides which layout the node uses.
      if (http_svc_cfg_node.SelectSingleNode("web_site") != null)
      {
        FB_XML_DESERIALIZER.deserialize_from_xml(http_svc_cfg, new XmlNodeReader(http_svc_cfg_node));
      }
      else
      {
        HTTP_SERVICE_OLD_CONFIG os_cfg = new HTTP_SERVICE_OLD_CONFIG();

        FB_XML_DESERIALIZER.deserialize_from_xml(os_cfg, new XmlNodeReader(http_svc_cfg_node));

        // The chained assignment gives the server and its single web site the same name.
        http_svc_cfg.server_name         = http_svc_cfg.web_site.name = os_cfg.ServerName;
        http_svc_cfg.server_port         = os_cfg.ListenPort;
        http_svc_cfg.temp_path           = os_cfg.TempFilePath;
        http_svc_cfg.keep_temp_files     = os_cfg.KeepTempFiles;
        http_svc_cfg.max_thread_count    = os_cfg.MaxThreadCount;
        http_svc_cfg.no_user_lookup      = os_cfg.NoUserLookup  == 1;
        http_svc_cfg.ns6_user_lookup     = os_cfg.NS6UserLookup == 1;

        // Parsing ignores case, so "brief" and "Brief" match alike; a null or unknown name throws,
        // and the empty catch then leaves log_level at its initial value.
        try { http_svc_cfg.log_level = (FB_WEB_LOG_LEVEL) Enum.Parse(typeof(FB_WEB_LOG_LEVEL), os_cfg.LogLevel, true); } catch { }

        http_svc_cfg.web_site.virtual_path       = "/";
        http_svc_cfg.web_site.physical_path      = os_cfg.WwwRoot;
        http_svc_cfg.web_site.default_documents  = os_cfg.DefaultDocument;

        // Joins the package names with commas, so ["Negotiate","NTLM"] becomes "Negotiate,NTLM"; a
        // null or empty array leaves security_packages untouched.
        if (os_cfg.SecurityPackages != null && os_cfg.SecurityPackages.Length > 0)
        {
          http_svc_cfg.web_site.security_packages = string.Empty;
          foreach (string sp in os_cfg.SecurityPackages)
          {
            if (http_svc_cfg.web_site.security_packages != string.Empty)
            {
              http_svc_cfg.web_site.security_packages += ',';
            }
            http_svc_cfg.web_site.security_packages += sp;
          }
        }

        // The IPFilter child may be absent, in which case SelectSingleNode passes null to
        // create_ip_filter.
        http_svc_cfg.web_site.ip_filter = FB_IP_FILTER.create_ip_filter(http_svc_cfg_node.SelectSingleNode("IPFilter"), false); 
      }

      // Runs for both layouts, so an empty header value becomes, for example, the server name, a
      // space and the version string.
      if (string.IsNullOrEmpty(http_svc_cfg.server_hdr_value))
      {
        http_svc_cfg.server_hdr_value = http_svc_cfg.server_name + " " + WEB_SERVER._version_string;
      }

      return http_svc_cfg;
      }
    }
}
