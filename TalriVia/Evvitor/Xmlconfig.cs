using System;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using TalriVia.FaxClient;

namespace TalriVia.Evvitor
{
    /// <summary>
    /// Parent class for XML Configuration classes
    /// </summary>
    public class XmlConfig
    {
        protected XmlDocument ConfigurationDocument = new XmlDocument();
        protected XmlNode ConfigurationNode;

        string XmlFilename = "";

        /// <summary>
        /// Parent constructor to inherit
        /// </summary>
        /// <param name="_XmlFilename"></param>
        public XmlConfig(string _XmlFilename)
        {
            // Missing files are an error rather than being created, so callers must ship or create
            // the files first.
            if (!File.Exists(_XmlFilename)) 
            {
                throw new Exception("File " + _XmlFilename + " does not exist.");
            }
            XmlFilename = _XmlFilename;
            ConfigurationDocument.Load(XmlFilename);
        }

        /// <summary>
        /// Sets every public property to "", so each property's node is created empty; all
        /// properties must be writable strings or this throws.
        /// </summary>
        protected void CreateEmptyXml()
        {
            Type T = this.GetType();

            System.Reflection.PropertyInfo[] ConfigServicesProperties = T.GetProperties();
            foreach (System.Reflection.PropertyInfo p in ConfigServicesProperties)
            {
                p.SetValue(this, "",null);
            }
        }

        /// <summary>
        /// Commit XML setting file to disk
        /// </summary>
        public void Save()
        {
            ConfigurationDocument.Save(XmlFilename);
        }

        /// <summary>
        /// A path such as "Sending/OutBufferBytes" finds or creates each level, then sets the last
        /// one. Intermediate nodes are found or created without resetting their text, so existing
        /// children are kept; only the last level gets its value.
        /// </summary>
        protected XmlNode UpdateSetting(XmlNode Parent, string Setting, string Value)
        {
            int i;
            // Move from root node
            if (Setting.Contains("/"))
            {
                string[] Path = Setting.Split("/".ToCharArray());
                // Split out the first key item
                for (i = 0; i < Path.Length - 1; i++)
                {
                    // Find or create each intermediate node
                    XmlNode N = Parent.SelectSingleNode(Path[i]);
                    if (N == null)
                    {
                        N = ConfigurationDocument.CreateElement(Path[i]);
                        Parent.InsertAfter(N, Parent.LastChild);
                    }
                    Parent = N;
                }
                Setting = Path[Path.Length - 1];
            }

            XmlNode S;
            if ((S = Parent.SelectSingleNode(Setting)) == null)
            {
                S = ConfigurationDocument.CreateElement(Setting);
                Parent.InsertAfter(S, Parent.LastChild);
            }
            S.InnerText = Value;
            return S;
        }


        /// <summary>
        /// A missing node reads as "", so callers cannot tell absent from empty.
        /// </summary>
        protected string GetSetting(string NodeName)
        {
            XmlNode S = ConfigurationNode.SelectSingleNode(NodeName);
            if (S == null)
            {
                return "";
            }
            else
            {
                return S.InnerText;
            }
        }

    }
}
