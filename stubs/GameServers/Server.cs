using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CyveVo.GameServers
{
    // Stand-in for the game's API and CDN servers on 127.0.0.1: <api>/world_config.php answers
    // with the fleet stamp it is told, /client/win/... serves the published tree, anything else
    // is 404.
    internal sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _out;
        private readonly string _api;

        /// <summary>The stamp world_config.php names as fleet_build_stamp.</summary>
        internal volatile string Fleet;

        internal Server(string outDir, int port, string apiPath, string fleet)
        {
            _out = Path.GetFullPath(outDir);
            _api = apiPath.TrimEnd('/');
            Fleet = fleet;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(ctx); });
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            try
            {
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                byte[] body = null;
                if (path == _api + "/world_config.php")
                    body = Encoding.UTF8.GetBytes("{\"ok\":true,\"entries\":[{\"name\":\"fleet_build_stamp\",\"value\":\"" + Fleet + "\"}]}");
                else if (path.StartsWith("/client/win/", StringComparison.Ordinal) && path.IndexOf("..", StringComparison.Ordinal) < 0)
                {
                    string file = Path.Combine(_out, path.Substring(1));
                    if (File.Exists(file)) body = File.ReadAllBytes(file);
                }
                ctx.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch (Exception) { ctx.Response.Abort(); }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
