/*
 * Turns a serial number and an optional flags byte into a 12-character key printed as three
 * dash-separated groups of four, and turns such a key back into the number. encode pads the number
 * to seven digits and puts three characters in front of it: a random key character and two
 * characters holding the flags XORed with that key. It then adds two checksum characters taken
 * from hash_str. decode strips the dashes, checks the checksum and undoes the XOR. Because the key
 * is random, the same number encodes to different strings, and all of them decode back to it.
 */
using System;
using System.Text;

namespace TalriVia.FaxClient
{
    internal class FAX_CLIENT_SER_NUM
    {
        /// <summary>
        /// The 32 entries are stored by index, so reordering them makes every issued string fail to
        /// decode; lookups are exact, so lowercase input fails too.
        /// </summary>
        private static char[] chrs_table = new char[] { 'G','1','Z','3','K','5','M','7','P','9','S','T','U','W','X','Y','0','H','2','J','4','L','6','N','8','R','A','B','C','D','E','F' };
        
        /// <summary>Encodes serial number to human-readable form.</summary>
        /// <returns>Encoded serial number.</returns>
        public static string encode(int serial_number)
        {
            return encode(serial_number, (byte)0);
        }
        
        /// <summary>Encodes serial number to human-readable form.</summary>
        /// <returns>Encoded serial number.</returns>
        public static string encode(int serial_number, byte flags)
        {
            string nums_str = serial_number.ToString();
            
            while (nums_str.Length < 7)
                nums_str = '0' + nums_str;
            
            // Next(32) yields 0 to 31. Worked example: flags 0 with key 21 stores 0^21 = 0x15 as
            // indexes 1 and 5, and decode computes (1<<4|5)^21 = 0.
            byte rnd_key = (byte)new Random().Next(32);
            
            flags ^= rnd_key;
            char[] appendix = new char[3] { chrs_table[flags >> 4], chrs_table[flags & 0x0F], chrs_table[rnd_key] };
            
            string serial = new string(appendix) + nums_str;
            byte checksum = (byte)hash_str(serial);
            
            char[] cs_chars = new char[2] { chrs_table[checksum >> 4], chrs_table[checksum & 0x0F] };
            
            string encoded = new string(cs_chars) + serial;
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            
            // The loop copies exactly 12 characters, at offsets 0, 4 and 8, so a key decodes
            // correctly only when nums_str is seven digits, that is, a serial from 0 to 9999999.
            for (int i = 0; ; i += 4)
            {
                result.Append(encoded.Substring(i, 4));
                if (i >= 8)
                    break;
                result.Append('-');
            }
            
            return result.ToString();
        }
        
        /// <summary>Decodes serial number from human-readable form.</summary>
        /// <returns>Decoded serial number on success, -1 on failure.</returns>
        public static int decode(string encoded_str)
        {
            byte flags; // not used
            return decode(encoded_str, out flags);
        }
        
        /// <summary>Decodes serial number from human-readable form.</summary>
        /// <returns>Decoded serial number on success, -1 on failure.</returns>
        public static int decode(string encoded_str, out byte flags)
        {
            flags = 0;
            
            encoded_str = encoded_str.Replace("-", string.Empty);
            if (encoded_str.Length != 12)
                return -1;
            
            // Both sides keep only the low byte of the hash, and a character outside the table
            // makes byte_from_lookup return -1, which fails the decode.
            int checksum = byte_from_lookup(encoded_str, 0);
            if (checksum < 0)
                return -1;
            else if ((byte)checksum != (byte)hash_str(encoded_str.Substring(2)))
                return -1;
            
            int rnd_key = System.Array.IndexOf(chrs_table, encoded_str[4]);
            flags = (byte)(byte_from_lookup(encoded_str, 2) ^ rnd_key);
            
            return int.Parse(encoded_str.Substring(5));
        }
        
        private static int byte_from_lookup(string str, int index)
        {
            int first_part = System.Array.IndexOf(chrs_table, str[index]);
            int second_part = System.Array.IndexOf(chrs_table, str[index + 1]);
            
            if (first_part < 0 || second_part < 0)
                return -1;
            
            return first_part << 4 | second_part;
        }
        
        private static ulong hash_str(string str)
        {
            char[] c_str = str.ToCharArray();
            ulong hash = 1514639961251714309LU;
            int len = c_str.Length,
                i = 0;
            
            while ((len = len - 1) >= 0)
            {
                // Since + binds tighter than << and ^, this is ((hash + c_str[i]) << 5) + hash +
                // (hash >> 27), XORed with c_str[len]. Each step mixes in one character from the
                // front and one from the back, and ulong arithmetic wraps around.
                hash = (hash + c_str[i] << 5) + hash + (hash >> 27) ^ c_str[len];
                i++;
            }
            
            return hash;
        }
    }
    
}
