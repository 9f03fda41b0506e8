/*
 * Builds a SYS_INFO that describes the host: the calling assembly's file version, a registry root
 * read from a resource XML file, and a record line of OS, CPU count, CPU type, CPU speed and
 * version. Each lookup sits in its own try block, so a failure leaves that part empty or at its
 * fallback while the rest still runs.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Xml;

namespace TalriVia.SharedUtility
{
    public class ServerInfo
    {
        public static SYS_INFO Get()
        {
            SYS_INFO ret = new SYS_INFO();
            ret.record_format = string.Empty;

            try
            {
                ret.version_str = ((System.Reflection.AssemblyFileVersionAttribute)System.Reflection.Assembly.GetCallingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false)[0]).Version;
            }
            catch { ret.version_str = "0.0.0.0"; }

            // LETS LOOK UP THE HKLM REG ROOT INFO.
            try
            {
                // GENERIC_MSG_CLASS.xml is preferred, with messages.xml in the same folder as the
                // fallback.
                string resource_file = Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources\\GENERIC_MSG_CLASS.xml"); ;
                if (!File.Exists(resource_file))
                    resource_file = Path.Combine(System.Windows.Forms.Application.StartupPath, "Resources\\messages.xml");

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(resource_file);
                // Stores the root without the HKEY_LOCAL_MACHINE prefix and with leading and
                // trailing backslashes trimmed.
                ret.HKLM_reg_root = xmlDoc.SelectSingleNode("*/class_x00000000/x0000000F").InnerText.Replace(Microsoft.Win32.Registry.LocalMachine.Name, string.Empty).Trim(new char[] { '\\' });
            }
            catch { }

            try
            {
                Microsoft.Win32.RegistryKey key;

                string name = null;
                if ((key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false)) != null)
                {
                    try { name = key.GetValue("ProductName", string.Empty).ToString(); }
                    finally { key.Close(); }
                }

                OperatingSystem osInfo = System.Environment.OSVersion;

                // Uses the registry product name with version and service pack when one is found;
                // otherwise it uses the runtime's OS version string.
                ret.add("OS: ", null, null, string.IsNullOrEmpty(name) ? osInfo.VersionString : string.Format("{0} {1} {2}", name, osInfo.Version, osInfo.ServicePack).Trim());

                ret.add("CpuCount: ", null, null, System.Environment.ExpandEnvironmentVariables("%NUMBER_OF_PROCESSORS%"));
                if ((key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", false)) != null)
                {
                    try
                    {
                        ret.add("CpuType: ", key, "ProcessorNameString", null);
                        ret.add("CpuSpeed: ", key, "~MHz", null);
                    }
                    finally { key.Close(); }
                }
            }
            catch { }

            // Version is appended outside the try blocks, so it ends the record even when the OS
            // or CPU lookups fail.
            ret.add("Version: ", null, null, ret.version_str);

            return ret;
        }
    }
}
