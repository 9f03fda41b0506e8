/*
 * Reads and rewrites the configuration of a Windows service on the local machine through the
 * advapi32 service control manager functions. GetServiceInfo opens the service control manager and
 * then the named service for query access. It asks QueryServiceConfig for the buffer size it
 * needs, reads the configuration into unmanaged memory and copies it into a managed ServiceInfo.
 * ChangeAccount first reads that configuration, then reopens the service with change access and
 * writes the same settings back with the new account name and password.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TalriVia.SharedUtility {
    public class ServiceConfigurator {
        /// <summary>
        /// Access mask for OpenSCManager; GENERIC_ALL asks for full access to the service control
        /// manager.
        /// </summary>
        private enum SCManagerAccess {
            GENERIC_ALL = 0x10000000
        }

        /// <summary>
        /// Rights passed to OpenService: query access for reading the configuration, change access
        /// for rewriting it.
        /// </summary>
        private enum ServiceAccess {
            QUERY_CONFIG = 0x00000001,
            CHANGE_CONFIG = 0x00000002
        }

        private const int SERVICE_NO_CHANGE = 0xffff;
        /// <summary>
        /// Managed copy of a service configuration whose strings have already been copied out of
        /// unmanaged memory, so it stays valid after that buffer is freed.
        /// </summary>
        public struct ServiceInfo {
            public int serviceType;
            public int startType;
            public int errorControl;
            public string binaryPathName;
            public string loadOrderGroup;
            public int tagID;
            public string dependencies;
            public string startName;
            public string displayName;
        };

        /// <summary>
        /// Sequential layout matching the fixed part of the buffer QueryServiceConfig fills; each
        /// IntPtr field points at a string stored later in that same buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct QueryServiceConfigStruct {
            public int serviceType;
            public int startType;
            public int errorControl;
            public System.IntPtr binaryPathName;
            public System.IntPtr loadOrderGroup;
            public int tagID;
            public System.IntPtr dependencies;
            public System.IntPtr startName;
            public System.IntPtr displayName;
        };

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern System.IntPtr OpenSCManager([MarshalAs(UnmanagedType.LPTStr)] string machineName,  [MarshalAs(UnmanagedType.LPTStr)] string databaseName, int desiredAccess);
        [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern System.IntPtr OpenService(System.IntPtr scManager, [MarshalAs(UnmanagedType.LPTStr)] string serviceName, int desiredAccess);
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int ChangeServiceConfig(System.IntPtr service, int serviceType,
                                       int startType, int errorControl, [MarshalAs(UnmanagedType.LPTStr)] string binaryPathName,
                                       [MarshalAs(UnmanagedType.LPTStr)] string loadOrderGroup, System.IntPtr tagID,
                                       [MarshalAs(UnmanagedType.LPTStr)] string dependencies, [MarshalAs(UnmanagedType.LPTStr)] string startName,
                                       [MarshalAs(UnmanagedType.LPTStr)] string password, [MarshalAs(UnmanagedType.LPTStr)] string displayName);

        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int QueryServiceConfig(System.IntPtr service, System.IntPtr queryServiceConfig, int bufferSize, ref int bytesNeeded);

        public static ServiceConfigurator.ServiceInfo GetServiceInfo(string ServiceName) {
            // An empty name is rejected here, while a null name fails on the Equals call itself
            // with a NullReferenceException.
            if (ServiceName.Equals(""))
                throw new System.NullReferenceException("ServiceName must contain a valid service name.");

            // "." names the local machine and a null database name opens the default service
            // database.
            System.IntPtr scm = ServiceConfigurator.OpenSCManager(".", null, (int)ServiceConfigurator.SCManagerAccess.GENERIC_ALL);

            // Open the service control manager
            if (scm == System.IntPtr.Zero) {
                // The parameterless Win32Exception takes its code from the last Win32 error, which
                // SetLastError = true on the imports preserves.
                throw new Win32Exception();
            }

            // Open the configured service
            System.IntPtr service = ServiceConfigurator.OpenService(scm, ServiceName, (int)ServiceConfigurator.ServiceAccess.QUERY_CONFIG);

            // Unlike the other failures, failing to open the service raises a
            // NullReferenceException that carries no Win32 error code.
            if (service == System.IntPtr.Zero) {
                throw new System.NullReferenceException();
            }
            // The starting value does not matter, because the first QueryServiceConfig call
            // overwrites it with the size it needs.
            int bytesNeeded = 5;
            ServiceConfigurator.QueryServiceConfigStruct qSvc = new ServiceConfigurator.QueryServiceConfigStruct();
            System.IntPtr zero = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(0);

            // A call with a zero-length buffer fails and reports the required size in bytesNeeded;
            // the failure is only treated as an error when that size comes back as 0.
            int ret = ServiceConfigurator.QueryServiceConfig(service, zero, 0, ref bytesNeeded);

            if (ret == 0 && bytesNeeded == 0) {
                throw new Win32Exception();
            }
            // The buffer is allocated at exactly the reported size and the second call fills it.
            zero = Marshal.AllocCoTaskMem(bytesNeeded);
            ret = ServiceConfigurator.QueryServiceConfig(service, zero, bytesNeeded, ref bytesNeeded);

            if (ret == 0)
                throw new Win32Exception();

            qSvc.binaryPathName = System.IntPtr.Zero;
            qSvc.dependencies = System.IntPtr.Zero;
            qSvc.displayName = System.IntPtr.Zero;
            qSvc.loadOrderGroup = System.IntPtr.Zero;
            qSvc.startName = System.IntPtr.Zero;

            // Copies only the fixed-size header; the string pointers it holds still point into the
            // unmanaged buffer.
            qSvc = (ServiceConfigurator.QueryServiceConfigStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(zero, typeof(ServiceConfigurator.QueryServiceConfigStruct));


            ServiceConfigurator.ServiceInfo svcInfo = new ServiceConfigurator.ServiceInfo();
            // PtrToStringAuto stops at the first null character, so a list of names separated by
            // nulls yields only its first entry.
            svcInfo.binaryPathName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(qSvc.binaryPathName);
            svcInfo.dependencies = System.Runtime.InteropServices.Marshal.PtrToStringAuto(qSvc.dependencies);
            svcInfo.displayName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(qSvc.displayName);
            svcInfo.loadOrderGroup = System.Runtime.InteropServices.Marshal.PtrToStringAuto(qSvc.loadOrderGroup);
            svcInfo.startName = System.Runtime.InteropServices.Marshal.PtrToStringAuto(qSvc.startName);
            svcInfo.errorControl = qSvc.errorControl;
            svcInfo.serviceType = qSvc.serviceType;
            svcInfo.startType = qSvc.startType;
            svcInfo.tagID = qSvc.tagID;

            // The buffer can only be freed here, after every string has been copied out, because
            // the pointers in qSvc point into it.
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(zero);
            return svcInfo;
        }

        public static void ChangeAccount(string ServiceName, string Username, string Password) {
            // The current configuration is read first so that every setting other than the account
            // can be passed back unchanged.
            ServiceConfigurator.ServiceInfo svcInfo = GetServiceInfo(ServiceName);

            System.IntPtr scm = ServiceConfigurator.OpenSCManager(".", null, (int)ServiceConfigurator.SCManagerAccess.GENERIC_ALL);
            // Open SCM
            if (scm == System.IntPtr.Zero) {
                throw new Win32Exception();
            }

            // ChangeServiceConfig needs a handle opened with change rights, so the service is
            // opened again rather than reusing the query handle.
            System.IntPtr service = ServiceConfigurator.OpenService(scm, ServiceName, (int)ServiceConfigurator.ServiceAccess.CHANGE_CONFIG);
            // Open Service
            if (service == System.IntPtr.Zero) {
                throw new Win32Exception();
            }
            
            // Passing IntPtr.Zero for the tag means no tag value is returned. The current binary
            // path, group and display name are written back as read; null leaves the dependencies,
            // a list that svcInfo holds only the first of, unchanged.
            int retval = ServiceConfigurator.ChangeServiceConfig(service, svcInfo.serviceType, svcInfo.startType, svcInfo.errorControl, svcInfo.binaryPathName,
                                                                 svcInfo.loadOrderGroup, System.IntPtr.Zero, null, Username, Password, svcInfo.displayName);
            // A return of zero means the change failed; the Win32 error code is reported through
            // the exception.
            if (retval == 0) {
                throw new Win32Exception();
            }
        }
    }
}
