using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvaTra.Tests
{
    /// <summary>
    /// The plug-in and the stand-ins keep static state, as they do in the game for the life of the
    /// process. Each test therefore runs in a load context of its own, where they start new:
    /// a test begins with "if (Isolated.Outside()) return;".
    /// </summary>
    internal static class Isolated
    {
        private static readonly string[] Own = { "CyvaTra", "Stubs", "Example", "SampleMods", "CyvaTra.Tests" };
        private static bool s_inside;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Outside()
        {
            if (s_inside) return false;
            MethodBase test = new StackFrame(1).GetMethod();
            var context = new Context();
            Assembly tests = context.LoadFromAssemblyName(typeof(Isolated).Assembly.GetName());
            tests.GetType(typeof(Isolated).FullName).GetField(nameof(s_inside), BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            Type type = tests.GetType(test.DeclaringType.FullName);
            try
            {
                type.GetMethod(test.Name).Invoke(Activator.CreateInstance(type), null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            return true;
        }

        private sealed class Context : AssemblyLoadContext
        {
            // The project's own assemblies load anew; the framework, Harmony, Json and xunit are shared.
            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return Array.IndexOf(Own, name.Name) >= 0 && File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
