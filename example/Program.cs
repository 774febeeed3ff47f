using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx.Bootstrap;
using PackageApi;

namespace CyvaTra.Example
{
    /// <summary>
    /// The start: loads CyvaTra.dll from beside this program, and any plug-in assemblies named on
    /// the command line, the way BepInEx loads its plugins folder; gives the game's main menu and
    /// prefabs; fires Jotunn's events; then runs frames about 30 times a second until Ctrl+C.
    /// With --package NAME=VERSION (repeatable) the package API stand-in answers on
    /// http://127.0.0.1:8900/api/ for the version lights.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var assemblies = new List<string> { Path.Combine(AppContext.BaseDirectory, "CyvaTra.dll") };
            var packages = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--package" && i + 1 < args.Length)
                {
                    string[] pair = args[++i].Split('=', 2);
                    packages[pair[0]] = pair.Length > 1 ? pair[1] : null;
                }
                else
                {
                    assemblies.Add(Path.GetFullPath(args[i]));
                }
            }

            using PackageApiServer api = packages.Count > 0 ? new PackageApiServer(8900, "/api/", packages) : null;
            if (api != null) System.Console.WriteLine("Package API stand-in at " + api.BaseUrl);

            IEnumerable<Type> plugins = assemblies.SelectMany(path => Chainloader.PluginTypes(AssemblyLoadContext.Default.LoadFromAssemblyPath(path)));
            Host host = Host.Start(Directory.GetCurrentDirectory(), plugins.ToList());

            var stop = new ManualResetEventSlim();
            System.Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            while (!stop.Wait(TimeSpan.FromSeconds(Host.FrameSeconds)))
            {
                host.Frame();
            }
            host.Stop();
            return 0;
        }
    }
}
