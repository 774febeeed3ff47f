/*
 * Runs a localhost HTTP dashboard on the configured port that serves the hub page, the hammer pose
 * page with its JSON endpoints, and a status feed the hub page polls. Start opens an HttpListener
 * and a background thread whose Loop takes one request at a time and passes it to Handle, which
 * routes by path. Stop clears the running flag and closes the listener, which makes a blocked
 * GetContext throw and ends the loop. Every request is answered in turn on that single thread.
 * BuildStatus reports whether each linked mod answers by sending a short HTTP request to its port.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using MyMods.Web;

namespace CyvaTra
{
    /// <summary>
    /// A small web dashboard on localhost that lists the mods of the collection, their web pages
    /// and whether each is running, and serves the hammer placement page. The listener lives on a
    /// background thread.
    /// </summary>
    internal static class HubWeb
    {
        private static HttpListener s_listener;
        private static Thread s_thread;
        /// <summary>
        /// volatile so that the listener thread sees the false written by Stop on another thread.
        /// </summary>
        private static volatile bool s_running;

        public static void Start()
        {
            // A second Start while the hub is running does nothing, so only one listener holds the
            // port.
            if (s_running)
            {
                return;
            }
            try
            {
                s_listener = new HttpListener();
                s_listener.Prefixes.Add("http://127.0.0.1:" + CyvaTraPlugin.WebPort.Value + "/");
                s_listener.Start();
                // The flag is set before the thread starts so that Loop's first check passes.
                s_running = true;
                s_thread = new Thread(Loop) { IsBackground = true };
                s_thread.Start();
                Jotunn.Logger.LogInfo("CyvaTra: hub at http://127.0.0.1:" + CyvaTraPlugin.WebPort.Value + "/");
            }
            catch (Exception ex)
            {
                // If the listener cannot start, for example because the port is taken, the flag
                // stays false and a later Start may try again.
                s_running = false;
                Jotunn.Logger.LogWarning("CyvaTra: could not start web hub: " + ex.Message);
            }
        }

        public static void Stop()
        {
            s_running = false;
            try
            {
                if (s_listener != null)
                {
                    s_listener.Stop();
                    s_listener.Close();
                }
            }
            catch { }
            // Nulling the listener makes Loop's condition fail and lets a later Start create a new
            // one.
            s_listener = null;
        }

        private static void Loop()
        {
            while (s_running && s_listener != null && s_listener.IsListening)
            {
                try
                {
                    // GetContext blocks until a request arrives, and each request is handled fully
                    // before the next is accepted; exceptions, including the one thrown when Stop
                    // closes the listener, are swallowed and the loop condition is checked again.
                    Handle(s_listener.GetContext());
                }
                catch { }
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
                else if (path == "/hammer")
                {
                    Write(context, "text/html; charset=utf-8", ELVOTIAHammer.PosePage());
                }
                else if (path == "/hammer/state")
                {
                    Write(context, "application/json; charset=utf-8", ELVOTIAHammer.PoseJson());
                }
                else if (path == "/hammer/apply")
                {
                    // The query string is passed to ELVOTIAHammer.QueueQuery, and the reply is
                    // whatever PoseJson returns right after that call.
                    ELVOTIAHammer.QueueQuery(context.Request.Url.Query);
                    Write(context, "application/json; charset=utf-8", ELVOTIAHammer.PoseJson());
                }
                else if (path == "/status")
                {
                    Write(context, "application/json; charset=utf-8", BuildStatus());
                }
                else
                {
                    // Unknown paths get a 404 with an empty body.
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch
            {
                // The 500 reply sits in its own try because the response may already be partly
                // written or closed.
                try { context.Response.StatusCode = 500; context.Response.Close(); } catch { }
            }
        }

        private static bool IsUp(int port)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/");
                // Both 250 ms timeouts bound how long one probe can hold up the status reply,
                // which runs on the hub's only thread.
                req.Timeout = 250;
                req.ReadWriteTimeout = 250;
                req.Method = "GET";
                // Only a successful reply counts as up: GetResponse throws for error statuses such
                // as 404 and for refused connections, and both land in the catch.
                using (req.GetResponse())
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
            var sb = new StringBuilder();
            // The JSON is built by hand; strings pass through Escape and numbers are appended as
            // they are.
            sb.Append("{\"port\":").Append(CyvaTraPlugin.WebPort.Value);
            sb.Append(",\"category\":\"").Append(Escape(CyvaTraPlugin.ActiveCategory)).Append("\"");
            sb.Append(",\"pieces\":").Append(CyvaTraPlugin.RoutedPieceCount);
            sb.Append(",\"mods\":[");
            for (int i = 0; i < WebNav.Links.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(",");
                }
                WebNav.Link link = WebNav.Links[i];
                sb.Append("{\"id\":\"").Append(Escape(link.Id)).Append("\"");
                sb.Append(",\"name\":\"").Append(Escape(link.Label)).Append("\"");
                sb.Append(",\"port\":").Append(link.Port);
                // The hub is busy answering this request on its only listener thread, so a probe of
                // its own port would time out; its own entry is up because it is answering.
                bool up = link.Port == CyvaTraPlugin.WebPort.Value || IsUp(link.Port);
                sb.Append(",\"up\":").Append(up ? "true" : "false");
                sb.Append("}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static string Escape(string value)
        {
            // Only backslashes and double quotes are escaped, backslashes first so the added
            // escape characters are not doubled; e.g. a"b becomes a\"b.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static void Write(HttpListenerContext context, string contentType, string body)
        {
            // A null body is sent as an empty response.
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.ContentType = contentType;
            context.Response.ContentEncoding = Encoding.UTF8;
            // The length is the encoded byte count, not the character count, and closing the
            // output stream completes the response.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }

        private static string BuildPage()
        {
            // The page is static HTML with the shared WebNav style and navigation bar spliced in;
            // its script fetches /status every 2500 ms and redraws the mod cards, so the online
            // and offline dots update without reloading the page.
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
" + MyMods.Web.WebNav.Style + @"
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
" + MyMods.Web.WebNav.Html("hub") + @"
<div id='wrap'>
<h1>ELVOTIA Hub <small id='ver'></small></h1>
<div class='sub' id='summary'>Loading&hellip;</div>
<div class='card' style='margin-bottom:12px'>
<div class='name'>ELVOTIA Hammer placement</div>
<div class='meta'>The hammer sits in the hand. Drag it there while it is equipped.</div>
<a href='/hammer'>Adjust the hammer</a>
</div>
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
