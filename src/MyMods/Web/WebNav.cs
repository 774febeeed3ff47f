/*
 * Draws one shared navigation bar for several local dashboards, each served on its own loopback
 * port. Html writes the brand, the inline logo and one anchor per entry in Links, in array order,
 * and marks the entry whose Id equals currentId with class "here", which Style highlights. Find
 * looks up an entry by Id.
 */
using System.Text;

namespace MyMods.Web
{
    // The navigation drawn on every dashboard. Each mod serves its own dashboard on its
    // own port, and this strip links them. Keeping it in one file is what stops it
    // drifting out of step.
    public static class WebNav
    {
        /// <summary>
        /// Read-only entry. Url is built from Port each time it is read.
        /// </summary>
        public sealed class Link
        {
            public readonly string Id;
            public readonly string Label;
            public readonly int Port;
            public Link(string id, string label, int port) { Id = id; Label = label; Port = port; }
            /// <summary>
            /// Port 8777, for example, gives a loopback URL that ends in ":8777/".
            /// </summary>
            public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        }

        /// <summary>
        /// The array order is the bar's order. Ids need to be distinct for Find and the "here"
        /// marker to pick out a single entry.
        /// </summary>
        public static readonly Link[] Links = new Link[]
        {
            new Link("monsters",     "Monsters",          8777),
            new Link("searoute",     "SeaRoute",          8778),
            new Link("longboat",     "Harpoon Longboat",  8779),
            new Link("tradewind",    "TradeWind",         8780),
            new Link("safeharbor",   "Safe Harbor",       8781),
            new Link("hub",          "ELVOTIA Hub",           8782),
            new Link("vault",        "Viking Vault",      8783),
            new Link("qolvault",     "QoL Vault Buttons", 8784),
            new Link("qolinventory", "QoL Inventory Buttons", 8785),
            new Link("cacophony",    "Cacophony",         8787),
            new Link("ominous",      "Ominous",           8788),
            new Link("pebble",       "Pebble",            8789),
            new Link("trolls",       "Trolls",            8790),
            new Link("transporter",  "Transporter",       8791),
            new Link("skytram",      "Sky-Tram",          8792),
            new Link("dockfortress", "Dock Fortress",     8793),
            new Link("odinseye",     "Odin's Eye",        8794),
            new Link("skyherd",      "Skyherd",           8795),
            new Link("lawspeaker",   "Lawspeaker",        8796),
            new Link("ymirsmarrow",  "Ymir's Marrow",     8797),
            new Link("fogwarden",    "Fogwarden",         8798),
            new Link("raiders",      "ELVOTIA Raiders",       8799),
            new Link("scoutcopter",  "Scout Copter",      8800),
            new Link("sanctuary",    "Sanctuary",          8801),
            new Link("goldbiter",    "Gold-Biter",        8802),
            new Link("vending",      "Vending Machines",  8803),
            new Link("odiensplosion","Odiensplosion",     8804),
        };

        // Shield with ELVOTIA across it, in the nav's gold.
        public const string LogoSvg =
            "<svg width='22' height='26' viewBox='0 0 22 26' fill='none' xmlns='http://www.w3.org/2000/svg'" +
            " style='vertical-align:middle;margin-right:6px'>" +
            "<path d='M11 0L22 5V13C22 19.0751 17.3025 24.3125 11 26C4.6975 24.3125 0 19.0751 0 13V5L11 0Z'" +
            " fill='#161a20' stroke='#ffd760' stroke-width='1.2'/>" +
            "<path d='M11 3L19 6.5V13C19 17.5 15.5 21.5 11 23C6.5 21.5 3 17.5 3 13V6.5L11 3Z' fill='#1d222a'/>" +
            "<text x='11' y='17' text-anchor='middle' fill='#ffd760' font-size='10' font-weight='bold'" +
            " font-family='serif'>ELVOTIA</text></svg>";

        /// <summary>
        /// CSS for the bar: it sticks to the top of the page, wraps onto more lines when narrow,
        /// and gives the current link a purple background.
        /// </summary>
        public const string Style =
            "nav.top{position:sticky;top:0;z-index:20;width:100%;box-sizing:border-box;flex:0 0 auto;" +
            "font-family:'Segoe UI',Arial,sans-serif;background:#0d1219;border-bottom:1px solid #2b3b4c;" +
            "padding:6px 14px;display:flex;align-items:center;gap:6px;flex-wrap:wrap}\n" +
            "nav.top .brand{color:#ffd760;font-size:12px;text-transform:uppercase;letter-spacing:.8px;" +
            "margin-right:10px;display:inline-flex;align-items:center;font-weight:600;text-shadow:0 1px 2px rgba(0,0,0,0.5)}\n" +
            "nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;border-radius:5px;" +
            "transition:background .15s}\n" +
            "nav.top a:hover{background:#1a2530}\n" +
            "nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n";

        /// <summary>
        /// If currentId is null or unknown, no link is marked.
        /// </summary>
        public static string Html(string currentId)
        {
            var sb = new StringBuilder();
            sb.Append("<nav class='top'><span class='brand'>").Append(LogoSvg).Append("ELVOTIA</span>");
            foreach (var link in Links)
            {
                sb.Append("<a class='");
                // The other links get an empty class attribute.
                if (link.Id == currentId) sb.Append("here");
                sb.Append("' href='").Append(link.Url).Append("'>")
                  .Append(link.Label).Append("</a>");
            }
            sb.Append("</nav>");
            return sb.ToString();
        }

        /// <summary>
        /// Uses exact, case-sensitive matching and returns the first entry found, or null when no
        /// Id matches.
        /// </summary>
        public static Link Find(string id)
        {
            foreach (var link in Links) if (link.Id == id) return link;
            return null;
        }
    }
}
