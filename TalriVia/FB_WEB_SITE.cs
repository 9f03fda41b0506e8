using System.Collections;

namespace TalriVia
{
    /// <summary>
    /// The site: the root web app ("/") with its web apps under it. virtual_folder_map finds
    /// every folder of the site by its normalized virtual path ("/app/").
    /// </summary>
    public class FB_WEB_SITE : FB_WEB_APP
    {
        public FB_WEB_APP[] web_apps;

        // not read from configuration
        public Hashtable virtual_folder_map = new Hashtable();

        public void init(FB_WEB_SERVER_INTERFACE web_server)
        {
            base.init(web_server, null);
            virtual_folder_map.Clear();
            add_additional_virtual_folders(this);

            if (web_apps != null)
            {
                foreach (FB_WEB_APP web_app in web_apps)
                {
                    web_app.init(web_server, this);
                    virtual_folder_map[web_app.normalized_virtual_path] = web_app;
                    add_additional_virtual_folders(web_app);
                }
            }
        }

        void add_additional_virtual_folders(FB_WEB_APP web_app)
        {
            if (web_app.additional_virtual_folders != null)
            {
                foreach (FB_VIRTUAL_FOLDER virtual_folder in web_app.additional_virtual_folders)
                {
                    virtual_folder_map[virtual_folder.normalized_virtual_path] = virtual_folder;
                }
            }
        }

        // Stops the ASP.NET hosts of the site and of its web apps.
        public void stop_web_apps()
        {
            if (web_apps != null)
            {
                foreach (FB_WEB_APP web_app in web_apps)
                {
                    web_app.stop();
                }
            }
            stop();
        }
    }
}
