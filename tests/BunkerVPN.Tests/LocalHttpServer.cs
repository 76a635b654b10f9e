/*
 * Test HTTP server built on HttpListener. The constructor picks a free loopback port, starts
 * listening, and runs a background loop that answers one request at a time. Disposing closes the
 * listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace BunkerVPN.Tests
{
    // Serves fixed bodies by path on 127.0.0.1; any other path answers 404
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public LocalHttpServer(Dictionary<string, byte[]> bodies)
        {
            // HttpListener prefixes must end with a slash, so Url does too, and callers append
            // paths without a leading slash.
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once Dispose closes the listener; returning ends the
                    // loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    // The lookup uses AbsolutePath, so keys look like "/sub.txt" and any query
                    // string is ignored.
                    if (bodies.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                        await ctx.Response.OutputStream.WriteAsync(body);
                    else
                        ctx.Response.StatusCode = 404;
                    // Close sends the response: the body when found, or an empty 404.
                    ctx.Response.Close();
                }
            });
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port. The listener is then stopped,
            // so the port is only free at the moment it is returned.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();
    }
}
