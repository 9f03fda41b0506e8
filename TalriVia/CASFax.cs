/*
 * Wraps a native SDK library, choosing for every call the 32-bit CASFax.dll when pointers are 4
 * bytes and CASFax64.dll otherwise. The caller must store Open's handle in the shared static
 * cas_instance, because RunCMD and ProcessCMD read that field instead of taking a handle. Commands
 * are XML strings: ProcessXML sends one and returns the reply text, RunCMD parses that reply, and
 * ProcessCMD throws on a nonzero status. License keys are decoded natively into comma-separated
 * name=value text.
 */
using System;
using System.Xml;
using System.Text;
using System.Runtime.InteropServices;

namespace TalriVia
{
    public class CASFAX
    {
        /// <summary>
        /// Shared instance handle read by RunCMD. It holds whatever a caller last assigned, and 0
        /// by default.
        /// </summary>
        public static uint cas_instance;

        public static uint Open(uint mode, string dbg_string, uint dbg_size)
        {
            if (IntPtr.Size == 4)
                return X86.sdkOpen(mode, dbg_string, dbg_size);
            else
                return X64.sdkOpen(mode, dbg_string, dbg_size);
        }

        public static void Close(uint cas_instance)
        {
            if (IntPtr.Size == 4)
                X86.sdkClose(cas_instance);
            else
                X64.sdkClose(cas_instance);
        }

        public static string ProcessXML(uint cas_instance, string input_xml)
        {
            IntPtr ip;
            if (IntPtr.Size == 4)
                ip = X86.sdkProcessXML(cas_instance, input_xml);
            else
                ip = X64.sdkProcessXML(cas_instance, input_xml);
            // The reply is a BSTR allocated on the native side. CvtBSTRToString copies it and
            // frees it, so the pointer must not be used after this line.
            return CvtBSTRToString(ip);
        }

        static string CvtBSTRToString(IntPtr returned_bstr)
        {
            // A zero pointer gives an empty string and nothing is freed. Otherwise the text is
            // copied before FreeBSTR, because the memory is released by the free.
            if (returned_bstr == IntPtr.Zero)
                return String.Empty;

            string retVal = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(returned_bstr);
            System.Runtime.InteropServices.Marshal.FreeBSTR(returned_bstr);
            return retVal;
        }

        public static bool parse_license_key(string key, StringBuilder results)
        {
            // A null key becomes an empty string before it crosses into native code. Results holds
            // decoded text only when this returns true.
            return parse_product_key(key != null ? key : string.Empty, results);
        }

        public static string get_license_param(string key, string param)
        {
            // The native decoder writes ANSI text into this buffer, so its 1024-char capacity
            // bounds the text it can return.
            var results = new StringBuilder(1024);
            if (!parse_license_key(key, results))
                return null;

            string[] p;
            // Names are matched exactly. For text a=1,b=2 and param b the loop returns 2, and a
            // missing name or a failed decode returns null.
            foreach (string line in results.ToString().Split(','))
            {
                p = line.Split('=');
                if (p[0] == param)
                    return p[1];
            }
            return null;
        }

        public static string get_TAGLIST(string function)
        {
            // For function X this yields <TAGLIST><X/></TAGLIST>.
            return "<TAGLIST><" + function + "/></TAGLIST>";
        }

        public static void ProcessCMD(string XML)
        {
            XmlDocument xx = RunCMD(XML);
            string status = xx.SelectSingleNode("*/STATUS_NUM").InnerText;
            if (status != "0")
                throw new System.ApplicationException(xx.SelectSingleNode("*/STATUS").InnerText);
        }

        public static XmlDocument RunCMD(string XML)
        {
            XmlDocument xmlDom = new XmlDocument();
            // This reads the shared cas_instance, so a handle must be stored there first. An empty
            // reply, which is what a null BSTR gives, makes LoadXml throw XmlException.
            xmlDom.LoadXml(ProcessXML(cas_instance, XML));
            return xmlDom;
        }

        static bool parse_product_key(string product_key, StringBuilder info_txt)
        {
            if (IntPtr.Size == 4)
                return X86.parse_product_key(product_key, info_txt);
            else
                return X64.parse_product_key(product_key, info_txt);
        }

        public static bool convert_tiff(StringBuilder s0, ref uint u0, uint u1)
        {
            if (IntPtr.Size == 4)
                return X86.convert_tiff(s0, ref u0, u1);
            else
                return X64.convert_tiff(s0, ref u0, u1);
        }

        /// <summary>
        /// X86 and X64 declare the same five entry points and differ only in the DLL they bind to.
        /// </summary>
        private class X86
        {
            [DllImport("CASFax.dll", EntryPoint = "sdkOpen")]
            public static extern uint sdkOpen([MarshalAs(UnmanagedType.U4)] uint mode, [MarshalAs(UnmanagedType.LPStr)] string dbg_file, [MarshalAs(UnmanagedType.U4)] uint dbg_size);

            [DllImport("CASFax.dll", EntryPoint = "sdkClose")]
            public static extern void sdkClose([MarshalAs(UnmanagedType.U4)] uint cas_instance);

            [DllImport("CASFax.dll", EntryPoint = "sdkProcessXML")]
            public static extern IntPtr sdkProcessXML([MarshalAs(UnmanagedType.U4)] uint cas_instance, [MarshalAs(UnmanagedType.BStr)] string xml_cmd);

            [DllImport("CASFax.dll", EntryPoint = "parse_product_key")]
            public static extern bool parse_product_key([MarshalAs(UnmanagedType.LPStr)] string product_key, [MarshalAs(UnmanagedType.LPStr)] StringBuilder info_txt);

            [DllImport("CASFax.dll", EntryPoint = "convert_tiff")]
            public static extern bool convert_tiff([MarshalAs(UnmanagedType.LPStr)] StringBuilder s0, ref uint u0, uint u1);
        }

        private class X64
        {
            [DllImport("CASFax64.dll", EntryPoint = "sdkOpen")]
            public static extern uint sdkOpen([MarshalAs(UnmanagedType.U4)] uint mode, [MarshalAs(UnmanagedType.LPStr)] string dbg_file, [MarshalAs(UnmanagedType.U4)] uint dbg_size);

            [DllImport("CASFax64.dll", EntryPoint = "sdkClose")]
            public static extern void sdkClose([MarshalAs(UnmanagedType.U4)] uint cas_instance);

            [DllImport("CASFax64.dll", EntryPoint = "sdkProcessXML")]
            public static extern IntPtr sdkProcessXML([MarshalAs(UnmanagedType.U4)] uint cas_instance, [MarshalAs(UnmanagedType.BStr)] string xml_cmd);

            [DllImport("CASFax64.dll", EntryPoint = "parse_product_key")]
            public static extern bool parse_product_key([MarshalAs(UnmanagedType.LPStr)] string product_key, [MarshalAs(UnmanagedType.LPStr)] StringBuilder info_txt);

            [DllImport("CASFax64.dll", EntryPoint = "convert_tiff")]
            public static extern bool convert_tiff([MarshalAs(UnmanagedType.LPStr)] StringBuilder s0, ref uint u0, uint u1);
        }
    }
}
