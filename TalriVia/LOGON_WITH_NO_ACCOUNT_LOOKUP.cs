using System.Xml;

namespace TalriVia
{
    internal class LOGON_WITH_NO_ACCOUNT_LOOKUP : USER_LIST_PROVIDER
    {
        public override void Dispose()
        {
        }

        public override bool using_user_service_api_v2()
        {
            return false;
        }

        public override bool dispatch(DISPATCH_INFO di, XmlTextReader xml_input, XmlTextWriter xml_output)
        {
            return false;
        }

        public override bool test_password(string configured_pw1, string passed_in_pw2, USER_SERVICE_API.PASSWORD_FORMAT format)
        {
            return true;
        }

        public override bool test_privileges(int pr1, USER_PRIVILEGES pr2)
        {
            return true;
        }

        public override SMALL_PROPS get_user_from_name(string name)
        {
            return get_user_from_name_or_id(name, null);
        }

        public override SMALL_PROPS get_user_from_id(string id)
        {
            return get_user_from_name_or_id(null, id);
        }

        public override SMALL_PROPS get_user_from_alias(string alias)
        {
            return get_user_from_name(alias);
        }

        SMALL_PROPS get_user_from_name_or_id(string name, string id_str)
        {
            SMALL_PROPS ret = new SMALL_PROPS
            {
                { "Id", id_str == null ? "56785678" : id_str },                  // UserService.R_USER_ID
                { "UserName", name == null ? "Supervisor" : name },         // UserService.C_USER_NAME 
                { "Password", "" },                                         // UserService.C_USER_PASSWORD 
                { "Privileges", (int)USER_PRIVILEGES.UserAdministrator },   // UserService.I_USER_PRIVILEGES
                { "UserType", (int)USER_TYPE.Db }                           // UserService.I_USER_TYPE
            };

            return ret;
        }
    }
}
