/*
 * Switches an installed Windows service between demand start, automatic start and delayed
 * automatic start through the Service Control Manager. cfg_service opens the manager and then the
 * named service, and sets the start type with ChangeServiceConfig. For either automatic type it
 * also writes the delayed-start flag with ChangeServiceConfig2. Failures are recorded in
 * m_last_error_num and m_last_error_str rather than thrown, and the result is true only when no
 * step recorded an error.
 */
using System;
using System.Security;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TalriVia {
    internal class Win32SCManager {
        [Flags]
        public enum START_TYPE {
            Automatic = 0,
            AutomaticDelayed = 1,
            Demand = 2,
        };

        /// <summary>
        /// Passed for service type and error control so that ChangeServiceConfig leaves both
        /// unchanged. The null strings and the zero tag pointer likewise leave those settings as
        /// they are.
        /// </summary>
        const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        const uint SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;

        /// <summary>
        /// Reset at the start of each cfg_service call. 0 means success, -1 means a managed
        /// exception, and any other value is a Win32 error code.
        /// </summary>
        public int m_last_error_num;
        public string m_last_error_str;

        public bool cfg_service(string service_internal_name, START_TYPE st) {
            m_last_error_num = 0;
            m_last_error_str = string.Empty;

            try {
                UIntPtr hSCM = OpenSCManager(null, null, ServiceAccessRights.AllAccess);
                if (hSCM == UIntPtr.Zero) {
                    // Read right after the failing call, before any other P/Invoke can overwrite
                    // it. SetLastError = true on the imports is what lets
                    // Marshal.GetLastWin32Error return this code.
                    m_last_error_num = GetLastError();
                } else {
                    UIntPtr hSVC = OpenService(hSCM, service_internal_name, ServiceAccessRights.AllAccess);
                    if (hSVC == UIntPtr.Zero) {
                        m_last_error_num = GetLastError();
                    } else {
                        // Demand maps to SERVICE_DEMAND_START (3). Automatic and AutomaticDelayed
                        // both map to SERVICE_AUTO_START (2), because the delay is a separate
                        // setting applied below.
                        if (!ChangeServiceConfig(hSVC, SERVICE_NO_CHANGE, st == START_TYPE.Demand ? ServiceStartType.DemandStart : ServiceStartType.AutoStart, SERVICE_NO_CHANGE, null, null, UIntPtr.Zero, null, null, null, null)) {
                            m_last_error_num = GetLastError();
                        } else {
                            // fDelayedAutostart is written for both automatic types, so switching
                            // back to plain Automatic clears a delay set earlier.
                            if (st != START_TYPE.Demand) {
                                SERVICE_DELAYED_AUTO_START_INFO i;
                                i.fDelayedAutostart = st == START_TYPE.AutomaticDelayed;
                                if (!ChangeServiceConfig2(hSVC, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ref i)) {
                                    m_last_error_num = GetLastError();
                                }
                            }
                        }
                        // The service handle is closed before the manager handle it was opened
                        // from.
                        CloseServiceHandle(hSVC);
                    }
                    CloseServiceHandle(hSCM);
                }

                if (m_last_error_num != 0) {
                    // Win32Exception supplies the system's message text for the recorded code.
                    m_last_error_str = new Win32Exception(m_last_error_num).Message;
                }
            } catch (Exception e) {
                // Any managed exception, such as a failed DLL load, is reported as -1 with the
                // exception's message.
                m_last_error_num = -1;
                m_last_error_str = e.Message;
            }
            return m_last_error_num == 0;
        }
        static int GetLastError() {
            return Marshal.GetLastWin32Error();
        }

        #region Service API
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern UIntPtr OpenSCManager(string machineName, string databaseName, ServiceAccessRights desiredAccess);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool CloseServiceHandle(UIntPtr hSCObject);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DeleteService(UIntPtr hSCObject);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern UIntPtr OpenService(UIntPtr hSCManager, string serviceName, ServiceAccessRights desiredAccess);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ChangeServiceConfig(UIntPtr hService, uint dwServiceType, ServiceStartType dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, UIntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword, string lpDisplayName);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern UIntPtr CreateService(UIntPtr hService, string lpServiceName, string lpDisplayName, ServiceAccessRights desiredAccess, ServiceControlType dwServiceType, ServiceStartType dwStartType, ServiceError dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, UIntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool QueryServiceConfig(UIntPtr hService, ref QUERY_SERVICE_CONFIG lpServiceConfig, int cbBufSize, ref uint pcbBytesNeeded);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool ChangeServiceConfig2(UIntPtr hService, uint dwInfoLevel, ref SERVICE_DELAYED_AUTO_START_INFO lpInfo);
        #endregion
        #region Service Enumerations
        enum ServiceAccessRights : uint {
            StandardRightsRequired = 0xF0000,
            Connect = 0x0001,
            CreateService = 0x0002,
            EnumerateService = 0x0004,
            Lock = 0x0008,
            QueryLockStatus = 0x0010,
            ModifyBootConfig = 0x0020,
            /// <summary>
            /// Combines the manager rights listed above with the standard required rights. The same
            /// value is requested when opening the service.
            /// </summary>
            AllAccess = (StandardRightsRequired | Connect | CreateService | EnumerateService | Lock | QueryLockStatus | ModifyBootConfig),
        }
        enum ServiceControlType : uint {
            Win32OwnProcess = 0x00000010,
            Win32ShareProcess = 0x00000020,
            KernelDriver = 0x00000001,
            FileSystemDriver = 0x00000002,
            InteractiveProcess = 0x00000100
        }
        enum ServiceError : uint {
            Ignore = 0x00000000,
            Normal = 0x00000001,
            Severe = 0x00000002,
            Critical = 0x00000003,
        }
        enum ServiceStartType : uint {
            BootStart = 0x00000000,
            SystemStart = 0x00000001,
            AutoStart = 0x00000002,
            DemandStart = 0x00000003,
            Disabled = 0x00000004,
        };
        #endregion
        #region Service Structures
        private struct QUERY_SERVICE_CONFIG {
            public ServiceControlType dwServiceType;
            public ServiceStartType dwStartType;
            public ServiceError dwErrorControl;
            public string lpBinaryPathName;
            public string lpLoadOrderGroup;
            public uint dwTagId;
            public string lpDependencies;
            public string lpServiceStartName;
            public string lpDisplayName;
            /// <summary>
            /// An inline 4096-byte array that enlarges the marshaled structure beyond its fixed
            /// fields.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4096)]
            public byte[] padding;
        }
        private struct SERVICE_DELAYED_AUTO_START_INFO {
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default, which matches the single
            /// BOOL member of the native structure.
            /// </summary>
            public bool fDelayedAutostart;
        }
        #endregion
    }
}
