// Stand-in for RunspaceConfiguration, which PowerShell 7 removed with its snap-ins. Only the members
// that the MailBox parts call: a snap-in is played by the stand-in module of the same name (found
// through PSModulePath) and is imported into the runspace that CreateRunspace(rc) makes.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        private readonly List<string> modules = new List<string>();

        public static RunspaceConfiguration Create() => new RunspaceConfiguration();

        // The snap-in's information, or null with the exception when no module of that name exists.
        public PSSnapInInfo AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            bool found = (Environment.GetEnvironmentVariable("PSModulePath") ?? "").Split(Path.PathSeparator)
                .Any(dir => dir.Length > 0 && Directory.Exists(Path.Combine(dir, name)));
            if (!found)
            {
                warning = new PSSnapInException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.");
                return null;
            }
            modules.Add(name);
            return (PSSnapInInfo)RuntimeHelpers.GetUninitializedObject(typeof(PSSnapInInfo));
        }

        public static implicit operator InitialSessionState(RunspaceConfiguration configuration)
        {
            InitialSessionState state = InitialSessionState.CreateDefault();
            state.ImportPSModule(configuration.modules.ToArray());
            return state;
        }
    }
}
