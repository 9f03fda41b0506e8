/*
 * Runs a small XML command service: it reads one root element, treats each child element as a
 * command (only UserLookup is known), and writes a GuestService section containing one
 * "<Name>Response" section per command through DISPATCH_RESPONSE. Before each command a rollback
 * position is recorded, so a command that ends with a nonzero status has its partial output
 * discarded and replaced by a response section holding only the final status. Failures while
 * reading input or running a command become status -1; an exception escaping everything is only
 * written to the event log.
 */
using System;
using System.Xml;


namespace TalriVia
{
	/**
	* This class provides the basic services for user info
	**/
	internal class GUEST_SERVICE
	{
        /// <summary>
        /// Element names are matched to these members case-insensitively; Unknown is both the
        /// fallback when parsing fails and a name that is rejected like any other unknown command.
        /// </summary>
        private enum GUEST_FUNCTION
        {
            UserLookup,
            Unknown,
        }
        private HTTP_SVC_EVENT_LOG Log;
        private USER_LIST_PROVIDER user_list_provider;
        public GUEST_SERVICE(
            HTTP_SVC_EVENT_LOG _Log,
            USER_LIST_PROVIDER _user_list_provider)
		{
            Log = _Log;
            user_list_provider = _user_list_provider;
		}
		public void dispatch(
            XmlTextReader xml_input,
            XmlTextWriter xml_output)
		{
            try
            {
                DISPATCH_RESPONSE dr = new DISPATCH_RESPONSE(xml_output);

                dr.BeginSection("GuestService");

                XmlNode ndoc_input = null;
                try
                {
                    // With no resolver, the reader does not fetch external resources that the
                    // input document refers to.
                    xml_input.XmlResolver = null;
                    // ReadNode consumes the root element together with all its children; on a
                    // parse error ndoc_input stays null, no command runs, and only the final
                    // status is written.
                    ndoc_input = new XmlDocument().ReadNode(xml_input);
                }
                catch (Exception ex)
                {
                    dr.set_status(-1, ex.Message, ex.StackTrace );
                }

                if (ndoc_input != null)
                {
                    // "*" selects only the root's element children, in document order, so text and
                    // comments between commands are ignored.
                    XmlNodeList nl_input = ndoc_input.SelectNodes("*");

                    foreach (XmlNode ni in nl_input)
                    {
                        // Marks where this command's output starts, so that rollback() below can
                        // remove it if the command fails.
                        dr.set_rollback_position();

                        try
                        {
                            GUEST_FUNCTION guest_function = GUEST_FUNCTION.Unknown;

                            try
                            {
                                // A name that matches no member throws, and the empty catch leaves
                                // the value at Unknown.
                                guest_function = (GUEST_FUNCTION)Enum.Parse(typeof(GUEST_FUNCTION), ni.Name, true);
                            } catch {}

                            if (GUEST_FUNCTION.Unknown == guest_function)
                            {
                                dr.set_status(-1, "Unknown command: " + ni.Name, "");
                            }
                            else
                            {
                                dr.BeginSection(ni.Name + "Response");

                                switch (guest_function)
                                {
                                    case GUEST_FUNCTION.UserLookup:
                                        {
                                            // UserLookup needs at least one Alias child; aliases
                                            // are tried in order, and the first one that resolves
                                            // produces the only reply.
                                            XmlNodeList nl_aliases = ni.SelectNodes("Alias");
                                            if (nl_aliases.Count == 0)
                                            {
                                                dr.AddStatus("Missing alias", -1);
                                                break;
                                            }

                                            FB_ERROR error = null;
                                            foreach (XmlNode alias in nl_aliases)
                                            {
                                                SMALL_PROPS user_info = user_list_provider.get_user_from_alias(alias.InnerText);
                                                // The top bit of contains marks a failed lookup; its
                                                // error is remembered and the next alias is tried,
                                                // so if all fail, the error of the last alias is
                                                // reported.
                                                if ((user_info.contains & 0x80000000) != 0)
                                                {
                                                    error = USER_SERVICE_API.get_fb_error_from_pl(user_info);
                                                    continue;
                                                }

                                                USER_ID user_id = new USER_ID(user_info);

                                                dr.AddTag("UserName", user_id.name);
                                                dr.AddTag("UserId", user_id.id_str);

                                                // A user without a BillingCode still gets the tag,
                                                // with empty text.
                                                string bc = user_info.get_str("BillingCode");
                                                if (bc == null)
                                                    bc = string.Empty;

                                                dr.AddTag("BillingCode", bc);

                                                dr.AddStatus(dr.Status, dr.StatusNum);
                                                // Clearing the error after a success keeps an
                                                // earlier alias's failure from being reported.
                                                error = null;
                                                break;
                                            }

                                            if (error != null)
                                                dr.AddStatus(error.error_message, (int)error.error_number);

                                            break;
                                        }
                                }

                                dr.EndSection();
                            }
                        }
                        catch (Exception ex)
                        {
                            dr.set_status(-1, ex.Message, ex.StackTrace);
                        }

                        // A nonzero status after the command swaps everything it wrote for a
                        // response section carrying just the status.
                        if (dr.StatusNum != 0)
                        {
                            dr.rollback();
                            dr.BeginSection(ni.Name + "Response");
                            dr.add_final_status();
                            dr.EndSection();
                        }
                    }
                }

                // The final status closes the GuestService section even when parsing failed.
                dr.add_final_status();
                dr.EndSection();
            }
            catch (Exception ex)
            {
                Log.WriteEvent("GuestService", "EXCEPTION:" + ex.Message, EVENT_LOG_SERVICE_API.str_to_dbg_xml(ex.ToString()));
            }
		}
	}
}
