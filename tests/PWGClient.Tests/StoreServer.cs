/*
 * Serves files from a folder over HTTP on a free loopback port. Any file ending in store.xml is
 * rewritten through the given edit callback.
 */
using System.Net;
using System.Net.Sockets;

namespace PWGClient.Tests
{
    static class StoreServer
    {
        // serves a store folder (stubs/store) on a free 127.0.0.1 port; store.xml is passed through 'edit'
        public static HttpListener Serve(string folder, Func<string, string> edit, out string url)
        {
            // The TcpListener only finds a free port, and stopping it frees that port for the
            // HttpListener.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            url = $"http://127.0.0.1:{port}/";
            var store = new HttpListener();
            store.Prefixes.Add(url);
            store.Start();
            _ = Task.Run(async () =>
            {
                while (store.IsListening)
                {
                    var ctx = await store.GetContextAsync();
                    var path = Path.Combine(folder, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                    // Files other than store.xml are sent as raw bytes, and a missing file gets a
                    // 404 with no body.
                    if (File.Exists(path))
                        await ctx.Response.OutputStream.WriteAsync(path.EndsWith("store.xml") ? System.Text.Encoding.UTF8.GetBytes(edit(File.ReadAllText(path))) : File.ReadAllBytes(path));
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            });
            return store;
        }
    }
}
