using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ProxyTester.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData("secret", "Connected successfully.\nYour seteup requires the proxy settings to be declared explicitly.")]
        [InlineData("wrong", "Failed to connect. :ProxyAuthenticationRequired")]
        public void ProxyWithCredentials_RefusesDefaultCheck_ManualCheckNeedsTheRightPassword(string password, string manualResult)
        {
            string output = Run(password, true, out int port);
            int manual = output.IndexOf("Checking for connection manual proxy credentials...");

            Assert.Contains("Proxy: http://127.0.0.1:" + port + "/", output);
            Assert.Equal(1, Count(output.Substring(0, manual), "Failed to connect. :ProxyAuthenticationRequired"));
            Assert.Contains(manualResult, output.Substring(manual));
            Assert.Contains("Tests completed... Press any key to exit.", output);
        }

        [Fact]
        public void ProxyWithoutCredentials_DefaultCheckConnects_DirectCheckBypassesTheProxy()
        {
            string output = Run("secret", false, out _);

            Assert.Equal(1, Count(output, "Connected successfully.\nYour connection will auto-detect the proxy. No special configuration required."));
        }

        // Runs the program as its user does, with http_proxy pointing at the proxy stand-in, and returns what it prints.
        static string Run(string manualPassword, bool stubNeedsCredentials, out int port)
        {
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();

            var stub = stubNeedsCredentials
                ? Start(port, "ProxyStub.dll", "", port.ToString(), "CORP\\alice", "secret")
                : Start(port, "ProxyStub.dll", "", port.ToString());
            try
            {
                stub.StandardOutput.ReadLine();
                var program = Start(port, "ProxyTester.dll", "127.0.0.1\n" + port + "\nalice\n" + manualPassword + "\nCORP\n");
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
            finally
            {
                stub.Kill();
            }
        }

        static Process Start(int port, string dll, string input, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            startInfo.Environment["http_proxy"] = "http://127.0.0.1:" + port;
            var process = Process.Start(startInfo);
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            return process;
        }

        static int Count(string text, string part)
        {
            // Splitting gives one more piece than there are matches, so "a-b-c" split at "-" gives
            // 3 pieces and a count of 2.
            return text.Split(part).Length - 1;
        }
    }
}
