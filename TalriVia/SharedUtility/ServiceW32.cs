/*
 * Adds extension methods on ServiceController that read and change a Windows service's start mode
 * through advapi32 calls on the controller's service handle. GetStartMode asks QueryServiceConfig
 * for the buffer size it needs, calls it again with a buffer of that size, and copies the
 * resulting structure into a ServiceInfo before returning only the start type. SetStartMode calls
 * ChangeServiceConfig with SERVICE_NO_CHANGE or null for every setting except the start type. Both
 * methods throw when the native call reports failure.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Principal;
using System.ServiceProcess;


namespace TalriVia.SharedUtility
{
    public static class ServiceW32
    {

        #region Windows Interop

        private enum SCManagerAccess
        {
            /// <summary>
            /// Includes STANDARD_RIGHTS_REQUIRED, in addition to all access 
            /// rights in this table.
            /// </summary>
            GENERIC_ALL = 0x10000000,
        }

        ///<summary>
        /// Service Access Rights
        ///</summary>
        private enum ServiceAccess
        {
            /// <summary>
            /// Required to call the QueryServiceConfig and 
            /// QueryServiceConfig2 functions to query the service 
            /// configuration.
            /// </summary>
            QUERY_CONFIG = 0x00000001,
            /// <summary>
            /// Required to call the ChangeServiceConfig or 
            /// ChangeServiceConfig2 function to change the service 
            /// configuration. Because this grants the caller the right 
            /// to change the executable file that the system runs, it 
            /// should be granted only to administrators.
            /// </summary>
            CHANGE_CONFIG = 0x0002,
        }

        /// <summary>
        /// Null strings and IntPtr.Zero leave those settings unchanged; the numeric settings use
        /// SERVICE_NO_CHANGE instead.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfig(
            IntPtr hService,
            uint nServiceType,
            uint nStartType,
            uint nErrorControl,
            String lpBinaryPathName,
            String lpLoadOrderGroup,
            IntPtr lpdwTagId,
            [In] char[] lpDependencies,
            String lpServiceStartName,
            String lpPassword,
            String lpDisplayName);

        /// <summary>
        /// Returns nonzero on success. With a zero-size buffer it fails and writes the required
        /// size into bytesNeeded.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int QueryServiceConfig(
            IntPtr service,
            IntPtr queryServiceConfig,
            int bufferSize,
            ref int bytesNeeded);

        /// <summary>
        /// Field order and types mirror the native structure so Marshal.PtrToStructure can copy it;
        /// the IntPtr fields point at strings in unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private struct QueryServiceConfigStruct
        {
            public int serviceType;
            public int startType;
            public int errorControl;
            public IntPtr binaryPathName;
            public IntPtr loadOrderGroup;
            public int tagID;
            public IntPtr dependencies;
            public IntPtr startName;
            public IntPtr displayName;
        }
        #endregion


        /// <summary>
        /// Managed copy of the service configuration, with the strings already converted.
        /// </summary>
        public struct ServiceInfo
        {
            public int serviceType;
            public int startType;
            public int errorControl;
            public string binaryPathName;
            public string loadOrderGroup;
            public int tagID;
            public string dependencies;
            public string startName;
            public string displayName;
        }

        /// <summary>
        /// 0xFFFFFFFF tells ChangeServiceConfig to keep a numeric setting as it is.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        private const uint SERVICE_QUERY_CONFIG = 0x00000001;
        private const uint SERVICE_CHANGE_CONFIG = 0x00000002;
        private const uint SC_MANAGER_ALL_ACCESS = 0x000F003F;

        public static ServiceStartMode GetStartMode(this ServiceController serviceC)
        {
            // The using block disposes the handle taken from the controller when the method
            // returns.
            using (System.Runtime.InteropServices.SafeHandle handle = serviceC.ServiceHandle)
            {
                IntPtr intPtrService = handle.DangerousGetHandle();

                int bytesNeeded = 5;
                QueryServiceConfigStruct qsc1 = new QueryServiceConfigStruct();
                IntPtr ptr = Marshal.AllocCoTaskMem(0);
                // The first call, with an empty buffer, only sizes the request. bytesNeeded is
                // preset to a nonzero value, so a zero after the call means the size query itself
                // failed.
                int retStatus = QueryServiceConfig(intPtrService, ptr, 0, ref bytesNeeded);

                // A failed call that still reports a size is the expected outcome here, so the
                // method moves on to the second call.
                if (retStatus == 0 && bytesNeeded == 0)
                    throw new Win32Exception();
                else
                {
                    ptr = Marshal.AllocCoTaskMem(bytesNeeded);
                    retStatus = QueryServiceConfig(intPtrService, ptr, bytesNeeded, ref bytesNeeded);
                    if (retStatus == 0)
                        throw new Win32Exception();
                    else
                    {
                        qsc1.binaryPathName = IntPtr.Zero;
                        qsc1.dependencies = IntPtr.Zero;
                        qsc1.displayName = IntPtr.Zero;
                        qsc1.loadOrderGroup = IntPtr.Zero;
                        qsc1.startName = IntPtr.Zero;

                        // PtrToStructure overwrites every field, so the zeroing just above does
                        // not affect the result.
                        qsc1 = (QueryServiceConfigStruct)Marshal.PtrToStructure(ptr, typeof(QueryServiceConfigStruct));

                        ServiceInfo retInfo = new ServiceInfo();
                        // The strings are read before the buffer is freed, because the pointers
                        // refer into it.
                        retInfo.binaryPathName = Marshal.PtrToStringAuto(qsc1.binaryPathName);
                        retInfo.dependencies = Marshal.PtrToStringAuto(qsc1.dependencies);
                        retInfo.displayName = Marshal.PtrToStringAuto(qsc1.displayName);
                        retInfo.loadOrderGroup = Marshal.PtrToStringAuto(qsc1.loadOrderGroup);
                        retInfo.startName = Marshal.PtrToStringAuto(qsc1.startName);
                        retInfo.errorControl = qsc1.errorControl;
                        retInfo.serviceType = qsc1.serviceType;
                        retInfo.startType = qsc1.startType;
                        retInfo.tagID = qsc1.tagID;
                        Marshal.FreeCoTaskMem(ptr);
                        // The native start type is cast directly, so 2 gives Automatic, 3 gives
                        // Manual and 4 gives Disabled.
                        return (ServiceStartMode)retInfo.startType;
                    }
                }
            }
        }

        public static void SetStartMode(this ServiceController service, ServiceStartMode mode)
        {
            using (System.Runtime.InteropServices.SafeHandle handle = service.ServiceHandle)
            {

                // The mode is passed as its numeric value, so the ServiceStartMode numbers must
                // match the native start type codes.
                if (!ChangeServiceConfig(
                        handle.DangerousGetHandle(),
                        // service type not changed
                        SERVICE_NO_CHANGE,
                        (uint)mode,
                        SERVICE_NO_CHANGE,
                        null,
                        null,
                        IntPtr.Zero, null, null, null, null
                        ))
                {
                    // SetLastError = true keeps the native error available to GetLastWin32Error,
                    // which is read right after the failed call and wrapped as the inner
                    // exception.
                    throw new System.Runtime.InteropServices.ExternalException("Could not change service start type"
                        , new Win32Exception(Marshal.GetLastWin32Error()));
                }
            }
        }
    }
}
