/*
 * Parses and builds the x-XmlBin header value, which gives the byte sizes of the XML part and the
 * binary part of a body.
 */
using System;

namespace TalriVia
{
	public class XMLBIN
	{
		public const string x_xmlbin_header = "x-XmlBin";

		private static char[] comma_array = new char[] { ',' };
		/// <summary>
		/// Reads the last two comma-separated fields: "v1,120,4096" gives xml_size 120 and bin_size
		/// 4096. The result is null when there is nothing before the second-to-last comma, a field
		/// is not numeric, or the value is null.
		/// </summary>
		public static XMLBIN_RECEIVE parse_x_xmlbin( string x_xmlbin )
		{
			try
			{
				int last_comma_index = x_xmlbin.LastIndexOf( ',' );
				if (last_comma_index > 0)
				{
					XMLBIN_RECEIVE x = new XMLBIN_RECEIVE();
					x.bin_size = int.Parse( x_xmlbin.Substring( last_comma_index + 1 ) );

					int before_last_comma_index = x_xmlbin.LastIndexOf( ',', last_comma_index-1 );
					if (before_last_comma_index > 0)
					{
						x.xml_size = int.Parse( x_xmlbin.Substring( before_last_comma_index+1, last_comma_index-before_last_comma_index-1 ) );

						return x;
					}
				}
			}
			catch
			{
			}
			return null;
		}

		/////////////////////////////////////////////////

		public static string make_full_x_xmlbin_header_line( int xml_size, int bin_size )
		{
			return x_xmlbin_header + ": " + make_x_xmlbin_header_value(xml_size, bin_size ) + "\r\n";
		}

		public static string make_x_xmlbin_header_value( int xml_size, int bin_size )
		{
			return "v1," + xml_size + "," + bin_size;
		}

	}
}
