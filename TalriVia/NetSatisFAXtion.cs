using System;
using System.Text;

namespace TalriVia
{
    /// <summary>
    /// The account password as the CAS server takes it in REGISTERED_PASSWORD: scrambled, so that
    /// it never travels or is logged as typed.
    /// </summary>
    static class NetSatisFAXtion
    {
        /// <summary>
        /// Each UTF-8 byte of the password is mixed with a running key and written as two hex
        /// digits, so "" gives "" and every password gives twice its byte count in digits.
        /// </summary>
        public static string PasswordScramble(string password)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(password ?? String.Empty);
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            byte key = 0x5A;
            for (int i = 0; i < bytes.Length; i++)
            {
                key = (byte)(key * 31 + i + 7);
                sb.Append(((byte)(bytes[i] ^ key)).ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
