using System.Threading;

namespace TalriVia
{
    /// <summary>
    /// Gate of a service's API: counts the calls in progress and, once shut down, lets no new
    /// call in and waits for those in progress to leave.
    /// </summary>
    internal class API_CONTROLLER
    {
        int calls_in_progress;
        bool shut_down;

        public bool enter_api_if_ok()
        {
            lock (this)
            {
                if (shut_down)
                    return false;
                calls_in_progress++;
                return true;
            }
        }

        public void exit_api()
        {
            lock (this)
            {
                if (--calls_in_progress == 0)
                    Monitor.PulseAll(this);
            }
        }

        public void shutdown_api()
        {
            lock (this)
            {
                shut_down = true;
                while (calls_in_progress > 0)
                    Monitor.Wait(this);
            }
        }
    }
}
