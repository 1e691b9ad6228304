/*
 * Runs a console check of HTTP connectivity to one endpoint under different proxy setups. Main
 * calls UseHttpClient, which first prints the proxy the system would pick and then runs three
 * checks in order: direct, OS proxy, and a proxy built from values the user types in. Each check
 * builds its own HttpClient, blocks on the request with .Result, and catches its own exceptions,
 * so a failed check doesn't stop the later ones. Output colour is console-wide state that each log
 * helper sets before writing.
 */
using System;
using System.Net;
using System.Net.Http;

namespace ProxyTester
{
    class Program
    {
        static void Main(string[] args)
        {
            UseHttpClient();

            Console.WriteLine();
            LogMessage("Tests completed... Press any key to exit.");
            // Waits for a key so the results stay visible before the process exits.
            Console.ReadKey();
        }

        static void UseHttpClient()
        {
            // This order fixes the output order, and the manual check comes last because it is the
            // only one that waits for input.
            PrintCurrentProxySettings();
            CheckDirectConnection();
            CheckConnectionWithDefaultProxy();
            CheckConnectionWithSpecifiedProxyCredentials();
        }

        private static void CheckConnectionWithSpecifiedProxyCredentials()
        {
            LogMessage("Checking for connection manual proxy credentials...");
            Console.WriteLine();

            Console.Write("Please enter proxy server path : ");
            string proxyPath = Console.ReadLine();

            Console.Write("Please enter proxy server port : ");
            string proxyPort = Console.ReadLine();

            Console.Write("Please enter domain username: ");
            string userName = Console.ReadLine();

            Console.Write("Please enter domain password: ");
            string password = Console.ReadLine();

            Console.Write("Please enter domain name: ");
            string domain = Console.ReadLine();

            try
            {
                // The proxy address is path and port joined by a colon, so "proxy.local" and
                // "8080" give "proxy.local:8080". The true argument skips the proxy for local
                // addresses, null means no bypass list, and the credentials come from the three
                // prompts above.
                var httpClientHandler = new HttpClientHandler { Proxy = new WebProxy(proxyPath + ":" + proxyPort, true, null, new NetworkCredential(userName, password, domain)) };
                var httpClient = new HttpClient(httpClientHandler);
                // Blocking on .Result wraps transport failures (DNS, refused connection, proxy
                // errors) in an AggregateException, which the catch below logs.
                var result = httpClient.GetAsync("http://api.service.example").Result;
                if (result.IsSuccessStatusCode)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    LogSuccess("Connected successfully.");
                    LogSuccess("Your seteup requires the proxy settings to be declared explicitly.");
                }
                else
                {
                    // A non-success status doesn't throw, so the status, reason phrase and body
                    // are printed here to show what the server or proxy sent back.
                    LogError("Failed to connect. :" + result.StatusCode + " " + result.ReasonPhrase + " --> " + result.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception ex)
            {
                LogError("Failed to connect. :" + ex.Message);
            }
        }

        private static void CheckConnectionWithDefaultProxy()
        {
            LogMessage("Checking for connection using default OS proxy settings...");
            try
            {
                // Proxy settings come from the operating system's configuration rather than from
                // user input.
                var defaultWebProxy = WebRequest.GetSystemWebProxy();

                var httpClientHandler = new HttpClientHandler { Proxy = defaultWebProxy };
                var httpClient = new HttpClient(httpClientHandler);
                var result = httpClient.GetAsync("http://api.service.example").Result;
                if (result.IsSuccessStatusCode)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    LogSuccess("Connected successfully.");
                    LogSuccess("Your connection will auto-detect the proxy. No special configuration required.");
                }
                else
                {
                    LogError("Failed to connect. :" + result.StatusCode + " " + result.ReasonPhrase + " --> " + result.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception ex)
            {
                LogError("Failed to connect." + ex.Message);
            }
        }

        private static void CheckDirectConnection()
        {
            LogMessage("Checking for direct connection, no proxy detection logic used...");
            try
            {
                // UseProxy set to false sends the request straight to the host and ignores any
                // system proxy.
                var httpClient = new HttpClient(new HttpClientHandler { UseProxy = false });
                var result = httpClient.GetAsync("http://api.service.example").Result;
                if (result.IsSuccessStatusCode)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    LogSuccess("Connected successfully.");
                    LogSuccess("Your connection will auto-detect the proxy. No special configuration required.");
                }
                else
                {
                    LogError("Failed to connect. :" + result.StatusCode + " " + result.ReasonPhrase + " --> " + result.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception ex)
            {
                LogError("Failed to connect." + ex.Message);
            }
        }

        private static void PrintCurrentProxySettings()
        {
            // The request is created only to read its default Proxy, and nothing is sent to this
            // address.
            var request = WebRequest.Create("http://www.microsoft.com");

            var proxy = request.Proxy;

            if (proxy != null)
            {
                // GetProxy returns the proxy URI for this destination, or the destination itself
                // when the proxy is bypassed.
                var proxyUrl = proxy.GetProxy(request.RequestUri);
                LogMessage(string.Format("Proxy: {0}", proxyUrl));
            }
            else
            {
                LogMessage("Proxy is null; no proxy will be used");
            }
        }

        #region Log methods

        /// <summary>
        /// Each log helper sets the colour before writing and never restores it, so the colour
        /// lasts until the next helper call. LogMessage sets white to undo an earlier green or red.
        /// </summary>
        private static void LogMessage(string message)
        {
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(message);
        }

        private static void LogSuccess(string message)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(message);
        }

        static void LogError(string message)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(message);
        }

        #endregion
    }
}
