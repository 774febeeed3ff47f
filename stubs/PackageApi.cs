// Stand-in for the package API that the version lights ask, which these machines cannot
// reach: a small HTTP server on 127.0.0.1 that answers <base>/<package>/ with a JSON body
// holding the version_number its caller gave for that package, and 404 for any other path.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace PackageApi
{
    public sealed class PackageApiServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly IDictionary<string, string> m_versions;
        private readonly string m_basePath;

        /// <summary>A null version serves the package with no version field.</summary>
        public PackageApiServer(int port, string basePath, IDictionary<string, string> versions)
        {
            m_versions = versions;
            m_basePath = basePath.TrimEnd('/') + "/";
            BaseUrl = "http://127.0.0.1:" + port + m_basePath;
            m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = m_listener.GetContext(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                string package = path.StartsWith(m_basePath) && path.EndsWith("/") ? path.Substring(m_basePath.Length).TrimEnd('/') : null;
                if (package == null || package.Contains("/") || !m_versions.TryGetValue(package, out string version))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                string body = "{\"name\":\"" + package + "\"" + (version != null ? ",\"version_number\":\"" + version + "\"" : "") + "}";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() { m_listener.Close(); }
    }
}
