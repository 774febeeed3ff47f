using System;
using System.Net;
using System.Text;
using System.Threading;
using Logger = Jotunn.Logger;
using MyMods.Web;

namespace CyvaTra.Older
{
    // Standalone status page on the shared hub port.
    //
    // It lists the Hammer category the pieces are routed into and links to each
    // mod's own page, showing whether that page is online.
    internal static class HubWeb
    {
        private static HttpListener s_listener;
        private static Thread s_thread;
        /// <summary>
        /// Volatile because Stop writes it from the caller's thread while Loop reads it on the
        /// listener thread.
        /// </summary>
        private static volatile bool s_running;

        public static void Start()
        {
            // A second Start while the server is running is ignored.
            if (s_running)
            {
                return;
            }

            try
            {
                s_listener = new HttpListener();
                // Bound to the loopback address only, so the page is reachable from this machine
                // alone. A port already in use makes Start throw, which is caught, logged, and
                // leaves s_running false.
                s_listener.Prefixes.Add("http://127.0.0.1:" + CyvaTraPlugin.WebPort.Value + "/");
                s_listener.Start();
                s_running = true;
                s_thread = new Thread(Loop) { IsBackground = true };
                s_thread.Start();
                Logger.LogInfo("CyvaTra: hub at http://127.0.0.1:" + CyvaTraPlugin.WebPort.Value + "/");
            }
            catch (Exception ex)
            {
                s_running = false;
                Logger.LogWarning("CyvaTra: could not start web hub: " + ex.Message);
            }
        }

        public static void Stop()
        {
            // Cleared first so the loop stops rather than waiting for another request once the
            // listener closes; any errors while closing are swallowed.
            s_running = false;
            try
            {
                if (s_listener != null)
                {
                    s_listener.Stop();
                    s_listener.Close();
                }
            }
            catch
            {
            }

            s_listener = null;
        }

        private static void Loop()
        {
            while (s_running && s_listener != null && s_listener.IsListening)
            {
                try
                {
                    // Requests are served one at a time on this thread, so a slow status build
                    // delays the next request. Once Stop closes the listener, GetContext throws
                    // and the while condition then ends the loop.
                    Handle(s_listener.GetContext());
                }
                catch
                {
                    // listener closed on shutdown
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/" || path == "/index.html")
                {
                    Write(context, "text/html; charset=utf-8", BuildPage());
                }
                else if (path == "/status")
                {
                    Write(context, "application/json; charset=utf-8", BuildStatus());
                }
                else
                {
                    // Any other path gets an empty 404.
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch
            {
                // connection reset / abandoned mid-response; harmless
                try
                {
                    // Setting the status may itself throw on a dropped connection, which the inner
                    // catch absorbs.
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        private static bool IsUp(int port)
        {
            try
            {
                // Any successful response within 250 ms counts as online. HttpWebRequest throws on
                // error status codes, so a 404 or 500 from that port reads as offline, as do
                // timeouts and refused connections.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/");
                request.Timeout = 250;
                request.ReadWriteTimeout = 250;
                request.Method = "GET";
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static string BuildStatus()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"port\":").Append(CyvaTraPlugin.WebPort.Value);
            sb.Append(",\"category\":\"").Append(Escape(CyvaTraPlugin.ActiveCategory)).Append("\"");
            sb.Append(",\"pieces\":").Append(CyvaTraPlugin.RoutedPieceCount);
            sb.Append(",\"mods\":[");
            // Each WebNav link is probed in turn, so one /status reply can wait about 250 ms per
            // offline mod.
            for (int i = 0; i < WebNav.Links.Length; i++)
            {
                if (i > 0) sb.Append(",");
                WebNav.Link l = WebNav.Links[i];
                sb.Append("{\"id\":\"").Append(Escape(l.Id)).Append("\"");
                sb.Append(",\"name\":\"").Append(Escape(l.Label)).Append("\"");
                sb.Append(",\"port\":").Append(l.Port);
                sb.Append(",\"up\":").Append(IsUp(l.Port) ? "true" : "false");
                sb.Append("}");
            }

            sb.Append("]}");
            return sb.ToString();
        }

        private static string Escape(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again; null becomes an empty string.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static void Write(HttpListenerContext context, string contentType, string body)
        {
            // The length comes from the encoded bytes rather than the string, because UTF-8 can
            // use several bytes per character; closing the output stream completes the response.
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.ContentType = contentType;
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.OutputStream.Close();
        }

        private static string BuildPage()
        {
            // Until the first poll succeeds, the page shows the default category and "Loading…".
            // Each poll then rebuilds the grid with one card per mod, showing its port, an Open
            // link and an online/offline dot. Failed polls are ignored and retried on the next
            // interval.
            return @"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<title>ELVOTIA Hub</title>
<style>
*{box-sizing:border-box;font-family:Segoe UI,Arial,sans-serif}
body{margin:0;background:#10151c;color:#dce3ec;font-size:14px}
#wrap{max-width:900px;margin:0 auto;padding:8px 16px 30px}
h1{margin:10px 0;font-size:20px;color:#9fd7ff}
h1 small{color:#6b7f8c;font-weight:400}
.sub{color:#7f8fa0;font-size:13px;margin-bottom:16px}
" + WebNav.Style + @"
.grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(240px,1fr));gap:12px}
.card{background:#151e28;border:1px solid #28363f;border-radius:8px;padding:14px;display:flex;flex-direction:column;gap:10px}
.card .name{font-size:15px;font-weight:600;color:#e6f4ff}
.card .meta{color:#7f8fa0;font-size:12px}
.card a{display:inline-block;background:#2e6b96;border:1px solid #3f86b8;color:#e6f4ff;text-decoration:none;border-radius:5px;padding:7px 10px;text-align:center;font-size:13px}
.card a:hover{background:#3a82b8}
.dot{display:inline-block;width:9px;height:9px;border-radius:50%;margin-right:6px;vertical-align:1px}
.dot.up{background:#59d07e}
.dot.down{background:#c05a5a}
.info{background:#151e28;border:1px solid #28363f;border-radius:8px;padding:12px;margin-top:16px;color:#9fb3c4;font-size:13px;line-height:1.6}
</style>
</head>
<body>
" + WebNav.Html("hub") + @"
<div id='wrap'>
<h1>ELVOTIA Hub <small id='ver'></small></h1>
<div class='sub' id='summary'>Loading&hellip;</div>
<div class='grid' id='grid'></div>
<div class='info'>
All build pieces from this mod collection are routed into the in-game Hammer category <b id='cat'>ELVOTIA</b> and unlocked by default (no crafting station required). If a link below shows offline, that mod is not loaded or its web GUI is disabled.
</div>
</div>
<script>
var $=function(s){return document.querySelector(s)};
function mk(tag,cls,text){var e=document.createElement(tag);if(cls)e.className=cls;if(text!==undefined)e.textContent=text;return e}
function render(s){
  $('#ver').textContent='v1.0.0';
  $('#cat').textContent=s.category||'ELVOTIA';
  $('#summary').textContent='Hammer category: '+s.category+' - '+s.pieces+' pieces routed.';
  var g=$('#grid');g.innerHTML='';
  (s.mods||[]).forEach(function(m){
    var c=mk('div','card');
    c.appendChild(mk('div','name',m.name));
    var meta=mk('div','meta');meta.textContent='127.0.0.1:'+m.port;
    c.appendChild(meta);
    var a=mk('a',null,'Open');a.href='http://127.0.0.1:'+m.port+'/';a.target='_blank';
    c.appendChild(a);
    var st=mk('div','meta');
    var d=mk('span','dot '+(m.up?'up':'down'));
    st.appendChild(d);
    st.appendChild(document.createTextNode(m.up?'online':'offline'));
    c.appendChild(st);
    g.appendChild(c);
  });
}
function poll(){
  fetch('/status').then(function(r){return r.json()}).then(render).catch(function(){});
}
poll();
setInterval(poll,2500);
</script>
</body>
</html>";
        }
    }
}
