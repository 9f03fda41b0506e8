using System;
using Microsoft.Win32;

namespace TalriVia
{
    /// <summary>
    /// Registry access for paths written as text, e.g. "HKLM\Software\X".
    /// </summary>
    static class XmlRegistry
    {
        /// <summary>
        /// The root key a path's first part names, short ("HKLM") or long
        /// ("HKEY_LOCAL_MACHINE"), in any case; null for any other name.
        /// </summary>
        public static RegistryKey GetRootKey(string root_name)
        {
            switch (root_name.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;
                case "HKU":
                case "HKEY_USERS":
                    return Registry.Users;
                case "HKCC":
                case "HKEY_CURRENT_CONFIG":
                    return Registry.CurrentConfig;
            }
            return null;
        }
    }
}
