/*
 * A WebClient that identifies itself with a PrisaRix/<assembly version> user-agent, routes through
 * the system proxy when one is found, and optionally sends given credentials; the proxy lookup
 * happens once, in the constructor.
 */
using System;
using System.Net;
using System.Reflection;
using log4net;

namespace PrisaRix.Core
{
    public class PrisaRixWebClient : WebClient
    {
        private static readonly ILog Log = Logging.GetWinServiceLogger();

        public PrisaRixWebClient(NetworkCredential nc = null)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var userAgent = string.Format("PrisaRix/{0}", version);

            Headers.Add("user-agent", userAgent);
            var useProxy = EnableProxy();
            try
            {
                // A null nc leaves WebClient's default Credentials in place; a failure here is
                // logged and construction continues.
                if (nc != null)
                    Credentials = nc;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Error trying to set webClient credintials {0}", e.Message);
            }
            Log.DebugFormat("DU Web Client instantiated with user-agent header \"{0}\"; Using Proxy: {1}", userAgent, useProxy);
        }
        // http://stackoverflow.com/questions/28494930/what-proxy-address-is-windows-actually-using/28495483#28495483
        private bool EnableProxy()
        {
            Uri proxyUri = null;
            try
            {
                //Get the proxy off of the current thread, then off the default
                Action action = () => { proxyUri = NetworkUtils.GetSystemProxy("https://updater.example/noauth/pingURL"); };
                var result = Impersonator.RunImpersonated(action, "Getting Proxy");
                // When RunImpersonated reports false, the same lookup is repeated without
                // impersonation.
                if (!result)
                {
                    proxyUri = NetworkUtils.GetSystemProxy("https://updater.example/noauth/pingURL");
                }
                if (proxyUri != null)
                {
                    // The true argument bypasses the proxy for local addresses. With no proxy URI,
                    // or after an exception, Proxy is left at WebClient's default and false is
                    // returned.
                    var proxy = new WebProxy(proxyUri, true);
                    Proxy = proxy;
                    Log.InfoFormat("Using proxy server: {0}", proxyUri);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Not using proxy due to error: {0}", e.Message);
            }
            return false;
        }
    }
}
