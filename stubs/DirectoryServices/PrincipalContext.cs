// Stand-in for System.DirectoryServices.AccountManagement's PrincipalContext (a domain controller
// that checks passwords), which does not run on Linux. It checks user and password against the
// accounts of the stand-in directory, stubs/Modules/DirectoryStore/directory.json, found through
// PSModulePath. An unknown domain throws, as an unreachable domain controller does.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain, ApplicationDirectory }

    public class PrincipalContext : IDisposable
    {
        private readonly JsonElement directory;
        private readonly string netBiosName;

        public PrincipalContext(ContextType contextType, string name)
        {
            string file = (Environment.GetEnvironmentVariable("PSModulePath") ?? "").Split(Path.PathSeparator)
                .Select(dir => Path.Combine(dir, "DirectoryStore", "directory.json")).FirstOrDefault(File.Exists)
                ?? throw new InvalidOperationException("The stand-in directory was not found on PSModulePath.");
            directory = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            foreach (JsonProperty domain in directory.GetProperty("domains").EnumerateObject())
                if (string.Equals(domain.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(domain.Value.GetProperty("NetBIOSName").GetString(), name, StringComparison.OrdinalIgnoreCase))
                    netBiosName = domain.Value.GetProperty("NetBIOSName").GetString();
            if (netBiosName == null)
                throw new PrincipalServerDownException("The server could not be contacted.");
        }

        // A user given as sAMAccountName, DOMAIN\name or user principal name.
        public bool ValidateCredentials(string userName, string password)
        {
            string name = userName ?? "";
            if (name.StartsWith(netBiosName + "\\", StringComparison.OrdinalIgnoreCase)) name = name.Substring(netBiosName.Length + 1);
            foreach (JsonProperty user in directory.GetProperty("users").EnumerateObject())
                if (string.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(user.Value.GetProperty("UserPrincipalName").GetString(), name, StringComparison.OrdinalIgnoreCase))
                    return user.Value.GetProperty("Password").GetString() == password;
            return false;
        }

        public void Dispose() { }
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }
}
