/*
 * User kinds as bit values; GATEWAY through CONVERTER all include the USER bit 0x01.
 */
namespace TalriVia
{
	public enum USER_TYPE
	{
		UNKNOWN	= 0,

        USER	= 0x01,
        GROUP	= 0x02,
		ALIAS	= 0x04,

		GATEWAY = 0x11,

        CONNECTOR       = 0x21,
        FAX_CONNECTOR   = 0x41,
        CONVERTER       = 0x81,

        Service         = 0x100,
        Db              = 0x200,
	}
}
