using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;

namespace TalriVia
{
    /// <summary>
    /// One configured folder: its paths, extension lists, IP filter, security packages and CORS
    /// rules. Each lookup falls back to the parent web app unless its dont_inherit_ flag is set.
    /// init must run before any lookup.
    /// </summary>
    public class FB_VIRTUAL_FOLDER
    {
        public string virtual_path = "/";
        public string physical_path = string.Empty;
        public string default_documents = string.Empty;
        public string allow_extensions = string.Empty;
        public string deny_extensions = string.Empty;
        public string asp_net_extensions = string.Empty;
        public bool allow_browsing;
        public bool dont_inherit_default_documents;
        public bool dont_inherit_allow_extensions;
        public bool dont_inherit_deny_extensions;
        public bool dont_inherit_asp_net_extensions;
        public FB_IP_FILTER ip_filter;
        public string security_packages = string.Empty;
        public bool dont_inherit_ip_filter;
        public bool dont_inherit_security_packages;
        public string external_processor_name = string.Empty;
        public string proxy_server_ipc_base_name = string.Empty;

        public class CORS
        {
            public string origin;
            public string[] response_headers;

            /// <summary>
            /// The response headers, each ended by CRLF, joined by init.
            /// </summary>
            internal string response_headers_str; 
        }

		public CORS[] cors;

		// not read from configuration
		internal FB_WEB_SERVER_INTERFACE web_server;
		internal FB_WEB_EXTERNAL_PROCESSOR external_processor;
		
        FB_WEB_APP _parent_web_app;
		string _normalized_virtual_path;
		List<string> default_document_list;
		List<string> allow_extension_list;
		List<string> deny_extension_list;
		List<string> asp_net_extension_list;
		string _security_packages_www_authenticate;

        public FB_WEB_APP parent_web_app
        {
            get { return _parent_web_app; }
        }
        
        public string normalized_virtual_path
		{
			get { return _normalized_virtual_path; }
		}

		public string security_packages_www_authenticate
		{
			get 
			{
				// if we have a set of security packages saying what we should challenge with...
				if (_security_packages_www_authenticate != null)
				{
					// take that...
					return _security_packages_www_authenticate;
				}
				// if we dont have _security_packages_www_authenticate...
				// ...and we have a parent web_app...
				// ...and we have got asked to allow inherit security packages...
				else if (!dont_inherit_security_packages && _parent_web_app != null)
				{
					// ...take the parent's list of security packages
					return _parent_web_app.security_packages_www_authenticate;
				}
				// otherwise return null - 
				// null just says to use the global FB_WEB_SERVER_INTERFACE.appSettings.security_packages_www_authenticate;
				else
				{
					return null;
				}
			}
		}

        /// <summary>
        /// Run once, after configuration has filled the fields, since it rewrites several of them
        /// in place. A second call would load and start the external processor again.
        /// </summary>
        public void init(FB_WEB_SERVER_INTERFACE web_server, FB_WEB_APP parent_web_app)
        {
            this.web_server = web_server;
            this._parent_web_app = parent_web_app;

            // Remove trailing '/' if there is one
            if (virtual_path.EndsWith("/") && (virtual_path != ("/")))
            {
                // Only one trailing slash is removed, and "/" is left as it is: "/app/" becomes
                // "/app".
                virtual_path = virtual_path.Substring(0, virtual_path.Length - 1);
            }
            // The normalized form always ends in '/' and is lowercased with the invariant culture:
            // "/App" and "/App/" both give "/app/".
            this._normalized_virtual_path = CultureInfo.InvariantCulture.TextInfo.ToLower(virtual_path.EndsWith("/") ? virtual_path : virtual_path + "/");

            // A whitespace-only path counts as no physical folder.
            if (physical_path.Trim() == string.Empty)
            {
                physical_path = string.Empty;
            }
            else
            {
                // A relative path is taken from the program's folder
                physical_path = Path.Combine(FB_PATH.fb_utils_dir_name, physical_path);

                // Add trailing separator if not there
                if (!physical_path.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    physical_path = physical_path + Path.DirectorySeparatorChar;
                }
            }

            default_documents = CultureInfo.InvariantCulture.TextInfo.ToLower(default_documents);
            // Left unsorted: list order is the order of preference in get_default_document.
            default_document_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(default_documents);
            
            allow_extensions = CultureInfo.InvariantCulture.TextInfo.ToLower(allow_extensions);
            allow_extension_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(allow_extensions);
            if (allow_extension_list != null)
            {
                // Sorted because is_allow_extension uses BinarySearch; the same holds for the deny
                // and ASP.NET lists. Callers must pass extensions lowercased and in the configured
                // form.
                allow_extension_list.Sort();
            }

            deny_extensions = CultureInfo.InvariantCulture.TextInfo.ToLower(deny_extensions);
            deny_extension_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(deny_extensions);
            if (deny_extension_list != null)
            {
                deny_extension_list.Sort();
            }

            asp_net_extensions = CultureInfo.InvariantCulture.TextInfo.ToLower(asp_net_extensions);
            asp_net_extension_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(asp_net_extensions);
            if (asp_net_extension_list != null)
            {
                asp_net_extension_list.Sort();
            }

            FB_IP_FILTER.init(ip_filter);

			// setup a pre-baked string of WWW-Authenticate headers based on the packages specified in "security_packages"
			List<string> security_package_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(security_packages);
			if (security_package_list != null)
			{
				// Each package becomes its own header line, so "Negotiate,NTLM" gives two
				// WWW-Authenticate lines. A null list keeps the field null, so the getter falls
				// back to the parent.
				_security_packages_www_authenticate = string.Empty;
				foreach (string security_package in security_package_list)
				{
					_security_packages_www_authenticate += string.Format("{0}: {1}\r\n", HttpWorkerRequest.GetKnownResponseHeaderName(HttpWorkerRequest.HeaderWwwAuthenticate), security_package);
				}
			}
			else
			{
				_security_packages_www_authenticate = null;
			}

            if ((external_processor_name != null) && (external_processor_name.Length > 0))
            {
                // A bare file name is looked for beside this assembly; a name holding a slash is
                // used as given.
                if (external_processor_name.IndexOfAny(new char[] { '/', '\\' }) < 0)
                {
                    string exec_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                    // CodeBase is a URI, so its directory comes back like "file:\C:\bin"; dropping
                    // the six-character prefix leaves "C:\bin".
                    if (exec_path.StartsWith("FILE:\\", StringComparison.OrdinalIgnoreCase))
                    {
                        exec_path = exec_path.Substring(6);
                    }
                    external_processor_name = Path.Combine(exec_path, external_processor_name);
                }
                Assembly external_processor_assembly = Assembly.LoadFrom(external_processor_name);

                FB_WEB_EXTERNAL_PROCESSOR _external_processor = null;
                foreach (Type found_type in external_processor_assembly.GetExportedTypes())
                {
                    // Only a class deriving directly from FB_WEB_EXTERNAL_PROCESSOR matches, and
                    // the first one found wins. It needs a public parameterless constructor, or
                    // the Invoke call fails.
                    if (found_type.IsClass && found_type.BaseType == typeof(FB_WEB_EXTERNAL_PROCESSOR))
                    {
                        _external_processor = (FB_WEB_EXTERNAL_PROCESSOR)found_type.GetConstructor(Type.EmptyTypes).Invoke(null);
                        Dictionary<string, object> startup_config_info = null;
                        // startup gets null unless an IPC base name is configured.
                        if ((proxy_server_ipc_base_name != null) && (proxy_server_ipc_base_name.Length > 0))
                        {
                            startup_config_info = new Dictionary<string, object>();
                            startup_config_info.Add("IpcBaseName", proxy_server_ipc_base_name);
                        }
                        _external_processor.startup(startup_config_info);
                        break;
                    }
                }
                // An assembly with no matching type stops init.
                if (_external_processor == null)
                {
                    throw new Exception(string.Format("The specified external processor '{0}' does not contain a public implementation of {1}", external_processor_name, typeof(FB_WEB_EXTERNAL_PROCESSOR)));
                }
                // Set only after startup returns, so a startup that throws leaves
                // external_processor unset.
                external_processor = _external_processor;
            }

            if (cors != null)
            {
                // An empty array is treated as no CORS rules.
                if (cors.Length == 0)
                {
                    this.cors = null;
                }
                else
                {
                    foreach (CORS cors_struct in cors)
                    {
                        if (string.IsNullOrEmpty(cors_struct.origin))
                        {
                            // An empty origin is stored as null.
                            cors_struct.origin = null;
                        }
                        if (cors_struct.response_headers != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            foreach (string response_header in cors_struct.response_headers)
                            {
                                sb.Append(response_header);
                                sb.Append("\r\n");
                            }
                            // The list is dropped once joined, leaving the string as its only
                            // form: {"A: 1", "B: 2"} gives "A: 1\r\nB: 2\r\n".
                            cors_struct.response_headers = null;
                            // this is to avoid unnecessary string munging in FB_WEB_IO_CONTEXT.cs
                            cors_struct.response_headers_str = sb.ToString(); 
                        }
                        // A rule with no response headers at all stops init.
                        if (string.IsNullOrEmpty(cors_struct.response_headers_str))
                        {
                            throw new Exception("Missing CORS response headers");
                        }
                    }
                }
            }
        }

        public string get_default_document(string file_path)
        {
            if (default_document_list != null)
            {
                foreach (string document_name in default_document_list)
                {
                    // A separator is added here, so file_path is expected without a trailing one.
                    // The first existing document in list order wins; the parent is asked only
                    // when none exists.
                    if (File.Exists(file_path + Path.DirectorySeparatorChar + document_name))
                    {
                        return document_name;
                    }
                }
            }
            if (!dont_inherit_default_documents && _parent_web_app != null)
            {
                return _parent_web_app.get_default_document(file_path);
            }
            return null;
        }

        public bool is_allow_extension(string extension)
        {
            if (allow_extension_list != null)
            {
                if (allow_extension_list.BinarySearch(extension) >= 0)
                {
                    return true;
                }
            }
            // If this folder has its own allow list, only that list's entries pass. Without one,
            // the parent's answer stands, or everything passes when there is no parent or
            // inheriting is off.
            if (!dont_inherit_allow_extensions && (_parent_web_app != null))
            {
                if (!_parent_web_app.is_allow_extension(extension))
                {
                    return false;
                }
            }
            return allow_extension_list == null;
        }

        public bool is_deny_extension(string extension)
        {
            if (deny_extension_list != null)
            {
                if (deny_extension_list.BinarySearch(extension) >= 0)
                {
                    return true;
                }
            }
            // Deny lists add up: a match here or in the inherited parent chain denies.
            return !dont_inherit_deny_extensions && (_parent_web_app != null) && _parent_web_app.is_deny_extension(extension);
        }

        public bool is_asp_net_extension(string extension)
        {
            if (asp_net_extension_list != null)
            {
                if (asp_net_extension_list.BinarySearch(extension) >= 0)
                {
                    return true;
                }
            }
            return !dont_inherit_asp_net_extensions && (_parent_web_app != null) && _parent_web_app.is_asp_net_extension(extension);
        }

        public bool is_ip_address_allowed(string remote_address)
        {
            if (ip_filter != null)
            {
                // IPAddress.Parse throws FormatException when remote_address is not an IP address.
                // A rejection here wins, and an inherited parent filter must also allow the
                // address.
                if (!ip_filter.is_ip_address_allowed((IPAddress.Parse(remote_address)).GetAddressBytes()))
                {
                    return false;
                }
            }
            return dont_inherit_ip_filter || (_parent_web_app == null) || _parent_web_app.is_ip_address_allowed(remote_address);
        }
    }
}
