using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.ServiceProcess;

namespace TalriVia.SelectService
{
	/// <summary>
	/// Controls the startup type and the running state of Windows services.
	/// </summary>
	public class FBServiceController
	{
		private Win32SCManager SCManager;

		/// <summary>
		/// Constructor
		/// </summary>
		public FBServiceController()
		{
			SCManager = new Win32SCManager();
		}

		//-------------------------------------------------------------------
		public void SetStartUpManual(string ServiceName)
		{
			// Demand maps to the SCM demand start type; every other START_TYPE value maps to the
			// automatic start type.
			TalriVia.SelectService.Win32SCManager.START_TYPE StartValue = Win32SCManager.START_TYPE.Demand;
			SCManager.cfg_service(ServiceName, StartValue);
		}
		//-------------------------------------------------------------------
		public void SetStartUpAutomatic(string ServiceName)
		{
			TalriVia.SelectService.Win32SCManager.START_TYPE StartValue = Win32SCManager.START_TYPE.Automatic;
			SCManager.cfg_service(ServiceName, StartValue);
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Stops the named service waiting for a certain amount of seconds.
		/// </summary>
		///
		/// <param name="service_name">The service name to stop</param>
		///
		/// <param name="wait_for_stop_seconds">The number of seconds to wait
		/// for the service to stop.  If 0 is specifed it only attempts
		/// to send a stop message to the service rather then control the
		/// service</param>
		///
		/// <returns>null if the stop succeeded otherwise an exception</returns>
		///
		public Exception stop_service(string service_name, int wait_for_stop_seconds)
		{
			Exception except_response = null;
			try
			{
				ServiceController sc = new ServiceController(service_name);
				if (sc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
				{
					// if starting wait for start to complete
					if (sc.Status == ServiceControllerStatus.StartPending
						&& wait_for_stop_seconds > 0)
					{
						// A service still starting is given half the budget to reach Running
						// before Stop is sent. Example: a budget of 30 allows 15 seconds here and
						// then 30 for the stop.
						sc.WaitForStatus(
							System.ServiceProcess.ServiceControllerStatus.Running, 
							new TimeSpan(0, 0, wait_for_stop_seconds/2));
						// Status is cached by ServiceController, so Refresh is needed before it is
						// read again.
						sc.Refresh();
					}
					// stop it
					if (sc.Status != System.ServiceProcess.ServiceControllerStatus.StopPending)
					{
						sc.Stop();
					}
					// wait
					if (wait_for_stop_seconds > 0)
					{
						// A timeout throws and is returned to the caller rather than raised;
						// callers here ignore the result.
						sc.WaitForStatus(
							System.ServiceProcess.ServiceControllerStatus.Stopped, 
							new TimeSpan(0, 0, wait_for_stop_seconds));
					}
				}
			}
			catch (Exception ex)
			{
				except_response = ex;
			}
			return except_response;
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Starts the named service waiting for a certain amount of seconds
		/// for it to start.
		/// </summary>
		///
		/// <param name="service_name">The service name to start</param>
		///
		/// <param name="wait_for_start_seconds">The number of seconds to wait
		/// for the service to start.  If 0 is specifed it only attempts
		/// to start and control the service</param>
		///
		/// <returns>null if the start succeeded otherwise an exception</returns>
		///
		public Exception start_service(string service_name, int wait_for_start_seconds)
		{
			Exception except_response = null;
			try
			{
				ServiceController sc = new ServiceController(service_name);
				// A service still stopping is given half the budget to finish before Start is
				// tried. If it is still not Stopped after that, nothing is started and null is
				// returned.
				if (sc.Status == System.ServiceProcess.ServiceControllerStatus.StopPending
					&& wait_for_start_seconds > 0)
				{
					sc.WaitForStatus(
						System.ServiceProcess.ServiceControllerStatus.Stopped, 
						new TimeSpan(0, 0, wait_for_start_seconds/2));
					sc.Refresh();
				}
				if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
				{
					sc.Start();
					if (wait_for_start_seconds > 0)
					{
						sc.WaitForStatus(
							System.ServiceProcess.ServiceControllerStatus.Running, 
							new TimeSpan(0, 0, wait_for_start_seconds));
					}
				}
			}
			catch (Exception ex)
			{
				except_response = ex;
			}
			return except_response;
		}
	}

	/// <summary>
	/// Changes the start type of services through the Win32 service control manager.
	/// </summary>
	internal class Win32SCManager
	{
		#region Constructors
		public Win32SCManager()
		{
		}
		#endregion

		#region Magic string to cause delayed automatic start for Vista
		/// <summary>
		/// Passing this value for a type or error-control field tells ChangeServiceConfig to leave
		/// that setting unchanged.
		/// </summary>
		private const UInt32 SERVICE_NO_CHANGE = 0xffffffff;
		private const UInt32 SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;

		// Enough for Win32 struct
		[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Auto )]
		private struct QUERY_SERVICE_CONFIG
		{
			public ServiceControlType dwServiceType;
			public ServiceStartType dwStartType;
			public ServiceError dwErrorControl;
			public String lpBinaryPathName;
			public String lpLoadOrderGroup;
			public UInt32 dwTagId;
			public String lpDependencies;
			public String lpServiceStartName;
			public String lpDisplayName;
			[MarshalAs( UnmanagedType.ByValArray, SizeConst = 4096 )]
			public byte[] padding;		// only cos string ends up at the end
		}

		// for changing the trigger type via ChangeServiceConfig2
		[StructLayout(LayoutKind.Sequential)]
		private struct SERVICE_DELAYED_AUTO_START_INFO
		{
			public Boolean fDelayedAutostart;
		}

		/// <summary>
		/// Despite Flags, these values are exclusive choices: Automatic is 0, so it cannot be
		/// tested as a bit.
		/// </summary>
		[Flags]
		public enum START_TYPE
		{
			Automatic = 0,
			AutomaticDelayed = 1,
			Demand = 2,
		}
		#endregion

		#region Try cause delayed automatic start for Vista
		[DllImport( "advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true )]
		private static extern bool ChangeServiceConfig2(
			UIntPtr hService,
			UInt32 dwInfoLevel,
			ref SERVICE_DELAYED_AUTO_START_INFO lpInfo );

		#endregion

		#region WIN32_SCM_DLLIMPORT
		// Win32 APIs for managing control panel settings
		[DllImport("advapi32.dll", EntryPoint = "OpenSCManager", SetLastError = true)]
		private static extern UIntPtr OpenSCManager(string machineName, string databaseName, 
			ServiceAccessRights desiredAccess);
		
		[DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle", SetLastError = true)]
		private static extern bool CloseServiceHandle(UIntPtr hSCObject);
		
		[DllImport("advapi32.dll", EntryPoint = "DeleteService", SetLastError = true)]
		private static extern bool DeleteService(UIntPtr hSCObject);

		[DllImport("advapi32.dll", EntryPoint = "OpenService", SetLastError = true)]
		private static extern UIntPtr OpenService(UIntPtr hSCManager, string serviceName, 
			ServiceAccessRights desiredAccess);

		[DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", SetLastError = true)]
		private static extern bool ChangeServiceConfig(UIntPtr hService, uint dwServiceType,
			ServiceStartType dwStartType, uint dwErrorControl, string lpBinaryPathName,
			string lpLoadOrderGroup, UIntPtr lpdwTagId, string lpDependencies, string lpServiceStartName,
			string lpPassword, string lpDisplayName);

		[DllImport("advapi32.dll", EntryPoint = "CreateService", SetLastError = true)]
		private static extern UIntPtr CreateService(UIntPtr hService, string lpServiceName, string lpDisplayName,
			ServiceAccessRights desiredAccess, ServiceControlType dwServiceType, ServiceStartType dwStartType,
			ServiceError dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, 
			UIntPtr lpdwTagId,	string lpDependencies, string lpServiceStartName, string lpPassword);

		[DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig", SetLastError = true)]
		private static extern bool QueryServiceConfig(UIntPtr hService, ref QUERY_SERVICE_CONFIG lpServiceConfig,
			int cbBufSize, ref uint pcbBytesNeeded);
		#endregion
		
		#region WIN32_SCM_CONSTANTS

		private enum ServiceAccessRights : uint
		{
			StandardRightsRequired = 0xF0000,
			Connect = 0x0001,
			CreateService = 0x0002,
			EnumerateService = 0x0004,
			Lock = 0x0008,
			QueryLockStatus = 0x0010,
			ModifyBootConfig = 0x0020,
			AllAccess = (StandardRightsRequired | Connect | CreateService |
									EnumerateService | Lock | QueryLockStatus |
									ModifyBootConfig)
		}

		private enum ServiceControlType : uint
		{
			Win32OwnProcess = 0x00000010,
			Win32ShareProcess = 0x00000020,
			KernelDriver = 0x00000001,
			FileSystemDriver = 0x00000002,
			InteractiveProcess = 0x00000100
		}

		private enum ServiceError : uint
		{
			Ignore = 0x00000000,
			Normal = 0x00000001,
			Severe = 0x00000002,
			Critical = 0x00000003
		}

		private enum ServiceStartType : uint
		{
			BootStart = 0x00000000,
			SystemStart = 0x00000001,
			AutoStart = 0x00000002,
			DemandStart = 0x00000003,
			Disabled = 0x00000004
		}
		#endregion

		public int m_last_error_num;
		public string m_last_error_str;

		// public functions
		public bool cfg_service(string service_internal_name, Win32SCManager.START_TYPE st)
		{
			m_last_error_num = 0;
			m_last_error_str = String.Empty;

			try
			{
				// open service manager
				UIntPtr service_manager_handle = OpenSCManager(null, null, ServiceAccessRights.AllAccess);
				if (service_manager_handle == UIntPtr.Zero)
				{
					// get last error
					m_last_error_num = GetLastError();
				}
				else
				{
					// get service handle
					UIntPtr service_handle = OpenService(service_manager_handle, service_internal_name, (ServiceAccessRights.AllAccess));
					if (service_handle == UIntPtr.Zero)
					{
						// get last error
						m_last_error_num = GetLastError();
					}
					else
					{
						// update start type
						if (ChangeServiceConfig(
							service_handle, 
							SERVICE_NO_CHANGE, 
							(st==Win32SCManager.START_TYPE.Demand ? ServiceStartType.DemandStart : ServiceStartType.AutoStart),
							SERVICE_NO_CHANGE,
							null, 
							null, 
							UIntPtr.Zero, 
							null, 
							null, 
							null, 
							null) == false)
						{
							// get last error
							m_last_error_num = GetLastError();
						}
						else if (st != Win32SCManager.START_TYPE.Demand)
						{
							SERVICE_DELAYED_AUTO_START_INFO info;
							info.fDelayedAutostart = (st == Win32SCManager.START_TYPE.AutomaticDelayed);
							if ( ChangeServiceConfig2(service_handle, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ref info ) == false)
							{
								// get last error
								m_last_error_num = GetLastError();
							}
						}
						
						// Handles are closed on both success and failure of the config calls, but
						// an exception thrown between open and close leaves them open.
						CloseServiceHandle(service_handle);
					}
					CloseServiceHandle(service_manager_handle);
				}

				if (m_last_error_num != 0)
				{
					m_last_error_str = new System.ComponentModel.Win32Exception(m_last_error_num).Message;
				}
			}
			catch (Exception ex)
			{
				m_last_error_num = -1;
				m_last_error_str = ex.Message;
			}

			// The result is false whenever an error code was recorded; the text is kept in
			// m_last_error_str for callers.
			return m_last_error_num==0;
		}
												 
		// helper functions
		private static int GetLastError()
		{
			return Marshal.GetLastWin32Error();
		}
	}
}
