// Stand-in for the network's HTTP proxy and for the API at api.service.example, neither of which can be had here.
// Usage: ProxyStub PORT [DOMAIN\name PASSWORD]; with credentials, requests without them get 407.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ProxyStub
{
    class Program
    {
        static void Main(string[] args)
        {
            string expectedAuthorization = args.Length > 2 ? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2])) : null;

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Proxy stand-in listening on 127.0.0.1:" + args[0]);

            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    string url = requestLine.Length > 1 ? requestLine[1] : "";

                    string authorization = null;
                    string header;
                    while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                    {
                        if (header.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
                            authorization = header.Substring("Proxy-Authorization:".Length).Trim();
                    }

                    bool allowed = expectedAuthorization == null || authorization == expectedAuthorization;
                    string status = allowed ? "200 OK" : "407 Proxy Authentication Required";
                    // A real proxy would forward an allowed request to the URL and relay that
                    // server's answer, but this stub never contacts the URL and always replies
                    // itself with 200 and a short text naming it.
                    byte[] body = Encoding.UTF8.GetBytes(allowed ? "Answer of the API stand-in for " + url : "Proxy credentials required.");
                    string head = "HTTP/1.1 " + status + "\r\n"
                        + (allowed ? "" : "Proxy-Authenticate: Basic realm=\"ProxyStub\"\r\n")
                        + "Content-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";

                    byte[] headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(body, 0, body.Length);
                    Console.WriteLine(requestLine[0] + " " + url + " " + status);
                }
            }
        }
    }
}
