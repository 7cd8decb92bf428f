/*
 * Wraps a PowerShell runspace that runs user and policy cmdlets against a server. It prefers a
 * remote session imported into a local runspace and falls back to a plain local runspace. The
 * constructor either builds a runspace through initialize or reuses one from the process-wide
 * RunSpaceCache, keyed by serverName. It rebuilds that runspace when the cached user differs or a
 * local entry is over a day old. Public operations build a Command and pass it to executeCommand,
 * which routes it to executeRemoteCommand or pipelineInvoke and gathers error text in a caller's
 * list. Batch operations read request rows queued by setPolicyDetails in inputDataList and write
 * result rows to resultList, which callers read back through getListSize and getValueFromList.
 */
using System;
using System.Collections;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Security;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;


namespace LyncManagement
{
    /// <summary>
    /// Instances built for the same serverName share one runspace through RunSpaceCache, so
    /// disposing or reloading it in one instance closes it under the others.
    /// </summary>
    public class LyncCSharp
    {
        /// <summary>
        /// May be shared with other instances through RunSpaceCache; it is opened by
        /// initializeRemoteRunspace or initializeRunspace and released by disposeRunspace or by the
        /// failure path of initializeRemoteRunspace.
        /// </summary>
        public Runspace powerShellRunspace;
        /// <summary>
        /// One Hashtable per output row, rebuilt by each batch method; after a failure it holds a
        /// single row whose IsSuccess value is the error text.
        /// </summary>
        private ArrayList resultList;
        /// <summary>
        /// Request rows with keys policyType, policyCmdLet and policyName, appended by
        /// setPolicyDetails; only grantPolicyforUser empties it, and only after a full pass.
        /// </summary>
        private ArrayList inputDataList;
        /// <summary>
        /// The cache entry in use, with keys isRemoteShell, runspace, cachedTime and userName, plus
        /// powershell for remote entries; the remote paths take their PowerShell object from here.
        /// </summary>
        private Hashtable runSpaceHash = null;
        private Uri uri = null;
        private PSCredential creds = null;
        /// <summary>
        /// Only ever incremented, so only the first MethodInvocationException in an instance's life
        /// triggers a reload and retry in executeRemoteCommand.
        /// </summary>
        private int reloadCounter = 0;
        private string domainName = "";
        private string userName = "";
        private string password = "";
        private string serverName = "";
        private string connectionUri = "";
        /// <summary>
        /// Gates executeCommand: while false, every command only yields "Unable to connect".
        /// </summary>
        private bool isRunspaceLoaded = false;
        /// <summary>
        /// Chooses executeRemoteCommand when true and pipelineInvoke when false.
        /// </summary>
        private bool useRemoteShell = false;
        /// <summary>
        /// When true, initialize never falls back to a local runspace after both remote attempts
        /// fail.
        /// </summary>
        private bool isCrossForest =false;


        /// <summary>
        /// Stores the settings so reloadRunspace can rebuild the connection later with the same
        /// values.
        /// </summary>
        public LyncCSharp(String domainName, String userName, String password, String serverName, String connectionUri, Boolean isCrossForest)
        {
            this.domainName = domainName;
            this.isCrossForest = isCrossForest;
            this.userName = userName;
            this.password = password;
            this.serverName = serverName;
            this.connectionUri = connectionUri;

            // getRunspaceHash also creates the shared map on first use, which addRunSpaceHash
            // later relies on.
            runSpaceHash = RunSpaceCache.getRunspaceHash(serverName);
            if (runSpaceHash == null)
            {
                initialize(domainName, userName, password, serverName, connectionUri);
            }
            else
            {
                log("Loading Cached Runspace :" + serverName);
                // The cached runspace may already have been closed by another instance;
                // executeCommand checks its state before use.
                powerShellRunspace = (Runspace)runSpaceHash["runspace"];
                if (powerShellRunspace != null) isRunspaceLoaded = true;

                // Both initialize paths always write isRemoteShell and cachedTime, so these casts
                // find values; a remote entry stored without userName yields null here.
                useRemoteShell = (bool)runSpaceHash["isRemoteShell"];
                string cachedUserName = (string)runSpaceHash["userName"];
                DateTime cachedTime = (DateTime)runSpaceHash["cachedTime"];

                if (useRemoteShell)
                {
                    // Remote entries never expire by age; only a different userName, compared
                    // ordinally and case-sensitively, forces a rebuild.
                    if (userName != cachedUserName)
                    {
                        log("Different user.Reloading runspace...");
                        reloadRunspace();
                    }
                }
                else
                {
                    // A local entry cached 30 hours ago gives TotalDays 1.25 > 1 and is rebuilt;
                    // with a null userName or domainName the cached runspace is kept whatever its
                    // age.
                    if (userName != null && domainName != null && (userName != cachedUserName || ((DateTime.Now - cachedTime).TotalDays > 1)))
                    {
                        // reloadRunspace disposes the shared runspace and removes its cache entry
                        // before building a new one.
                        reloadRunspace();
                    }

                }
            }
            // Created after the runspace work so both lists exist whichever path ran.
            resultList = new ArrayList();
            inputDataList = new ArrayList();

        }

        /// <summary>
        /// Loads no runspace, so executeCommand on such an instance only reports "Unable to
        /// connect".
        /// </summary>
        public LyncCSharp()
        {
            log("empty constructor");
            resultList = new ArrayList();
            inputDataList = new ArrayList();
        }

        /// <summary>
        /// Releases nothing; the runspace stays open in RunSpaceCache after the instance is gone.
        /// </summary>
        ~LyncCSharp()
        {
        }

        /// <summary>
        /// Tries a remote session on connectionUri, then a remote session on a URI built from
        /// serverName, then a local runspace; each step runs only when the earlier ones left
        /// isRunspaceLoaded false.
        /// </summary>
        private void initialize(String domainName, String userName, String password, String serverName, String connectionUri)
        {
            try
            {
                // Without all three values and a non-empty userName no credential is built, and
                // New-PSSession runs without -Credential under the process identity.
                if (userName != null && userName != "" && domainName != null && password != null)
                {
                    SecureString securePassword = stringToSecureString(password);
                    string usernameString = domainName + "\\" + userName;
                    if (userName.Contains("\\") || userName.Contains("@")) usernameString = userName;
                    creds = new PSCredential(usernameString, securePassword);
                }

                log("Connection URI:" + connectionUri);

                // A null or malformed connectionUri throws here, which skips both remote attempts,
                // including the serverName fallback, and goes straight to the local fallback
                // below.
                uri = new Uri(connectionUri);
                log("Initializing Remote Runspace");
                initializeRemoteRunspace();

                if (!isRunspaceLoaded)
                {
                    log("Initializing Remote Runspace failed.Trying with new URI (NETBIOS)..");
                    // The second attempt reuses the same credentials with an HTTPS URI built from
                    // serverName.
                    uri = new Uri("https://" + serverName + "/ocspowershell/");
                    initializeRemoteRunspace();
                }

            }
            catch (Exception se)
            {
                log("Remote Exception  - " + se.Message);
            }
            // Placed after the catch so that a thrown remote setup still reaches the local
            // fallback.
            if (!isRunspaceLoaded)
            {
                if(!isCrossForest)
                   initializeRunspace();
                else
                    log(" Cannot try local runspace for across Forest mB ");
            }
        }

        /// <summary>
        /// Success is signalled only through isRunspaceLoaded; every failure is logged and
        /// swallowed, and the caller decides on the next fallback.
        /// </summary>
        private void initializeRemoteRunspace()
        {
            if (uri != null)
            {
                try
                {

                    InitialSessionState initialSessionState = InitialSessionState.CreateDefault();
                    initialSessionState.AuthorizationManager = new System.Management.Automation.AuthorizationManager("MyShellId");
                    initialSessionState.ImportPSModule(new string[] { "Lync" });
                    powerShellRunspace = RunspaceFactory.CreateRunspace(initialSessionState);
                    powerShellRunspace.Open();
                    // This PowerShell object stays bound to the runspace and is cached under
                    // "powershell"; later remote commands, scripts and removeSesion all reuse it.
                    System.Management.Automation.PowerShell powershell = System.Management.Automation.PowerShell.Create();
                    powershell.Runspace = powerShellRunspace;

                    PSCommand newCommand = new PSCommand();
                    newCommand.AddCommand("New-PSSession");
                    newCommand.AddParameter("ConnectionUri", uri);
                    if (creds != null)
                        newCommand.AddParameter("Credential", creds);
                    System.Management.Automation.Remoting.PSSessionOption psso = new System.Management.Automation.Remoting.PSSessionOption();
                    newCommand.AddParameter("SessionOption", psso);
                    powershell.Commands = newCommand;

                    Collection<System.Management.Automation.Runspaces.PSSession> psSessionCollection = powershell.Invoke<System.Management.Automation.Runspaces.PSSession>();
                    // Exactly one session is expected; otherwise the collected error records
                    // become the message of an exception handled by the catch below.
                    if (psSessionCollection.Count != 1)
                    {
                        log("Remote Powershell cannot be configured");

                        String errorMessage = "";
                        Collection<ErrorRecord> errors = powershell.Streams.Error.ReadAll();

                        if (errors != null && errors.Count > 0)
                        {
                            foreach (ErrorRecord error in errors)
                                errorMessage += error.Exception.ToString();

                            if (!errorMessage.Equals(""))
                                log("Error:" + errorMessage);
                        }

                        powershell.Streams.ClearStreams();
                        // Disposed here because it will never be cached; the runspace is disposed
                        // in finally.
                        powershell.Dispose();

                        throw new Exception(errorMessage);
                    }
                    newCommand = new PSCommand();
                    newCommand.AddCommand("Set-Variable");
                    newCommand.AddParameter("Name", "session");
                    // Keeps the session in $session so the later scripts and removeSesion can
                    // refer to it by name.
                    newCommand.AddParameter("Value", psSessionCollection[0]);
                    powershell.Commands = newCommand;
                    powershell.Invoke();

                    // The process-scope policy is set first so Import-PSSession can load the
                    // temporary module it generates; -AllowClobber lets imported commands replace
                    // local ones with the same name.
                    executeRemoteScript("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force -Scope process", powershell);
                    executeRemoteScript("Import-PSSession -Session $session -AllowClobber", powershell);

                    // Set only after every step succeeded; the finally block relies on it to keep
                    // or dispose the runspace.
                    isRunspaceLoaded = true;
                    useRemoteShell = true;

                    runSpaceHash = new Hashtable();
                    runSpaceHash.Add("isRemoteShell", true);
                    runSpaceHash.Add("runspace", powerShellRunspace);
                    runSpaceHash.Add("powershell", powershell);
                    runSpaceHash.Add("cachedTime", DateTime.Now);
                    // When userName is null the key is left out, so the constructor later reads a
                    // null cached user.
                    if (userName != null) runSpaceHash.Add("userName", userName);
                    // Hashtable.Add throws on an existing key, so this needs serverName to have no
                    // entry: true on first construction, and on reload because disposeRunspace
                    // removes it first.
                    RunSpaceCache.addRunSpaceHash(serverName, runSpaceHash);
                    log("Initialized Remote Runspace");
                }
                catch (CmdletInvocationException rpe)
                {
                    log("RemotePowershell: CmdletInvocationException  - " + rpe.Message);
                }

                catch (ParseException rpe)
                {
                    log("RemotePowershell: ParseException  -   " + rpe.Message);
                }
                catch (ParameterBindingException rpe)
                {
                    log("RemotePowershell: ParameterBindingException  -   " + rpe.Message);
                }
                catch (CommandNotFoundException rpe)
                {
                    log("RemotePowershell: CommandNotFoundException  -   " + rpe.Message);
                }
                catch (PSArgumentException rpe)
                {
                    log("RemotePowershell: PSArgumentException  -   " + rpe.Message);
                }
                catch (Exception e)
                {
                    log("RemotePowershell: Exception  -   " + e.Message);
                    log(e.ToString());
                }
                finally
                {
                    // A failed attempt releases the runspace it opened.
                    if (!isRunspaceLoaded)
                        powerShellRunspace?.Dispose();
                }
            }
        }

        /// <summary>
        /// If runSpaceHash is null, the cast of its isRemoteShell value throws and the instance
        /// state is left unchanged, with the error only logged.
        /// </summary>
        private void disposeRunspace()
        {
            log("Disposing Runspace....");
            try
            {
                if ((bool)runSpaceHash["isRemoteShell"])
                {
                    // The session is removed before the runspace is disposed because
                    // Remove-PSSession runs inside that runspace.
                    this.removeSesion();
                    powerShellRunspace.Dispose();

                }
                else
                {
                    powerShellRunspace.Dispose();
                }

                isRunspaceLoaded = false;
                powerShellRunspace = null;
                runSpaceHash = null;
                // Removing the entry lets the following initialize add a fresh one for serverName.
                RunSpaceCache.removeRunSpaceHash(serverName);
            }
            catch (Exception e)
            {
                log("Dispose Exception -" + e.Message);
                log(e.ToString());
            }
        }

        /// <summary>
        /// Failures are only logged, so disposeRunspace still goes on to dispose the runspace.
        /// </summary>
        public void removeSesion()
        {
            try
            {
                System.Management.Automation.PowerShell powershell = (System.Management.Automation.PowerShell)runSpaceHash["powershell"];
                executeRemoteScript("Remove-PSSession $session", powershell);
                powershell.Dispose();
            }
            catch (Exception)
            {
                log("Remove Session Er");
            }
        }

        /// <summary>
        /// The script's output is piped to Out-String and joined into one string; error records are
        /// not read, only cleared.
        /// </summary>
        private String executeRemoteScript(String shellcommand, System.Management.Automation.PowerShell powershell)
        {
            PSCommand newCommand = new PSCommand();
            newCommand.AddScript(shellcommand);
            newCommand.Commands.Add("Out-String");
            powershell.Commands = newCommand;
            Collection<PSObject> output = powershell.Invoke();

            StringBuilder stringBuilder = new StringBuilder();

            foreach (PSObject obj in output)
            {
                stringBuilder.Append(obj.ToString());
            }
            // Clearing keeps these records from showing up as errors of the next command run on
            // the same shared object.
            powershell.Streams.ClearStreams();
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Copies character by character, so an empty password gives an empty SecureString;
        /// initialize never calls it with null.
        /// </summary>
        private SecureString stringToSecureString(string password)
        {
            SecureString securePassword = new SecureString();
            for (int i = 0; i < password.Length; i++)
                securePassword.AppendChar(password[i]);
            return securePassword;
        }

        /// <summary>
        /// Returns null, with "Unable to connect" added, when no runspace is loaded; otherwise it
        /// returns what the chosen path returns, which may also be null, so callers rely on
        /// errorList.
        /// </summary>
        private ICollection<PSObject> executeCommand(Command shellCommand, Collection<String> errorList)
        {

            ICollection<PSObject> result = null;

            // Another instance for this server may have rebuilt the shared runspace for its user.
            if (isRunspaceLoaded && powerShellRunspace.RunspaceStateInfo.State != RunspaceState.Opened)
                reloadRunspace();
            if (isRunspaceLoaded)
            {
                if (useRemoteShell)
                    result = executeRemoteCommand(shellCommand, errorList);
                else
                    result = pipelineInvoke(shellCommand, errorList);
            }
            else
                errorList.Add("Unable to connect");

            return result;

        }

        /// <summary>
        /// Any error record makes this return null even if the command produced output; an
        /// exception adds its message to errorList and also returns null.
        /// </summary>
        public ICollection<PSObject> pipelineInvoke(Command shellCommand, Collection<String> errorList)
        {

            ICollection<PSObject> result = null;
            try
            {
                // Creates a local runspace when none exists, for example when this public method
                // is called directly.
                if (powerShellRunspace == null)
                {

                    initializeRunspace();
                }
                // A new pipeline is made per call because a Pipeline can be invoked only once.
                Pipeline pipeline = powerShellRunspace.CreatePipeline();
                pipeline.Commands.Add(shellCommand);
                result = pipeline.Invoke();

                if (pipeline.Error != null && pipeline.Error.Count > 0)
                {
                    log("There is pipeline errors...");
                    foreach (object error in pipeline.Error.ReadToEnd())
                    {

                        errorList.Add(error.ToString());
                        log(error.ToString());
                    }
                    return null;

                }
                pipeline = null;
            }

            catch (Exception e)
            {
                log("Exception -" + e.Message);
                log(e.StackTrace);
                errorList.Add(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Uses the values stored by the constructor, so the rebuilt connection has the same user
        /// and server and follows the same remote-then-local order.
        /// </summary>
        private void reloadRunspace()
        {
            log("Reload Runspace..");
            this.disposeRunspace();
            log("Initializing Runspace again...");
            initialize(domainName, userName, password, serverName, connectionUri);

        }

        /// <summary>
        /// Unlike pipelineInvoke, results are returned even when error records were added to
        /// errorList.
        /// </summary>
        public Collection<PSObject> executeRemoteCommand(Command shellcommand, Collection<string> errorList)
        {
            log("RemoteShell:Executing Command..");
            // This local hides the resultList field, which this method leaves untouched.
            Collection<PSObject> resultList = null;

            try
            {

                System.Management.Automation.PowerShell powershell = (System.Management.Automation.PowerShell)runSpaceHash["powershell"];
                PSCommand newCommand = new PSCommand();

                newCommand.AddCommand(shellcommand);
                powershell.Commands = newCommand;
                resultList = powershell.Invoke();

                // Errors are read right after Invoke and then cleared so they do not carry into
                // the next command on the shared object.
                Collection<ErrorRecord> errors = powershell.Streams.Error.ReadAll();
                if (errors != null && errors.Count > 0)
                {
                    foreach (ErrorRecord error in errors)
                        errorList.Add(error.Exception.ToString());
                }
                powershell.Streams.ClearStreams();
            }
            catch (MethodInvocationException imex)
            {
                log("Connection Exception :" + imex.Message);
                reloadCounter = reloadCounter + 1;
                // First exception: counter 1, reload, one recursive retry; if the retry throws
                // again the counter is 2, the message goes to errorList and null comes back.
                if (reloadCounter == 1)
                {
                    reloadRunspace();
                    resultList = executeRemoteCommand(shellcommand, errorList);
                }
                else
                    errorList.Add(imex.Message);

            }
            catch (Exception rpe)
            {
                log("RemotePowershell Execute Command: Exception  -   " + rpe.Message);
                log(rpe.ToString());
                errorList.Add(rpe.Message);
            }

            return resultList;
        }

        /// <summary>
        /// After a failed batch this is "1", counting the single error row.
        /// </summary>
        public string getListSize()
        {
            return resultList.Count.ToString();
        }

        /// <summary>
        /// Always returns "Success", even when Add fails and is only logged; duplicate rows are
        /// kept and processed twice.
        /// </summary>
        public string setPolicyDetails(string policyType, string policyCmdLet, string policyName)
        {

            try
            {
                Hashtable hashtable = new Hashtable();
                hashtable.Add("policyType", policyType);
                hashtable.Add("policyCmdLet", policyCmdLet);
                hashtable.Add("policyName", policyName);

                inputDataList.Add(hashtable);
            }
            catch (Exception e)
            {
                log(e.ToString());
            }

            return "Success";
        }

        /// <summary>
        /// An out-of-range index throws ArgumentOutOfRangeException, a missing key gives null and a
        /// non-string value throws InvalidCastException; the batch methods shown store only
        /// strings.
        /// </summary>
        public string getValueFromList(string propertyName, int index)
        {

            Hashtable hashtable = (Hashtable)resultList[index];

            string value = (string)hashtable[propertyName];

            return value;
        }

        /// <summary>
        /// The entry has isRemoteShell false and no powershell key, so executeCommand sends
        /// commands to pipelineInvoke; failures are only logged and leave isRunspaceLoaded
        /// unchanged.
        /// </summary>
        public void initializeRunspace()
        {
            log("Initializing Local Runspace");
            try
            {

                InitialSessionState initialSessionState = InitialSessionState.CreateDefault();
                initialSessionState.AuthorizationManager = new System.Management.Automation.AuthorizationManager("MyShellId");
                initialSessionState.ImportPSModule(new string[] { "Lync" });

                powerShellRunspace = RunspaceFactory.CreateRunspace(initialSessionState);
                powerShellRunspace.Open();
                // Set before caching, so if addRunSpaceHash throws, the runspace is still used by
                // this instance but is not in the cache.
                isRunspaceLoaded = true;

                runSpaceHash = new Hashtable();
                runSpaceHash.Add("isRemoteShell", false);
                runSpaceHash.Add("runspace", powerShellRunspace);
                runSpaceHash.Add("userName", userName);
                runSpaceHash.Add("cachedTime", DateTime.Now);
                RunSpaceCache.addRunSpaceHash(serverName, runSpaceHash);

                 log("Initialized Local Runspace");
            }
            catch (Exception e)
            {
                log("EMS Exception  - " + e.Message);
            }

        }

        /// <summary>
        /// Opens, appends one timestamped line and closes on each call; the path is relative to the
        /// current working directory, and a failure such as a missing logs folder goes to Trace.
        /// </summary>
        public void log(string message)
        {
            StreamWriter sw = null;
            try
            {
                sw = File.AppendText("..\\logs\\LyncLogs.txt");
                sw.WriteLine(DateTime.Now + ":" + message);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }

        }

        // Policy related functions
        public string updatePolicyName()
        {
            // For each queued row, lists objects from its policyCmdLet and adds one row per object
            // with its Identity as POLICY_NAME; two rows returning 3 and 2 objects give 5 rows.
            // The queue is not cleared.
            try
            {
                resultList = new ArrayList();
                for (int i = 0; i < inputDataList.Count; i++)
                {
                    Hashtable hashtable = (Hashtable)inputDataList[i];

                    string policyType = (string)hashtable["policyType"];
                    string policyCmdLet = (string)hashtable["policyCmdLet"];
                    log(policyCmdLet);
                    Command shellCommand = new Command(policyCmdLet);
                    shellCommand.Parameters.Add("Filter", "tag:*");
                    Collection<String> errorList = new Collection<String>();
                    ICollection<PSObject> results = executeCommand(shellCommand, errorList);

                    // Only a null result counts as failure; errorList is not read here.
                    if (results != null)
                    {
                        foreach (PSObject psObj in results)
                        {
                            Hashtable cmdletResult = new Hashtable();
                            cmdletResult.Add("POLICY_TYPE", policyType);
                            cmdletResult.Add("POLICY_NAME", psObj.Members["Identity"].Value.ToString());
                            cmdletResult.Add("IsSuccess", "true");
                            resultList.Add(cmdletResult);
                        }

                    }
                    else
                    {
                        // Aborts the whole batch, dropping rows already built for earlier entries.
                        throw new Exception("Unable to connect");
                    }
                }

            }
            catch (Exception e)
            {
                log(e.StackTrace);
                // Any failure replaces all rows with a single row whose IsSuccess holds the
                // exception text.
                resultList = new ArrayList();
                Hashtable result = new Hashtable();
                result.Add("IsSuccess", e.ToString());
                resultList.Add(result);
                return "Invalid";
            }
            return "Success";
        }

        /// <summary>
        /// With no connection the results are null and the foreach throws, which lands in the
        /// catch, as does a pool lacking one of the three members; the failure row stores the stack
        /// trace, not the message.
        /// </summary>
        public string updatePoolsName()
        {
            try
            {
                resultList = new ArrayList();
                Command shellCommand = new Command("Get-CsPool");
                Collection<String> errorList = new Collection<String>();
                ICollection<PSObject> results = executeCommand(shellCommand, errorList);


                foreach (PSObject psObj in results)
                {
                    Hashtable cmdletResult = new Hashtable();
                    cmdletResult.Add("Identity", psObj.Members["Identity"].Value.ToString());
                    cmdletResult.Add("Fqdn", psObj.Members["Fqdn"].Value.ToString());
                    cmdletResult.Add("Site", psObj.Members["Site"].Value.ToString());
                    cmdletResult.Add("IsSuccess", "true");
                    resultList.Add(cmdletResult);
                }


            }
            catch (Exception e)
            {
                resultList = new ArrayList();
                Hashtable result = new Hashtable();
                result.Add("IsSuccess", e.StackTrace);
                resultList.Add(result);
                return "Invalid";
            }
            return "Success";
        }

        public string grantPolicyforUser(string identityName, string dcFqdn)
        {
            try
            {
                resultList = new ArrayList();

                // One result row per queued row, IsSuccess "true" or the joined error text; with
                // three queued rows where the second fails, rows are true, error text, true and
                // the method still returns "Success".
                for (int i = 0; i < inputDataList.Count; i++)
                {
                    Hashtable hashtable = (Hashtable)inputDataList[i];

                    string policyType = (string)hashtable["policyType"];
                    string policyCmdLet = (string)hashtable["policyCmdLet"];
                    string policyName = (string)hashtable["policyName"];

                    Collection<String> errorList = new Collection<String>();
                    Command setCommand = new Command(policyCmdLet);
                    setCommand.Parameters.Add("Identity", identityName);
                    setCommand.Parameters.Add("PolicyName", policyName);
                    // An empty dcFqdn omits the parameter; a null one throws and makes the whole
                    // call "Invalid".
                    if (dcFqdn.Length > 0)
                        setCommand.Parameters.Add("DomainController", dcFqdn);
                    string resultString = "";
                    ICollection<PSObject> results = executeCommand(setCommand, errorList);
                    if (errorList != null && errorList.Count > 0)
                    {
                        foreach (string errorLog in errorList)
                            resultString += errorLog;

                    }


                    Hashtable cmdletResult = new Hashtable();
                    cmdletResult.Add("POLICY_TYPE", policyType);
                    if (resultString == "")
                        cmdletResult.Add("IsSuccess", "true");
                    else
                        cmdletResult.Add("IsSuccess", resultString);
                    resultList.Add(cmdletResult);
                }
                // Cleared only after every row ran; after an exception the queue is kept, so a
                // repeat call resubmits all rows.
                inputDataList = new ArrayList();
            }
            catch (Exception e)
            {
                resultList = new ArrayList();
                Hashtable result = new Hashtable();
                result.Add("IsSuccess", e.ToString());
                resultList.Add(result);
                return "Invalid";
            }
            return "Success";
        }


        /// <summary>
        /// Returns "" on success, the joined error text otherwise, including "Unable to connect",
        /// and "Invalid" when an exception escapes.
        /// </summary>
        public string enableUserForLync(string samAccountName, string poolName, string sipAddress, string dcFqdn)
        {
            string resultString = "";
            try
            {

                Collection<String> errorList = new Collection<String>();
                Command enableCommand = new Command("Enable-CsUser");
                enableCommand.Parameters.Add("Identity", samAccountName);
                enableCommand.Parameters.Add("RegistrarPool", poolName);
                enableCommand.Parameters.Add("SipAddress", sipAddress);
                if (dcFqdn.Length > 0)
                    enableCommand.Parameters.Add("DomainController", dcFqdn);


                ICollection<PSObject> results = executeCommand(enableCommand, errorList);
                if (errorList != null && errorList.Count > 0)
                {
                    foreach (string errorLog in errorList)
                        resultString += errorLog;

                }

            }
            catch (Exception e)
            {
                log(e.StackTrace);
                return "Invalid";
            }
            return resultString;
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive: "Enable" with status "" enables a new user on
        /// poolName, "Enable" with any other status re-enables through Set-CsUser, and a null
        /// status with "Enable" throws and yields "Invalid".
        /// </summary>
        public string modifyLyncUser(string samAccountName, string poolName, string sipAddress, string dcFqdn, string operation, string status)
        {
            string resultString = "";
            try
            {
                Command command = null;
                Collection<String> errorList = new Collection<String>();
                log(status);
                if (operation.Equals("Enable") && status.Equals(""))
                {
                    command = new Command("Enable-CsUser");
                    command.Parameters.Add("Identity", samAccountName);
                    command.Parameters.Add("RegistrarPool", poolName);
                    command.Parameters.Add("SipAddress", sipAddress);
                }
                else if (operation.Equals("Enable"))
                {
                    command = new Command("Set-CsUser");
                    command.Parameters.Add("Identity", samAccountName);
                    command.Parameters.Add("Enabled", true);
                    command.Parameters.Add("SipAddress", sipAddress);
                }
                else if (operation.Equals("Disable"))
                {
                    command = new Command("Set-CsUser");
                    command.Parameters.Add("Identity", samAccountName);
                    command.Parameters.Add("Enabled", false);
                }
                else if (operation.Equals("Delete"))
                {
                    command = new Command("Disable-CsUser");
                    command.Parameters.Add("Identity", samAccountName);
                }
                // Any operation other than the four above makes the method return "Invalid".
                else
                    throw new ArgumentException("Unknown operation " + operation);
                // Added to whichever command was chosen; a null dcFqdn throws and yields
                // "Invalid".
                if (dcFqdn.Length > 0)
                    command.Parameters.Add("DomainController", dcFqdn);


                ICollection<PSObject> results = executeCommand(command, errorList);
                if (errorList != null && errorList.Count > 0)
                {
                    foreach (string errorLog in errorList)
                        resultString += errorLog;

                }

            }
            catch (Exception e)
            {
                log(e.StackTrace);
                return "Invalid";
            }
            return resultString;
        }

        /// <summary>
        /// Builds a single Set-CsUser from the whole queue, using policyType as parameter name and
        /// policyCmdLet as its value; the queue is not cleared.
        /// </summary>
        public string enableTelephonyOptions(string samAccountName, string dcFqdn)
        {
            StringBuilder resultString = new StringBuilder();
            try
            {

                Collection<String> errorList = new Collection<String>();
                Command setCommand = new Command("Set-CsUser");
                setCommand.Parameters.Add("Identity", samAccountName);
                if (dcFqdn.Length > 0)
                    setCommand.Parameters.Add("DomainController", dcFqdn);


                for (int i = 0; i < inputDataList.Count; i++)
                {
                    Hashtable hashtable = (Hashtable)inputDataList[i];

                    string policyType = (string)hashtable["policyType"];
                    string policyCmdLet = (string)hashtable["policyCmdLet"];
                    // A substring test checked for "$true" first: policyType "A" with "$false"
                    // adds -A false, with "abc" adds -A "abc", and text containing both tokens
                    // maps to true; two rows with the same policyType add that parameter twice.
                    if (policyCmdLet.Contains("$true"))
                    {
                        setCommand.Parameters.Add(policyType, true);
                    }
                    else if (policyCmdLet.Contains("$false"))
                    {
                        setCommand.Parameters.Add(policyType, false);
                    }
                    else
                    {
                        setCommand.Parameters.Add(policyType, policyCmdLet);
                    }

                }


                // All settings go in one invocation, so errors for any of them come back together
                // in the returned string.
                ICollection<PSObject> results = executeCommand(setCommand, errorList);
                if (errorList != null && errorList.Count > 0)
                {
                    foreach (string errorLog in errorList)
                        resultString.Append(errorLog);

                }

            }
            catch (Exception e)
            {
                log(e.StackTrace);
                return "Invalid";
            }
            return resultString.ToString();
        }

        static void Main(string[] args)
        {
        }

    }

    /// <summary>
    /// The lock serializes access to the map only, not the use of the runspace and PowerShell
    /// objects stored in its entries.
    /// </summary>
    public static class RunSpaceCache
    {
        private static Hashtable serverRunSpaceHash = null;
        private static Object cacheLock = new Object();

        /// <summary>
        /// Creates the map lazily and returns null for an unknown server, which the constructor
        /// takes as the signal to initialize.
        /// </summary>
        public static Hashtable getRunspaceHash(string serverName)
        {
            lock (cacheLock)
            {
                if (serverRunSpaceHash == null)
                    serverRunSpaceHash = new Hashtable();

                Hashtable runSpaceHash = (Hashtable)serverRunSpaceHash[serverName];
                return runSpaceHash;
            }
        }

        public static void addRunSpaceHash(string serverName, Hashtable runSpaceHash)
        {
            lock (cacheLock)
            {
                // Throws ArgumentException when serverName already has an entry, and
                // NullReferenceException if getRunspaceHash was never called first.
                serverRunSpaceHash.Add(serverName, runSpaceHash);
            }
        }

        public static void removeRunSpaceHash(string serverName)
        {
            lock (cacheLock)
            {
                try
                {
                    // Removing an absent key does nothing; any exception, such as a null
                    // serverName or a map not yet created, is swallowed.
                    serverRunSpaceHash.Remove(serverName);
                }
                catch (Exception)
                {
                }
            }
        }

    };



}
