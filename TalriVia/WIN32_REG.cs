/*
 * Gives registry access through one key type that runs either over Microsoft.Win32.RegistryKey or
 * over raw advapi32 handles opened with a 32-bit or 64-bit view flag. UNIREG picks the mode for
 * both roots at construction: Default, or a Mono runtime, wraps the managed root keys, while Wow32
 * or Wow64 wraps the predefined HKLM and HKCU handles and remembers the view. Each UNIREGKEY holds
 * one backing, and every method branches on which one it holds. Child keys inherit the parent's
 * view, so a whole subtree is read and written in a single view. Keys returned by OpenSubKey and
 * CreateSubKey belong to the caller, who must close them.
 */
using System;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TalriVia {
    public class UNIREG {
        /// <summary>
        /// The nonzero members are access-mask flags OR'd into each raw open, create and delete
        /// call. Default (0) selects the managed API instead.
        /// </summary>
        public enum HIVE : uint {
            Default = 0,
            Wow32 = (uint)UNIREGKEY.REG_RIGHTS.KEY_WOW64_32KEY,
            Wow64 = (uint)UNIREGKEY.REG_RIGHTS.KEY_WOW64_64KEY,
            ROOT_32 = Default,
            ROOT_64 = Wow64,
            WOW64_32KEY = Wow32,
        }

        public UNIREGKEY LocalMachine;
        public UNIREGKEY CurrentUser;

        public UNIREG(HIVE hive) {
            // Mono's registry has one view, reached through Microsoft.Win32 alone.
            if (hive == HIVE.Default || FB_PORTABLE.Mono_Runtime != null) {
                LocalMachine = new UNIREGKEY(Registry.LocalMachine);
                CurrentUser = new UNIREGKEY(Registry.CurrentUser);
            } else {
                LocalMachine = new UNIREGKEY(hive, new UIntPtr((uint)UNIREGKEY.REG_KEY.HKEY_LOCAL_MACHINE));
                CurrentUser = new UNIREGKEY(hive, new UIntPtr((uint)UNIREGKEY.REG_KEY.HKEY_CURRENT_USER));
            }
        }
    }

    public class UNIREGKEY :IDisposable {
        /// <summary>
        /// Each constructor sets exactly one backing: dotnet for managed mode, or win32_key with
        /// win32_hive for raw mode. Every method tests dotnet != null to pick the path.
        /// </summary>
        RegistryKey dotnet;
        UNIREG.HIVE win32_hive;
        UIntPtr win32_key;
        bool disposed;

        internal enum REG_KEY :uint {
            HKEY_CURRENT_USER = 0x80000001,
            HKEY_LOCAL_MACHINE = 0x80000002,
        }
        internal enum REG_RIGHTS :uint {
            KEY_DELETE = 0x00010000,
            /// <summary>
            /// Standard read rights plus the query-value, enumerate-subkeys and notify bits.
            /// KEY_WRITE is standard rights plus the set-value and create-subkey bits.
            /// </summary>
            KEY_READ = 0x20000 | 0x0001 | 0x0008 | 0x0010,
            KEY_WRITE = 0x20000 | 0x0002 | 0x0004,
            KEY_READ_WRITE = KEY_READ | KEY_WRITE,
            KEY_WOW64_32KEY = 0x0200,
            KEY_WOW64_64KEY = 0x0100,
        }
        internal enum REG_TYPE : uint {
            String = 1,
            Expand = 2,
            Binary = 3,
            /// <summary>
            /// DWord takes its value, 4, from the constant declared further down.
            /// </summary>
            DWord = REGTYPE_DWORD_LITTLE_ENDIAN,
        }

        #region Registry REG_API
        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", ExactSpelling = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int RegOpenKeyExW(UIntPtr hKey, [In][MarshalAs(UnmanagedType.LPWStr)] string lpSubKey, [MarshalAs(UnmanagedType.U4)] uint ulOptions, [MarshalAs(UnmanagedType.U4)] uint samDesired, out UIntPtr phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyExW", ExactSpelling = false)]
        internal static extern int RegCreateKeyExW(UIntPtr hKey, [In][MarshalAs(UnmanagedType.LPWStr)] string lpSubKey, uint dwReserved, [In] string lpClass, [In] uint dwOptions, [In] uint samDesired, uint lpSecurityAttributes, out UIntPtr phkResult, uint lpdwDisposition);

        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", ExactSpelling = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int RegCloseKey(UIntPtr hKey);

        [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int RegSetValueExW(UIntPtr hKey, [In][MarshalAs(UnmanagedType.LPWStr)] string lpValueName, [In][MarshalAs(UnmanagedType.U4)] uint reserved, [In][MarshalAs(UnmanagedType.U4)] REG_TYPE type, [In][MarshalAs(UnmanagedType.LPWStr)] string lpData, [In][MarshalAs(UnmanagedType.U4)] uint cbData);

        [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int RegSetValueExW(UIntPtr hKey, [In][MarshalAs(UnmanagedType.LPWStr)] string lpValueName, [In][MarshalAs(UnmanagedType.U4)] uint reserved, [In][MarshalAs(UnmanagedType.U4)] REG_TYPE type, [In] ref uint lpData, [In][MarshalAs(UnmanagedType.U4)] uint cbData);

        [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int RegSetValueExW(UIntPtr hKey, [In][MarshalAs(UnmanagedType.LPWStr)] string lpValueName, [In][MarshalAs(UnmanagedType.U4)] uint reserved, [In][MarshalAs(UnmanagedType.U4)] REG_TYPE type, [In][MarshalAs(UnmanagedType.LPArray)] byte[] lpData, [In][MarshalAs(UnmanagedType.U4)] uint cbData);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW")]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int RegQueryValueExW(UIntPtr hKey, [In][MarshalAs(UnmanagedType.LPWStr)] string lpValueName, [In][MarshalAs(UnmanagedType.U4)] uint Reserved, ref REG_TYPE type, [Out][MarshalAs(UnmanagedType.LPArray)] byte[] lpData, [In][Out][MarshalAs(UnmanagedType.U4)] ref uint cbData);

        [DllImport("advapi32.dll", EntryPoint = "RegDeleteKeyW", ExactSpelling = false)]
        internal static extern void RegDeleteKeyW(UIntPtr hKey, [MarshalAs(UnmanagedType.LPWStr)] string subkey);

        [DllImport("advapi32.dll", EntryPoint = "RegDeleteKeyExW", ExactSpelling = false)]
        internal static extern int RegDeleteKeyExW(UIntPtr hKey, [In][MarshalAs(UnmanagedType.LPWStr)] string subkey, [MarshalAs(UnmanagedType.U4)] uint samDesired, [MarshalAs(UnmanagedType.U4)] uint Reserved);

        [DllImport("advapi32.dll", EntryPoint = "RegDeleteValueW", ExactSpelling = false)]
        internal static extern void RegDeleteValueW(UIntPtr hKey, [MarshalAs(UnmanagedType.LPWStr)] string lpValueName);

        [DllImport("advapi32.dll")]
        private static extern UInt32 RegEnumKeyEx(UIntPtr hKey, UInt32 dwIndex, StringBuilder lpName, ref UInt32 lpcName, UIntPtr lpReserved, UIntPtr lpClass, UIntPtr lpcClass, UIntPtr lpftLastWriteTime);
        #endregion

        internal UNIREGKEY(UNIREG.HIVE win32_hive, UIntPtr win32_key) {
            this.win32_hive = win32_hive;
            this.win32_key = win32_key;
        }
        internal UNIREGKEY(RegistryKey dotnet) {
            this.dotnet = dotnet;
        }
        public UNIREGKEY OpenSubKey(string name) {
            return OpenSubKey(name, false);
        }
        public UNIREGKEY OpenSubKey(string name, bool writable) {
            if (dotnet != null) {
                RegistryKey key = dotnet.OpenSubKey(name, writable);
                if (key != null) {
                    return new UNIREGKEY(key);
                }
            } else {
                UIntPtr result;
                // Read access is always requested, together with this key's view flag, so the
                // child opens in the same 32-bit or 64-bit view. Writable adds write and delete
                // rights, which DeleteSubKeyTree relies on.
                uint flags = (uint)UNIREGKEY.REG_RIGHTS.KEY_READ | (uint)win32_hive;
                if (writable) {
                    flags |= (uint)UNIREGKEY.REG_RIGHTS.KEY_WRITE | (uint)UNIREGKEY.REG_RIGHTS.KEY_DELETE;
                }
                int retVal = RegOpenKeyExW(win32_key, name, 0, flags, out result);
                if (retVal == 0) {
                    // The new wrapper owns the returned handle and releases it in Close. Any
                    // nonzero status, including a missing key, falls through to null.
                    return new UNIREGKEY(win32_hive, result);
                }
            }
            return null;
        }
        public UNIREGKEY CreateSubKey(string subkey) {
            if (dotnet != null) {
                RegistryKey key = dotnet.CreateSubKey(subkey);
                if (key != null) {
                    return new UNIREGKEY(key);
                }
            } else {
                UIntPtr result;
                // Creates the key, or opens it if it already exists. Only write rights and this
                // key's view flag are requested, and any failure returns null.
                int retVal = RegCreateKeyExW(win32_key, subkey, 0, null, 0, (uint)UNIREGKEY.REG_RIGHTS.KEY_WRITE | (uint)win32_hive, 0, out result, 0);
                if (retVal == 0) {
                    return new UNIREGKEY(win32_hive, result);
                }
            }
            return null;
        }

        public string[] GetGetSubKeyNames() {
            if (dotnet != null) {
                return dotnet.GetSubKeyNames();
            } else {
                List<string> l = new List<string>( );
                // Enumerates by index, using the list's count as the next index, until
                // RegEnumKeyEx returns nonzero. That normally happens once the index passes the
                // last subkey. Each name buffer holds 128 chars.
                while (true) {
                    StringBuilder name = new StringBuilder(128);
                    uint name_size = (uint) name.Capacity;
                    uint retVal = RegEnumKeyEx(win32_key, (uint)(l.Count), name, ref name_size, UIntPtr.Zero, UIntPtr.Zero, UIntPtr.Zero, UIntPtr.Zero);
                    if (retVal != 0)
                        break;
                    l.Add(name.ToString());
                }
                return l.ToArray( );
            }
        }

        public void DeleteSubKeyTree(string subkey_path) {
            if (dotnet != null) {
                dotnet.DeleteSubKeyTree(subkey_path);
            } else {
                // The raw path uses a parent\child form. A path with no backslash names a direct
                // child of this key. One starting with a backslash deletes nothing.
                int lastIndex = subkey_path.LastIndexOf('\\');
                // For path A\B lastIndex is 1, so the parent is A and the child is B. For plain B
                // lastIndex is -1, and the parent is opened with an empty name, which reopens this
                // key.
                if (lastIndex != 0) {
                    UNIREGKEY parent = OpenSubKey(lastIndex < 0 ? String.Empty : subkey_path.Substring(0, lastIndex), true);
                    if (parent != null) {
                        string subkey_name = subkey_path.Substring(lastIndex + 1);
                        UNIREGKEY subkey = parent.OpenSubKey(subkey_name, true);
                        if (subkey != null) {
                            // Child names are read and the child handle is closed before
                            // recursing, so each recursive call opens its own handles. Each call
                            // passes the full path, which keeps every path relative to this key,
                            // and children are removed before their parent.
                            string[] GetGetSubKeyNames = subkey.GetGetSubKeyNames();
                            subkey.Close();
                            foreach (string subname in GetGetSubKeyNames) {
                                DeleteSubKeyTree(subkey_path + '\\' + subname);
                            }
                            try {
                                // The view flag is passed so the key is deleted in the view it was
                                // opened in. The return code is ignored, so the catch sees only
                                // exceptions from the call itself, such as a failure to bind
                                // RegDeleteKeyExW. It then falls back to RegDeleteKeyW, which
                                // takes no view flag.
                                reg_delete_key_ex(parent.win32_key, subkey_name, (uint)win32_hive);
                            }
                            catch {
                                RegDeleteKeyW(parent.win32_key, subkey_name);
                            }
                        }
                        parent.Close();
                    }
                }
            }
        }

        const uint REGTYPE_DWORD_LITTLE_ENDIAN = 4;

        private void reg_delete_key_ex(UIntPtr key, string subkey, uint hive) {
            RegDeleteKeyExW(key, subkey, hive, 0);
        }

        public void DeleteSubKey(string subkey) {
            if (dotnet != null) {
                dotnet.DeleteSubKey(subkey);
            } else {
                // The raw call returns nothing, so a failed delete goes unreported here, while the
                // managed branch reports failures through exceptions.
                RegDeleteKeyW(win32_key, subkey);
            }
        }

        public void SetValue(string name, object value) {
            if (dotnet != null) {
                dotnet.SetValue(name, value);
            } else {
                if (value == null)
                    value = String.Empty;
                if (value is byte[]) {
                    byte[] v = (byte[])value;
                    // A byte[] becomes REG_BINARY with its exact length. A null value was already
                    // turned into an empty string above and is written as REG_SZ.
                    RegSetValueExW(win32_key, name, 0, REG_TYPE.Binary, v, (uint)v.Length);
                } else if (value is Int32 || value is UInt32) {
                    // An Int32 or UInt32 is stored as a 4-byte REG_DWORD. A negative Int32 keeps
                    // its bit pattern.
                    uint v = value is Int32 ? unchecked((uint)(Int32)value) : (UInt32)value;
                    RegSetValueExW(win32_key, name, 0, REG_TYPE.DWord, ref v, 4);
                } else {
                    string v = value.ToString( );
                    // Strings, and the ToString() of any other object, are written as REG_SZ. The
                    // byte count includes the terminating NUL, so "ab" takes (2+1)*2 = 6 bytes.
                    RegSetValueExW(win32_key, name, 0, REG_TYPE.String, v, (uint) (v.Length+1)*2);
                }
            }
        }

        public object GetValue(string name, object default_value) {
            if (dotnet != null) {
                return dotnet.GetValue(name, default_value);
            } else {
                REG_TYPE type = REG_TYPE.String;
                // A value larger than 4096 bytes makes the query return a nonzero status, and that
                // falls through to default_value, just as a missing value does.
                byte[] data = new byte[4096];
                uint data_size = (uint) data.Length;
                int retVal = RegQueryValueExW(win32_key, name, 0, ref type, data, ref data_size);
                if (retVal == 0) {
                    byte[] raw_bytes = new byte[data_size];
                    Array.Copy(data, raw_bytes, data_size);
                    if (type == REG_TYPE.DWord) {
                        // REG_DWORD data is read from the first 4 bytes and returned as UInt32,
                        // even when SetValue stored an Int32.
                        return BitConverter.ToUInt32(raw_bytes,0);
                    } else if (type == REG_TYPE.Binary) {
                        return raw_bytes;
                    } else {
                        // String, expand-string and every other type are decoded as UTF-16 up to
                        // the first NUL. The 6 bytes 61 00 62 00 00 00 give "ab", with the loop
                        // stopping at index 4. Expand strings come back without their variables
                        // expanded.
                        StringBuilder retStr = new StringBuilder((int)data_size + 1);
                        for (int ii =0;ii< data_size; ii+=2) {
                            char c = BitConverter.ToChar(raw_bytes, ii);
                            if (c == '\0')
                                break;
                            retStr.Append(c);
                        }
                        return retStr.ToString( );
                    }
                }
            }
            return default_value;
        }
        public void DeleteValue(string name) {
            if (dotnet != null) {
                dotnet.DeleteValue(name);
            } else {
                RegDeleteValueW(win32_key, name);
            }
        }
        public void Dispose() {
            Close( );
        }

        public void Close() {
            if (!disposed) {
                disposed = true;
                if (dotnet != null) {
                    dotnet.Close( );
                } else {
                    // The predefined HKLM and HKCU roots held by raw-mode UNIREG instances are
                    // never closed. Every other raw handle is released once, guarded by disposed.
                    if ((uint) win32_key != (uint)REG_KEY.HKEY_LOCAL_MACHINE && (uint)win32_key != (uint)REG_KEY.HKEY_CURRENT_USER) {
                        RegCloseKey(win32_key);
                    }
                }
            }
        }
    }
}
