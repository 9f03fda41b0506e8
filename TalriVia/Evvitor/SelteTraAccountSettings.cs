/*
 * Downloads a customer's SIP gateway and proxy credentials from a provisioning text file and
 * stores them either in the local XML settings files or in the fax plug-in's registry key.
 * GetServiceConfig takes a customer id, parses the download into three static fields through
 * CollectSettings and AddConfigurationSetting, then UpdateXmlFiles writes those fields out along
 * with the id as ProductKey. Update reads that ProductKey back, downloads again and copies the
 * fields into the registry through SyncRegistry. The fields, the log writer and LastError are
 * static and shared by every call, so the collect step has to run before either write step.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

using TalriVia.LogServices;

using System.IO;
using System.Net;
using System.Configuration;

namespace TalriVia.Evvitor
{
    public static class SelteTraAccountSettings
    {
        private const string FaxOverIPPluginXml = "FaxOverIPPlugin.xml";


        /// <summary>
        /// Every failing step sets this to the exception it caught, and nothing resets it, so after
        /// a true result it can still hold an error from an earlier call.
        /// </summary>
        public static Exception LastError = null;
        private static UniversalLogWriter LOG = null;
        private static string LogFile = "";
        
        private static string SIPTarget = "";
        private static string SIPProxyUserName = "";
        private static string SIPProxyUserPassword = "";

        private static bool SyncRegistry()
        {
            bool SyncOK = true;
            string Registry_SIP_Registrar = "";
            string Registry_SIP_Proxy = "";
            string Registry_SIP_Proxy_UserName = "";
            string Registry_SIP_Proxy_Password = "";

            try
            {
                // The key is opened writable under HKEY_LOCAL_MACHINE. If the key does not exist,
                // nothing is written and the method still returns true. An exception raised while
                // opening it is caught below and gives false.
                RegistryKey FaxOverIP_Config_Key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\TalriVia Universal MS-Fax Plug In\\IP_FAX", true);
                if (FaxOverIP_Config_Key != null)
                {
                    // Each value is written only when it differs from the stored one; a missing
                    // value reads as null, which never equals a string field, so it gets created.
                    // A non-string value makes the cast throw and ends the sync with false. The
                    // single SIPTarget host goes to both sip_registrar and sip_proxy.
                    Registry_SIP_Registrar = (string)FaxOverIP_Config_Key.GetValue("sip_registrar");
                    if (Registry_SIP_Registrar != SIPTarget) 
                    {
                        FaxOverIP_Config_Key.SetValue("sip_registrar", SIPTarget);
                    }

                    Registry_SIP_Proxy = (string)FaxOverIP_Config_Key.GetValue("sip_proxy");
                    if (Registry_SIP_Proxy != SIPTarget)
                    {
                        FaxOverIP_Config_Key.SetValue("sip_proxy", SIPTarget);
                    }

                    Registry_SIP_Proxy_UserName = (string)FaxOverIP_Config_Key.GetValue("sip_proxy_user_name");
                    if (Registry_SIP_Proxy_UserName != SIPProxyUserName)
                    {
                        FaxOverIP_Config_Key.SetValue("sip_proxy_user_name", SIPProxyUserName);
                    }

                    Registry_SIP_Proxy_Password = (string)FaxOverIP_Config_Key.GetValue("sip_proxy_password");
                    if (Registry_SIP_Proxy_Password != SIPProxyUserPassword)
                    {
                        FaxOverIP_Config_Key.SetValue("sip_proxy_password", SIPProxyUserPassword);
                    }
                }
            }
            catch (Exception err)
            {
                LastError = err;
                WriteLog(LogEventType.Error, "Failed to update registry: " + err.Message);
                SyncOK = false;
            }

            return SyncOK;
        }

        private static bool CollectSettings(string CustomerId)
        {
            bool CollectedSettingsOK = true;

            try
            {
                //Reset any old values
                string DefaultBlank = "";
                // Clearing first means that a response lacking one of the three lines leaves that
                // field empty instead of keeping a value from an earlier download.
                SIPProxyUserPassword = DefaultBlank;
                SIPProxyUserName = DefaultBlank;
                SIPTarget = DefaultBlank;

                // Use the HTTPS page to query the account information; the program's setting
                // SelteTraFaxSettingURL may name another server.
                string SelteTraFaxSettingURL = (ConfigurationManager.AppSettings["SelteTraFaxSettingURL"] ?? "https://provisioning.example/audiocodes/mp202b/mp202-") + CustomerId + ".ini";

                WebRequest CustomerFaxRequest = WebRequest.Create(SelteTraFaxSettingURL);
                Stream InputRESTResponseStream = CustomerFaxRequest.GetResponse().GetResponseStream();

                StreamReader responseStreamReader = new StreamReader(InputRESTResponseStream);
                string S = "";

                // The loop reads to the end of the stream, and only lines starting with the
                // case-sensitive prefix MSFaxPlugin/ are passed on. A bad line is logged inside
                // AddConfigurationSetting, and because its result is ignored here, reading
                // continues. A repeated key overwrites the earlier value.
                while (S != null)
                {
                    S = responseStreamReader.ReadLine();
                    if (S != null)
                    {
                        if (S.StartsWith("MSFaxPlugin/"))
                        {
                            // This is a line from the file that we're looking for
                            AddConfigurationSetting(S);
                        }
                    }
                }
            }
            catch  (Exception err)
            {
                LastError = err;
                CollectedSettingsOK = false;
                WriteLog(LogEventType.Error, "Download account configuration failed: " + err.Message);
            }

            return CollectedSettingsOK;
        }

        /// <summary>
        /// Splits on the first '=' only, so config[1] holds the rest of the line, including any
        /// further '='. A line with no '=' throws on config[1] and is logged.
        /// </summary>
        private static bool AddConfigurationSetting(string ConfigLine)
        {
            bool AddConfigSettingFinishedOK = true;
            try
            {
                string[] config;
                Uri target;
                config = ConfigLine.Split("=".ToCharArray(), 2);
                switch (config[0])
                {
                    case "MSFaxPlugin/SIPTarget":
                        target = new Uri(config[1]);
                        SIPTarget = target.Host;
                        break;
                    case "MSFaxPlugin/Account":
                        SIPProxyUserName = config[1];
                        break;
                    case "MSFaxPlugin/Password":
                        SIPProxyUserPassword = config[1];
                        break;
                }
            }
            catch (Exception err)
            {
                LastError = err;
                AddConfigSettingFinishedOK = false;
                WriteLog(LogEventType.Error, "Error adding account setting: " + err.Message);
            }

            return AddConfigSettingFinishedOK;
        }

        private static bool UpdateXmlFiles(string CustomerId)
        {
            bool UpdateXmlFilesFinishedOK = true;

            try
            {
                // FaxSetupProperties.xml
                FaxSetupProperties myfaxprop = 
                    new FaxSetupProperties(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),"FaxSetupProperties.xml"));


                // Whatever CollectSettings left in the fields is written, including empty strings
                // for lines the download lacked. This file is saved before the plug-in file is
                // opened, so a failure with the second file leaves the first already changed.
                myfaxprop.SIPRegistrarHost = myfaxprop.SIPProxyHost = SIPTarget;
                myfaxprop.SIPProxyUserName = SIPProxyUserName;
                myfaxprop.SIPProxyUserPassword = SIPProxyUserPassword;
                myfaxprop.Save();

                // FaxOverIPPlugin.XML
                ClientConfig faxoverip = new ClientConfig(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),FaxOverIPPluginXml));
                // Storing the customer id as ProductKey lets Update rebuild the same download URL
                // later without being given the id.
                faxoverip.ProductKey = CustomerId;

                faxoverip.Save();
            }
            catch (Exception err)
            {
                LastError = err;
                UpdateXmlFilesFinishedOK = false;
                WriteLog(LogEventType.Error, "Failed to save account settings: " + err.Message);
            }

            return UpdateXmlFilesFinishedOK;
        }

        private static void OpenLog()
        {
            // Only the first call creates a writer. A failure here leaves LOG null, after which
            // WriteLog does nothing, so logging problems never stop the configuration work.
            if (LOG == null)
            {
                try
                {
                    // The suffix from "?" on is passed through in the path string as options for
                    // UniversalLogWriter.
                    LogFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Logs\\SelteTraConfiguration.log?maxsize=5&maxcount=1");
                    LOG = new UniversalLogWriter("csv://" + LogFile, LogEventType.Debug, null, null);
                }
                catch
                {
                    LOG = null;
                }
            }
        }

        private static void CloseLog()
        {
            if (LOG != null)
            {
                // Nulling LOG after disposal lets the next OpenLog create a fresh writer, since
                // both public methods open and close the log around each run.
                LOG.Dispose();
                LOG = null;
            }
        }

        private static void WriteLog(LogEventType EventType, string Message)
        {
            if (LOG != null)
            {
                try
                {
                    LOG.Write(EventType, Message);
                }
                catch
                { }
            }
        }



        public static bool GetServiceConfig(string CustomerId)
        {
            bool UpdatedSettingsOK = false;

            // A null or empty id returns false at once, without logging and without setting
            // LastError.
            if (!String.IsNullOrEmpty(CustomerId))
            {
                try
                {
                    OpenLog();
                    // The assignment keeps CollectSettings' result, so UpdateXmlFiles runs only
                    // after a successful download; the finally block closes the log on every path
                    // out of the try.
                    if (UpdatedSettingsOK = CollectSettings(CustomerId))
                    {
                        UpdatedSettingsOK = UpdateXmlFiles(CustomerId);
                    }
                }
                catch (Exception err)
                {
                    LastError = err;
                    WriteLog(LogEventType.Error, "GetServiceConfig() failed: " + err.Message);
                    UpdatedSettingsOK = false;
                }
                finally
                {
                    CloseLog();
                }
            }

            return UpdatedSettingsOK;
        }


        public static bool Update()
        {
            // This method catches nothing itself: if FaxOverIPPlugin.xml is missing, the
            // ClientConfig constructor throws to the caller before CloseLog runs.
            OpenLog();

            bool UpdatedSettingsOK = true;
            // Get the product / company ID from the config file
            ClientConfig faxoverip = new ClientConfig(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),FaxOverIPPluginXml));

            // An absent ProductKey reads as an empty string and is passed on unchecked, leaving
            // nothing between the URL prefix and ".ini".
            string CompanyID = faxoverip.ProductKey;

            // Find out what SIP proxies/client setting on the Audiocodes are for the product/customer
            if (UpdatedSettingsOK = CollectSettings(CompanyID))
            {
                UpdatedSettingsOK = SyncRegistry();
            }

            CloseLog();
            return UpdatedSettingsOK;
        }



    }
}
