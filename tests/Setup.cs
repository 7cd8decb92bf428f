using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.CompilerServices;
using Xunit;

// The stand-in store is one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Runs once before any test: the parts find the stand-in modules through PSModulePath, and
    // their logs go to ../logs of the working directory, as under the start command.
    static class Setup
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Directory.Build.props"))) dir = dir.Parent;
            return dir.FullName;
        }

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(Root, "stubs", "Modules"));
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "..", "logs"));
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }

        // Runs the action with only the named stand-in modules on PSModulePath.
        public static void WithModules(string[] names, Action action)
        {
            string dir = Directory.CreateTempSubdirectory("modules").FullName;
            foreach (string name in names)
                Directory.CreateSymbolicLink(Path.Combine(dir, name), Path.Combine(Root, "stubs", "Modules", name));
            try
            {
                Environment.SetEnvironmentVariable("PSModulePath", dir);
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(Root, "stubs", "Modules"));
                Directory.Delete(dir, true);
            }
        }

        // Reads the stand-in store: the script sees it as $store.
        public static object Store(string script)
        {
            using var ps = PowerShell.Create();
            ps.AddScript("Import-Module DirectoryStore; $store = Get-StubStore; " + script);
            var results = ps.Invoke().Select(o => o?.BaseObject).ToList();
            return results.Count > 1 ? results : results.FirstOrDefault();
        }
    }
}
