/*
 * Wraps a TAGLIST with typed properties for a user's name, password, privilege bits and a data
 * blob, each kept under a fixed string key, so credentials pass around as an ordinary tag list.
 */
using System.Collections.Generic;
using System.Text;

namespace TalriVia.SharedUtility
{
    public class Credentials : TAGLIST
    {
        /// <summary>
        ///		Returns the user name.
        /// </summary>
        public string Name
        {
            get { return GetProperty<string>("USER_NAME", null); }
            set { this["USER_NAME"] = value; }
        }

        /// <summary>
        ///		Returns the password.
        /// </summary>
        public string Password
        {
            // Reads as an empty string when the key is absent.
            get { return GetProperty<string>("USER_PASSWORD", ""); }
            // Null or empty input stores an empty string, so the key holds text after every set.
            set
            {
                this["USER_PASSWORD"] = "";

                if (value != null && value != "")
                {
                    this["USER_PASSWORD"] = value;
                }
            }
        }

        /// <summary>
        /// The stored value is a uint of privilege bits, 0 when absent, wrapped in a new
        /// AccessPrivileges object on each read.
        /// </summary>
        public AccessPrivileges Privileges
        {
            get
            {
                return new AccessPrivileges(GetProperty<uint>("USER_PRIVILEGES", 0));
            }
            set
            {
                this["USER_PRIVILEGES"] = value.Privileges;
            }
        }

        /// <summary>
        /// Kept as UTF-8 text under the Data key and turned back into bytes on each read; a null
        /// stored value reads as null.
        /// </summary>
        public byte[] Data
        {
            get
            {
                if (this["Data"]==null)
                    return null;
                return Encoding.UTF8.GetBytes((string)this["Data"]);
            }
            set
            {
                this["Data"]=Encoding.UTF8.GetString(value);
            }
        }

        /// <summary>
        /// Goes through the setters, so a null or empty password is stored as an empty string.
        /// </summary>
        public Credentials(string userName, string userPassword)
        {
            this.Name = userName;
            this.Password = userPassword;
        }
        public Credentials() : base()
        {
        }
        public Credentials(TAGLIST tl) : base(tl.Data)
        {
        }
        public Credentials(Dictionary<string,object> tl) : base(tl)
        {
        }

        /// <summary>
        ///		Validates the user credentials.
        /// </summary>
        public static bool Validate(Credentials dbCreds, Credentials userCreds)
        {
            return false;
        }
    }
} 
