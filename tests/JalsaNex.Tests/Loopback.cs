/*
 * Serves HTTP on a free loopback port for the tests. A background thread takes each request from
 * an HttpListener and hands it to the given answer on the thread pool, which then closes the
 * response; the static helpers write a status and body or read a request body as UTF-8. Dispose
 * closes the listener, which also ends the accepting thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JalsaNex.Tests
{
    /// <summary>A small HTTP server on loopback for the tests: each request goes to the answer, on the pool.</summary>
    sealed class Loopback : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        /// <summary>http://127.0.0.1:port/ with a free port.</summary>
        public readonly string Address;

        public Loopback(Action<HttpListenerContext> answer)
        {
            // The trailing slash is needed because HttpListener prefixes must end in "/".
            Address = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, and returning then ends the
                    // thread.
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        // An answer that throws turns into status 500, and closing is tried either
                        // way so every request gets a response.
                        try { answer(context); }
                        catch (Exception) { context.Response.StatusCode = 500; }
                        try { context.Response.Close(); }
                        catch (Exception) { }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick any free port, which is read back and released for
            // HttpListener to take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public static void Send(HttpListenerContext context, int status, byte[] body)
        {
            context.Response.StatusCode = status;
            // Setting ContentLength64 before writing sends the body with a known length instead of
            // chunked.
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public static void Send(HttpListenerContext context, int status, string text)
        {
            Send(context, status, Encoding.UTF8.GetBytes(text));
        }

        public static string Body(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
