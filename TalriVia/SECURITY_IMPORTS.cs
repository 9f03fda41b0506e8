/*
 * Declares P/Invoke entry points into Windows SSPI (security.dll), kernel32 and advapi32 for
 * server-side authentication: acquire credentials, accept a client's security context, then take
 * its token or impersonate it and look up the account. MANAGED_SECURITY_BUFFER holds a buffer's
 * byte count, type and optional data in managed form. Each import returns the native status or
 * BOOL unchanged, and every handle obtained must be released with the matching free, delete or
 * close call.
 */
using System;
using System.Runtime.InteropServices;

namespace TalriVia {
    internal struct MANAGED_SECURITY_BUFFER {
        public uint cbBuffer;
        public SECURITY_BUFFER_TYPE BufferType;
        public byte[] data;

        /// <summary>
        /// Sizes the buffer from the given bytes, so cbBuffer equals data.Length at construction;
        /// data must not be null.
        /// </summary>
        public MANAGED_SECURITY_BUFFER(byte[] data, SECURITY_BUFFER_TYPE BufferType) {
            this.BufferType = BufferType;
            this.cbBuffer = (uint)data.Length;
            this.data = data;
        }

        /// <summary>
        /// Reserves only a size with no data, as for a buffer the native side is to fill.
        /// </summary>
        public MANAGED_SECURITY_BUFFER(uint cbBuffer, SECURITY_BUFFER_TYPE BufferType) {
            this.BufferType = BufferType;
            this.cbBuffer = cbBuffer;
            this.data = null;
        }
    }

    internal class SECURITY_IMPORTS {
        /// <summary>
        /// phCredential must point to memory the caller has allocated, where the new handle is
        /// written; the handle is released with FreeCredentialsHandle.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Auto)]
        public static extern int AcquireCredentialsHandle([MarshalAs(UnmanagedType.LPTStr)] string pszPrincipal,	// Name of principal
		                                                  [MarshalAs(UnmanagedType.LPTStr)] string pszPackage,		// Name of package
		                                                  SECURITY_CREDENTIALS_USE fCredentialUse,		// Flags indicating use
		                                                  IntPtr pvLogonId,		// Pointer to logon ID
		                                                  IntPtr pAuthData,		// Package specific data
		                                                  IntPtr pGetKeyFn,		// Pointer to GetKey() func
		                                                  IntPtr pvGetKeyArgument,		// Value to pass to GetKey()
		                                                  IntPtr phCredential,		// (out) Cred Handle
		                                                  out Int64 ptsExpiry		// (out) Lifetime (optional)
             );

        [DllImport("security.dll", CharSet = CharSet.Auto)]
        public static extern int FreeCredentialsHandle(IntPtr phCredential);

        /// <summary>
        /// Performs the server step of the handshake. phContext is IntPtr.Zero on the first call
        /// and the existing context afterwards, pInput and pOutput point to native buffer
        /// descriptors, and the returned status tells whether more rounds are needed.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Auto)]
        public static extern int AcceptSecurityContext(
		                                                IntPtr phCredential,		// Cred to base context
		                                                IntPtr phContext,		// Existing context (OPT)
		                                                IntPtr pInput,		// Input buffer
		                                                ACCEPT_SECURITY_CONTEXT_REQUEST_ATTRIBUTES fContextReq,		// Requested Context Attributes
		                                                SECURITY_DATA_REPRESENTATION TargetDataRep,		// Target Data Rep.
		                                                IntPtr phNewContext,		// (out) New Contxt handle
		                                                IntPtr pOutput,			// (out) Output buffer
		                                                out ACCEPT_SECURITY_CONTEXT_RETURN_ATTRIBUTES pfContextAttr,		// (out) context attributes
		                                                out Int64 ptsExpiry		// (out) Lifetime (optional)
		                                               );

        [DllImport("security.dll", CharSet = CharSet.Auto)]
        public static extern int DeleteSecurityContext(IntPtr phContext);

        [DllImport("security.dll", CharSet = CharSet.Auto)]
        public static extern int ImpersonateSecurityContext(IntPtr phContext);

        /// <summary>
        /// The security package allocates the info block, and it must be freed with
        /// FreeContextBuffer.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Auto)]
        public static extern int QuerySecurityPackageInfo([MarshalAs(UnmanagedType.LPTStr)] string pszPackageName, out IntPtr ppPackageInfo);

        [DllImport("security.dll", CharSet = CharSet.Auto)]
        public static extern int FreeContextBuffer(IntPtr pvContextBuffer);

        /// <summary>
        /// The returned token handle is released with CloseHandle.
        /// </summary>
        [DllImport("security.dll", CharSet = CharSet.Auto)]
        public static extern int QuerySecurityContextToken(IntPtr phContext, out IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// ReturnLength reports the size needed, so a call with a buffer that is too small can be
        /// followed by one with a buffer of that size.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern bool GetTokenInformation(
		                                               IntPtr TokenHandle,
		                                               TOKEN_INFORMATION_CLASS TokenInformationClass,
		                                               IntPtr TokenInformation,
		                                               uint TokenInformationLength,
		                                               out uint ReturnLength
		                                              );

        /// <summary>
        /// cchName and cchReferencedDomainName pass in the buffer sizes in characters and come back
        /// holding the lengths written or needed.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern bool LookupAccountSid(
		                                           IntPtr lpSystemName,
		                                           IntPtr lpSid,
		                                           IntPtr lpName,
		                                           ref uint cchName,
		                                           IntPtr lpReferencedDomainName,
		                                           ref uint cchReferencedDomainName,
		                                           out uint peUse
		                                          );
    }
}
