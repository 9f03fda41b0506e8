/*
 * Registration info that ignores its interface argument, always allows sending, and reports empty
 * info.
 */
namespace TalriVia
{
    class MY_REG_INFO
    {
        public MY_REG_INFO(FAX_INTERFACE fax_interface)
        {
        }
        public void load() { }
        public bool can_send_fax { get { return true; } }
        public void sent_fax() { }
        public string get_reg_info() { return string.Empty; }
    }
}
