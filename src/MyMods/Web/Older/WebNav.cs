using System.Text;

namespace MyMods.Web.Older
{
    /// <summary>
    /// Shared top-nav strip for the per-mod dashboards and the CyvaTra index.
    /// </summary>
    public static class WebNav
    {
        public sealed class Link
        {
            public readonly string Id;
            public readonly string Label;
            public readonly int Port;
            public Link(string id, string label, int port) { Id = id; Label = label; Port = port; }

            public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        }

        /// <summary>
        /// Array order is the display order in the bar. Each port is a constant, so the hub entry
        /// stays at 8782 even when CyvaTra's WebPort setting is changed.
        /// </summary>
        public static readonly Link[] Links = new Link[]
        {
            new Link("monsters",    "Monsters",          8777),
            new Link("searoute",    "SeaRoute",          8778),
            new Link("longboat",    "Harpoon Longboat",  8779),
            new Link("tradewind",   "TradeWind",         8780),
            new Link("safeharbor",  "Safe Harbor",       8781),
            new Link("hub",         "ELVOTIA Hub",           8782),
            new Link("vault",       "Viking Vault",      8783),
            new Link("qolvault",    "QoL Vault Buttons", 8784),
            new Link("qolinventory","QoL Inventory Buttons",8785),
            new Link("cacophony",   "Cacophony",         8787),
            new Link("ominous",     "Ominous",           8788),
            new Link("pebble",      "Pebble",            8789),
            new Link("trolls",      "Trolls",            8790),
            new Link("transporter", "Transporter",       8791),
            new Link("skytram",     "Sky-Tram",          8792),
            new Link("dockfortress","Dock Fortress",     8793),
            new Link("odinseye",    "Odin's Eye",        8794),
            new Link("skyherd",     "Skyherd",           8795),
            new Link("lawspeaker",  "Lawspeaker",        8796),
            new Link("ymirsmarrow", "Ymir's Marrow",     8797),
            new Link("fogwarden",   "Fogwarden",         8798),
        };

        /// <summary>
        /// Pages must include this CSS for the nav classes to take effect. The "here" rule styles
        /// the entry Html marks for the current page.
        /// </summary>
        public const string Style =
            "nav.top{position:sticky;top:0;z-index:20;font-family:Segoe UI,Arial,sans-serif;" +
            "background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;display:flex;" +
            "align-items:center;gap:6px;flex-wrap:wrap}\n" +
            "nav.top .brand{color:#7f8fa0;font-size:11px;text-transform:uppercase;letter-spacing:.6px;margin-right:8px}\n" +
            "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;border-radius:5px}\n" +
            "nav.top a:hover{background:#1a2530}\n" +
            "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n";

        /// <summary>Nav bar HTML. currentId marks that page's own entry.</summary>
        public static string Html(string currentId)
        {
            // Non-matching entries get an empty class attribute. If currentId matches no id, no
            // entry is highlighted, while Html("pebble") marks only the Pebble link.
            StringBuilder sb = new StringBuilder();
            sb.Append("<nav class='top'><span class='brand'>MyMods</span>");
            foreach (Link l in Links)
            {
                sb.Append("<a class='");
                if (l.Id == currentId) sb.Append("here");
                sb.Append("' href='").Append(l.Url).Append("'>").Append(l.Label).Append("</a>");
            }
            sb.Append("</nav>");
            return sb.ToString();
        }

        public static Link Find(string id)
        {
            // Linear scan with ordinal string equality that returns the first match. A null or
            // unknown id returns null.
            foreach (Link l in Links) if (l.Id == id) return l;
            return null;
        }
    }
}
