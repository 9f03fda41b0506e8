<%@ WebService Language="C#" Class="Calc" %>
using System.Web.Services;
using TalriVia;

// A web service whose SOAP messages go to the server's log (FB_SOAP_LOGGING_EXTENSION)
[WebService(Namespace = "http://talrivia.example/")]
public class Calc : WebService
{
    [WebMethod, FB_SOAP_LOGGING_EXTENSION_ATTRIBUTE]
    public int Add(int a, int b)
    {
        return a + b;
    }
}
