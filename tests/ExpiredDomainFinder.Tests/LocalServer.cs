/*
 * Serves HTTP on a free loopback port for one test. A background task takes each request, reads
 * its body and passes the request and body to the handler, then writes back the returned status
 * code and body. Requests are answered one at a time, in order. Dispose closes the listener, which
 * ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ExpiredDomainFinder.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 for one test: each request is answered by the handler with a
    /// status code and a body.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        public readonly string Address;

        public LocalServer(Func<HttpListenerRequest, string, Tuple<int, string>> Handler)
        {
            // Port 0 makes the OS pick a free port; the probe is stopped at once so that
            // HttpListener can bind that port.
            TcpListener PortFinder = new TcpListener(IPAddress.Loopback, 0);
            PortFinder.Start();
            int Port = ((IPEndPoint)PortFinder.LocalEndpoint).Port;
            PortFinder.Stop();
            Address = "http://127.0.0.1:" + Port;
            Listener.Prefixes.Add(Address + "/");
            Listener.Start();
            Task.Run(() =>
            {
                while (Listener.IsListening)
                {
                    HttpListenerContext Context;
                    // GetContext throws once Dispose closes the listener, and returning here ends
                    // the task.
                    try { Context = Listener.GetContext(); } catch (Exception) { return; }
                    string Body = new StreamReader(Context.Request.InputStream).ReadToEnd();
                    Tuple<int, string> Answer = Handler(Context.Request, Body);
                    byte[] Bytes = Encoding.UTF8.GetBytes(Answer.Item2);
                    Context.Response.StatusCode = Answer.Item1;
                    // The content type is chosen by whether the body starts with "{", so JSON
                    // answers are marked application/json.
                    Context.Response.ContentType = Answer.Item2.StartsWith("{") ? "application/json" : "text/html";
                    Context.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
                    Context.Response.Close();
                }
            });
        }

        /// <summary>
        /// A handler that serves fixed pages by path, and 404 for any other.
        /// </summary>
        public static Func<HttpListenerRequest, string, Tuple<int, string>> Pages(Dictionary<string, string> PagesByPath)
        {
            // AbsolutePath has no query string, so "/contact?x=1" still finds the "/contact" page.
            return (Request, Body) => PagesByPath.ContainsKey(Request.Url.AbsolutePath) ? Tuple.Create(200, PagesByPath[Request.Url.AbsolutePath]) : Tuple.Create(404, "");
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }
}
