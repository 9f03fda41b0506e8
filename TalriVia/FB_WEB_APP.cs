/*
 * Runs a web app by hosting ASP.NET in a separate AppDomain that starts on demand. The first
 * request, or the first one after a stop, calls start(), which builds the host, its event sink,
 * the logging data and one shared request callback. process() then passes each request through
 * that callback under a lock on this object. The host is torn down by stop(), either when the idle
 * timer expires or when the host's AppDomain reports that it is unloading.
 */
using System;
using System.Threading;

namespace TalriVia
{
    public class FB_WEB_APP : FB_VIRTUAL_FOLDER
    {
        #region Members
        public FB_VIRTUAL_FOLDER[] additional_virtual_folders;
        public string name = string.Empty;
        public bool enabled = true;
        /// <summary>
        /// The default of -1 means no idle timer; only values above zero create one in start().
        /// </summary>
        public int idle_msecs = -1;

        /// <summary>
        /// Makes stop() return at once when it is re-entered, for example by the unload callback
        /// while the idle timer is still stopping the app.
        /// </summary>
        private bool stopping;
        private Timer idle_timer;
        private EventHandler host_app_domain_unload_event;
        private FB_ASP_NET_HOST asp_net_host;
        private FB_ASP_NET_HOST_EVENTS asp_net_host_events;
        private FB_ASP_NET_HOST_REQUEST_CALLBACK request_callback;
        #endregion


        #region Methods

        public bool process(_FB_HTTP_REQUEST http_request)
        {
            // The one request_callback holds a single request at a time, so this lock keeps
            // concurrent requests from overwriting each other's request and connection.
            lock (this)
            {
                // Returns false only when start() fails, and FB_HTTP_REQUEST then answers 500.
                if ((asp_net_host == null) && (!start())) return false;
                // Each request restarts the one-shot countdown, because the period is
                // Timeout.Infinite.
                if (idle_timer != null) idle_timer.Change(idle_msecs, Timeout.Infinite);

                request_callback.http_request = http_request;
                request_callback.http_connection = http_request._http_connection;
                asp_net_host.process();
            }
            return true;
        }


        public new void init(FB_WEB_SERVER_INTERFACE web_server, FB_WEB_SITE parent_web_site)
        {
            base.init(web_server, parent_web_site);

            // For each additional virtual folder, set up to its web site
            if (additional_virtual_folders != null)
            {
                foreach (FB_VIRTUAL_FOLDER virtual_folder in additional_virtual_folders)
                {
                    // Passes this web app, not the site, as the parent of each additional folder.
                    virtual_folder.init(web_server, this);
                }
            }
        }


        public void stop()
        {
            if (stopping) return;                       // stop() can be called here or in doing unload on the AppDomain
            stopping = true;

            Timer timer;
            lock (this)
            {
                // Stop AppHost for this Web App
                if (asp_net_host != null)
                {
                    FB_WEB_UTILS.write_brief_log(web_server, "Web App", "Stopping Web App: {0}", name);

                    asp_net_host.stop();
                    // If unloading raises the host's unload event, stopping makes the nested
                    // stop() return immediately.
                    AppDomain.Unload(asp_net_host.app_domain);

                    asp_net_host = null;
                    asp_net_host_events = null;
                }

                timer = idle_timer;
                idle_timer = null;
            }

            if (timer != null)
            {
                timer.Dispose();           // sometimes dispose() does not return so call dispose() outside the lock
            }

            // Cleared so that a later start and stop cycle can stop again.
            stopping = false;
        }


        public bool start()
        {
            try
            {
                FB_WEB_UTILS.write_brief_log(web_server, "Web App", "Creating ApplicationHost for Web App: {0}", name);
                asp_net_host_events = new FB_ASP_NET_HOST_EVENTS();
                stopping = false;

                host_app_domain_unload_event = new EventHandler(host_app_domain_unload_proc);
                asp_net_host_events.host_app_domain_unload_event += host_app_domain_unload_event;

                FB_ASP_NET_DATA asp_net_data = new FB_ASP_NET_DATA(web_server);
                request_callback = new FB_ASP_NET_HOST_REQUEST_CALLBACK();

                asp_net_host = (FB_ASP_NET_HOST)FB_ASP_NET_HOST.create_application_host(virtual_path, physical_path);
                asp_net_host.start(asp_net_host_events, asp_net_data);
                asp_net_host.request_callback = request_callback;
                // With idle_msecs of 60000, the app stops one minute after its last request.
                if (idle_msecs > 0) idle_timer = new Timer(new TimerCallback(idle_timer_proc), null, idle_msecs, Timeout.Infinite);
            }
            catch (Exception exc)
            {
                FB_WEB_UTILS.write_log_exception(web_server, "Web App", String.Format("Error creating ApplicationHost for Web App: {0}", name), exc);
                return false;
            }
            return true;
        }


        // Called back by idle_timer on timer thread
        void idle_timer_proc(Object o)
        {
            FB_WEB_UTILS.write_brief_log(web_server, "Web App", "ApplicationHost idle for {0} msecs. Stopping Web App: {1}", idle_msecs, name);
            stop();
        }


        // Called back in a different AppDomain; stop() takes the lock
        void host_app_domain_unload_proc(Object sender, EventArgs e)
        {
            // The references are cleared before stop(), so stop() skips stopping and unloading a
            // host that is already unloading and only disposes the timer.
            asp_net_host = null;
            asp_net_host_events = null;
            stop();
        }
        #endregion
    }
}
