/*
 * Serves one fixed body over HTTP on 127.0.0.1. The constructor picks a port, starts an
 * HttpListener on Prefix and starts a background loop. That loop answers each request, one at a
 * time, with the same bytes until Dispose closes the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ELVIRIA.Tests
{
    /// <summary>Serves one body to every request, on a free port of 127.0.0.1.</summary>
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public LoopbackServer(byte[] body)
        {
            // Port 0 makes the OS choose a free port; the probe is stopped so the HttpListener can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Task.Run(async () =>
            {
                // After Close, the pending GetContextAsync fails and ends the loop; the task is
                // never awaited.
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public string Prefix { get; }

        public void Dispose() => listener.Close();
    }
}
