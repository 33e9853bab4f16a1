/*
 * Port and Basis are fixed when the class is first used, and Starten must run once before any
 * request. Each callback re-arms the listener before answering, and callbacks run on thread-pool
 * threads while tests keep writing to Dateien.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VelviRa.Tests
{
    /// <summary>
    /// Stand-in for the game server's status address and web data on a loopback HttpListener:
    /// answers with what a test put under a path, 404 otherwise.
    /// </summary>
    internal static class Testserver
    {
        /// <summary>
        /// Port must be initialized before Basis, which is built from it; static initializers run
        /// in the order written.
        /// </summary>
        public static readonly int Port = FreierPort();
        public static readonly string Basis = "http://127.0.0.1:" + Port + "/";
        public static readonly ConcurrentDictionary<string, Tuple<byte[], string>> Dateien = new ConcurrentDictionary<string, Tuple<byte[], string>>();
        private static readonly HttpListener Hoerer = new HttpListener();

        private static int FreierPort()
        {
            // Binding port 0 lets the system choose a free port, whose number is read before the
            // listener is stopped again.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void Starten()
        {
            // Basis ends with a slash, as HttpListener prefixes require.
            Hoerer.Prefixes.Add(Basis);
            Hoerer.Start();
            Hoerer.BeginGetContext(Beantworten, null);
        }

        public static void Json(string pfad, string json)
        {
            // A later call for the same path replaces the earlier entry.
            Dateien[pfad] = Tuple.Create(Encoding.UTF8.GetBytes(json), "application/json");
        }

        private static void Beantworten(IAsyncResult ergebnis)
        {
            HttpListenerContext k = Hoerer.EndGetContext(ergebnis);
            // The next request is accepted before this one is answered.
            Hoerer.BeginGetContext(Beantworten, null);
            Tuple<byte[], string> datei;
            // Keys are the URL path without its leading slash, so a request for /status is looked
            // up as status.
            if (Dateien.TryGetValue(k.Request.Url.AbsolutePath.TrimStart('/'), out datei))
            {
                k.Response.ContentType = datei.Item2;
                k.Response.OutputStream.Write(datei.Item1, 0, datei.Item1.Length);
            }
            else k.Response.StatusCode = 404;
            k.Response.Close();
        }
    }
}
