/*
 * Network helpers used to judge connectivity and to fetch files. PingHost sends a given number of
 * ICMP echoes and collects every reply. IsWebServiceOnline builds on it: only when at least one
 * ping succeeds does it try an HTTP request to the service address. The remaining methods download
 * files synchronously or asynchronously through WebClient. They also ask the system default proxy
 * whether a URL is proxied, and probe a URL to tell proxy-authentication failures or
 * reachable-but-forbidden servers apart from other errors.
 */
using System.ServiceModel.Description;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Net;
using System;

namespace DealerDiagnosticSystem
{
    public class WebMethods
    {
        /// <summary>
        /// Replies is a list reference, so replies added after construction are visible through the
        /// struct. SuccessReplies is a value held in whichever copy is incremented.
        /// </summary>
        public struct PingHostReply
        {
            public IList<PingReply> Replies;
            public int SuccessReplies;
            public PingHostReply(IList<PingReply> replies, int successReplies)
            {
                this.Replies = replies;
                this.SuccessReplies = successReplies;
            }
        }

        public static PingHostReply PingHost(string host, int numPings, int pingTimeout)
        {
            IList<PingReply> replies = new List<PingReply>();

            // outReply shares the replies list; its SuccessReplies is incremented in this local
            // copy, which is then returned.
            PingHostReply outReply = new PingHostReply(replies, 0);

            var pingSender = new Ping();
            // A numPings of zero or less returns an empty list and zero successes without sending
            // anything.
            for (int i = 0; i < numPings; i++)
            {
                // Each ping waits up to pingTimeout ms. A host name that cannot be resolved makes
                // Send throw instead of returning a failed status.
                PingReply reply = pingSender.Send(host, pingTimeout);
                if (reply.Status == IPStatus.Success)
                {
                    outReply.SuccessReplies++;
                    Logging.Log.Debug("Received ping reply from " + host + " in " + reply.RoundtripTime + "ms");
                }
                else
                {
                    Logging.Log.Debug("No reply from " + host + " after " + pingTimeout + "ms. Status=" + reply.Status);
                }

                replies.Add(reply);
            }

            return outReply;
        }

        /// <summary>
        /// Returns true only when a ping succeeds and an HTTP response then arrives. Example: the
        /// host answers 1 of 4 pings, so the GET is sent; a response within 10 s gives true.
        /// </summary>
        public static bool IsWebServiceOnline(ServiceEndpoint service)
        {
            bool isOnline = false;

            string host = service.Address.Uri.Host;
            string serviceURL = service.Address.Uri.ToString();


            int pingAttempts = 4;

            Logging.Log.Debug("Checking web service availability. Ping attempts=" + pingAttempts);
            try
            {
                // Four pings at 250 ms each bound the ping phase to about one second when the host
                // is silent.
                PingHostReply pr = PingHost(host, pingAttempts, 250);
                if (pr.SuccessReplies > 0)
                {
                    Logging.Log.Debug("Host responded to " + pr.SuccessReplies + " ping attempts out of " + pingAttempts);
                    Logging.Log.Debug("Attempting to contact web service @" + serviceURL);

                    HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(serviceURL);
                    httpWebRequest.Timeout = 10000;
                    try
                    {
                        // GetResponse throws WebException for HTTP error statuses as well as
                        // timeouts, so any such case leaves isOnline false.
                        using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                        {
                            Logging.Log.Debug("Response received from web service. Communications OK.");
                            isOnline = true;
                        }
                    }
                    catch (WebException webEx)
                    {
                        Logging.Log.DebugException("Timeout received while waiting for web service after " + httpWebRequest.Timeout + "ms . The service doesn't appear to be running.", webEx);
                    }
                }
                else
                {
                    Logging.Log.Debug("No reply was received from any ping attempt. Host appears to be unreachable.");
                }
            }
            catch (Exception ex)
            {
                Logging.Log.ErrorException("Failed to check web service availability.", ex);
            }

            return isOnline;
        }

        /// <summary>
        /// Returns at once; the download runs asynchronously. Both callbacks must be non-null,
        /// because the handlers invoke them directly. Errors and cancellation reach
        /// downloadFinished through its AsyncCompletedEventArgs, not as exceptions.
        /// </summary>
        public static void DownloadFile(string url, string localFilename, System.Action<System.Net.DownloadProgressChangedEventArgs> progressChanged, System.Action<System.ComponentModel.AsyncCompletedEventArgs> downloadFinished)
        {
            System.Net.WebClient wc = new System.Net.WebClient();
            wc.DownloadProgressChanged += (sener, e) =>
            {
                progressChanged(e);

            };
            wc.DownloadFileCompleted += (sender, e) =>
            {
                downloadFinished(e);
            };

            wc.DownloadFileAsync(new Uri(url), localFilename);
        }

        /// <summary>
        /// Performs a synchronous download of any file from the web to a local file
        /// </summary>
        /// <param name="url">URL of remote file to be downloaded</param>
        /// <param name="filename">Local filename to store file to</param>
        public static void DownloadFile(string url, string filename)
        {
            System.Net.WebClient wc = new System.Net.WebClient();
            // Blocks until the file is written; network and file errors propagate to the caller.
            wc.DownloadFile(url, filename);
        }


        /// <summary>
        /// Performs a synchronous download of any file from the web to a byte array
        /// </summary>
        /// <param name="url">URL of remote file to be downloaded</param>
        public static byte[] DownloadFile(string url)
        {
            System.Net.WebClient wd = new System.Net.WebClient();
            // Reads the whole response into memory; errors propagate to the caller.
            return wd.DownloadData(url);
        }

        /// <summary>
        /// Detects if a Web proxy is in use
        /// </summary> 
        public static bool IsWebProxyInUse(Uri proxyTestUrl, out Uri proxyUrl)
        {
            // GetProxy returns the destination itself when no proxy applies, so equality with the
            // test URL means a direct connection. proxyUrl is set in every case.
            proxyUrl = WebRequest.DefaultWebProxy.GetProxy(proxyTestUrl);
            if (proxyUrl == proxyTestUrl)
                return false;

            return true;
        }

        /// <summary>
        /// Detects if web proxy requires authentication
        /// </summary> 
        public static bool IsWebProxyAuthRequired(Uri testUrl)
        {
            bool wpAuthReq = false;
            try
            {
                //see if URL can be opened on 
                //the external network outside corporate network
                using (WebClient wc = new WebClient())
                {
                    // A successful open means no proxy authentication was demanded, so the result
                    // stays false.
                    wc.OpenRead(testUrl);
                }
            }
            catch (WebException webEx)
            {
                Logging.Log.DebugException("Exception in IsWebProxyAuthRequired", webEx);

                // See if exception shows authentication is required
                if (webEx.Response != null && ((HttpWebResponse)webEx.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    wpAuthReq = true;
            }
            return wpAuthReq;
        }

        /// <summary>
        /// True when the URL opens, or when the server answers 403 Forbidden, since a response
        /// proves it is reachable. Failures with no response, such as name-resolution errors or
        /// timeouts, return false without logging. Exceptions other than WebException propagate to
        /// the caller.
        /// </summary>
        public static bool IsUrlAccessible(Uri testUrl)
        {
            bool urlAccessible = false;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.OpenRead(testUrl);
                    urlAccessible = true;
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Response != null)
                {
                    if (((HttpWebResponse)webEx.Response).StatusCode == HttpStatusCode.OK)
                        urlAccessible = true;
                    else if (((HttpWebResponse)webEx.Response).StatusCode == HttpStatusCode.Forbidden)
                        urlAccessible = true;
                    else
                        Logging.Log.DebugException("Exception in IsUrlAccessible", webEx);
                }
            }

            return urlAccessible;
        }
    }
}
