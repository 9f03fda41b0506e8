/*
 * Builds a comma-separated line of system details. Each add call appends a prompt plus a value,
 * reading the value from a registry entry when none is passed, and ToString returns the line.
 * record_format must hold a non-null string before the first add.
 */
using System;
using Microsoft.Win32;

namespace TalriVia.SharedUtility
{
    public struct SYS_INFO
    {
        public string record_format;
        public string version_str;
        public string HKLM_reg_root;
        public string product_key;

        public override string ToString()
        {
            return this.record_format;
        }

        public string add(string prompt, RegistryKey key, string value_name, string value)
        {
            if (value == null)
            {
                object tmp = key.GetValue(value_name);
                if (tmp == null)
                    prompt += "?";
                else
                {
                    value = tmp.ToString().Trim();
                    // Collapses runs of spaces, so "A  B   C" becomes "A B C"; a missing registry
                    // value appends "?" instead.
                    while (value.IndexOf("  ") >= 0)
                        value = value.Replace("  ", " ");
                    prompt += value;
                }
            }
            else
                prompt += value;

            if (this.record_format.Length > 0)
                this.record_format += ",";
            this.record_format += prompt;
            return value;
        }
    }
}
