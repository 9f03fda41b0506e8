using System;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;


namespace TalriVia.portal_db
{
  /// <summary>
  /// The status of an answer. StatusNum and Status travel in a web socket response's resource;
  /// StatusExt, set only for a failure, travels in its payload.
  /// </summary>
  public class RESPONSE
  {
    public uint StatusNum;
    public string Status;
    public string StatusExt;

    public void handle_exception(Exception exception)
    {
      FB_ERROR error = (exception is FB_EXCEPTION) ? ((FB_EXCEPTION)exception).fb_error : new FB_ERROR(exception.Message);

      StatusNum = error.error_number;
      Status = error.error_message;
      StatusExt = exception.StackTrace;
    }
  }


  /// <summary>
  /// Asks the portal_db service whether a login session id is valid.
  /// </summary>
  public class VERIFY_LOGIN
  {
    public bool dont_update_last_activity_date_time;

    public VERIFY_LOGIN()
    {
    }

    public VERIFY_LOGIN(bool dont_update_last_activity_date_time)
    {
      this.dont_update_last_activity_date_time = dont_update_last_activity_date_time;
    }
  }


  public class VERIFY_LOGIN_RESPONSE : RESPONSE
  {
  }


  public static class PORTAL_DB_CORE
  {
    public static void get_method_name_and_class(MethodBase method, out string method_name, out string class_name)
    {
      method_name = method.Name;
      class_name = (method.DeclaringType != null) ? method.DeclaringType.Name : string.Empty;
    }


    /// <summary>
    /// Posts the request to the HTTP service at url as
    /// &lt;HttpService&gt;&lt;service&gt;&lt;login_session_id/&gt;&lt;request/&gt;&lt;/service&gt;&lt;/HttpService&gt;
    /// and reads the answer from &lt;HttpService&gt;&lt;service&gt;&lt;response/&gt;. The request and
    /// response elements are named after their types unless names are given. A failed status throws.
    /// </summary>
    public static void call_xml_http_service(string url, string service_name, string login_session_id, object request, string request_name, Type response_type, string response_name, out object response)
    {
      var request_xml = new StringBuilder();
      Utils.serialize_to_sb(request, request_xml, true, Encoding.UTF8, false, request_name ?? request.GetType().Name);

      var http = new HttpClient(url);
      using (XmlTextWriter xw = http.GetRequestWriter())
      {
        xw.WriteStartElement("HttpService");
        xw.WriteStartElement(service_name);
        xw.WriteElementString("login_session_id", login_session_id);
        xw.WriteRaw(request_xml.ToString());
        xw.WriteEndElement();
        xw.WriteEndElement();
      }

      XmlElement answer = http.ReadResponse().DocumentElement;
      XmlNode response_node = answer.SelectSingleNode(service_name + "/" + (response_name ?? response_type.Name));
      if (response_node == null)
      {
        XmlNode status_num = answer.SelectSingleNode("StatusNum"), status = answer.SelectSingleNode("Status");
        var error = new FB_ERROR((status != null) ? status.InnerText : "No " + service_name + " response");
        if (status_num != null) error.error_number = uint.Parse(status_num.InnerText);
        FB_EXCEPTION.throw_fb_exception(error);
      }

      response = new XmlSerializer(response_type, new XmlRootAttribute(response_node.LocalName)).Deserialize(new XmlNodeReader(response_node));

      var status_response = response as RESPONSE;
      if ((status_response != null) && (status_response.StatusNum != 0))
      {
        var error = new FB_ERROR(status_response.Status);
        error.error_number = status_response.StatusNum;
        error.detailed_error_message = status_response.StatusExt;
        FB_EXCEPTION.throw_fb_exception(error);
      }
    }
  }
}
