using System;
using System.Runtime.InteropServices;

namespace TalriVia {
    // The SSPI and token layouts SECURITY_IMPORTS and SECURITY_SUPPORT_PROVIDER pass to
    // security.dll and advapi32.dll.

    internal enum SECURITY_BUFFER_TYPE : uint {
        EMPTY = 0,
        DATA = 1,
        TOKEN = 2,
    }

    internal enum SECURITY_CREDENTIALS_USE : uint {
        INBOUND = 1,
        OUTBOUND = 2,
        BOTH = 3,
    }

    [Flags]
    internal enum ACCEPT_SECURITY_CONTEXT_REQUEST_ATTRIBUTES : uint {
        NONE = 0,
    }

    [Flags]
    internal enum ACCEPT_SECURITY_CONTEXT_RETURN_ATTRIBUTES : uint {
        NONE = 0,
    }

    internal enum SECURITY_DATA_REPRESENTATION : uint {
        NETWORK = 0x00,
        NATIVE = 0x10,
    }

    internal enum TOKEN_INFORMATION_CLASS {
        TokenUser = 1,
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_HANDLE {
        public IntPtr dwLower;
        public IntPtr dwUpper;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_BUFFER {
        public uint cbBuffer;
        public SECURITY_BUFFER_TYPE BufferType;
        public IntPtr pvBuffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_BUFFER_DESCRIPTOR {
        public uint ulVersion;
        public uint cBuffers;
        public IntPtr pBuffers;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SECURITY_PACKAGE_INFO {
        public uint fCapabilities;
        public ushort wVersion;
        public ushort wRPCID;
        public uint cbMaxToken;
        public IntPtr Name;
        public IntPtr Comment;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SID_AND_ATTRIBUTES {
        public IntPtr Sid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TOKEN_USER {
        public SID_AND_ATTRIBUTES User;
    }
}
