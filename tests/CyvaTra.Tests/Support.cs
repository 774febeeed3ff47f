/*
 * Test helpers for the CyvaTra plug-in. Game makes a temporary folder, writes the config under
 * BepInEx/config and points Console.Out at a buffer before calling Host.Start, so output from
 * startup already shows up in Log. Dispose reverses these steps. Find and Private reach Unity
 * objects and the plug-in's non-public static members through reflection. Http makes blocking GET
 * calls and picks a free loopback port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using CyvaTra.Example;
using UnityEngine;

namespace CyvaTra.Tests
{
    /// <summary>
    /// The plug-in started as the example starts it, in a folder of its own, with its config file
    /// written first and its log captured. The version lights ask a closed local port unless the
    /// config says otherwise.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// Saved when the Game is built, so that Dispose can put the process-wide console writer
        /// back.
        /// </summary>
        private readonly TextWriter m_console = System.Console.Out;
        private readonly StringWriter m_log = new StringWriter();

        public Game(string config = "", params Type[] mods)
        {
            Folder = Directory.CreateTempSubdirectory("cyvatra-").FullName;
            // The temporary folder starts empty, and File.WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The caller's text is appended after the fixed [MainMenu] block, which ends in a
            // newline. Keys it gives without a section header therefore fall under [MainMenu].
            File.WriteAllText(ConfigPath, "[MainMenu]\nPackageApiUrl = http://127.0.0.1:9/\n" + config);
            System.Console.SetOut(m_log);
            // CyvaTraPlugin always comes first in the list, followed by the given mods in the
            // order passed.
            Host = Host.Start(Folder, new[] { typeof(CyvaTraPlugin) }.Concat(mods).ToList());
        }

        public string Folder { get; }
        public Host Host { get; }
        public string ConfigPath { get { return Path.Combine(Folder, "BepInEx", "config", "com.cyvatra.cyvatra.cfg"); } }
        public string Log { get { return m_log.ToString(); } }

        public void Dispose()
        {
            // The host is stopped while Console.Out still points at the buffer, so output from
            // shutdown also reaches Log. Only after that are the console and the folder released.
            Host.Stop();
            System.Console.SetOut(m_console);
            Directory.Delete(Folder, true);
        }
    }

    internal static class Find
    {
        /// <summary>The first live top-level or nested object of that name.</summary>
        public static GameObject Live(string name)
        {
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == name);
        }

        public static Transform Under(Transform root, string name)
        {
            // Uses the plug-in's own non-public FindNamed, so the test matches objects the same
            // way the plug-in does.
            return (Transform)Private.Call(typeof(ELVOTIAHammer), "FindNamed", root, name);
        }
    }

    /// <summary>Reaches the plug-in's private members, for rules that have no other way in.</summary>
    internal static class Private
    {
        public static object Call(Type type, string method, params object[] args)
        {
            try
            {
                // Searches static methods by name alone, public or not. The name must be unique
                // among them, and args must match its parameters.
                return type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the plug-in's own exception instead of the reflection wrapper, so
                // assertions see its real type.
                throw ex.InnerException;
            }
        }

        public static T Get<T>(Type type, string field)
        {
            // Unlike Call, this looks only at non-public static fields.
            return (T)type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }
    }

    internal static class Http
    {
        public static HttpResponseMessage Get(string url)
        {
            // Each call gets its own client with a 20-second timeout, and the client is disposed
            // when the block ends.
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            {
                HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
                // Buffers the body before the client is disposed, so the caller can still read the
                // content after this returns.
                response.Content.LoadIntoBufferAsync().GetAwaiter().GetResult();
                return response;
            }
        }

        public static string Text(string url) { return Get(url).Content.ReadAsStringAsync().GetAwaiter().GetResult(); }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped straight away, so
            // nothing holds the port once the number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
