using System;
using System.IO;
using System.Runtime.CompilerServices;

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
    }
}
