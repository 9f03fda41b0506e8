/*
 * Sets the contract that user-list providers implement: request dispatch, password and privilege
 * tests, user lookups by name, id or alias, and disposal. Two shared helpers are also defined
 * here: a decoder for stored passwords and a builder for the error property list returned when the
 * user service is unavailable.
 */
namespace TalriVia {
    using System;
    using System.Xml;
    using System.Text;
    using System.Reflection.Emit;


    internal abstract class USER_LIST_PROVIDER: IDisposable {
        /// <summary>
        /// Decodes a base64 password string whose bytes were XORed, from the last
        /// byte backwards, with a running value that grows by 0x8D per byte.
        /// </summary>
        internal static string from_pw2(string str) {
            // Invalid base64 throws a FormatException, which this method does not catch.
            byte[] barr = Convert.FromBase64String(str);
            int i = barr.Length;
            byte cur = 0;
            while(--i >= 0) {
                ref byte b = ref barr[i];
                // The byte sum wraps modulo 256. The last byte is XORed with 0x8D, the one before
                // it with 0x1A (0x11A wrapped), and the next with 0xA7.
                cur += 0x8d;
                b ^= cur;
            }
            return utf8_encoding.GetString(barr);
        }

        protected USER_LIST_PROVIDER() {
        }

        public abstract bool using_user_service_api_v2();
        public abstract bool dispatch(DISPATCH_INFO di, XmlTextReader xml_input, XmlTextWriter xml_output);
        public abstract bool test_password(string configured_pw1, string passed_in_pw2, USER_SERVICE_API.PASSWORD_FORMAT format);
        public abstract bool test_privileges(int pr1, USER_PRIVILEGES pr2);
        public abstract SMALL_PROPS get_user_from_name(string name);
        public abstract SMALL_PROPS get_user_from_id(string id);
        public abstract SMALL_PROPS get_user_from_alias(string name);
        public abstract void Dispose();
        /// <summary>
        /// Builds a new list on each call, with an error string and LastErrorNum -1. Lookups return
        /// it when the user service cannot be loaded.
        /// </summary>
        protected SMALL_PROPS get_service_unavailable_prop_list() {
            SMALL_PROPS props = new SMALL_PROPS();
            props.Add("LastErrorStr", "UserService is unavailable (likely not loaded)");
            props.Add("LastErrorNum", -1);
            props.contains = 0x80000060u;
            return props;
        }
        static readonly Encoding utf8_encoding = Encoding.UTF8;
    }
}
