/*
 * Provides the JNI plumbing shared by the PowerShell classes. CommonUtil resolves Java class and
 * method IDs once per process, forwards log lines to a Java logger, turns PowerShell errors into
 * calls on a Java error handler and writes strings into Java Hashtables. It also runs two
 * self-contained PowerShell checks, one for an installed module and one for internet reachability,
 * each reading one result object back. CustomPSHost and CustomPSHostUserInterface give a runspace
 * a console-less host that returns a fixed credential whenever it is prompted for one, answers
 * other prompts with null or choice 1 and discards host output. InitializeJNIIDs must run on an
 * instance before its Log, FillError or PutJNIHashValue.
 */
using msclr.interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace PowershellData
{
    public partial class CommonUtil : MarshalByRefObject
    {
        /// <summary>
        /// Set under initLock once every ID below has been resolved; later InitializeJNIIDs calls
        /// only store their JNIEnv.
        /// </summary>
        static public Boolean isInitialised = false;
        static public Object initLock = new Object();

        /// <summary>
        /// A JNIEnv pointer is only valid on the thread it was handed to, so this instance's calls
        /// should come from that thread.
        /// </summary>
        unsafe public JNIEnv_* env;
        /// <summary>
        /// Static, so one set of IDs serves every instance; they are filled by the first
        /// InitializeJNIIDs in the process.
        /// </summary>
        unsafe public static _jclass* propClass = null, listClass = null;
        unsafe public static _jmethodID* propConID, propPutID = null, propGetPropertyID = null, propGetID = null, containsKeyID = null, listConID = null, listAddID = null;
        unsafe public static _jclass* jClHashtable = null;
        unsafe public static _jmethodID* jConHashtable = null, jMtdPutHashtable = null;
        unsafe public static _jclass* loggerClass = null;
        unsafe public static _jmethodID* loggerMethodID = null;
        // Error handling member variables
        unsafe public static _jclass* NativeErrClass = null;
        /// <summary>
        /// Per-instance Java error handler set by setErrorObject; FillError reports nothing while
        /// it is null.
        /// </summary>
        unsafe public _jobject* errHdlr = null;
        unsafe public static _jmethodID* SetErrListID = null;
        public System.ValueType jan1st1970;

        unsafe public static _jmethodID* updateData = null;
        /// <summary>
        /// Stop flag that ExchangeModuleAppDomain.stopExchangeModuleOperation raises on its shared
        /// logger.
        /// </summary>
        public Boolean isReportStopping;

        unsafe public static _jclass* refnativeListenerInterface = null;
        unsafe public static _jclass* tokenclass = null;
        unsafe public static _jmethodID* getOAuthTokenMethodId = null;
        /// <summary>
        /// Same as the parameterless constructor followed by InitializeJNIIDs.
        /// </summary>
        unsafe public CommonUtil(JNIEnv_* jniEnv)
        {
            InitializeJNIIDs(jniEnv);
        }

        /// <summary>
        /// IDs are resolved later, by InitializeJNIIDs with the caller's JNIEnv.
        /// </summary>
        public CommonUtil()
        {
        }

        /// <summary>
        /// Keeps the caller's JNIEnv for the overloads that take none and, the first time in the
        /// process, resolves the Java classes (held as global references) and method IDs: the
        /// logger's static log(int, String), the error handler's addError with six Strings,
        /// Hashtable.put and Properties.getProperty.
        /// </summary>
        unsafe public void InitializeJNIIDs(JNIEnv_* jniEnv)
        {
            // Stored before the lock and the early return, so every call rebinds this instance
            // even when the IDs already exist.
            env = jniEnv;
            lock (initLock)
            {
                // The check sits inside the lock, so threads racing on the first call resolve the
                // IDs only once.
                if (isInitialised)
                    return;
                loggerClass = JniInterop.FindGlobalClass(env, "powershelldata/NativeLogger");
                loggerMethodID = JniInterop.GetMethod(env, loggerClass, "log", "(ILjava/lang/String;)V", true);
                NativeErrClass = JniInterop.FindGlobalClass(env, "powershelldata/NativeError");
                SetErrListID = JniInterop.GetMethod(env, NativeErrClass, "addError", "(Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;Ljava/lang/String;)V", false);
                jClHashtable = JniInterop.FindGlobalClass(env, "java/util/Hashtable");
                jMtdPutHashtable = JniInterop.GetMethod(env, jClHashtable, "put", "(Ljava/lang/Object;Ljava/lang/Object;)Ljava/lang/Object;", false);
                propClass = JniInterop.FindGlobalClass(env, "java/util/Properties");
                propGetPropertyID = JniInterop.GetMethod(env, propClass, "getProperty", "(Ljava/lang/String;)Ljava/lang/String;", false);
                isInitialised = true;
            }
        }
        unsafe public void Log(Int32 level, String log, JNIEnv_* jniEnv)
        {
            // The ANSI copy of the message stays alive until ctx is disposed, after the Java
            // string has been built from it.
            marshal_context ctx = new marshal_context();
            _jstring* javalog = JniInterop.Get_JString(jniEnv, ctx.MarshalAnsi(log));
            JniInterop.InvokeVoidMethod(jniEnv, loggerClass, loggerMethodID, level, javalog);
            // The local reference is deleted at once so repeated logging in one native frame does
            // not pile up local references.
            JniInterop.Release_Object(jniEnv, (_jobject*)javalog);
            if (ctx != null) { ctx.Dispose(); ctx = null; }
        }
        //Overloaded method
        unsafe public void Log(Int32 level, String log)
        {
            // Uses the JNIEnv stored by InitializeJNIIDs.
            Log(level, log, env);
        }
        public string EscapeString(string unescapedString, string escapeChar)
        {
            string escapedString = null;
            // Only the single quote is handled: it is doubled, as inside a PowerShell
            // single-quoted string, e.g. it's becomes it''s; any other escapeChar returns null.
            if (escapeChar.Equals("'"))
            {
                escapedString = unescapedString.Replace("'", "''");
            }
            return escapedString;
        }
        unsafe public void setErrorObject(_jobject* obj)
        {
            this.errHdlr = obj;
        }
        unsafe public void FillError(_jstring* key, sbyte* severityLevel, String errorCodeStr, sbyte* Module, String category, String message)
        {
            marshal_context ctx = null;
            // Without an error handler nothing is converted or sent.
            if (errHdlr == null)
            {
                return;
            }
            ctx = new marshal_context();
            // Message, category and error code go over as UTF-16 so non-ASCII text reaches Java
            // intact, while severity and module arrive as ANSI bytes.
            char* messageChars = ctx.MarshalUnicode(message);
            // The length is the number of UTF-16 units before the terminator, e.g. 5 for "Error".
            _jstring* javaMessage = JniInterop.Get_JStringUnicode(env, (ushort*)messageChars, (int)JniInterop.wcslen(messageChars));
            char* categoryChars = ctx.MarshalUnicode(category);
            _jstring* javaCategory = JniInterop.Get_JStringUnicode(env, (ushort*)categoryChars, (int)JniInterop.wcslen(categoryChars));
            _jstring* javaSeverityLevel = JniInterop.Get_JString(env, severityLevel);
            char* errorCodeChars = ctx.MarshalUnicode(errorCodeStr);
            _jstring* javaErrorCode = JniInterop.Get_JStringUnicode(env, (ushort*)errorCodeChars, (int)JniInterop.wcslen(errorCodeChars));
            // Module is optional; a null pointer reaches Java as a null String.
            _jstring* javaModule = null;
            if (Module != null)
            {
                javaModule = JniInterop.Get_JString(env, Module);
            }
            // The key is passed through and not released here; the sbyte* overload releases the
            // key it creates.
            JniInterop.AddError(env, errHdlr, SetErrListID, key, javaSeverityLevel, javaErrorCode, javaModule, javaCategory, javaMessage);
            // Each Java string created here is released as a local reference once addError has
            // returned.
            JniInterop.Release_Object(env, (_jobject*)javaSeverityLevel);
            JniInterop.Release_Object(env, (_jobject*)javaErrorCode);
            JniInterop.Release_Object(env, (_jobject*)javaMessage);
            JniInterop.Release_Object(env, (_jobject*)javaCategory);
            if (javaModule != null)
            {
                JniInterop.Release_Object(env, (_jobject*)javaModule);
            }
            if (ctx != null) { ctx.Dispose(); ctx = null; }

        }

        unsafe public void FillError(sbyte* key, sbyte* severityLevel, String errorCodeStr, sbyte* Module, String category, String message)
        {
            // Wraps the ANSI key in a Java string for this one call and releases it afterwards.
            _jstring* javaKey = JniInterop.Get_JString(env, key);
            this.FillError(javaKey, severityLevel, errorCodeStr, Module, category, message);
            JniInterop.Release_Object(env, (_jobject*)javaKey);
        }

        unsafe public _jobject* PutJNIHashValue(_jobject* pfHT, String value, sbyte* key)
        {
            marshal_context ctx = null;
            _jstring* javaKey = JniInterop.Get_JString(env, key);
            ctx = new marshal_context();
            char* valueChars = ctx.MarshalUnicode(value);
            // The value goes over as UTF-16 and the key as ANSI, then both are stored through
            // java.util.Hashtable.put.
            _jstring* javaValue = JniInterop.Get_JStringUnicode(env, (ushort*)valueChars, (int)JniInterop.wcslen(valueChars));
            JniInterop.PutJNIHashValue(env, pfHT, jMtdPutHashtable, javaKey, javaValue);
            if (javaValue != null)
            {
                JniInterop.Release_Object(env, (_jobject*)javaValue);
            }
            if (javaKey != null)
            {
                JniInterop.Release_Object(env, (_jobject*)javaKey);
            }
            if (ctx != null) { ctx.Dispose(); ctx = null; }
            // Returns the same table so calls can be chained.
            return pfHT;
        }

        unsafe public static Boolean checkModuleAvailable(String moduleName)
        {
            // Changed only by the script's output, so an empty output leaves the result true.
            Boolean isInstalled = true;
            PSCommand command = null;
            // Get-Module -ListAvailable finds an installed module, loaded or not; the result is
            // wrapped in one object whose hasModule is the word true or false, a string that
            // Convert.ToBoolean parses.
            String psScript = "param($moduleName) " +
                              "$modules = @();" +
                              "$moduleStatus = New-Object PSObject;" +
                              "if (Get-Module -ListAvailable -Name $moduleName) {" +
                              "$moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value true;} " +
                              "else { $moduleStatus | Add-Member NoteProperty -Name 'hasModule' -Value false;}" +
                              "$modules += $moduleStatus;" +
                              "$modules|select hasModule";

            command = new PSCommand();
            command.AddScript(psScript);
            // The name is a script parameter, so it is not parsed as script text.
            command.AddParameter("moduleName", moduleName);
            using PowerShell powershell = PowerShell.Create();
            powershell.Commands = command;
            Collection<PSObject> psOutput = powershell.Invoke();
            // More than one output object counts as not installed.
            if (psOutput.Count > 1)
                isInstalled = false;
            else
                foreach (PSObject obj in psOutput)
                {
                    Object value = obj.Properties["hasModule"].Value;
                    if (value != null)
                    {
                        isInstalled = Convert.ToBoolean(value);
                    }
                    else
                    {
                        isInstalled = false;
                    }
                }
            powershell.Streams.ClearStreams();
            return isInstalled;
        }

        /// <summary>
        /// Runs in a new PowerShell of its own, not in any cached session, and logs through this
        /// instance's JNIEnv.
        /// </summary>
        unsafe public Boolean checkInternetConnection()
        {
            Boolean isInternet = true;
            PSCommand command = null;
            PowerShell powershell = null;
            Collection<PSObject> psOutput = null;
            Object value = null;

            // Test-InternetConnection repeats the Windows network status probes configured under
            // the NlaSvc Internet registry key: it fetches the IPv4 and then the IPv6 web probe
            // and compares the content with the expected value, then resolves the A and AAAA DNS
            // probe hosts and compares the address. A failed web request is caught and the next
            // probe is tried; the first match returns true, otherwise false.
            String psScript = "function Test-InternetConnection "+
                                "{"+
                                    "[cmdletbinding()]Param()"+
                                    "try"+
                                    "{"+
	                                    "if( (Invoke-Webrequest ('http://{0}/{1}' -f (Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveWebProbeHost,(Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveWebProbePath)).Content -eq (Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveWebProbeContent )"+
		                                    "{ return $true}"+
                                    "}"+
                                    "catch"+
                                    "{}"+
                                    "try"+
                                    "{"+
	                                    "if( (Invoke-Webrequest ('http://{0}/{1}' -f (Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveWebProbeHostV6,(Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveWebProbePathV6)).Content -eq (Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveWebProbeContentV6 )"+
		                                    "{ return $true }"+
                                    "}"+
                                    "catch"+
                                    "{ }"+
                                    "if( (Resolve-DnsName -Type A -ErrorAction SilentlyContinue (Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveDnsProbeHost).IPAddress -eq (Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveDnsProbeContent )"+
		                                    "{return $true}"+
                                    "if( (Resolve-DnsName -Type AAAA -ErrorAction SilentlyContinue (Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveDnsProbeHostV6).IPAddress -eq (Get-ItemProperty HKLM:\\SYSTEM\\CurrentControlSet\\Services\\NlaSvc\\Parameters\\Internet).ActiveDnsProbeContentV6 )"+
		                                    "{return $true}"+
	                                    "return $false"+
                                "}"+
                                "$status = Test-InternetConnection;"+
                                "$internetStatus = New-Object PSObject;"+
                                "$internetStatus | Add-Member NoteProperty -Name 'hasInternet' -Value $status;"+
                                "$internetStatus|select hasInternet;"; 

            command = new PSCommand();
            command.AddScript(psScript);
            powershell = PowerShell.Create();
            powershell.Commands = command;
            psOutput = powershell.Invoke();
            // More than one output object counts as offline.
            if (psOutput.Count > 1)
                isInternet = false;
            else {
                foreach (PSObject psObj in psOutput)
                {
                    value = psObj.Properties["hasInternet"].Value;

                    // A null hasInternet counts as offline.
                    if (value != null)
                    {
                        // $status is passed as a real Boolean, unlike the string values in
                        // checkModuleAvailable; Convert.ToBoolean accepts both.
                        isInternet = Convert.ToBoolean(value);
                        Log(1, "Value not null:" + isInternet);
                    }
                    else
                    {
                        Log(1,"else value");
                        isInternet = false;
                    }
                }
            }
            powershell.Streams.ClearStreams();
            powershell.Dispose();
            return isInternet;

        }
    }

    /// <summary>
    /// Each instance gets a new GUID, used both as InstanceId and in Name, and captures the
    /// creating thread's cultures.
    /// </summary>
    public class CustomPSHost : PSHost
    {
        private String name;
        private System.Globalization.CultureInfo currentCulture;
        private System.Globalization.CultureInfo currentUICulture;
        private Guid guid;
        private Version version;
        private PSHostUserInterface hostUI; 

        public CustomPSHost(PSCredential credential)
            : base()
        {
            guid = Guid.NewGuid();
            name = "CustomUI_" + guid;
            // Cultures are read from the creating thread once and do not follow later changes on
            // other threads.
            currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            currentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            hostUI = new CustomPSHostUserInterface(credential);
            version = new Version(1, 0);
        }

        public override String Name
        {
            get
            {
                return name;
            }
        }

        public override System.Globalization.CultureInfo CurrentCulture
        {
            get
            {
                return currentCulture;
            }
        }

        public override System.Globalization.CultureInfo CurrentUICulture
        {
            get
            {
                return currentUICulture;
            }
        }

        public override System.Guid InstanceId
        {
            get
            {
                return guid;
            }
        }

        public override Version Version
        {
            get
            {
                return version;
            }
        }

        public override PSHostUserInterface UI
        {
            get
            {
                return hostUI;
            }
        }

        /// <summary>
        /// Nested prompts, application notifications and exit requests from the runspace are all
        /// ignored.
        /// </summary>
        public override void EnterNestedPrompt()
        {
        }

        public override void ExitNestedPrompt()
        {
        }

        public override void NotifyBeginApplication()
        {
        }

        public override void NotifyEndApplication()
        {
        }

        public override void SetShouldExit(Int32 exitCode)
        {
        }
    }

    public class CustomPSHostUserInterface : PSHostUserInterface
    {
        /// <summary>
        /// Returned for every credential prompt, whatever user name or target the prompt names.
        /// </summary>
        private PSCredential credential;

        public CustomPSHostUserInterface(PSCredential credential)
            : base()
        {
            this.credential = credential;
        }

        public override PSHostRawUserInterface RawUI
        {
            get
            {
                // No raw UI exists; code that asks the host for buffer or cursor access gets null.
                return null;
            }
        }

        public override PSCredential PromptForCredential(String caption, String message, String userName, String targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            // Writes a notice to the process console, then returns the stored credential after a
            // 500 ms pause; caption, message and target are ignored.
            Console.WriteLine("Prompted for Credentials");
            Thread.Sleep(500);
            return credential;
        }

        public override PSCredential PromptForCredential(String caption, String message, String userName, String targetName)
        {
            Console.WriteLine("Prompted for Credentials");
            Thread.Sleep(500);
            return credential;
        }

        public override String ReadLine()
        {
            // Typed input is never supplied, so any read from the host returns null.
            return null;
        }

        public override SecureString ReadLineAsSecureString()
        {
            return null;
        }

        /// <summary>
        /// All host-directed text, including error, warning and progress lines, is discarded.
        /// </summary>
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, String value)
        {
        }

        public override void Write(String value)
        {
        }

        public override void WriteLine(String value)
        {
        }

        public override void WriteErrorLine(String value)
        {
        }

        public override void WriteDebugLine(String value)
        {
        }

        public override void WriteVerboseLine(String value)
        {
        }

        public override void WriteWarningLine(String value)
        {
        }

        public override Dictionary<String, PSObject> Prompt(String caption, String message, Collection<FieldDescription> descriptions)
        {
            // Field prompts get null instead of values.
            return null;
        }

        public override Int32 PromptForChoice(String caption, String message, Collection<ChoiceDescription> choices, Int32 defaultChoice)
        {
            // Always picks index 1 whatever the default, so a yes/no prompt gets its second
            // option.
            return 1;
        }

        public override void WriteProgress(Int64 sourceId, ProgressRecord record)
        {
        }
    }
}
