/*
 * Builds an IP allow/deny filter from an XML node and answers whether a raw address is allowed.
 * create_ip_filter copies the Accept, Deny and AcceptRange child texts into the public arrays, and
 * init then turns the single addresses into sorted byte keys and initializes each range. init must
 * run before checks, or single addresses are not consulted. If any accept rule exists, only
 * accepted addresses pass; otherwise everything passes except deny matches.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Net;


namespace TalriVia
{
	public class FB_IP_FILTER {
		public FB_IP_RANGE[] accept_ranges = null;
		public FB_IP_RANGE[] deny_ranges = null;
		public string[] accept_addresses = null;
		public string[] deny_addresses = null;
		private List<string> accept_addresses_list = null;
		private List<string> deny_addresses_list = null;

		private static string address_key(byte[] address_bytes) {
			return BitConverter.ToString(address_bytes);
		}

		/// <summary>
		/// Returns null when the node is null or has no Accept, Deny or complete AcceptRange child;
		/// a range missing Start or Stop is skipped, and deny_ranges is never filled here.
		/// </summary>
		public static FB_IP_FILTER create_ip_filter(XmlNode ip_filter_node, bool call_ip_filter_init) {
			FB_IP_FILTER Result = null;
			if (ip_filter_node != null) {
				XmlNodeList accept_addresses_nodes = ip_filter_node.SelectNodes("Accept");
				XmlNodeList deny_addresses_nodes = ip_filter_node.SelectNodes("Deny");
				List<FB_IP_RANGE> accept_ranges_list = new List<FB_IP_RANGE>();

				foreach (XmlNode accept_range_node in ip_filter_node.SelectNodes("AcceptRange")) {
					XmlNode start_node = accept_range_node.SelectSingleNode("Start");
					XmlNode stop_node = accept_range_node.SelectSingleNode("Stop");

					if (start_node != null && stop_node != null) {
						FB_IP_RANGE accept_range = new FB_IP_RANGE();
						accept_range.start_address = start_node.InnerText;
						accept_range.stop_address = stop_node.InnerText;
						accept_ranges_list.Add(accept_range);
					}
				}

				int cnt;

				if (accept_addresses_nodes.Count > 0 || deny_addresses_nodes.Count > 0 || accept_ranges_list.Count > 0) {
					Result = new FB_IP_FILTER();

					if ((cnt = accept_addresses_nodes.Count) > 0) {
						Result.accept_addresses = new string[cnt];

						// cnt is decremented before use, so a count of 3 fills indices 2, 1, 0 and
						// keeps document order.
						while ((cnt = cnt - 1) >= 0) {
							Result.accept_addresses[cnt] = accept_addresses_nodes[cnt].InnerText;
						}
					}

					if ((cnt = deny_addresses_nodes.Count) > 0) {
						Result.deny_addresses = new string[cnt];

						while ((cnt = cnt - 1) >= 0) {
							Result.deny_addresses[cnt] = deny_addresses_nodes[cnt].InnerText;
						}
					}

					if (accept_ranges_list.Count > 0) {
						Result.accept_ranges = accept_ranges_list.ToArray();
					}

					// Skipping init leaves the key lists null, so single addresses are ignored
					// until init is called.
					if (call_ip_filter_init) {
						init(Result);
					}
				}
			}

			return Result;
		}

		/// <summary>
		/// IPAddress.Parse throws on malformed text. The lists are sorted because the lookups use
		/// BinarySearch.
		/// </summary>
		public void init() {
			/*
			** inicializace poli adres pro vyhledavani
			*/
			if (accept_addresses != null && accept_addresses.Length > 0) {
				accept_addresses_list = new List<string>();

				foreach (string address in accept_addresses) {
					accept_addresses_list.Add(address_key(IPAddress.Parse(address).GetAddressBytes()));
				}

				accept_addresses_list.Sort();
			}

			if (deny_addresses != null && deny_addresses.Length > 0) {
				deny_addresses_list = new List<string>();

				foreach (string address in deny_addresses) {
					deny_addresses_list.Add(address_key(IPAddress.Parse(address).GetAddressBytes()));
				}

				deny_addresses_list.Sort();
			}

			/*
			** inicializace rozsahu
			*/
			if (accept_ranges != null) {
				foreach (FB_IP_RANGE range in accept_ranges) {
					range.init();
				}
			}

			if (deny_ranges != null) {
				foreach (FB_IP_RANGE range in deny_ranges) {
					range.init();
				}
			}
		}

		public static void init(FB_IP_FILTER ip_filter) {
			if (ip_filter != null) {
				ip_filter.init();
			}
		}

		public bool is_ip_address_allowed(byte[] ip_address) {
			// Accept mode: any accept range or accept list makes the deny rules irrelevant, and an
			// address matching nothing is refused.
			if ((accept_ranges != null && accept_ranges.Length > 0) || accept_addresses_list != null) {
				if (accept_ranges != null) {
					foreach (FB_IP_RANGE range in accept_ranges) {
						if (range.in_range(ip_address)) {
							return true;
						}
					}
				}

				if (accept_addresses_list != null) {
					if (accept_addresses_list.BinarySearch(address_key(ip_address)) >= 0) {
						return true;
					}
				}

				return false;
			}
			else {
				// Deny mode: with no accept rules, only a matching deny range or address refuses.
				if (deny_ranges != null) {
					foreach (FB_IP_RANGE range in deny_ranges) {
						if (range.in_range(ip_address)) {
							return false;
						}
					}
				}

				if (deny_addresses_list != null) {
					if (deny_addresses_list.BinarySearch(address_key(ip_address)) >= 0) {
						return false;
					}
				}

				return true;
			}
		}

		/// <summary>
		/// A null filter, as create_ip_filter returns for empty configuration, allows every
		/// address.
		/// </summary>
		public static bool is_ip_address_allowed(FB_IP_FILTER ip_filter, byte[] ip_address) {
			if (ip_filter == null) {
				return true;
			}
			else {
				return ip_filter.is_ip_address_allowed(ip_address);
			}
		}
	}
}
