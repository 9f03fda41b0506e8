/*
 * Loads and unloads the client module for a loader: init_overlay reports a sign-on message, then
 * either loads the configuration and opens the activity log, or closes it on an unload request. A
 * static load count allows a single load at a time, and all of this runs under one lock. The
 * outcome, including success, travels as an FB_ERROR, which is both sent to the loader callback
 * and returned.
 */
#region Using directives

using System;
using System.Xml;

#endregion

namespace TalriVia
{
public class IPFS_CLIENT_INIT_OVERLAY : LOADER_INTERFACE
{
	/// <summary>
	/// Kept from the most recent init_overlay call.
	/// </summary>
	private static object	loader_callback_ptr;    
    private static uint     load_count = 0;
    private static readonly object lock_obj = new object ();
    internal static         IPFS_ACTIVITY_LOG   loader_log;
        
/// <summary>
/// Returns Loaded, Unloaded, Already_Loaded or Unloadable as status codes, or an error. Any
/// exception, including a null cmd_line failing on ToUpper, becomes an FB_ERROR that is still
/// reported through loader_output.
/// </summary>
public static FB_ERROR init_overlay (object loader_callback_ptr, string cmd_line)
    {
    FB_ERROR err = null;
    IPFS_CLIENT_INIT_OVERLAY.loader_callback_ptr = loader_callback_ptr;

    try
        {
        lock (lock_obj)
            {
            string msg = get_module_signon_message (FB_MSG_CLASSES.IPFS_CLIENT_DLL, IPFS_MSG_CLASS.IPFS_CLIENT_SIGNON);
	        loader_output (loader_callback_ptr, 0, msg + IPFS_CORE.NewLine, 0);
 
            // Matches "/U" anywhere in the command line, case-insensitively; with nothing loaded,
            // the unload request is refused.
            if (cmd_line.ToUpper().IndexOf("/U") != -1)
                if (load_count == 0)
                    err = new FB_ERROR (GENERIC_MSG_CLASS.Unloadable);
                else
                    {
                    if (loader_log != null)
                        {
                        close_client_log (loader_log);
                        loader_log = null;
                        }
                    load_count --;
                    err = new FB_ERROR (GENERIC_MSG_CLASS.Unloaded);
                    }
            else if (load_count != 0)
                err = new FB_ERROR (GENERIC_MSG_CLASS.Already_Loaded);
            else
                {
                // The count and log change only when the configuration loads without error.
                XmlNode ipfs_cfg_node = IPFS_CORE.load_ipfs_config (LOADER_SERVER.config_filename, out err);
                if (err == null)
                    {
                    loader_log = open_client_log (ipfs_cfg_node);
                    load_count ++;
                    err = new FB_ERROR (GENERIC_MSG_CLASS.Loaded);
                    }
                }
            }
        }
    catch (Exception e)
        {
        err = IPFS_CORE.make_ipfs_exception_fb_err (e);
        }

    loader_output (loader_callback_ptr, 0, err, 0);
    return err;
    }

//---------------------------------------------------------------------------

internal static IPFS_ACTIVITY_LOG open_client_log (XmlNode ipfs_cfg_node)
    {
    // Defaults to the Normal level, and sets the same process-wide LogHttp flag as
    // IPFS_CLIENT_CFG.set_config.
    string log_level = IPFS_CORE.xml_node_str (ipfs_cfg_node, "LogLevel", Utils.LogLevels.Normal.ToString());
    IPFS_CORE.log_http_stats = IPFS_CORE.xml_node_bool (ipfs_cfg_node, "LogHttp", false);
    return open_log_server_log (ipfs_cfg_node, log_level);
    }

internal static void close_client_log (IPFS_ACTIVITY_LOG log)
    {
    close_log_server_log (log);
    }

//---------------------------------------------------------------------------

private static IPFS_ACTIVITY_LOG open_log_server_log (XmlNode ipfs_cfg_node, string log_level)
    {
    return new CLIENT_ACTIVITY_LOG_SERVER
        (IPFS_CORE.xml_node_str (ipfs_cfg_node, "LogName", null), log_level);
    }

/// <summary>
/// Throws InvalidCastException for a log that is not a CLIENT_ACTIVITY_LOG_SERVER.
/// </summary>
private static void close_log_server_log (IPFS_ACTIVITY_LOG log)
    {
    ((CLIENT_ACTIVITY_LOG_SERVER) log).Dispose ();
    }
}
}
