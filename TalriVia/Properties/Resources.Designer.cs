namespace TalriVia.Properties {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class of VoIPFaxSetupLib and FaxServiceConfig, for looking up
    ///   the resources of Resources.resx beside it.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TalriVia.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   The one-page fax the VoIP fax connection test sends.
        /// </summary>
        internal static byte[] TestFax_tif {
            get {
                object obj = ResourceManager.GetObject("TestFax_tif", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        /// <summary>
        ///   FaxServiceConfig's window icon.
        /// </summary>
        internal static global::System.Drawing.Icon FaxMachine {
            get {
                object obj = ResourceManager.GetObject("FaxMachine", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        internal static global::System.Drawing.Bitmap UpArrow {
            get {
                object obj = ResourceManager.GetObject("UpArrow", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static global::System.Drawing.Bitmap DownArrow {
            get {
                object obj = ResourceManager.GetObject("DownArrow", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static global::System.Drawing.Bitmap VistaShield {
            get {
                object obj = ResourceManager.GetObject("VistaShield", resourceCulture);
                return ((global::System.Drawing.Bitmap)(obj));
            }
        }
    }
}
