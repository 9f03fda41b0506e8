/*
 * Forwards user-list calls to a user service API that it fetches from the loader by name and
 * caches in user_api_v1. Each method first tries to fetch that API if it is not cached yet, so a
 * call can succeed after an earlier call found the API absent. When the API cannot be fetched,
 * each method falls back: dispatch and privilege tests return false, password tests compare the
 * strings directly, and lookups return an error property list. using_user_service_api_v2 uses a
 * static lock to decide whether the v1 API or the second API is in use.
 */
namespace TalriVia {
    using System;
    using System.Xml;
    using System.Threading;
    using System.Reflection.Emit;


    internal class LOGON_WITH_USER_SERVICE: USER_LIST_PROVIDER {
        static object api_lock_obj = new object();

        USER_SERVICE_API user_api_v1;
        /// <summary>
        /// Static, so once any instance obtains the second API, every instance without a cached v1
        /// API reports it as in use.
        /// </summary>
        public static USER_SERVICE_API_V2 user_api_v2;

        public override void Dispose() {
        }

        public override bool dispatch(DISPATCH_INFO di, XmlTextReader xml_input, XmlTextWriter xml_output) {
            if((user_api_v1 == null) && !get_user_service_v1_api())
                return false;
                
            // Returns true whatever the API's own dispatch does; false means only that the API
            // could not be fetched.
            user_api_v1.dispatch(di, xml_input, xml_output);
            return true;		
        }

        public override bool test_password(string configured_pw1, string passed_in_pw2, USER_SERVICE_API.PASSWORD_FORMAT format) {
            // Without the API, a match needs both strings non-null and equal under String.Compare,
            // which is case-sensitive; the format is ignored on this path.
            if((user_api_v1 == null) && !get_user_service_v1_api())
				return configured_pw1 != null && passed_in_pw2 != null && String.Compare(configured_pw1, passed_in_pw2) == 0;

            return user_api_v1.test_password(configured_pw1, passed_in_pw2, format);
        }
        
        public override bool test_privileges(int pr1, USER_PRIVILEGES pr2) {
            if((user_api_v1 == null) && !get_user_service_v1_api())
                return false;

            return user_api_v1.test_privileges(pr1, pr2);
        }

        public override SMALL_PROPS get_user_from_name(string name) {
            if((user_api_v1 == null) && !get_user_service_v1_api()) {

				// When the user service is absent, service users registered with the HTTP service
				// are tried first, and the error property list is returned only when none is
				// found.
				SMALL_PROPS pl = HTTP_INIT_OVERLAY.http_svc.lookup_registered_service_user_by_name(name);
				if(pl != null)
					return pl;

				return get_service_unavailable_prop_list();
            }
            return user_api_v1.lookup_from_name(name, USER_TYPE.Service);
        }

        public override SMALL_PROPS get_user_from_alias(string alias) {
            return get_user_from_name(alias);
        }

        public override SMALL_PROPS get_user_from_id(string id) {
            // Uses the same fallback as name lookups, except that no registered-user lookup is
            // tried.
            return 
                (user_api_v1 != null || get_user_service_v1_api()) 
                    ? user_api_v1.lookup_from_id(id, USER_TYPE.Service)
                    : get_service_unavailable_prop_list();
        }

        /// <summary>
        /// The checks before the lock are a fast path; they are repeated after the lock is taken so
        /// that concurrent callers do not both query the loader. The v1 API takes precedence, and
        /// the second API is requested only when v1 cannot be loaded.
        /// </summary>
        public override bool using_user_service_api_v2() {
            if(user_api_v1 != null) {
                return false;
            }

            if(user_api_v2 != null)
                return true;

            bool api_retrieved = false;

            try {
                Monitor.Enter(api_lock_obj, ref api_retrieved);

                if(user_api_v1 != null) {
                    return false;
                }

                if(user_api_v2 != null) {
                    return true;
                }

                if(get_user_service_v1_api()) {
                    return false;
                }

                return (user_api_v2 = (USER_SERVICE_API_V2)LOADER_INTERFACE.call_module_interface("GetUserServiceAPIV2", null)) != null;
            }
            finally {
                if(api_retrieved) {
                    Monitor.Exit(api_lock_obj);
                }
            }
        }

        bool get_user_service_v1_api() {
            // The result is assigned even when the loader returns null, so a failed attempt leaves
            // the field null and the next call tries again.
            return (user_api_v1 = (USER_SERVICE_API)LOADER_INTERFACE.call_module_interface("GetUserServiceAPI", null)) != null;
        }
    }
}
