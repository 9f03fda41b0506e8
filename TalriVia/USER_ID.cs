/*
 * Holds a user's id, name, password, type and privilege bits, and converts to and from the
 * SMALL_PROPS list that user lookups return, using the same five keys in both directions.
 */
using System;

namespace TalriVia
{
    public class USER_ID
    {
        public USER_ID( string id_str ) : this( id_str, USER_PRIVILEGES.NONE ) { }
        

        public string id_str=String.Empty;
		  public string password = String.Empty;
        public string name=String.Empty;
        public int type;
        public int privileges;

        public USER_ID( string id_str, USER_PRIVILEGES privileges )
        {
            this.id_str = id_str;
            this.privileges = (int)privileges;
        }

        /// <summary>
        /// A null list leaves id_str null. Otherwise id_str takes the list's Id, and the other
        /// fields are copied only when that Id is non-null.
        /// </summary>
        public USER_ID( SMALL_PROPS pl )
        {
			  this.id_str = String.Empty;
			  this.password = String.Empty;
           this.name=String.Empty;
				
				
				if (pl==null)
				{
					this.id_str = null;
					return;
			    }

            if ((this.id_str = pl.get_str( "Id" )) != null)
            {
                this.name = pl.get_str( "UserName" );
                this.password = pl.get_str( "Password" );
                this.type = pl.get_int( "UserType" );
                this.privileges = pl.get_int( "Privileges" );
            }
        }

        public SMALL_PROPS get_SMALL_PROPS()
        {
            SMALL_PROPS pl = new SMALL_PROPS();

            pl.Add("Id", id_str);
            pl.Add("UserName", name);
            pl.Add("Password", password);
            pl.Add("UserType", type);
            pl.Add("Privileges", privileges);
            
            return pl;
        }
    }
}
