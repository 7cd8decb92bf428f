/*
 * Runs a Java program from 004's output folder once per job word list and checks the stdout and
 * stderr text it prints. Two tests drive C# types directly without Java: the module session class,
 * with the JNI IDs marked as resolved, and the string marshalling context.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management.Automation;
using PowershellData;
using Xunit;

namespace Tests
{
    // 004 as its Java caller runs it: the Java program and its native bridge, built into 004's
    // output folder.
    public class PowershellDataTests
    {
        /// <summary>
        /// Maps the test binaries' path under Root/tests onto Root/004_PowershellData. For example,
        /// tests/bin/Debug/net8.0 becomes 004_PowershellData/bin/Debug/net8.0, where the Java
        /// classes and native bridge are expected.
        /// </summary>
        static readonly string Output = Path.Combine(Setup.Root, "004_PowershellData",
            Path.GetRelativePath(Path.Combine(Setup.Root, "tests"), AppContext.BaseDirectory));

        static string Java(params string[] job)
        {
            var start = new ProcessStartInfo("java") { RedirectStandardOutput = true, RedirectStandardError = true };
            // The same folder is passed both as the powershelldata.dir property and as the
            // classpath, and the job words follow the main class as program arguments.
            foreach (var arg in new[] { "-Dpowershelldata.dir=" + Output, "-cp", Output, "powershelldata.Bridge" }) start.ArgumentList.Add(arg);
            foreach (var arg in job) start.ArgumentList.Add(arg);
            using var java = Process.Start(start);
            // Stdout comes first and stderr is appended, so an expected line matches whichever
            // stream printed it.
            string output = java.StandardOutput.ReadToEnd() + java.StandardError.ReadToEnd();
            java.WaitForExit();
            // Any nonzero exit fails the test, and the whole Java text becomes the failure
            // message.
            Assert.True(java.ExitCode == 0, output);
            return output;
        }

        [Fact]
        public void ChecksModuleIsInstalled()
        {
            Assert.Contains("checkModuleAvailable MSOnline = true", Java("module", "MSOnline"));
            Assert.Contains("checkModuleAvailable NoSuchModule = false", Java("module", "NoSuchModule"));
        }

        [Fact]
        public void InternetCheckAnswersFalseOffline()
        {
            string output = Java("internet");
            Assert.Contains("log[1] Value not null:False", output);
            Assert.Contains("checkInternetConnection = false", output);
        }

        [Fact]
        public void DeliversLogErrorsAndHashValuesToJava()
        {
            Assert.Contains("log[2] hello from C#", Java("log", "2", "hello from C#"));
            // The non-ASCII character in the message checks that text reaches Java unchanged.
            Assert.Contains("error key=mailbox severity=ERROR code=E42 module=Exchange category=Auth message=denied: ü", Java("error", "mailbox", "ERROR", "E42", "Exchange", "Auth", "denied: ü"));
            Assert.Contains("hashtable = {b=two, a=1}", Java("hash", "a", "1", "b", "two"));
        }

        [Fact]
        public void EscapesOnlySingleQuotes()
        {
            Assert.Contains("escaped = O''Neil", Java("escape", "O'Neil", "'"));
            // Only a single quote as the quote character gets doubled; a double quote makes the
            // result null.
            Assert.Contains("escaped = null", Java("escape", "O'Neil", "\""));
        }

        [Fact]
        public void ExchangeSessionWithoutWsmanReportsAndStops()
        {
            // The job words are user, password, session id and connection URI. Without WSMan the
            // setup must fail and the later stop must find no such user.
            string output = Java("exchange", "admin@corp.example", "secret", "session-1", "https://localhost/powershell");
            Assert.Contains("Exchange::Credentials received for session: session-1, cached runspace: False", output);
            Assert.Contains("WSMan", output);
            Assert.Contains("prepareExchangeRemotePowerShell = false", output);
            Assert.Contains("checkSessionState = false", output);
            Assert.Contains("Could not stop report... username not exists in map", output);
        }

        [Fact]
        public unsafe void ModuleSessionFindsCmdletsAndStops()
        {
            // The JNI IDs count as resolved, so the C# caller needs no JVM.
            CommonUtil.isInitialised = true;
            var session = new ExchangeModuleAppDomain(AppDomain.CurrentDomain, "admin", "secret", "session-2", "AzureCloud", "", false);
            using var ps = PowerShell.Create();
            Assert.True(session.hasCmdlet(null, ps, "Get-Command", null));
            Assert.False(session.hasCmdlet(null, ps, "Get-NoSuchThing", null));
            session.stopExchangeModuleOperation(null);
            // The logger's flag is static, so it shows the stop reached the shared logger.
            Assert.True(ExchangeModuleAppDomain.CommonLogger.isReportStopping);
        }

        [Fact]
        public unsafe void MarshalledStringsSurviveASecondDispose()
        {
            var context = new msclr.interop.marshal_context();
            Assert.Equal((sbyte)'a', *context.MarshalAnsi("a"));
            Assert.Equal('b', *context.MarshalUnicode("b"));
            context.Dispose();
            // The test passes only if a repeated Dispose does not throw.
            context.Dispose();
        }
    }
}
