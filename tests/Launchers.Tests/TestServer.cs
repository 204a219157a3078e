/*
 * Runs an HttpListener on a free loopback port, with a background loop answering each request from
 * Routes and logging what was asked for. It honours open-ended byte ranges, and CutAfter can cut a
 * response short to imitate a dropped download.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Launchers.Tests
{
    /// <summary>Serves fixed routes on 127.0.0.1 for the tests and records every path asked for.</summary>
    sealed class TestServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by path without the leading slash, e.g. "jallenex/ticket".
        /// </summary>
        public readonly ConcurrentDictionary<string, byte[]> Routes = new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Holds path plus query, e.g. "jallenex/ticket?sha256=…&amp;version=1.2".
        /// </summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        /// <summary>Ends a response after this many bytes, as a dropped connection would.</summary>
        public long CutAfter = long.MaxValue;
        public readonly string Url;

        public TestServer()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Loop);
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused port, which is read and then released for the
            // caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Set(string path, string text) { Routes[path] = Encoding.UTF8.GetBytes(text); }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // GetContextAsync throws once Dispose stops the listener, which ends the loop.
                try { c = await listener.GetContextAsync(); } catch { return; }
                // The response is always closed, even when Answer throws.
                try { Answer(c); } catch { } finally { try { c.Response.Close(); } catch { } }
            }
        }

        void Answer(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath.TrimStart('/');
            Requests.Enqueue(path + c.Request.Url.Query);
            byte[] body;
            // Unknown paths get a 404 with an empty body.
            if (!Routes.TryGetValue(path, out body)) { c.Response.StatusCode = 404; return; }
            long start = 0;
            string range = c.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
            {
                // Only the "bytes=N-" form is handled: for "bytes=100-", Substring(6, 10 - 7)
                // gives "100".
                start = long.Parse(range.Substring(6, range.Length - 7));
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + start + "-" + (body.Length - 1) + "/" + body.Length);
            }
            long count = Math.Min(body.Length - start, CutAfter);
            // The full remaining length is announced even when CutAfter limits the bytes written,
            // so a cut response is shorter than declared and Abort resets the connection.
            c.Response.ContentLength64 = body.Length - start;
            c.Response.OutputStream.Write(body, (int)start, (int)count);
            if (count < body.Length - start) c.Response.Abort();
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
    }
}
