/*
 * Static helpers shared by the rest of the program: short tag constants, id generators, XML
 * readers that return a caller-supplied default instead of throwing, XML writers that patch
 * configuration nodes, a retrying loader for the IPFS configuration section, process-wide HTTP
 * settings taken from configuration, and small encoding, hashing and formatting routines. Most
 * XmlNode reader overloads create an XPathNavigator and pass it to a navigator overload that does
 * the work inside a try/catch, so a bad XPath, a missing node or unparsable text all give the
 * default. The only shared mutable state is the id counter, random generator and buffer used under
 * one lock, plus the log_http_stats flag. The set_* configuration methods change
 * ServicePointManager and WebRequest defaults for the whole process, so they affect requests
 * created after they run.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Net.NetworkInformation;
using TalriVia;

namespace TalriVia {
public class IPFS_CORE
	{
	/// <summary>
	/// Short string codes used as names and values; for example TransferType_str is the attribute
	/// name read by xml_attr_txfer_str_to_enum, and the TransferType_Realtime_str and
	/// TransferType_Queue_str values below are the ones it matches.
	/// </summary>
	public const string AccountId_str = "ACT";
	public const string AccountGuid_str = "AGI";
	public const string Password_str = "PWD";
	public const string Password2_str = "PW2";
	public const string Password3_str = "PW3";
	public const string EnrollAction_str = "ENA";
	public const string EnrollAccountId_str = "EACT";
	public const string EnrollPassword_str = "EPWD";
	public const string FormalLogin_str = "FL";
	public const string ClientInfo_str = "IN";
	public const string IntranetLogin_str = "IL";
	public const string Identification_str = "ID";
	public const string ClientInstance_str = "CI";
	public const string LicenseKey_str = "LK";
	public const string ReLoginSeconds_str = "RLS";
	public const string UploadLogs_str = "ULG";
	public const string SessionId_str = "SID";
	public const string RelatedId_str = "RID";
	public const string OustFailedSessionId_str = "OUST";
	public const string SeqNum_str = "SQN";
	public const string MaxCliRcv_str = "MCR";
	public const string MaxSrvRcv_str = "MSR";
	public const string FreedBytes_str = "FB";
	public const string SendRequest_str = "SR";
	public const string SendRequestAck_str = "SRA";
	public const string ReceiveRequest_str = "RR";
	public const string ReceiveRequestAck_str = "RRA";
	public const string ReceiveRequestNak_str = "RRN";
	public const string ReceiveRequestArgs_str = "RRG";
	public const string AnswerRcvRouter_str = "ART";
	public const string AnswerRequest_str = "AR";
	public const string AnswerRequestResponse_str = "ARR";
	public const string AnswerRequestNak_str = "ARN";
	public const string AnswerRequestArgs_str = "ARA";
	public const string TargetRouting_str = "TR";
	public const string TargetRoutingNumber_str = "TN";
	public const string TargetRoutingAccountId_str = "TI";
	public const string TargetRoutingAccountGuid_str = "TA";
	public const string TargetRoutingAccountLogin_str = "TL";
	public const string TargetRoutingServers_str = "TS";
	public const string TargetRoutingDepth_str = "TD";
	public const string TargetRoutingExclude_str = "TX";
	public const string TargetRoutingDbGroup_str = "TG";
	public const string DialString_str = "DS";
	public const string DialRequest_str = "DR";
	public const string DialRequestResponse_str = "DRR";
	public const string ValidateSession_str = "VS";
	public const string ValidateSessionResponse_str = "VSR";
	public const string SessionWrite_str = "SW";
	public const string SessionUpdate_str = "SU";
	public const string CloseSession_str = "CS";
	public const string ReturnForMore_str = "RFM";
	public const string ClientRead_str = "CR";
	public const string SessionState_str = "SS";
	public const string SessionStop_str = "S0";
	public const string SessionAlive_str = "S1";
	public const string Data_str = "D";
	/// <summary>
	/// The _chr and _str pairs hold the same one-letter code as a char and as a string, so callers
	/// can compare either a single character or a whole string.
	/// </summary>
	public const char Flags_chr = 'F';
	public const string Flags_str = "F";
	public const char Bytes_chr = 'B';
	public const string Bytes_str = "B";
	public const char Offset_chr = 'O';
  public const string Offset_str = "O";
	public const string Stat_str = "Stat";
	public const string ConServPreOpenXml_str = "CSXml";
	public const string EndPointPreOpenXml_str = "EPXml";
	public const string PortServerProxyUrl_str = "PSPU";
	public const string PortServerUrl_str = "PSU";
	public const string ParkSeconds_str = "PS";
	public const string Version_str = "V";
	public const string BillingInfo_str = "BI";
	public const string RcvCSID_str = "RCS";
	public const string ConnectSeconds_str = "ConS";
	public const string ConnectionServerProxyUrl_str = "CSPU";
	public const string ConnectionServerUrl_str = "CSU";
	public const string MaxRcvSessionCount_str = "MRSC";
	public const string UsesRcvSession_str = "URS";
	public const string ClientRcvState_str = "CRS";
	public const string ClientPresence_str = "CP";
	public const string SetReceiveState_str = "SRS";
	public const string SaveCDR_str = "SCDR";
	public const string BillingPassword_str = "BP";
	public const string LogOut_str = "LogOut";
	public const string KeepSessions_str = "KS";
	public const string TransferType_str = "TT";
	public const string TransferType_Realtime_str = "R";
	public const string TransferType_Queue_str = "Q";
	public const string TransferType_Generic_str = "G";
	public const string PolledReceive_str = "PR";
	public const string QueueProfileXml_str = "QPXml";
	/// <summary>
	/// An empty element whose name equals QueueProfileXml_str, so it reads as a queue profile with
	/// no settings.
	/// </summary>
	public const string EMPTY_QUEUE_PROFILE_XML = "<QPXml/>";
	public const string FaxAtaCSID_str = "ATCS";
	public const string FaxAtaCallAhead_str = "ATCA";
	public const string FaxAtaRemoteCaps_str = "ATRC";
	public const string LoginInterchange_str = "LN";
	public const string LoginPriority_str = "LP";
	public const string DownloadClient_str = "DC";
	public const string Tunneling_str = "TU";
	public const string ProxyUrlImpaired = "PUI";
	public const string OneExchange = "OX";
	public const string CreateResponseXml = "CRX";
  public const string DomainId_str = "DMI";
  public const string DomainGuid_str = "DMG";
  public const string UserBillingCode_str = "UBC";
  public const string SleepMinutes_str = "SLM";
  public const string WakeMinutes_str = "WKM";
  public const string Host_str = "HST";
  public const string UserName_str = "USR";
  
	public const string LoginResponseClientCmd_str = "CC";  // external command for ws2 login response
					
	public const string ExternalCmd_str = "XCD";
	public const string ExternalCmdResponse_str = "XCR";
	public const string ExternalCmdId_str = "XID";
	
	public const string ClientCmd_str = "FRL";
	public const string ClientCmdResponse_str = "CCR";
	public const string ClientCmdNum_str = "CMD";
	public const string ClientCmdId_str = "CID";
  

  /// <summary>
  /// Equals the text Guid.Empty.ToString() produces; xml_node_guid treats this text the same as a
  /// missing value.
  /// </summary>
  public const string EMPTY_GUID_STR = "00000000-0000-0000-0000-000000000000";
  
  /// <summary>
  /// Passing false means GetPreamble returns no byte order mark, so a writer using this encoding
  /// starts its output with no marker bytes.
  /// </summary>
  public static readonly System.Text.Encoding utf8_without_bom = new System.Text.UTF8Encoding(false) ;
  public static readonly string NewLine = System.Environment.NewLine;
  public static bool log_http_stats ;   // LogHttp: log the statistics of the HTTP exchanges
  public static readonly string NewLineDouble = System.Environment.NewLine + System.Environment.NewLine;

  /// <summary>
  /// Shared by create_date_local_id and used only inside its lock on next_id_sb; Random is not
  /// thread safe, so the lock guards the generator as well as the buffer and counter.
  /// </summary>
  static UInt16 next_id_num = 0 ;
  static Random next_id_rnd = new Random() ;
  static StringBuilder next_id_sb = new StringBuilder() ;

  /// <summary>
  /// Returns 32 lowercase hex digits without hyphens, because the "N" format drops them; the result
  /// is the same kind of value make_id_str returns.
  /// </summary>
  public static string create_session_id()
    {
    Guid newguid = Guid.NewGuid() ;
    string guidString = newguid.ToString( "N" ) ;
    return guidString ;
    }

  public static string make_id_str()
    {
    Guid newguid = Guid.NewGuid() ;
    string guidString = newguid.ToString( "N" ) ;
    return guidString ;
    }

  /// <summary>
  /// Builds prefix + UTC time as yyyyMMdd-HHmmss + '-' + four random hex digits + four counter hex
  /// digits + suffix; a null prefix or suffix is left out, so with both null the id is 15 + 1 + 8 =
  /// 24 characters.
  /// </summary>
  public static string create_date_local_id( string prefix, string suffix )
    {
    lock ( next_id_sb )
      {
      // The one buffer is reused by every call, so it must be cleared first; the whole build runs
      // under the lock so two threads cannot interleave their text.
      next_id_sb.Length = 0 ;
      if ( prefix != null )
        next_id_sb.Append( prefix ) ;
      next_id_sb.Append( DateTime.UtcNow.ToString( "yyyyMMdd-HHmmss" ) ) ;
      next_id_sb.Append( '-' ) ;
      // Next(UInt16.MaxValue) gives 0 to 65534, so this part is always exactly four uppercase hex
      // digits, for example 43981 becomes "ABCD".
      next_id_sb.Append( next_id_rnd.Next( UInt16.MaxValue ).ToString( "X4" ) ) ;
      // The counter makes ids created in the same second differ even if the random parts match; a
      // counter of 10 adds "000A".
      next_id_sb.Append( next_id_num.ToString( "X4" ) ) ;
      if ( suffix != null )
        next_id_sb.Append( suffix ) ;
      // A UInt16 counter goes from 65535 back to 0 in the default unchecked context, so the
      // counter digits repeat after 65536 ids.
      next_id_num++ ;
      return next_id_sb.ToString() ;
      }
    }

  /// <summary>
  /// A null value leaves target unchanged, which lets a caller keep its default when a setting is
  /// absent.
  /// </summary>
  public static void set_not_null( ref string target, string value_str )
    {
    if ( value_str != null )
      target = value_str ;
    }
  public static void set_not_null( ref int target, string value_str )
    {
    // Unlike the string overload, a non-null value that is not an integer makes Int32.Parse throw;
    // try_parse_int_null_ok can check the text first.
    if ( value_str != null )
      target = Int32.Parse( value_str ) ;
    }
  public static void set_not_null( ref bool target, string int_value_str )
    {
    // The text must be an integer: "0" gives false, any other integer such as "2" or "-1" gives
    // true, and "true" throws because Int32.Parse cannot read it.
    if ( int_value_str != null )
      target = Int32.Parse( int_value_str ) != 0 ;
    }

  /// <summary>
  /// Counts null as acceptable because set_not_null leaves the target unchanged for null; only
  /// non-null text that Int32.TryParse rejects returns false.
  /// </summary>
  public static bool try_parse_int_null_ok( string value_str )
    {
    int temp ;
    if ( value_str == null || Int32.TryParse( value_str, out temp ) )
      return true ;
    return false ;
    }


  // =====================================================================================
  public static Guid xml_node_guid( XmlNode node, string select )
    {
    // CreateNavigator runs outside the callee's try block, so a null node throws here instead of
    // returning Guid.Empty.
    return xml_node_guid( node.CreateNavigator(), select ) ;
    }

  public static Guid xml_node_guid( XPathNavigator xpn, string select )
    {
    try
      {
      string guid_str = xml_node_str( xpn, select, null ) ;
      // A missing node, empty text or the all-zero text gives Guid.Empty without parsing; text the
      // Guid constructor cannot read throws, and the catch below turns that into Guid.Empty as
      // well.
      if ( !( String.IsNullOrEmpty( guid_str ) ) && !( guid_str.Equals( IPFS_CORE.EMPTY_GUID_STR ) ) )
        return new Guid( guid_str ) ;
      }
    catch { }
    return Guid.Empty ;
    }

  // =====================================================================================

  public static string xml_node_str( XmlNode node, string select, string default_value )
    {
    return xml_node_str( node.CreateNavigator(), select, default_value ) ;
    }

  public static string xml_node_str( XmlNode node, string select )
    {
    return xml_node_str( node.CreateNavigator(), select, String.Empty ) ;
    }

  public static string xml_node_str( XPathNavigator xpn, string select )
    {
    return xml_node_str( xpn, select, String.Empty ) ;
    }

  public static string xml_node_str( XPathNavigator xpn, string select, string default_value )
    {
    try
      {
      // SelectSingleNode returns a new navigator, so reassigning the parameter does not move the
      // caller's navigator; an invalid XPath throws and is caught, so the default is returned.
      xpn = xpn.SelectSingleNode( select ) ;
      if ( xpn != null )
        return xpn.Value ;
      }
    catch { }
    return default_value ;
    }
  
  // =====================================================================================
  public static string xml_node_xml( XmlNode node, string select )
    {
    try
      {
      XmlNode node2 = node.SelectSingleNode( select ) ;
      if ( node2 != null )
        return node2.InnerXml ; 
      }
    catch {}
    return String.Empty ;
    }

  // =====================================================================================

  public static int xml_node_int( XmlNode node, string select, int default_value )
    {
    return xml_node_int( node.CreateNavigator(), select, default_value ) ;
    }
  
  public static int xml_node_int( XmlNode node )
    {
    return xml_node_int( node.CreateNavigator(), null, 0 ) ;
    }

  public static int xml_node_int( XmlNode node, int default_value )
    {
    return xml_node_int( node.CreateNavigator(), null, default_value ) ;
    }

  public static int xml_node_int( XPathNavigator xpn )
    {
    return xml_node_int( xpn, null, 0 ) ;
    }

  public static int xml_node_int( XPathNavigator xpn, int default_value )
    {
    return xml_node_int( xpn, null, default_value ) ;
    }

  public static int xml_node_int( XPathNavigator xpn, string select, int default_value )
    {
    int result = default_value ;
    try
      {
      // A null select reads the value of the node the navigator is on; otherwise the first match
      // is read, and no match leaves the default.
      if ( select != null )
        {
        // ValueAsInt throws when the text is not an integer, so "abc" or "3.5" falls to the catch
        // and returns default_value.
        if ( ( xpn = xpn.SelectSingleNode( select ) ) != null )
          result = xpn.ValueAsInt ;
        }
      else
        result = xpn.ValueAsInt ;
      }
    catch { }
    return result ;
    }

  // =====================================================================================

  public static uint xml_node_uint( XmlNode node, string select, uint default_value )
    {
    uint result = default_value ;
    try
      {
      // Reads InnerText with UInt32.Parse, so negative text such as "-1" or a value above
      // UInt32.MaxValue throws and the default is returned.
      if ( select != null )
        {
        XmlNode child_node = node.SelectSingleNode( select ) ;
        if ( child_node != null )
          result = UInt32.Parse( child_node.InnerText ) ;
        }
      else
        result = UInt32.Parse( node.InnerText ) ;
      }
    catch { }
    return result ;
    }

  public static uint xml_node_uint( XmlNode node, uint default_value )
    {
    return xml_node_uint( node, null, default_value ) ;
    }

  // =====================================================================================

  public static string xml_attr_str( XmlAttributeCollection attr_col, string select )
    {
    return xml_attr_str( attr_col, select, String.Empty ) ;
    }
  
  internal static IPFS_TRANSFER_TYPE xml_attr_txfer_str_to_enum( XmlAttributeCollection attr_col )
    {
    // A missing attribute makes xml_attr_str return String.Empty, so a missing attribute also
    // means Realtime; "Q" means Queue and any other text, such as "G" or "X", means Generic.
    switch ( xml_attr_str( attr_col, IPFS_CORE.TransferType_str ) )
      {
      case IPFS_CORE.TransferType_Realtime_str :
      case "" :  // NOTE: empty value attribute implies Realtime
        return IPFS_TRANSFER_TYPE.Realtime ;
      case IPFS_CORE.TransferType_Queue_str :
        return IPFS_TRANSFER_TYPE.Queue ;
      }
  // NOTE: other values imply "Generic" FTServ protocol processing
    return IPFS_TRANSFER_TYPE.Generic ;
    }

  public static string xml_attr_str( XmlAttributeCollection attr_col, string select, string default_value )
    {
    string result = default_value ;
    try
      {
      // Any exception inside the try, including the one from a null attribute collection, is
      // caught and gives the default.
      XmlAttribute attr = attr_col[select] ;
      if ( attr != null )
        result = attr.Value ;
      }
    catch {}
    return result ;
    }

  // =====================================================================================
  
  public static int xml_attr_int( XmlAttributeCollection attr_col, string select )
    {
    return xml_attr_int( attr_col, select, 0 ) ;
    }

  public static int xml_attr_int( XmlAttributeCollection attr_col, string select, int default_value )
    {
    int result = default_value ;
    try
      {
      XmlAttribute attr = attr_col[select] ;
      // A present attribute whose value is not an int makes Parse throw, so the default is
      // returned instead of a partial value.
      if ( attr != null )
        result = Int32.Parse( attr.Value ) ;
      }
    catch {}
    return result ;
    }

  // =====================================================================================

  public static uint xml_attr_uint( XmlAttributeCollection attr_col, string select )
    {
    return xml_attr_uint( attr_col, select, 0 ) ;
    }

  public static uint xml_attr_uint( XmlAttributeCollection attr_col, string select, uint default_value )
    {
    uint result = default_value ;
    try
      {
      XmlAttribute attr = attr_col[select] ;
      // Negative or too large text throws in UInt32.Parse and yields the default.
      if ( attr != null )
        result = UInt32.Parse( attr.Value ) ;
      }
    catch {}
    return result ;
    }

  // =====================================================================================

  public static bool xml_attr_bool( XmlAttributeCollection attr_col, string select, bool default_value )
    {
    bool result = default_value ;
    try
      {
      XmlAttribute attr = attr_col[select] ;
      // An attribute that is present but empty also gives the default, because parse_bool_str
      // returns default_value for empty text.
      if ( attr != null )
        result = parse_bool_str( attr.Value, default_value ) ;
      }
    catch {}
    return result ;
    }

  // =====================================================================================

  public static bool xml_node_bool( XmlNode node, string select, bool default_value )
    {
    // Unlike most XmlNode overloads here, a null node is checked before CreateNavigator, so it
    // returns the default instead of throwing.
    if ( node != null )
      return xml_node_bool( node.CreateNavigator(), select, default_value ) ;
    else
      return default_value ;
    }

  public static bool xml_node_bool( XPathNavigator xpn, string select, bool default_value )
    {
    bool result = default_value ;
    try
      {
      xpn = xpn.SelectSingleNode( select ) ;
      if ( xpn != null )
        result = parse_bool_str( xpn.Value, default_value ) ;
      }
    catch { }
    return result ;
    }

  // =====================================================================================
  public static DateTime xml_node_dt( XmlNode node, string select ) 
    {
    try
      {
      XmlNode node2 = node.SelectSingleNode( select ) ;
      // A missing node or bad XPath gives the current UTC time, not a fixed value, so two calls
      // with missing data return different times.
      if ( node2 != null )
        return xml_node_dt( node2, DateTime.UtcNow ) ;
      }
    catch {}
    return DateTime.UtcNow ;
    }

  public static DateTime xml_node_dt( XmlNode node, DateTime default_dt )
    {
    if ( node != null )
      {
      try
        {
        // Parses with invariant culture, so month and day order do not depend on the machine; text
        // with an offset or zone marker is converted to UTC.
        return DateTime.Parse( node.InnerText,
          DateTimeFormatInfo.InvariantInfo, 
          DateTimeStyles.AdjustToUniversal ) ;
        }
      catch { }
      }
    return default_dt ;
    }

  public static bool parse_bool_str( string bool_str, bool default_value )
    {
    if ( !( String.IsNullOrEmpty( bool_str ) ) )
      return ( bool_str[0] == '1' || 0 == String.Compare( bool_str, "true", StringComparison.OrdinalIgnoreCase ) ) ;
    else
      return default_value ;
    }

  // =====================================================================================

  // NOTE: think the select doc missing a setting node will create it!
  // Actually if the value is null or String.Empty the node will be left with just the text
  // child removed!
  public static XmlNode xml_set_node_text( XmlNode node, string select, string value )
    {
    // select must be a plain direct child element name, because it is also passed to CreateElement
    // and the found node is removed from node itself.
    XmlNode node2 = node.SelectSingleNode( select ) ;
    if ( node2 != null )
      {
      // Setting InnerText replaces every child of the element with one text node.
      if ( !( String.IsNullOrEmpty(value) ) )
        node2.InnerText = value ;
      else
        {
        XmlNode text_node = node2.FirstChild ;  // NOTE: remove any text node child if present!
        if ( text_node != null && text_node.NodeType == XmlNodeType.Text )
          {
          // The element is swapped for a new empty one at the same position: InsertAfter with a
          // null prev puts it first among node's children, matching a node that had no previous
          // sibling.
          XmlNode prev = node2.PreviousSibling ;
          node.RemoveChild( node2 ) ;
          node.InsertAfter( node.OwnerDocument.CreateElement( select ), prev ) ;
          }
        }
      }
    else
      {
      node2 = node.OwnerDocument.CreateElement( select ) ;
      if ( !( String.IsNullOrEmpty( value ) ) )
        node2.AppendChild( node.OwnerDocument.CreateTextNode( value ) ) ;
      node.AppendChild( node2 ) ;
      }
    return node2 ;
    }

  // =====================================================================================
  
  public static int str_in_array( string str, string[] str_array )
    {
    // Returns the index of the first element equal to str by ordinal, case-sensitive comparison,
    // or -1 if none match; a null array or a null element throws.
    int ix = 0, max = str_array.Length ;
    while ( ix < max )
      {
      if ( str_array[ix].Equals( str, StringComparison.Ordinal ) )
        return ix ;
      ix++ ;
      }
    return -1 ;
    }
  
  // =====================================================================================

  public static XmlNode load_ipfs_config( string xml_config_file_name, out FB_ERROR fb_err )
    {
    XmlNode ipfs_root = null ;
    // Up to three attempts 100 ms apart, but only load or parse failures are retried; a file that
    // loads without an IPFS element stops at once.
    int retrys = 3 ;
    while ( true )
      {
      // Cleared on every attempt so that a later successful load does not return the error left by
      // an earlier failure.
      fb_err = null ;
      try
        {  
        XmlDocument cfg = new XmlDocument() ;
        cfg.PreserveWhitespace = false ;
        cfg.Load( xml_config_file_name ) ;  
        // The IPFS element must be a direct child of the document root; if it is absent the method
        // returns null together with an AASERT_FAILED error.
        if ( ( ipfs_root = cfg.DocumentElement.SelectSingleNode( "IPFS" ) ) == null )
          fb_err = new FB_ERROR( GEN_FTD.AASERT_FAILED, "IPFS", xml_config_file_name ) ;
        break ;
        }
      catch
        {
        fb_err = new FB_ERROR( GEN_FTD.WXML_NO_PARSE, xml_config_file_name ) ;
        }
      // After the third failed load the loop ends with a null root and the WXML_NO_PARSE error
      // from the last attempt.
      if ( --retrys <= 0 )
        break ;
      Thread.Sleep( 100 ) ;
      }
    return ipfs_root ;
    }
  
  // =====================================================================================
  public static FB_ERROR make_ipfs_exception_fb_err( Exception e )
    {
    FB_ERROR fb_err ;
    // An FB_EXCEPTION already carries its FB_ERROR, which is returned as is; any other exception
    // is wrapped as FTSERV_EXCEPT with its message.
    if ( e is FB_EXCEPTION )
      fb_err = ( e as FB_EXCEPTION ).fb_error ;
    else
      fb_err = new FB_ERROR( GEN_FTD.FTSERV_EXCEPT, e.Message ) ;
    // Filled only when empty, so a detailed message already present is kept; e.ToString() includes
    // the exception type and stack trace.
    if ( String.IsNullOrEmpty( fb_err.detailed_error_message ) )
      fb_err.detailed_error_message = e.ToString() ;
    return fb_err ;
    }

  //--------------------------------------------------------------------
  static bool trust_all_certificates( object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors )
    {
    // trust all certificates, we don't want to try validating all the root certs
    // so we'll just return true
    return true ;
    }

  //--------------------------------------------------------------------
  public static void set_SetTcpKeepAlive( XmlNode cfg_node, int default_value )
    {
    // A value of zero or less leaves the keep-alive settings unchanged; a positive value is passed
    // to SetTcpKeepAlive as the idle time in milliseconds.
    int MinimumBytes = IPFS_CORE.xml_node_int( cfg_node, "SetTcpKeepAlive", default_value ) ;
    if ( MinimumBytes > 0 )
      {
      int ProbeLimit = IPFS_CORE.xml_node_int( cfg_node, "SetTcpKeepAliveResend", 10000 ) ;
      // The resend interval has a floor of 5000 ms, so a configured 2000 becomes 5000, while a
      // missing setting gives 10000.
      if ( ProbeLimit < 5000 )
        ProbeLimit = 5000 ;
      ServicePointManager.SetTcpKeepAlive( true, MinimumBytes, ProbeLimit ) ;
      }
    }
			
  //--------------------------------------------------------------------
  public static void set_ConnectionLimit( XmlNode cfg_node, int default_value )
    {
    // The OR adds TLS 1.1 and 1.2 to the protocols already enabled instead of replacing them.
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
    int connection_limit = IPFS_CORE.xml_node_int( cfg_node, "ConnectionLimit", default_value ) ;
    // The limit is only ever raised: with a current limit of 10 and a configured 4 it stays at 10,
    // while a configured 20 raises it to 20.
    if ( ServicePointManager.DefaultConnectionLimit < connection_limit)
      ServicePointManager.DefaultConnectionLimit = connection_limit ;
    }

  //--------------------------------------------------------------------
  public static void set_UseNagleAlgorithm( XmlNode cfg_node, bool default_value )
    {
    // Always assigned, so a missing setting does not leave the previous value but sets
    // default_value.
    ServicePointManager.UseNagleAlgorithm = IPFS_CORE.xml_node_bool( cfg_node, "UseNagleAlgorithm", default_value ) ;
    }

  //--------------------------------------------------------------------
  public static void set_TrustAllCertificates( XmlNode cfg_node )
    {
    if ( IPFS_CORE.xml_node_bool( cfg_node, "TrustAllCertificates", false ) )
      ServicePointManager.ServerCertificateValidationCallback = trust_all_certificates ;
    }

  //--------------------------------------------------------------------
  public static void set_UseLocalProxy( XmlNode cfg_node )
    {
    // The setting defaults to true, so the default proxy is cleared only when UseLocalProxy is
    // present and false; later requests then use no proxy unless they set one.
    if ( !IPFS_CORE.xml_node_bool( cfg_node, "UseLocalProxy", true ) )      
      WebRequest.DefaultWebProxy = null;    
    }


  //--------------------------------------------------------------------

  static UTF8Encoding utf8_encoding = new UTF8Encoding () ;
  
  // NOTE: think this actually encyrpts with an 141 initial!!!

  public static string pw2( string str, bool encode )
    {
    // Encoding turns UTF-8 bytes into Base64 text and decoding does the reverse; both directions
    // XOR each byte with the same pad sequence, so decoding an encoded string gives the original
    // text back.
    byte [] bytes = encode ? IPFS_CORE.utf8_encoding.GetBytes( str ) : System.Convert.FromBase64String( str ) ;
    int index = bytes.Length ;
    byte pad_value = 0 ;
    while ( --index >= 0 )
      bytes[index] ^= pad_value += 141 ;  
    return encode ? System.Convert.ToBase64String( bytes ) : IPFS_CORE.utf8_encoding.GetString( bytes, 0, bytes.Length ) ;
    }

  //--------------------------------------------------------------------
  public static string pw3( string pw2_str )
    {
    byte[] digest ;
    // Hashes the UTF-8 bytes of the input and returns the 20-byte SHA1 digest as 40 uppercase hex
    // characters.
    using ( SHA1 sha1 = new SHA1CryptoServiceProvider() )
      digest = sha1.ComputeHash( IPFS_CORE.utf8_encoding.GetBytes( pw2_str ) ) ;
    return to_hex_str( digest ) ;
    }

  static char[] hex_chars = new char[] 
    {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'} ;
  //--------------------------------------------------------------------
  public static string to_hex_str( byte[] byte_array )
    {
    int byte_count = byte_array.Length ;
    // Each byte becomes two characters, high nibble first, so 0x3C gives "3C" and an empty array
    // gives an empty string.
    char[] char_array = new char [byte_count * 2] ;
    int char_array_ix = 0 ;
    for ( int ix = 0 ; ix < byte_count ; ix++ )
      {
      byte b = byte_array[ix] ;
      char_array[char_array_ix] = hex_chars[b >> 4] ;
      char_array[char_array_ix+1] = hex_chars[b & 0xF] ;
      char_array_ix += 2 ;
      }
    return new string( char_array ) ;
    }

  // =====================================================================================

  public static int get_url_hashcode( string url )
    {
    // Uppercasing first makes URLs that differ only in letter case hash alike; string hash codes
    // are only comparable within the same process.
    return url.ToUpper().GetHashCode() ;
    }

  // =====================================================================================
  public static string get_msg_class_name( uint error_number )
    {
    try
      {
      // The message class comes from the top 16 bits or from bits 8 to 15; when it is a defined
      // FB_MSG_CLASSES value, the class name is returned, or class.message when FB_ERROR can be
      // built for the number.
      FB_MSG_CLASSES msg_class_enum = IPFS_CORE.cvt_int_to_msg_class( error_number ) ;
      if ( Enum.IsDefined( typeof( FB_MSG_CLASSES ), msg_class_enum ) )
        {
        string class_msg_enum = msg_class_enum.ToString() ;
        try
          {
          // If building the FB_ERROR throws, the catch keeps the class name alone, so a known
          // class with an unknown message still gets a name.
          FB_ERROR fb_err = new FB_ERROR( error_number ) ; 
          class_msg_enum = fb_err.class_enum_name + "." + fb_err.msg_enum_name ;
          }
        catch {} ;
        return class_msg_enum ;
        }
      }
    catch {} 
    return "UNKNOWN_MSG_CLASS" ;
    }

  // =====================================================================================
  static FB_MSG_CLASSES cvt_int_to_msg_class( uint error_number )
    {
    // With any of the top 16 bits set, the class is those bits, so 0x00030012 gives 3; otherwise
    // it is bits 8 to 15, so 0x0512 gives 5 and 0x0012 gives 0.
    uint msg_class = error_number & 0xFFFF0000u ;
    if ( msg_class != 0 )
      msg_class = msg_class >> 16 ;
    else
      {
      msg_class = ( error_number & 0xFF00u ) ;
      msg_class = msg_class >> 8 ;
      }
    return (FB_MSG_CLASSES) msg_class ;
    }

  // =====================================================================================
  public static UInt64 hash( string str )
    {
    UInt64 FNV1a_start 		= 1514639961251714309L;		// Secondary Magic Constant (or, initial hash)
    char[] c = str.ToCharArray() ;
    // ct walks forward while index walks backward, so every step mixes a character from each end;
    // an empty string skips the loop and returns the starting constant.
    int index = c.Length, ct = 0 ;
    while ( --index >= 0 )
      {
      // XOR binds more loosely than +, so the whole shifted sum is XORed with c[index]; the UInt64
      // arithmetic wraps on overflow in the default unchecked context.
      FNV1a_start = ( ( FNV1a_start + c[ct] ) << 5 ) + FNV1a_start + (FNV1a_start>>27) ^ c[index] ;
      ct++ ;
      }   
    return FNV1a_start;
    }
  // =====================================================================================
  public static string get_duration_str( TimeSpan ts )
    {
    StringBuilder sb = new StringBuilder() ;
    // Fields are not zero padded: 1 day 2 h 3 min 4 s gives "1:2:3:4", 90 seconds gives
    // "0:0:1:30", and fractions of a second are dropped.
    return sb.Append( ts.Days ).Append( ":" ).
      Append( ts.Hours ).Append( ":" ).
       Append( ts.Minutes ).Append( ":" ).
        Append( ts.Seconds ).ToString() ;
    }

  // =====================================================================================
  public static void cfg_set_by_api( XmlNode source_cfg_node, XmlNode dest_node, string node_name )
    {
    // Copies only the text of the named child; a null source or a missing child leaves dest_node
    // unchanged, while an empty source text clears the destination text through xml_set_node_text.
    if ( source_cfg_node != null )
      {
      XmlNode source_node ;
      if ( ( source_node = source_cfg_node.SelectSingleNode( node_name ) ) != null )
        xml_set_node_text( dest_node, node_name, source_node.InnerText ) ;
      }
    }

  // =====================================================================================
  public static XmlNode cfg_set_node_by_api( XmlNode source_cfg_node, XmlNode dest_node, string node_name )
    {
    // When the source lacks the node, the existing destination child is returned unchanged, and
    // that can be null.
    XmlNode dest_child = dest_node.SelectSingleNode( node_name ) ;
    XmlNode source_node ;
    if ( source_cfg_node == null || ( source_node = source_cfg_node.SelectSingleNode( node_name ) ) == null )
      return dest_child ;
    // ImportNode with deep true copies the whole subtree into the destination document, which is
    // required before it can be inserted there; it then replaces the old child or is appended.
    XmlNode imported_node = dest_node.OwnerDocument.ImportNode( source_node, true ) ;
    if ( dest_child == null )
      dest_node.AppendChild( imported_node ) ;
    else
      dest_node.ReplaceChild( imported_node, dest_child ) ;
    return imported_node ;
    }

  // =====================================================================================
  public static string xml_get_cfg_str( XmlNode node, string xpath, List<string> missing )
    {
    // Text that is missing or only whitespace trims to empty and adds "<xpath>" to missing, so one
    // list can gather every absent setting across several calls.
    string value = IPFS_CORE.xml_node_str( node, xpath ).Trim() ;
    if ( value == string.Empty )
      missing.Add( "<" + xpath + ">") ;
    return value ;
    }
  }
}
