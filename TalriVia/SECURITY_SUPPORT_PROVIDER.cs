using System;
using System.Runtime.InteropServices;
namespace TalriVia {
#if HTTP_OLDER_GENERATION // repeats of SECURITY_IMPORTS.cs (README)
    internal struct MANAGED_SECURITY_BUFFER {
        public uint cbBuffer;
        public SECURITY_BUFFER_TYPE BufferType;
        public byte[] data;
        /// <summary>
        /// cbBuffer is taken from the array, so data must not be null.
        /// </summary>
        public MANAGED_SECURITY_BUFFER(byte[] data, SECURITY_BUFFER_TYPE BufferType) {
            this.BufferType = BufferType;
            this.cbBuffer = (uint)data.Length;
            this.data = data;
        }
        /// <summary>
        /// Describes an output buffer: cbBuffer bytes are allocated but nothing is copied in.
        /// </summary>
        public MANAGED_SECURITY_BUFFER(uint cbBuffer, SECURITY_BUFFER_TYPE BufferType) {
            this.BufferType = BufferType;
            this.cbBuffer = cbBuffer;
            this.data = null;
        }
    }
    internal class SECURITY_IMPORTS {
        [DllImport("security.dll", EntryPoint="AcquireCredentialsHandle", CharSet=CharSet.Auto)]
        public static extern int AcquireCredentialsHandle(string pszPrincipal, string pszPackage, SECURITY_CREDENTIALS_USE fCredentialUse, IntPtr pvLogonId, IntPtr pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, IntPtr phCredential, out long ptsExpiry);
        [DllImport("security.dll", EntryPoint="FreeCredentialsHandle", CharSet=CharSet.Auto)]
        public static extern int FreeCredentialsHandle(IntPtr phCredential);
        [DllImport("security.dll", EntryPoint="AcceptSecurityContext", CharSet=CharSet.Auto)]
        public static extern int AcceptSecurityContext(IntPtr phCredential, IntPtr phContext, IntPtr pInput, ACCEPT_SECURITY_CONTEXT_REQUEST_ATTRIBUTES fContextReq, SECURITY_DATA_REPRESENTATION TargetDataRep, IntPtr phNewContext, IntPtr pOutput, out ACCEPT_SECURITY_CONTEXT_RETURN_ATTRIBUTES pfContextAttr, out long ptsExpiry);
        [DllImport("security.dll", EntryPoint="DeleteSecurityContext", CharSet=CharSet.Auto)]
        public static extern int DeleteSecurityContext(IntPtr phContext);
        [DllImport("security.dll", EntryPoint="ImpersonateSecurityContext", CharSet=CharSet.Auto)]
        public static extern int ImpersonateSecurityContext(IntPtr phContext);
        [DllImport("security.dll", EntryPoint="QuerySecurityPackageInfo", CharSet=CharSet.Auto)]
        public static extern int QuerySecurityPackageInfo(string pszPackageName, out IntPtr ppPackageInfo);
        [DllImport("security.dll", EntryPoint="FreeContextBuffer", CharSet=CharSet.Auto)]
        public static extern int FreeContextBuffer(IntPtr pvContextBuffer);
        [DllImport("security.dll", EntryPoint="QuerySecurityContextToken", CharSet=CharSet.Auto)]
        public static extern int QuerySecurityContextToken(IntPtr phContext, out IntPtr phToken);
        [DllImport("kernel32.dll", EntryPoint="CloseHandle", CharSet=CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);
        [DllImport("advapi32.dll", EntryPoint="GetTokenInformation", CharSet=CharSet.Auto)]
        public static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength, out uint ReturnLength);
        [DllImport("advapi32.dll", EntryPoint="LookupAccountSid", CharSet=CharSet.Auto)]
        public static extern bool LookupAccountSid(IntPtr lpSystemName, IntPtr lpSid, IntPtr lpName, ref uint cchName, IntPtr lpReferencedDomainName, ref uint cchReferencedDomainName, out uint peUse);
    }
#endif
    /// <summary>
    /// Owns one credential handle, one security context and one token. The _open flags record which
    /// of them SSPI actually created, because the handle memory is allocated before the call that
    /// fills it; release paths call SSPI only for live handles.
    /// </summary>
    public class SECURITY_SUPPORT_PROVIDER {
        private const int SECBUFFER_VERSION = 0;
        public bool credential_handle_open = false;
        public bool context_handle_open = false;
        public uint max_token;
        public bool token_unmanaged_open = false;
        public IntPtr credential_handle_unmanaged = IntPtr.Zero;
        public IntPtr context_handle_unmanaged = IntPtr.Zero;
        public IntPtr token_unmanaged = IntPtr.Zero;
        /// <summary>
        /// Zeroing through ref makes repeated frees harmless.
        /// </summary>
        private static void free_unmanaged_data(ref IntPtr unmanaged_data) {
            if (unmanaged_data != IntPtr.Zero) {
                try {
                    Marshal.FreeHGlobal(unmanaged_data);
                }
                catch {
                }
                finally {
                    unmanaged_data = IntPtr.Zero;
                }
            }
        }
        private static void alloc_unmanaged_data(ref IntPtr unmanaged_data, uint size_to_alloc) {
            // Any earlier block behind the pointer is released first, so reallocating never leaks
            // it.
            free_unmanaged_data(ref unmanaged_data);
            unmanaged_data = Marshal.AllocHGlobal((int)size_to_alloc);
        }
        private static void alloc_unmanaged_data_and_copy_structure(ref IntPtr unmanaged_data, object structure) {
            alloc_unmanaged_data(ref unmanaged_data, (uint)Marshal.SizeOf(structure.GetType()));
            try {
                // fDeleteOld is false because the target memory is freshly allocated and holds
                // nothing to release.
                Marshal.StructureToPtr(structure, unmanaged_data, false);
            }
            catch (Exception e) {
                free_unmanaged_data(ref unmanaged_data);
                throw e;
            }
        }
        private static void free_buffer_descriptor(ref IntPtr security_buffer_descriptor_unmanaged) {
            if (security_buffer_descriptor_unmanaged != IntPtr.Zero) {
                try {
                    SECURITY_BUFFER_DESCRIPTOR security_buffer_descriptor_managed = (SECURITY_BUFFER_DESCRIPTOR)Marshal.PtrToStructure(security_buffer_descriptor_unmanaged, typeof(SECURITY_BUFFER_DESCRIPTOR));
                    if (security_buffer_descriptor_managed.pBuffers != IntPtr.Zero) {
                        for (uint i = 0; i < security_buffer_descriptor_managed.cBuffers; i += 1) {
                            // Reads entry i at the same offset alloc_buffer_descriptor wrote it.
                            SECURITY_BUFFER security_buffer_managed = (SECURITY_BUFFER)Marshal.PtrToStructure((IntPtr)((uint)((int)(IntPtr)security_buffer_descriptor_managed.pBuffers + i * Marshal.SizeOf(typeof(SECURITY_BUFFER)))), typeof(SECURITY_BUFFER));
                            if (security_buffer_managed.pvBuffer != IntPtr.Zero) {
                                free_unmanaged_data(ref security_buffer_managed.pvBuffer);
                            }
                        }
                        // Each entry's pvBuffer is released before the array that holds the
                        // pointers.
                        free_unmanaged_data(ref security_buffer_descriptor_managed.pBuffers);
                    }
                    free_unmanaged_data(ref security_buffer_descriptor_unmanaged);
                    security_buffer_descriptor_unmanaged = IntPtr.Zero;
                }
                catch {
                }
            }
        }
        private static IntPtr alloc_buffer_descriptor(params MANAGED_SECURITY_BUFFER[] managed_security_buffers) {
            IntPtr security_buffer_descriptor_unmanaged = IntPtr.Zero;
            SECURITY_BUFFER_DESCRIPTOR security_buffer_descriptor_managed = new SECURITY_BUFFER_DESCRIPTOR();
            try {
                security_buffer_descriptor_managed.ulVersion = SECBUFFER_VERSION;
                security_buffer_descriptor_managed.cBuffers = (uint)managed_security_buffers.Length;
                // pBuffers must be allocated before the descriptor is copied out, so the unmanaged
                // copy carries the array pointer. The entries are written into that array
                // afterwards.
                alloc_unmanaged_data(ref security_buffer_descriptor_managed.pBuffers, (uint)(managed_security_buffers.Length * Marshal.SizeOf(typeof(SECURITY_BUFFER))));
                alloc_unmanaged_data_and_copy_structure(ref security_buffer_descriptor_unmanaged, security_buffer_descriptor_managed);
                for (int i = 0; i < managed_security_buffers.Length; i += 1) {
                    MANAGED_SECURITY_BUFFER managed_security_buffer = managed_security_buffers[i];
                    SECURITY_BUFFER security_buffer_managed = new SECURITY_BUFFER();
                    security_buffer_managed.BufferType = managed_security_buffer.BufferType;
                    security_buffer_managed.cbBuffer = managed_security_buffer.cbBuffer;
                    // Output buffers (data null) get cbBuffer bytes of unfilled memory for SSPI to
                    // write into.
                    alloc_unmanaged_data(ref security_buffer_managed.pvBuffer, security_buffer_managed.cbBuffer);
                    if (managed_security_buffer.data != null) {
                        Marshal.Copy(managed_security_buffer.data, 0, security_buffer_managed.pvBuffer, (int)managed_security_buffer.cbBuffer);
                    }
                    // Entry i lives at pBuffers + i * SizeOf(SECURITY_BUFFER), the same offset
                    // free_buffer_descriptor reads back.
                    Marshal.StructureToPtr(security_buffer_managed, (IntPtr)((uint)((int)(IntPtr)security_buffer_descriptor_managed.pBuffers + i * Marshal.SizeOf(typeof(SECURITY_BUFFER)))), false);
                }
            }
            catch (Exception e) {
                free_buffer_descriptor(ref security_buffer_descriptor_unmanaged);
                throw e;
            }
            return security_buffer_descriptor_unmanaged;
        }
        private void free_credentials_handle() {
            try {
                if (credential_handle_open) {
                    SECURITY_IMPORTS.FreeCredentialsHandle(this.credential_handle_unmanaged);
                }
            }
            catch {
            }
            finally {
                credential_handle_open = false;
                free_unmanaged_data(ref credential_handle_unmanaged);
            }
        }
        public void acquire_credentials_handle(String package) {
            long expiry;
            IntPtr package_info_unmanaged = IntPtr.Zero;
            try {
                alloc_unmanaged_data(ref credential_handle_unmanaged, (uint)Marshal.SizeOf(typeof(SECURITY_HANDLE)));
                // A status of 0 means success. On any other result nothing is thrown,
                // credential_handle_open stays false and max_token is left as it was.
                if (SECURITY_IMPORTS.AcquireCredentialsHandle(null, package, SECURITY_CREDENTIALS_USE.INBOUND, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, this.credential_handle_unmanaged, out expiry) == 0) {
                    credential_handle_open = true;
                    if (SECURITY_IMPORTS.QuerySecurityPackageInfo(package, out package_info_unmanaged) == 0) {
                        SECURITY_PACKAGE_INFO package_info_managed = (SECURITY_PACKAGE_INFO)Marshal.PtrToStructure(package_info_unmanaged, typeof(SECURITY_PACKAGE_INFO));
                        max_token = package_info_managed.cbMaxToken;
                    }
                    else {
                        // Fallback size for the output token buffer when the package size cannot
                        // be queried.
                        max_token = 1024;
                    }
                }
            }
            catch (Exception e) {
                free_credentials_handle();
                throw e;
            }
            finally {
                try {
                    if (package_info_unmanaged != IntPtr.Zero) {
                        // The package info block is allocated by SSPI, so it goes back through
                        // FreeContextBuffer, not FreeHGlobal.
                        SECURITY_IMPORTS.FreeContextBuffer(package_info_unmanaged);
                    }
                }
                catch {
                }
            }
        }
        private void free_security_context() {
            try {
                if (context_handle_open) {
                    SECURITY_IMPORTS.DeleteSecurityContext(this.context_handle_unmanaged);
                }
            }
            catch {
            }
            finally {
                context_handle_open = false;
                free_unmanaged_data(ref context_handle_unmanaged);
            }
        }
        public bool accept_security_context(byte[] in_data, out byte[] out_data) {
            long expiry;
            IntPtr in_buffer_descriptor_unmanaged = IntPtr.Zero;
            IntPtr out_buffer_descriptor_unmanaged = IntPtr.Zero;
            ACCEPT_SECURITY_CONTEXT_RETURN_ATTRIBUTES attributes;
            bool success = false;
            try {
                // Set first so every return, including a failed status, hands back a non-null
                // array.
                out_data = new byte[0];
                if (!context_handle_open) {
                    // The handle storage is allocated once and reused by later rounds of the same
                    // handshake.
                    alloc_unmanaged_data(ref context_handle_unmanaged, (uint)Marshal.SizeOf(typeof(SECURITY_HANDLE)));
                }
                in_buffer_descriptor_unmanaged = alloc_buffer_descriptor(new MANAGED_SECURITY_BUFFER(in_data, SECURITY_BUFFER_TYPE.TOKEN));
                out_buffer_descriptor_unmanaged = alloc_buffer_descriptor(new MANAGED_SECURITY_BUFFER(this.max_token, SECURITY_BUFFER_TYPE.TOKEN));
                int status;
                // The first round passes no existing context and lets SSPI fill
                // context_handle_unmanaged as the new context. Later rounds pass that handle as
                // the existing context and no new one. A non-negative status means either done (0)
                // or more rounds needed; a negative status returns false with empty out_data and
                // leaves the flags unchanged.
                if ((status = SECURITY_IMPORTS.AcceptSecurityContext(this.credential_handle_unmanaged, context_handle_open ? context_handle_unmanaged : IntPtr.Zero, in_buffer_descriptor_unmanaged, ACCEPT_SECURITY_CONTEXT_REQUEST_ATTRIBUTES.NONE, SECURITY_DATA_REPRESENTATION.NATIVE, context_handle_open ? IntPtr.Zero : context_handle_unmanaged, out_buffer_descriptor_unmanaged, out attributes, out expiry)) >= 0) {
                    context_handle_open = true;
                    SECURITY_BUFFER_DESCRIPTOR security_buffer_descriptor_managed = (SECURITY_BUFFER_DESCRIPTOR)Marshal.PtrToStructure(out_buffer_descriptor_unmanaged, typeof(SECURITY_BUFFER_DESCRIPTOR));
                    // Only the first output buffer is read. SSPI rewrites its cbBuffer to the
                    // number of bytes it actually produced, which may be zero.
                    SECURITY_BUFFER security_buffer_managed = (SECURITY_BUFFER)Marshal.PtrToStructure(security_buffer_descriptor_managed.pBuffers, typeof(SECURITY_BUFFER));
                    if (security_buffer_managed.cbBuffer > 0) {
                        out_data = new byte[security_buffer_managed.cbBuffer];
                        Marshal.Copy(security_buffer_managed.pvBuffer, out_data, 0, (int)security_buffer_managed.cbBuffer);
                    }
                    // Only a status of exactly 0 completes the login. Any other non-negative
                    // status still fills out_data with a token the client must receive before it
                    // sends its next one.
                    if (status == 0) {
                        success = true;
                    }
                }
            }
            catch (Exception e) {
                // Any exception tears down both the context and the credentials, so this provider
                // cannot take further rounds and needs a new acquire_credentials_handle.
                free_security_context();
                free_credentials_handle();
                throw e;
            }
            finally {
                // Both descriptors, and the token buffers we allocated inside them, are freed on
                // every path. SSPI was given no allocate flag, so these buffers belong to us and
                // not to SSPI.
                free_buffer_descriptor(ref out_buffer_descriptor_unmanaged);
                free_buffer_descriptor(ref in_buffer_descriptor_unmanaged);
            }
            return success;
        }
        public bool impersonate_security_context() {
            bool impersonating = false;
            try {
                // Returns false instead of throwing when there is no context or SSPI refuses.
                if (context_handle_open && SECURITY_IMPORTS.ImpersonateSecurityContext(this.context_handle_unmanaged) == 0) {
                    impersonating = true;
                }
            } catch (Exception) {
            }
            return impersonating;
        }
        public void get_user_info(out string user_name, out string domain_name) {
            user_name = String.Empty;
            domain_name = String.Empty;
            IntPtr user_name_unmanaged = IntPtr.Zero;
            IntPtr domain_name_unmanaged = IntPtr.Zero;
            IntPtr user_info_unmanaged = IntPtr.Zero;
            try {
                if (!context_handle_open) {
                    // An unfinished handshake also sets context_handle_open; in that case
                    // QuerySecurityContextToken fails and this throws.
                    throw new Exception("Context handle not open");
                }
                if (SECURITY_IMPORTS.QuerySecurityContextToken(context_handle_unmanaged, out token_unmanaged) != 0) {
                    throw new Exception("QuerySecurityContextToken error");
                }
                // The token stays open for GetUserToken and is closed only by
                // free_security_support_provider.
                token_unmanaged_open = true;
                uint return_length = 0;
                // This sizing call with no buffer only fills return_length, so its result is
                // ignored.
                SECURITY_IMPORTS.GetTokenInformation(token_unmanaged, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, 0, out return_length);
                alloc_unmanaged_data(ref user_info_unmanaged, return_length);
                if (!SECURITY_IMPORTS.GetTokenInformation(token_unmanaged, TOKEN_INFORMATION_CLASS.TokenUser, user_info_unmanaged, return_length, out return_length)) {
                    throw new Exception("GetTokenInformation error");
                }
                uint cchName = 0, cchReferencedDomainName = 0, peUse;
                TOKEN_USER token_user = (TOKEN_USER)Marshal.PtrToStructure(user_info_unmanaged, typeof(TOKEN_USER));
                // This sizing call fails by design and only reports the lengths. The counts are in
                // characters including the terminator, hence the scaling by SystemDefaultCharSize:
                // with 2-byte characters, cchName 6 means 12 bytes.
                SECURITY_IMPORTS.LookupAccountSid(IntPtr.Zero, token_user.User.Sid, IntPtr.Zero, ref cchName, IntPtr.Zero, ref cchReferencedDomainName, out peUse);
                alloc_unmanaged_data(ref user_name_unmanaged, cchName * (uint)Marshal.SystemDefaultCharSize);
                alloc_unmanaged_data(ref domain_name_unmanaged, cchReferencedDomainName * (uint)Marshal.SystemDefaultCharSize);
                if (!SECURITY_IMPORTS.LookupAccountSid(IntPtr.Zero, token_user.User.Sid, user_name_unmanaged, ref cchName, domain_name_unmanaged, ref cchReferencedDomainName, out peUse)) {
                    throw new Exception("LookupAccountSid error");
                }
                user_name = Marshal.PtrToStringAuto(user_name_unmanaged);
                domain_name = Marshal.PtrToStringAuto(domain_name_unmanaged);
            }
            finally {
                free_unmanaged_data(ref domain_name_unmanaged);
                free_unmanaged_data(ref user_name_unmanaged);
                free_unmanaged_data(ref user_info_unmanaged);
            }
        }
        public void free_security_support_provider() {
            // The token is closed before the context it came from is deleted.
            if (token_unmanaged_open) {
                SECURITY_IMPORTS.CloseHandle(token_unmanaged);
            }
            free_security_context();
            free_credentials_handle();
        }
    }
} // namespace
namespace TalriVia {
    using System;
    using System.Net;
    using System.IO;
    using System.Runtime.Remoting;
    public abstract class FB_MARSHAL_BY_REF_OBJECT : MarshalByRefObject, System.IDisposable {
        private bool _disposed = false;
        /// <summary>
        /// A null lease never expires, so the remoting proxy held by the hosted side stays valid
        /// until Dispose. It is sealed so subclasses cannot shorten it.
        /// </summary>
        public sealed override object InitializeLifetimeService() {
            return null;
        }
        private void Disconnect() {
            RemotingServices.Disconnect(this);
        }
        protected virtual void Dispose(bool disposing) {
            if (this._disposed) {
                return;
            }
            // With no lease expiry, Disconnect is the only thing that unregisters the object from
            // remoting.
            this.Disconnect();
            this._disposed = true;
        }
        public void Dispose() {
            GC.SuppressFinalize(this);
            this.Dispose(true);
        }
        ~FB_MARSHAL_BY_REF_OBJECT() {
            this.Dispose(false);
        }
    }
    public class FB_ASP_NET_HOST_REQUEST_CALLBACK : FB_MARSHAL_BY_REF_OBJECT {
        public _FB_HTTP_REQUEST http_request;
        public _FB_HTTP_CONNECTION http_connection;
        
        public IntPtr GetUserToken() {
			// Zero unless get_user_info has opened a token. The handle stays owned by the
			// connection's provider, which closes it.
			if (this.http_connection.ssp != null && this.http_connection.ssp.token_unmanaged_open) {
				return (this.http_connection.ssp.token_unmanaged);
			} else {
				return (IntPtr.Zero);
			}
		}
        
        public String GetUriPath() {
            return (this.http_request.uri_path);
        }
        
        public String GetQueryString() {
            return (this.http_request.query_string);
        }
        
        public byte[] GetQueryStringRawBytes() {
            return (this.http_request.query_string_raw_bytes);
        }
        
        public String GetRawUrl() {
            return (this.http_request.raw_url);
        }
        
        public String GetHttpVerbName() {
            return (this.http_request.http_verb_name);
        }
        
        public String GetHttpVersion() {
            return (this.http_request.http_version);
        }
        
        public string GetRemoteAddress() {
            return (this.http_connection.remote_address);
        }
        
        public int GetRemotePort() {
            return (this.http_connection.remote_port);
        }
        
        public string GetLocalAddress() {
            return (this.http_connection.local_address);
        }
        
        public int GetLocalPort() {
            return (this.http_connection.local_port);
        }
        
        public String GetFilePath() {
            return (this.http_request.file_path);
        }
        
		public String GetFilePathTranslated() {
			return(this.http_request.file_path_translated);
		}
		
		public String GetPathInfo() {
			return(this.http_request.path_info);
		}
		
		public String GetAppPath() {
			return(this.http_request.app_path);
		}
		
		public String GetAppPathTranslated() {
			return(this.http_request.app_path_translated);
		}
		
        public byte[] input_stream_read(int size) {
            return (this.http_connection.input_stream.read(size));
        }
        
        public String GetKnownRequestHeader(int index) {
            return (this.http_request.known_request_headers[index]);
        }
        
        public String GetUnknownRequestHeader(String name) {
            for (int i = 0, count_string_pairs = this.http_request.unknown_request_headers.Length; i < count_string_pairs; i += 1) {
                // Header names match case-insensitively; with duplicates the first wins, and null
                // means absent.
                if (String.Compare(name, this.http_request.unknown_request_headers[i][0], true, System.Globalization.CultureInfo.InvariantCulture) == 0) {
                    return (this.http_request.unknown_request_headers[i][1]);
                }
            }
            return (null);
        }
        
        public String[][] GetUnknownRequestHeaders() {
            return (this.http_request.unknown_request_headers);
        }

        /// <summary>
        /// Names not handled here yield an empty string, not null.
        /// </summary>
        public string GetServerVariable(string name) {
            string value = String.Empty;
            switch (name) {
            case "SERVER_PROTOCOL":
                value = this.http_request.http_version;
                break;
            case "SERVER_SOFTWARE":
                value = "TalriVia HttpService/1.0";
                break;
            case "LOGON_USER":
                // Reported as "user/domain", and left empty for connections with no login.
                if (this.http_connection.user_name != String.Empty) {
                    value = String.Format("{0}/{1}", this.http_connection.user_name, this.http_connection.domain_name);
                }
                break;
            }
			return (value);
		}

		public String MapPath(String path) {
			String mapped_path = this.http_request.map_path(path);
			return (mapped_path);
		}
		
		public bool IsClientConnected() {
			return (this.http_connection.check_connected());
		}
		
		public void CloseConnection() {
			this.http_connection.close();
		}
		
		public void http_connection_write_headers(int response_status, string response_headers) {
			this.http_connection.write_headers(response_status, response_headers);
		}
		
		public void http_connection_send(byte[] bytes) {
			this.http_connection.send(bytes);
		}
		
		public void http_connection_output_stream_flush() {
			this.http_connection.output_stream.Flush();
		}
		
		public void http_request_flush_response() {
			this.http_request.flush_response();
		}
    }
#if HTTP_OLDER_GENERATION // the older copy of FB_VIRTUAL_FOLDER.cs (README)
    public class FB_VIRTUAL_FOLDER {
        public String virtual_path = "/";
        public String physical_path = String.Empty;
        public String default_documents = String.Empty;
        public bool allow_browsing = false;
        public String allow_extensions = String.Empty;
        public String deny_extensions = String.Empty;
        public String asp_net_extensions = String.Empty;
        public FB_IP_FILTER ip_filter = null;
        public bool dont_inherit_default_documents = false;
        public bool dont_inherit_allow_extensions = false;
        public bool dont_inherit_deny_extensions = false;
        public bool dont_inherit_asp_net_extensions = false;
        public bool dont_inherit_ip_filter = false;
        public String security_packages = String.Empty;
        public bool dont_inherit_security_packages = false;
        public String external_processor_name = String.Empty;
        public String proxy_server_ipc_base_name = String.Empty;
        private FB_WEB_APP _parent_web_app = null;
        internal FB_WEB_SERVER_INTERFACE web_server = null;
        internal FB_WEB_EXTERNAL_PROCESSOR external_processor;
        
        private String _normalized_virtual_path;
        
        private System.Collections.Generic.List<String> default_document_list;
        private System.Collections.Generic.List<String> allow_extension_list;
        private System.Collections.Generic.List<String> deny_extension_list;
        private System.Collections.Generic.List<String> asp_net_extension_list;
        private String _security_packages_www_authenticate = null;
        
        public FB_WEB_APP parent_web_app {
            get {
                return (_parent_web_app);
            }
        }
        
        public String normalized_virtual_path {
            get {
                return (_normalized_virtual_path);
            }
        }
        
        /// <summary>
        /// The folder's own value wins. Null means inherit from the parent unless inheritance is
        /// off, and null is also returned when nothing is configured.
        /// </summary>
        public String security_packages_www_authenticate {
            get {
                if (this._security_packages_www_authenticate != null) {
                    return (this._security_packages_www_authenticate);
                } else if (!this.dont_inherit_security_packages && this._parent_web_app != null) {
                    return (this._parent_web_app.security_packages_www_authenticate);
                }
                return (null);
            }
        }

        public void init(FB_WEB_SERVER_INTERFACE web_server, FB_WEB_APP parent_web_app) {
            this.web_server = web_server;
            this._parent_web_app = parent_web_app;
            // Strips a trailing slash except on the root: "/App/" becomes "/App".
            if (this.virtual_path.EndsWith("/") && this.virtual_path != "/") {
                this.virtual_path = this.virtual_path.Substring(0, this.virtual_path.Length - 1);
            }
            // The normalized form is lower-case with exactly one trailing slash: "/App" becomes
            // "/app/" and "/" stays "/".
            this._normalized_virtual_path = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower((this.virtual_path.EndsWith("/") ? this.virtual_path : (this.virtual_path + "/")));
            if (!this.physical_path.EndsWith("\\")) {
                this.physical_path += "\\";
            }
            // Lists are lower-cased here, so lookups only match lower-case input.
            this.default_documents = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower(this.default_documents);
            // Left unsorted because list order is the lookup priority.
            this.default_document_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(this.default_documents);
            this.allow_extensions = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower(this.allow_extensions);
            // Sorting is required for BinarySearch in the is_*_extension checks, and both use the
            // default string comparer. A null list means none configured and defers to the parent.
            if ((this.allow_extension_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(this.allow_extensions)) != null) {
                this.allow_extension_list.Sort();
            }
            this.deny_extensions = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower(this.deny_extensions);
            if ((this.deny_extension_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(this.deny_extensions)) != null) {
                this.deny_extension_list.Sort();
            }
            this.asp_net_extensions = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToLower(this.asp_net_extensions);
            if ((this.asp_net_extension_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(this.asp_net_extensions)) != null) {
                this.asp_net_extension_list.Sort();
            }
            FB_IP_FILTER.init(this.ip_filter);
            System.Collections.Generic.List<String> security_packages_list;
            if ((security_packages_list = FB_WEB_UTILS.build_array_list_from_comma_delimited_string(this.security_packages)) != null) {
                this._security_packages_www_authenticate = String.Empty;
                foreach (String security_package in security_packages_list) {
                    // Builds one header line per package, each ending in CRLF: "Negotiate,NTLM"
                    // gives two lines.
                    this._security_packages_www_authenticate += String.Format("{0}: {1}\r\n", System.Web.HttpWorkerRequest.GetKnownResponseHeaderName(29), security_package);
                }
            } else {
                this._security_packages_www_authenticate = null;
            }
            if (!String.IsNullOrEmpty(this.external_processor_name)) {
                if (this.external_processor_name.IndexOfAny(new char[] { '/', '\\' }) < 0) {
                    string working_directory;
                    working_directory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                    if (working_directory.StartsWith("FILE:\\", StringComparison.InvariantCultureIgnoreCase)) {
                        working_directory = working_directory.Substring(6);
                    }
                    this.external_processor_name = Path.Combine(working_directory, this.external_processor_name);
                }
                System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(this.external_processor_name);

                FB_WEB_EXTERNAL_PROCESSOR fb_web_external_processor = null;
                foreach (Type type in assembly.GetExportedTypes()) {
                    // Only classes deriving directly from FB_WEB_EXTERNAL_PROCESSOR qualify, and
                    // the first exported match wins. It must have a public parameterless
                    // constructor.
                    if (type.IsClass && type.BaseType == typeof(FB_WEB_EXTERNAL_PROCESSOR)) {
                        fb_web_external_processor = (FB_WEB_EXTERNAL_PROCESSOR)type.GetConstructor(Type.EmptyTypes).Invoke(null);
                        System.Collections.Generic.Dictionary<string, object> _args = null;
                        // startup receives null arguments when no IPC base name is set.
                        if (!String.IsNullOrEmpty(this.proxy_server_ipc_base_name)) {
                            _args = new System.Collections.Generic.Dictionary<string, object>();
                            _args.Add("IpcBaseName", this.proxy_server_ipc_base_name);
                        }
                        fb_web_external_processor.startup(_args);
                        break;
                    }
                }
                if ((this.external_processor = fb_web_external_processor) == null) {
                    throw (new Exception(String.Format("The specified external processor '{0}' does not contain a public implementation of {1}", this.external_processor_name, typeof(FB_WEB_EXTERNAL_PROCESSOR))));
                }
            }
        }
        
        /// <summary>
        /// Returns the first configured document that exists in file_path, then asks the parent
        /// unless inheritance is off. Null means none found.
        /// </summary>
        public String get_default_document(String file_path) {
            if (this.default_document_list != null) {
                foreach (String default_document in this.default_document_list) {
                    if (File.Exists(file_path + "\\" + default_document)) {
                        return (default_document);
                    }
                }
            }
            if (!this.dont_inherit_default_documents && this._parent_web_app != null) {
                return (this._parent_web_app.get_default_document(file_path));
            }
            return (null);
        }
        
        /// <summary>
        /// A type match in this folder's own list always allows the type. Otherwise, when
        /// inheriting, a parent rejection denies it. Otherwise having an own list makes it a
        /// whitelist. For example, with an own list of "aspx,htm" and no parent, "txt" is refused;
        /// with no list anywhere, everything is allowed.
        /// </summary>
        public bool is_allow_extension(String extension) {
            if (this.allow_extension_list != null && this.allow_extension_list.BinarySearch(extension) >= 0) {
                return (true);
            } else if (!this.dont_inherit_allow_extensions && this._parent_web_app != null && !this._parent_web_app.is_allow_extension(extension)) {
                return (false);
            } else if (this.allow_extension_list != null) {
                return (false);
            } else {
                return (true);
            }
        }
        
        /// <summary>
        /// Denied if this folder's list or, when inheriting, any ancestor's list names the type.
        /// </summary>
        public bool is_deny_extension(String extension) {
            if (this.deny_extension_list != null && this.deny_extension_list.BinarySearch(extension) >= 0) {
                return (true);
            } else if (!this.dont_inherit_deny_extensions && this._parent_web_app != null && this._parent_web_app.is_deny_extension(extension)) {
                return (true);
            } else {
                return (false);
            }
        }
        
        public bool is_asp_net_extension(String extension) {
            if (this.asp_net_extension_list != null && this.asp_net_extension_list.BinarySearch(extension) >= 0) {
                return (true);
            } else if (!this.dont_inherit_asp_net_extensions && this._parent_web_app != null && this._parent_web_app.is_asp_net_extension(extension)) {
                return (true);
            } else {
                return (false);
            }
        }
        
        public bool is_ip_address_allowed(String remote_address) {
            // Both this folder's filter and, when inheriting, the parent's must allow the address.
            // IPAddress.Parse throws on a malformed remote_address.
            if (this.ip_filter != null && !this.ip_filter.is_ip_address_allowed(System.Net.IPAddress.Parse(remote_address).GetAddressBytes())) {
                return (false);
            } else if (!this.dont_inherit_ip_filter && this._parent_web_app != null && !this._parent_web_app.is_ip_address_allowed(remote_address)) {
                return (false);
            } else {
                return (true);
            }
        }
    }
#endif
}
