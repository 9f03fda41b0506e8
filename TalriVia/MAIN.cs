/*
 * Declares the structures, enumerations and COM interface shared with native code in the fax
 * service provider. Commands are passed to do_command together with a buffer value, and the
 * comments on each FSP_COMMAND value name the structure that goes with it. The MarshalAs
 * attributes fix how each field crosses the native boundary.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace TalriVia
{
    #region Data Structures

    unsafe internal struct STARTUP_INFO
    {
        [MarshalAs(UnmanagedType.I4)]
        public Int32 device_count;

        [MarshalAs(UnmanagedType.BStr)]
        public String device_name;
    }

    /// <summary>
    /// The message strings are marshaled as pointers to wide character strings, while job_ptr is a
    /// native pointer-sized value.
    /// </summary>
    unsafe internal struct SEND_MESSAGE_INFO
    {
        [MarshalAs(UnmanagedType.SysInt)]
        public IntPtr job_ptr;

        [MarshalAs(UnmanagedType.LPWStr)]
        public String FileName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public String CallerName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public String CallerNumber;

        [MarshalAs(UnmanagedType.LPWStr)]
        public String ReceiverName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public String ReceiverNumber;

        [MarshalAs(UnmanagedType.LPWStr)]
        public String DeviceName;
    }

    unsafe internal struct RECEIVE_MESSAGE_INFO
    {
        [MarshalAs(UnmanagedType.SysInt)]
        public IntPtr job_ptr;

        [MarshalAs(UnmanagedType.LPWStr)]
        public String FileName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public String ReceiverName;

        [MarshalAs(UnmanagedType.I4)]
        public Int32 device_index;
    }

    /// <summary>
    /// Each map is an unsigned 32-bit value that can hold one bit per device.
    /// </summary>
    unsafe internal struct RECEIVE_MAP
    {
        [MarshalAs(UnmanagedType.I4)]
        public Int32 device_start_index;

        [MarshalAs(UnmanagedType.U4)]
        public UInt32 device_ready_map;

        [MarshalAs(UnmanagedType.U4)]
        public UInt32 device_routed_map;
    }

    #endregion

    #region Enumerations

    /// <summary>
    /// Explicit int base with STARTUP at 0, so each command's value is its position in this list.
    /// </summary>
    public enum FSP_COMMAND : int
    {
        STARTUP = 0,				// data type = [out] STARTUP_INFO
        SHUTDOWN,					// data type = null, No information is necessary.
        SEND_MESSAGE,				// data type = [in]  SEND_MESSAGE_INFO
        RECEIVE_MESSAGE,			// data type = [in]  RECEIVE_MESSAGE_INFO
        ABORT_MESSAGE,				// data type = [in]  SEND_MESSAGE_INFO
        LOG_WRITE,
        DEVICE_CFG_CHANGE,
        GET_RECEIVE_MAP				// data type = [out] RECEIVE_MAP
    }

    /// <summary>
    /// The values are 0 and 2, so 1 belongs to neither interface.
    /// </summary>
    enum FAX_INTERFACE
    {
        NetSat,
        FaxSDK = 2
    }

    /// <summary>
    /// These are the integer values written to the Type attribute of each logged Event, from
    /// General at 0 to Error at 7.
    /// </summary>
    enum LOG_TYPE
    {
        General,
        Debug,
        SendStarted,
        SendCompleted,
        ReceiveDetected,
        ReceiveStarted,
        ReceiveCompleted,
        Error
    }

    #endregion

    #region Interfaces

    /// <summary>
    /// The fixed GUID gives the interface a stable COM identity.
    /// </summary>
    [Guid("ACD4B3DC-D12C-4b57-B265-9181F91038B9")]
    public interface NS_FSP_INTERFACE
    {
        uint do_command(FSP_COMMAND command, long buffer);
    }    

    #endregion
}
