/*
 * Calls stop_auto_scroll on the owner when the top visible item changes within two seconds of the
 * first scroll message in a burst.
 */
using System;
using System.Windows.Forms;

namespace TalriVia
{
    class ScrollDetectListView : ListView
    {
        public FaxServiceConfig fax_svc_cfg;

        private DateTime start;
        private ListViewItem top_item;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x115)
            {
                if (this.top_item != null)
                {
                    // After two seconds the burst is over, and tracking restarts below from the
                    // current top item.
                    if ((DateTime.Now - this.start).TotalSeconds > 2)
                    {
                        this.top_item = null;
                    }
                    else if (this.top_item != this.TopItem)
                    {
                        this.fax_svc_cfg.stop_auto_scroll();
                    }
                }
                if (this.top_item == null)
                {
                    this.top_item = this.TopItem;
                    this.start = DateTime.Now;
                }
            }

            base.WndProc(ref m);
        }
     }
}
