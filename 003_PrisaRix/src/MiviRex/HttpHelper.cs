/*
 * Builds a query string from a NameValueCollection, emitting one URL-encoded key=value pair for
 * each value of each key, joined by & after a leading ?; CreateUrl appends it to a base URL. An
 * empty collection yields "?".
 */
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace MiviRex
{
    static class HttpHelper
    {
        public static string ConvertToQueryString(this NameValueCollection nvc)
        {
            var array = (from key in nvc.AllKeys
                         from value in nvc.GetValues(key)
                         select string.Format("{0}={1}",
                         HttpUtility.UrlEncode(key),
                         HttpUtility.UrlEncode(value)))
                         .ToArray();
            return "?" + string.Join("&", array);
        }

        public static string CreateUrl(string baseUrl, NameValueCollection queryStringParameters)
        {
            return baseUrl + ConvertToQueryString(queryStringParameters);
        }
    }
}
