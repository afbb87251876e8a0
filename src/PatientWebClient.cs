/*
 * Works out the local URL of an installed IIS virtual directory and requests two pages on it.
 * CallWSComplete's constructor reads the site's bindings and SSL flags from its IIS metabase entry
 * and builds the base URL. Call then requests installation/wsComplete.ashx and, only when that
 * answers "OK", Login.aspx. Each request makes up to ten attempts five seconds apart through
 * PatientWebClient, and every attempt and outcome is written to the console.
 */
using System;
using System.Text;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.DirectoryServices;

namespace PelvoDex
{
    class CallWSComplete
    {

        /// <summary>
        /// Both are left unset when no URL could be built, which makes Call do nothing.
        /// </summary>
        private string urlWS;
        private bool foundAddress;

        public string urlLogin { get; private set; }

        /// <summary>
        /// metabasePath is a DirectoryEntry path to the site. targetVDir loses its leading slashes
        /// and trailing slashes or quotes, e.g. /app/" becomes app.
        /// </summary>
        public CallWSComplete(string metabasePath, string targetVDir)
        {

            while (targetVDir.StartsWith("/") || targetVDir.StartsWith("\\"))
                targetVDir = targetVDir.Substring(1);
            while (targetVDir.EndsWith("/") || targetVDir.EndsWith("\\") || targetVDir.EndsWith("\""))
                targetVDir = targetVDir.Substring(0, targetVDir.Length - 1);

            DirectoryEntry element = new DirectoryEntry(metabasePath);

            var BindingsColl = element.Properties["ServerBindings"];
            var SecureBindingsColl = element.Properties["SecureBindings"];
            var AccessSSLFlagsProp = element.Properties["AccessSSLFlags"];

            bool accessSslEnabled = false;

            // A missing, empty or non-numeric flag value leaves SSL off; either tested bit being
            // set counts as SSL required.
            if (AccessSSLFlagsProp != null && AccessSSLFlagsProp.Value != null)
            {
                int accessSslVal = 0;
                string valStr = AccessSSLFlagsProp.Value.ToString();
                if (string.IsNullOrEmpty(valStr) == false && Int32.TryParse(valStr, out accessSslVal))
                {
                    if ((accessSslVal & 0x8) != 0 || ((accessSslVal & 0x100) != 0))
                        accessSslEnabled = true;
                }
            }

            // Binding sample:          :80:domain or :80:
            // SecureBinding sample:    :443:domain or :443:
            // Bindings sample:         :81:               -- not used here

            int port = -1;
            string preStr = "http://", domain = "localhost";

            // Plain-HTTP bindings are skipped when SSL is required; the secure bindings are tried
            // whenever no address has been found yet, and they switch the scheme to https.
            if (accessSslEnabled == false && BindingsColl != null)
            {
                foundAddress = GetLocalUrlParts(BindingsColl, out port, out domain);
            }

            if ((foundAddress == false) && (SecureBindingsColl != null))
            {
                preStr = "https://";
                foundAddress = GetLocalUrlParts(SecureBindingsColl, out port, out domain);
            }

            if (foundAddress)
            {
                string address = preStr + domain;

                string theUrl = MakeUrl(port, address, targetVDir);

                if (theUrl != null)
                {
                    // The metabase path is only logged; the request URLs come from the bindings.
                    string fullvDirPath = metabasePath + "/ROOT/" + targetVDir;
                    Console.WriteLine(string.Format("full vDir: {0}", fullvDirPath));

                    urlWS = string.Format("{0}installation/wsComplete.ashx", theUrl);
                    urlLogin = theUrl + "Login.aspx";

                    Console.WriteLine(string.Format("full URL: {0}", urlLogin));
                }
                else
                    Console.WriteLine("url = null");
            }
            else
                Console.WriteLine("foundAddress = false");
        }

        public void Call()
        {
            if ((foundAddress) && (String.IsNullOrEmpty(urlWS) == false) && (String.IsNullOrEmpty(urlLogin) == false))
            {
                string retVal = DoCallUrl(urlWS);

                // The completion handler's body must decode to exactly "OK", so any other text,
                // including added whitespace, is logged as an error; the login page's response is
                // ignored.
                if (retVal == "OK")
                    DoCallUrl(urlLogin);
                else
                {
                    Console.WriteLine(string.Format("[{0}] Error calling URL: {1}", DateTime.Now.ToLongTimeString(), retVal));
                }
            }
        }

        /// <summary>
        /// null from ActualDoCallUrl means the request threw, so any returned body ends the loop at
        /// once. Ten failed attempts, with nine five-second waits between them, return null.
        /// </summary>
        private string DoCallUrl(string url)
        {
            int numOfRetries = 0;

            while (true)
            {
                string retVal = ActualDoCallUrl(url);
                if (retVal != null)
                {
                    return retVal;
                }
                else
                {
                    numOfRetries++;
                    if (numOfRetries >= 10)
                    {
                        break;
                    }
                    else
                    {
                        Console.WriteLine(string.Format("[{0}] Retrying in {1} seconds...", DateTime.Now.ToLongTimeString(), 5));
                        System.Threading.Thread.Sleep(5 * 1000);
                    }
                }
            }

            return null;
        }

        private string ActualDoCallUrl(string url)
        {
            Console.WriteLine(string.Format("[{0}] Calling URL: {1}", DateTime.Now.ToLongTimeString(), url));

            try
            {
                // A new client is made for each attempt. DownloadData throws on connection
                // failures and on non-success HTTP status codes, and the catch turns that into
                // null.
                using (PatientWebClient wc = new PatientWebClient())
                {
                    byte[] buffer = wc.DownloadData(url);

                    return Encoding.UTF8.GetString(buffer);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("[{0}] {1}", DateTime.Now.ToLongTimeString(), ex.Message));
                return null;
            }

        }

        private string MakeUrl(int port, string address, string vDir)
        {
            if (port > 0 && address != null)
            {
                if (port != 80)
                {
                    if (vDir.Length > 0)
                        return string.Format("{0}:{1}/{2}/", address, port, vDir);
                    else
                        return string.Format("{0}:{1}/", address, port);
                }
                else
                {
                    if (vDir.Length > 0)
                        return string.Format("{0}/{1}/", address, vDir);
                    else
                        return string.Format("{0}/", address);
                }
            }
            return null;
        }

        /// <summary>
        /// Each binding splits on ':' into IP, port and host; the IP part is ignored. A binding
        /// with an empty host is preferred and mapped to localhost, and a named host is used only
        /// when no such binding exists. Entries without exactly three parts or with a non-numeric
        /// port are skipped, e.g. ":8080:site.local" gives 8080 on site.local.
        /// </summary>
        private bool GetLocalUrlParts(PropertyValueCollection collection, out int port, out string domain)
        {
            port = -1;
            domain = null;

            foreach (object item in collection)
            {

                string[] parts = Convert.ToString(item).Split(':');
                int portVal;
                if (parts.Length == 3 && parts[2].Trim().Length == 0 && Int32.TryParse(parts[1], out portVal))
                {
                    port = portVal;
                    domain = "localhost";
                    return true;
                }
            }

            foreach (object item in collection)
            {
                string[] parts = Convert.ToString(item).Split(':');
                int portVal;
                if (parts.Length == 3 && parts[2].Trim().Length > 0 && Int32.TryParse(parts[1], out portVal))
                {
                    port = portVal;
                    domain = parts[2];
                    return true;
                }
            }

            return false;
        }

    }

    class PatientWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 300 * 1000; // 300 seconds = 5 minutes

            // The site being set up is reached through its local IIS bindings, whose certificate
            // usually does not name "localhost": any certificate is accepted from the loopback
            // host, while a named host's must be valid. This applies to this client's requests only.
            HttpWebRequest hw = w as HttpWebRequest;
            if (hw != null)
            {
                hw.ServerCertificateValidationCallback = delegate(object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                { return sslPolicyErrors == SslPolicyErrors.None || uri.IsLoopback; };
            }
            return w;
        }
    }
}
