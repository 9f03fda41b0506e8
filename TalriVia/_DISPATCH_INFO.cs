/*
 * Adapts one incoming HTTP request and its connection to the DISPATCH_INFO base that services
 * receive. The request-based members forward to the request and give an empty string (or null for
 * header lookups) when the instance was built without one. The constructor also builds the
 * dispatch API object and stores it in both the internal field and the base http member.
 */
using System.Text;

namespace TalriVia
{
    // This is the dispatch info passed to the servies.
    public class _DISPATCH_INFO : TalriVia.DISPATCH_INFO
    {
        internal readonly _FB_HTTP_REQUEST http_request;
        internal readonly _HTTP_DISPATCH_API _http;

        // These are to make the class unsealed
        internal _DISPATCH_INFO() {}

        /// <summary>
        /// Copies the request's client-zone header into user_info and publishes the dispatch API
        /// through the base http member as well as through _http.
        /// </summary>
        internal _DISPATCH_INFO(
            WEB_SERVER web_server,
            _FB_HTTP_REQUEST _http_request,
            _FB_HTTP_CONNECTION _http_con,
            WEB_SERVER.API_TARGET_TYPE api_tt
            )
        {
            http_request = _http_request;
            user_info.client_zone = http_request.header_x_rzone;
            _http = new _HTTP_DISPATCH_API(
                web_server,
                _http_con,
                api_tt);
            http = _http;
        }

        public override int content_length
        {
            // Unlike the other members, this reads the request without a null check, so it needs
            // an instance created with a request.
            get { return http_request.content_length; }
        }
        public override string remote_address
        {
            // The remote address comes from the request's connection, cast to the concrete
            // connection type.
            get { return http_request == null ? string.Empty : ((TalriVia._FB_HTTP_CONNECTION)http_request.http_connection).remote_address; }
        }
        public override string raw_url
        {
            get { return http_request == null ? string.Empty : http_request.raw_url; }
        }
        public override string query_str
        {
            get { return http_request == null ? string.Empty : http_request.query_string; }
        }
        public override string verb
        {
            get { return http_request == null ? string.Empty : http_request.http_verb_name; }
        }
        public override string header_x_rcon
        {
            get { return http_request == null ? null : http_request.header_x_rcon; }
        }
        public override string get_known_header_value(int known_index)
        {
            return http_request == null ? null : http_request.get_known_header_value(known_index);
        }
        public override string get_unknown_header_value(string name)
        {
            return http_request == null ? null : http_request.get_unknown_header_value(name);
        }
        public override string all_headers
        {
            get
            {
                StringBuilder sb = new StringBuilder(128);
                if (http_request != null)
                {
                    int _cnt = http_request.header_pairs.Count;
                    for (int i = 0; i < _cnt;)
                    {
                        sb.Append(http_request.header_pairs[i++]);
                        sb.Append(": ");
                        sb.AppendLine(http_request.header_pairs[i++]);
                    }
                }
                return sb.ToString();
            }
        }
    }

}
