/*
 * Manages Exchange recipients through PowerShell. It opens a runspace either as a remote session
 * imported into a local runspace or as a local runspace with an Exchange management snap-in, then
 * stores it through RunSpaceCache keyed by server name. The constructors save the connection
 * settings and then either reuse the cached hashtable for the server or call initialize, which
 * tries the remote URIs first and then the local snap-ins. Each public operation builds a Command
 * or a script string and passes it to executeCommand, which reloads the runspace if it is no
 * longer opened and then sends the work to executeRemoteCommand or pipelineInvoke according to
 * useRemoteShell. Results come back as strings: collected error text, "" when no errors were
 * written, "true" for scripts with empty output, or a resource key when no runspace is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.IO;
using System.Collections.ObjectModel;
using LyncManagement;

namespace MailBox
{
    /// <summary>
    /// MailBoxCSharp class.
    /// </summary>
    public class MailBoxCSharp
    {
        /// <summary>
        /// Name of the snap-in that initializeRunspace loads. initialize sets it before each local
        /// attempt, and initializeRunspace compares it with the Admin name to fill
        /// cachedSnapinIsEx07.
        /// </summary>
        private String snapInName;
        /// <summary>
        /// The runspace that every command goes through. It is either a local runspace holding the
        /// snap-in or, for a remote shell, the local runspace into which the remote session was
        /// imported. disposeRunspace sets it to null.
        /// </summary>
        private Runspace r;
        /// <summary>
        /// This field and the five after it keep the settings from initializeMailBox, so that
        /// reloadRunspace can call initialize again with the same values.
        /// </summary>
        private String exchServerName;
        private String domainName; 
        private String userName;
        private String password;
        private String exchangeVersion;
        private String connectionUri;
        /// <summary>
        /// Cache entry for exchServerName. Its keys are isRemoteShell, runspace, cachedTime,
        /// cachedSnapinIsEx07, userName (only when a user name was given) and, for remote shells,
        /// powershell. A fresh table is built on every successful open and handed to
        /// RunSpaceCache.addRunSpaceHash.
        /// </summary>
        private System.Collections.Hashtable runSpaceHash;
        /// <summary>
        /// Target of the next New-PSSession. initialize sets it before each
        /// initializeRemoteRunspace call, and a null value makes that call do nothing.
        /// </summary>
        private Uri uri = null;
        /// <summary>
        /// Authentication value passed to New-PSSession. initialize switches it to CredSSP for its
        /// third attempt and never sets it back, so a later reload through the same object starts
        /// with CredSSP.
        /// </summary>
        private String authen = "kerberos";
        /// <summary>
        /// Built in initialize only when the user name, domain and password are all present. When
        /// it is null, New-PSSession gets no Credential parameter and connects as the current
        /// process identity.
        /// </summary>
        private PSCredential creds = null;
        /// <summary>
        /// When true, a failed E2010 snap-in load is followed by a try with the Admin snap-in. It
        /// also lets initializeMailBox keep a cached Admin-snap-in runspace that is less than a day
        /// old instead of reloading it.
        /// </summary>
        private Boolean loadAvailableSnapin = false;
        /// <summary>
        /// Cross-forest targets skip every local snap-in attempt, so they can only connect through
        /// a remote session.
        /// </summary>
        private Boolean isCrossForest = false;
        /// <summary>
        /// Derived from the version string in initializeMailBox. It selects the remote-then-local
        /// route in initialize, Set-ADServerSettings over the script settings, New-MoveRequest over
        /// Move-Mailbox, and the IgnoreDefaultScope parameter.
        /// </summary>
        private Boolean isEx2010 = false;
        /// <summary>
        /// Sends executeCommand to executeRemoteCommand instead of pipelineInvoke. It is set by a
        /// successful remote open or read from the cache entry.
        /// </summary>
        private Boolean useRemoteShell = false;
        /// <summary>
        /// Becomes true once a runspace opens or a cached one is found, and false again after
        /// disposeRunspace. While it is false, executeCommand and setADSessionSettings return the
        /// unable-to-load key instead of running anything.
        /// </summary>
        private Boolean isRunspaceLoaded = false;
        /// <summary>
        /// Allows one reload-and-retry in executeRemoteCommand after a MethodInvocationException.
        /// Nothing here sets it back to true, so that retry happens at most once per object.
        /// </summary>
        private Boolean reloadOnException = true;

        /// <summary>
        /// MailBoxCSharp
        /// </summary>
        /// <param name="domainName">String</param>
        /// <param name="userName">String</param>
        /// <param name="password">String</param>
        /// <param name="exchServerName">String</param>
        /// <param name="exchangeVersion">String</param>
        /// <param name="connectionUri">String</param>
        /// <param name="isCrossForest">Boolean</param>
        /// <param name="loadAvailableSnapin">Boolean</param>
        public MailBoxCSharp(String domainName, String userName, String password, String exchServerName, String exchangeVersion, String connectionUri, Boolean isCrossForest, Boolean loadAvailableSnapin)
        {
            // Must be assigned before initializeMailBox runs, because both the cache checks and
            // initialize's snap-in fallback read it.
            this.loadAvailableSnapin = loadAvailableSnapin;
            initializeMailBox(domainName, userName, password, exchServerName, exchangeVersion, connectionUri, isCrossForest);
        }

        /// <summary>
        /// MailBoxCSharp
        /// </summary>
        /// <param name="domainName">String</param>
        /// <param name="userName">String</param>
        /// <param name="password">String</param>
        /// <param name="exchServerName">String</param>
        /// <param name="exchangeVersion">String</param>
        /// <param name="connectionUri">String</param>
        /// <param name="isCrossForest">Boolean</param>
        public MailBoxCSharp(String domainName, String userName, String password, String exchServerName, String exchangeVersion, String connectionUri, Boolean isCrossForest)
        {
            // Leaves loadAvailableSnapin false. On newer versions only the E2010 snap-in is tried
            // locally, and a cached Admin-snap-in runspace gets reloaded.
            initializeMailBox(domainName, userName, password, exchServerName, exchangeVersion, connectionUri, isCrossForest);

        }

        /// <summary>
        /// initializeMailBox
        /// </summary>
        /// <param name="domainName">String</param>
        /// <param name="userName">String</param>
        /// <param name="password">String</param>
        /// <param name="exchServerName">String</param>
        /// <param name="exchangeVersion">String</param>
        /// <param name="connectionUri">String</param>
        /// <param name="isCrossForest">Boolean</param>
        ///
        public void initializeMailBox(String domainName, String userName, String password, String exchServerName, String exchangeVersion, String connectionUri, Boolean isCrossForest)
        {
            // Any exception is only logged. That includes a null exchangeVersion reaching
            // isExch2010orLater or a null userName compared with a remote cache entry.
            // isRunspaceLoaded may then stay false, so later commands return the unable-to-load
            // key.
            try
            {
                this.isCrossForest = isCrossForest;
                // Computed first because initialize and the cache checks below both read isEx2010.
                isEx2010 = isExch2010orLater(exchangeVersion);
                this.exchServerName = exchServerName;
                this.domainName = domainName;
                this.userName = userName;
                this.password = password;
                this.exchangeVersion = exchangeVersion;
                this.connectionUri = connectionUri;

                // The lookup uses the server name only. The user name and age stored in the entry
                // then decide below whether the entry can be reused.
                runSpaceHash = RunSpaceCache.getRunspaceHash(exchServerName);
                if (runSpaceHash == null)
                {
                    log("run Space null for userName :" + userName + " and exchServerName " + exchServerName + " so Initializing Runspace :" + exchServerName+ ", Version:" + exchangeVersion);
                    initialize(domainName, userName, password, exchServerName, exchangeVersion,connectionUri);
                }
                else
                {
                    log("Loading Cached Runspace :" + exchServerName);
                    r = ((Runspace)runSpaceHash["runspace"]);
                    
                    // An entry without a runspace leaves isRunspaceLoaded false, but its other
                    // flags are still read.
                    if (r != null)
                        isRunspaceLoaded = true;

                    useRemoteShell = ((Boolean)runSpaceHash["isRemoteShell"]);
                    String rsUserName = ((String)runSpaceHash["userName"]);
                    // This class writes cachedTime only when it creates an entry. The one-day
                    // checks below therefore measure time since the runspace was opened, not since
                    // it was last used.
                    DateTime cachedTime = ((DateTime)runSpaceHash["cachedTime"]);

                    if (useRemoteShell)
                    {
                        // Reload the same runspace again if the credential doesn't match with the cached one.
                        if (!userName.Equals(rsUserName))
                        {
                            log("Different user.Reloading runspace...");
                            reloadRunspace();
                        }
                    }
                    else
                    {
                        // Reload the same runspace if the credential doesn't match with the cached one or runspace has been
                        // used for more than a day. (Credential and last used time is saved only.If it was saved previously.
                        if ((userName != null && domainName != null && password != null) && (userName != rsUserName || (DateTime.Now - cachedTime).TotalDays > 1))
                        {
                            // Example: a cachedTime 30 hours old gives TotalDays 1.25, which is
                            // above 1, so the runspace is rebuilt even for the same user. An entry
                            // without a userName compares unequal to any given name and is rebuilt
                            // as well.
                            reloadRunspace();
                        }
                        else if ((!loadAvailableSnapin || (DateTime.Now - cachedTime).TotalDays > 1) && ((Boolean) runSpaceHash["cachedSnapinIsEx07"] && isEx2010)) 
                        {
                            // Reached when the cached runspace used the Admin snap-in on a newer
                            // version and either loadAvailableSnapin is off or the entry is over a
                            // day old. The reload gives initialize another chance at a remote
                            // session or the E2010 snap-in.
                            reloadRunspace();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log(e.Message);
            }
        }

        ~MailBoxCSharp()
        {
        }

        /// <summary>
        /// log
        /// </summary>
        /// <param name="message"></param>
        public static void log(String message)
        {
            // Each call opens, appends to and closes the file, with the writer closed in finally.
            // The relative path resolves against the process working directory.
            StreamWriter sw = null;
            try
            {
                // This text is always added, making the file longer over time
                // if it is not deleted.
                sw = File.AppendText("../logs/Exchange2007Logs.txt");
                sw.WriteLine(DateTime.Now + ":" + message);
              }
            catch (Exception e)
            {
                // A failed write, such as one into a missing logs directory, goes to the console
                // and is not rethrown to the caller.
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
            
        }

        /// <summary>
        /// isExch2010orLater
        /// </summary>
        /// <param name="exchangeVersion"></param>
        /// <returns>Boolean</returns>
        private Boolean isExch2010orLater(String exchangeVersion)
        {
            Boolean isEx2010 = false;

            // Only the prefix is checked. "Version 14.3 (Build 1)" and "Version 15" give true,
            // while any other text gives false. A null string throws.
            if (exchangeVersion.StartsWith("Version 14") || exchangeVersion.StartsWith("Version 15"))
            {
                isEx2010 = true;
            }

            return isEx2010;
        }

        /// <summary>
        /// initialize
        /// </summary>
        /// <param name="domainName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="exchServerName"></param>
        /// <param name="exchangeVersion"></param>
        /// <param name="connectionUri"></param>
        private void initialize(String domainName, String userName, String password, String exchServerName, String exchangeVersion, String connectionUri)
        {
            
            // The version decides the route. Newer versions try up to three remote connections and
            // then the local snap-ins; older versions load only the Admin snap-in locally.
            if (isEx2010)
            {
                log(" Yes Ex2010 initilaize entered ");
                try
                {
                    // An empty domain still passes this check and yields a name such as "\admin".
                    if (userName != null && userName != "" && domainName != null && password != null)
                    {
                        System.Security.SecureString secstr = stringToSecureString(password);
                        String username = domainName + "\\" + userName;
                        if (userName.Contains("\\") || userName.Contains("@"))
                            username = userName;
                        creds = new PSCredential(username, secstr);
                    }

                    // First try to connect to Exchange 2010 with connectionURI.
                    uri = new Uri(connectionUri);
                    // Each later attempt runs only if the earlier ones left isRunspaceLoaded
                    // false. A null or malformed connectionUri throws from the Uri constructor and
                    // jumps straight to the catch, skipping the remaining remote attempts.
                    log("Initializing Remote Runspace with connectionURI got it from java server side : " + connectionUri);
                    initializeRemoteRunspace();

                    // Second try to connect to Exchange 2010 with netbios.
                    if (!isRunspaceLoaded)
                    {
                        log("Initializing Remote Runspace failed.Trying with new URI (NETBIOS)..");
                        
                        // The second attempt builds an http URI from the bare server name. It
                        // keeps the current authen value and credentials.
                        uri = new Uri("http://" + exchServerName + "/powershell?serializationLevel=Full");
                        initializeRemoteRunspace();
                    }

                    // Third, try to connect to Exchange 2010 with kerberos-CredSSP.
                    if (!isRunspaceLoaded)
                    {
                        log("Initializing Remote Runspace failed.--Now going to try with CredSSP..");
                        // Uses the same URI as the first attempt; only the Authentication
                        // parameter changes.
                        uri = new Uri(connectionUri);
                        authen = "CredSSP";
                        initializeRemoteRunspace();
                    }
                }
                catch (Exception e)
                {
                    log("In ex2010 block, not able to init runspace : Remote Exception  - " + e.Message);
                }

                // This check runs whether or not the remote attempts succeeded. Its local branch
                // acts only when none of them did and the target is in the same forest.
                if (!isRunspaceLoaded && !isCrossForest)
                {
                    log(" last try using EMC for 2010 or later ");
                    //AD should be in Exchange 2007 schema
                    snapInName = "Microsoft.Exchange.Management.PowerShell.E2010";

                    // initializeRunspace returns false on any failure. The Admin snap-in is
                    // therefore tried only after the E2010 snap-in failed, and only when
                    // loadAvailableSnapin allows it.
                    if (!initializeRunspace() && loadAvailableSnapin)
                    {
                        snapInName = "Microsoft.Exchange.Management.PowerShell.Admin";
                        initializeRunspace();
                    }
                }
                else
                    log(" Cannot try local runspace for across Forest mB ");
            }
            else
            {
                // Older versions never attempt a remote session, so the Admin snap-in is their
                // only route.
                snapInName = "Microsoft.Exchange.Management.PowerShell.Admin";

                if (!isCrossForest)
                    initializeRunspace();
                else
                    log(" Cannot try local runspace for across Forest mB ");

            }
        }

        /// <summary>
        /// initializeRunspace
        /// </summary>
        /// <returns>Boolean</returns>
        public Boolean initializeRunspace()
        {
            log("Initializing Local Runspace");
            try
            {
                
                RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
                PSSnapInException warning;
                // A snap-in warning is treated as a failure. The thrown exception lands in the
                // catch, which returns false without opening a runspace.
                PSSnapInInfo info = runspaceConfiguration.AddPSSnapIn(snapInName, out warning);
                if (warning != null)
                {
                    log(warning.Message);
                    throw new Exception(warning.Message);
                }

                if (info == null)
                {
                    log(" Snapin " + snapInName + " is not loaded ");
                    throw new Exception(" Snapin " + snapInName + " is not loaded ");
                }

                // The runspace is opened before the cache entry is filled, so only an opened
                // runspace is stored.
                r = RunspaceFactory.CreateRunspace(runspaceConfiguration);
                r.Open();
                isRunspaceLoaded = true;

                // A new table replaces any earlier one. addRunSpaceHash stores it under
                // exchServerName, where initializeMailBox looks it up for later objects.
                runSpaceHash = new System.Collections.Hashtable();
                runSpaceHash.Add("isRemoteShell", false);
                runSpaceHash.Add("runspace", r);
                if(userName != null)
                    runSpaceHash.Add("userName", userName);

                runSpaceHash.Add("cachedTime", DateTime.Now);
                
                // cachedSnapinIsEx07 records whether the Admin snap-in was used. initializeMailBox
                // and disposeRunspace both branch on it.
                if(snapInName.Equals("Microsoft.Exchange.Management.PowerShell.Admin"))
                    runSpaceHash.Add("cachedSnapinIsEx07", true);
                else
                    runSpaceHash.Add("cachedSnapinIsEx07", false);

                RunSpaceCache.addRunSpaceHash(exchServerName, runSpaceHash);
                

                log("Initialized Local Runspace");
                return true;
            }
            catch (Exception e)
            {

                log("EMS Exception  - " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens a remote Exchange session for uri. A plain local runspace runs New-PSSession,
        /// stores the session as $session, sets the process execution policy and imports the
        /// session, so its cmdlets become local proxy commands in r. On success the runspace and
        /// PowerShell object are cached and useRemoteShell is set. On failure the error is logged,
        /// the flags stay false and finally disposes r.
        /// </summary>
        private void initializeRemoteRunspace()
        {
            // Make sure we have a uri 
            if (uri != null)
            {
                try
                {
                    // open new local runspace
                    r = RunspaceFactory.CreateRunspace();
                    r.Open();

                    // create power shell
                    PowerShell powershell = PowerShell.Create();
                    // This PowerShell object stays bound to r and is later cached under
                    // "powershell". executeRemoteCommand, executeRemoteScript and removeSesion all
                    // reuse it, replacing its Commands on each call.
                    powershell.Runspace = r;

                    // create command
                    PSCommand psCommand = new PSCommand();
                    psCommand.AddCommand("New-PSSession");
                    psCommand.AddParameter("ConfigurationName", "Microsoft.Exchange");
                    psCommand.AddParameter("ConnectionUri", uri);
                    if (creds != null)
                        psCommand.AddParameter("Credential", creds);
                    psCommand.AddParameter("Authentication", authen);
                    PSSessionOption psso = new PSSessionOption(); 
                    psCommand.AddParameter("SessionOption", psso); 
                    powershell.Commands = psCommand;

                    // get result back
                    Collection<PSSession> results = powershell.Invoke<PSSession>();

                    // Any count other than one, including zero when New-PSSession only wrote
                    // errors, is turned into an exception. Its message is the joined error text,
                    // and the general handler below catches it.
                    if (results.Count != 1) // did it run successfully
                    {
                        log("Remote Powershell cannot be configured : Since session count is not equal to one , Only one session is expected but we got some unusal count ");
                        String errorMsg = "";

                        // get the error
                        Collection<ErrorRecord> errors = powershell.Streams.Error.ReadAll();
                        if (errors != null && errors.Count > 0)
                        {
                            foreach (ErrorRecord error in errors)
                                errorMsg += error.Exception.ToString();

                            if (!errorMsg.Equals(""))
                                log("Error:  Not able to create powershell.Invoke<PSSession> session :");
                        }
                        powershell.Dispose();

                        throw new Exception(errorMsg);
                    }

                    // store in variable
                    psCommand = new PSCommand();
                    // The session must exist as $session before the Import-PSSession and
                    // Remove-PSSession scripts run, because they refer to it by that name.
                    psCommand.AddCommand("Set-Variable");
                    psCommand.AddParameter("Name", "session");
                    psCommand.AddParameter("Value", results[0]);
                    powershell.Commands = psCommand;
                    powershell.Invoke();

                    // import PSSession
                    String outStr = executeRemoteScript("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force -Scope process", powershell);
                    log(" Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force -Scope process  ::: Result: " + outStr);

                    // The import comes after the policy change because Import-PSSession loads its
                    // proxy commands as a generated script module, and the execution policy
                    // governs that module.
                    outStr = executeRemoteScript("Import-PSSession -Session $session", powershell);
                    log(" Import-PSSession -Session $session  ::: Result : " + outStr);
   
                    // The flags are set only after the import. A failure in any earlier step
                    // therefore leaves them false, and the finally block disposes r.
                    isRunspaceLoaded = true;
                    useRemoteShell = true;

                    // Remote entries record cachedSnapinIsEx07 as false, which makes
                    // disposeRunspace remove the session before disposing the runspace.
                    runSpaceHash = new System.Collections.Hashtable();
                    runSpaceHash.Add("isRemoteShell", true);
                    runSpaceHash.Add("cachedSnapinIsEx07", false);
                    runSpaceHash.Add("runspace", r);
                    runSpaceHash.Add("powershell", powershell);
                    runSpaceHash.Add("cachedTime", DateTime.Now);
                    //Added this condition since, cert-based login will not have username/password.
                    if (userName != null)
                        runSpaceHash.Add("userName", userName);

                    RunSpaceCache.addRunSpaceHash(exchServerName, runSpaceHash);

                    log("Initialized Remote Runspace");
                }
                catch (CmdletInvocationException exp)
                {
                    log("RemotePowershell: CmdletInvocationException  - " + exp.Message);
                }
                catch (ParseException exp)
                {
                    log("RemotePowershell: ParseException  -   " + exp.Message);
                }
                catch (ParameterBindingException exp)
                {
                    log("RemotePowershell: ParameterBindingException  -   " + exp.Message);
                }
                catch (CommandNotFoundException exp)
                {
                    log("RemotePowershell: CommandNotFoundException  -   " + exp.Message);
                }
                catch (PSArgumentException exp)
                {
                    log("RemotePowershell: PSArgumentException  -   " + exp.Message);
                }
                catch (Exception exp)
                {
                    log("RemotePowershell: Exception  -   " + exp.Message);
                }
                finally
                {
                    // A failed attempt releases the runspace it opened.
                    if (!isRunspaceLoaded)
                        r?.Dispose();
                }

            }
        }

        /// <summary>
        /// executeRemoteScript
        /// </summary>
        /// <param name="shellcommand"></param>
        /// <param name="powershell"></param>
        /// <returns>String</returns>
        private String executeRemoteScript(String shellcommand, PowerShell powershell)
        {
            // Runs one script through the given PowerShell object with Out-String appended, so the
            // result is formatted text joined from all output objects. Errors stay in the error
            // stream and are not part of the returned string.
            PSCommand psCommand = new PSCommand();

            psCommand.AddScript(shellcommand);
            psCommand.Commands.Add("Out-String");
            powershell.Commands = psCommand;

            Collection<PSObject> psOutput = powershell.Invoke();

            StringBuilder stringBuilder = new StringBuilder();
            foreach (PSObject outputItem in psOutput)
            {
                stringBuilder.Append(outputItem.ToString());
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// stringToSecureString
        /// </summary>
        /// <param name="password"></param>
        /// <returns>System.Security.SecureString</returns>
        private System.Security.SecureString stringToSecureString(String password)
        {
            // Copies the password one character at a time. A null password throws, so initialize
            // calls this only after checking for null.
            System.Security.SecureString sstr = new System.Security.SecureString();
            for (int i = 0; i < password.Length; i++)
                sstr.AppendChar(password[i]);
            return sstr;
        }

        /// <summary>
        /// quoteForScript
        /// </summary>
        /// <param name="value"></param>
        /// <returns>String</returns>
        private static String quoteForScript(String value)
        {
            // Produces a single-quoted PowerShell literal, and a null value becomes ''.
            if (value == null)
                value = "";
            // Each character in this set acts as a single quote in PowerShell, so each is doubled
            // to be read literally. Example: O'Neil becomes 'O''Neil'.
            foreach (char quote in new char[] { '\'', '\u2018', '\u2019', '\u201A', '\u201B' })
                value = value.Replace(quote.ToString(), quote.ToString() + quote);
            return "'" + value + "'";
        }

        /// <summary>
        /// executeCommand
        /// </summary>
        /// <param name="shellCommand"></param>
        /// <returns></returns>
        private String executeCommand(Object shellCommand)
        {
            String result = "";
            // Another instance for this server may have rebuilt the shared runspace for its user.
            if (isRunspaceLoaded && r.RunspaceStateInfo.State != RunspaceState.Opened)
                reloadRunspace();
            // With no runspace the caller gets the unable-to-load resource key instead of an
            // exception. Because that key is not empty, disableMailBox and deleteMailBox pass it
            // through instead of reporting success.
            if (isRunspaceLoaded)
            {
                // The route follows useRemoteShell, which records how the current runspace was
                // opened.
                if(useRemoteShell)
                    result = executeRemoteCommand(shellCommand);
                else
                    result = pipelineInvoke(shellCommand);
            }
            else
            {
                result = "admp.mgmt.user_mgmt.create_mailbox.error.unable_to_load_runspace";
            }

            return result;
        }

        /// <summary>
        /// pipelineInvoke
        /// </summary>
        /// <param name="shellCommand"></param>
        /// <returns></returns>
        private String pipelineInvoke(Object shellCommand)
        {
            log("Executing command with EMS...");
            String wString = "";
            int iLength = 0;

            // A new pipeline on the local runspace is built for each call. The object's runtime
            // type name decides how it is added: a Command as it is, a String as one script, and a
            // String[] as several scripts on the same pipeline.
            Pipeline pipeline = r.CreatePipeline();
            if (shellCommand.GetType().ToString().EndsWith(".Command"))
            {
                pipeline.Commands.Add((Command)shellCommand);
            }
            else if (shellCommand.GetType().ToString().EndsWith(".String"))
            {
                // The true argument runs the script in a local scope. Only variables assigned with
                // $global:, as in setADSessionSettings, outlive the pipeline.
                pipeline.Commands.AddScript((String)shellCommand, true);
            }
            else if (shellCommand.GetType().ToString().EndsWith(".String[]"))
            {
                String[] cmds = (String[])shellCommand;
                foreach (String cmd in cmds)
                    pipeline.Commands.AddScript(cmd, true);
            }

            // Errors written during Invoke are read afterwards into the returned string, so an
            // empty return means no errors were written.
            ICollection<PSObject> PSOutput = pipeline.Invoke();
            if (pipeline.Error != null && pipeline.Error.Count > 0)
            {
                foreach (Object obj in pipeline.Error.ReadToEnd())
                    wString += obj.ToString();

                log("Error:" + wString);
            }

            if (PSOutput != null)
            {
                foreach (PSObject outputObj in PSOutput)
                {
                    if (outputObj != null)
                    {
                        log(outputObj.ToString());
                        // iLength ends up holding only the length of the last non-null output
                        // object's text.
                        iLength = outputObj.ToString().Length;
                        PSPropertyInfo field = outputObj.Properties["Name"];
                        if (field != null)
                            log("Mailbox Name:" + field.Value.ToString());
                    }
                }

                // A script call that produced no objects, or whose last output text is empty,
                // returns "true" instead of the error text, and isMailboxAvailable relies on this
                // value. Command calls instead return the error text, which is "" when no errors
                // were written.
                if (iLength == 0 && shellCommand.GetType().ToString().EndsWith(".String"))
                    return "true";
            }

            return wString;
        }

        /// <summary>
        /// disposeRunspace
        /// </summary>
        private void disposeRunspace()
        {
            try
            {
                // A remote session (newer version, entry not marked Ex07) is removed on the server
                // before the runspace is disposed. A local E2010-snap-in entry also takes this
                // branch; its missing powershell entry only makes removeSesion log an error. A
                // null runSpaceHash throws here and skips all the clearing below.
                Boolean ex07CachedSnapin = (Boolean)runSpaceHash["cachedSnapinIsEx07"];
                log("Disposing Runspace....");
                if (isEx2010 && !ex07CachedSnapin)
                {
                    removeSesion();
                    r.Dispose();
                }
                else
                {
                    r.Dispose();  // Dispose runspaces saved as EX07 session in Ex2010 setup
                }

                // The state is cleared only when disposal did not throw. Afterwards executeCommand
                // returns the unable-to-load key until a reload succeeds.
                isRunspaceLoaded = false;
                r = null;
                runSpaceHash = null;
                RunSpaceCache.removeRunSpaceHash(exchServerName);
            }
            catch(Exception e)
            {
                log("Dispose Exception -" + e.Message);
            }

        }

        /// <summary>
        /// removeSesion
        /// </summary>
        public void removeSesion()
        {
            try
            {
                // Uses the PowerShell object cached with the remote entry, whose runspace holds
                // $session, and then disposes it. Any failure is logged and swallowed so that
                // disposeRunspace can go on.
                PowerShell powershell = (PowerShell)runSpaceHash["powershell"];
                executeRemoteScript("Remove-PSSession $session", powershell);
                powershell.Dispose();
                
            }
            catch (Exception e)
            {
                log("Remove Session-" + e.Message);

            }

        }

        /// <summary>
        /// reloadRunspace
        /// </summary>
        private void reloadRunspace()
        {
            log("Reload Runspace..");
            // Tears down the runspace and its cache entry, then calls initialize with the settings
            // saved at construction. On newer versions this repeats every remote and local
            // attempt, starting with whatever authen value the previous run left.
            disposeRunspace();
            // Now initialize the Runspace again.
            log("Initializing Runspace again...");
            initialize(domainName, userName, password, exchServerName, exchangeVersion,connectionUri);
        }

        /// <summary>
        /// executeRemoteCommand
        /// </summary>
        /// <param name="shellcommand"></param>
        public String executeRemoteCommand(Object shellcommand)
        {
            log("RemoteShell:Executing Command..");
            String result = "";
            int iLength = 0;

            try
            {
                // Takes the PowerShell object from the cache entry, so this works only while
                // runSpaceHash comes from a remote open. A Command is added as it is, a String as
                // one local-scope script, and Out-String is appended to turn the output into text.
                PowerShell powershell = (PowerShell)runSpaceHash["powershell"];

                PSCommand psCommand = new PSCommand();
                if (shellcommand.GetType().ToString().EndsWith(".Command"))
                {
                    psCommand.AddCommand((Command)shellcommand);
                }
                else if (shellcommand.GetType().ToString().EndsWith(".String"))
                {
                    psCommand.AddScript((String)shellcommand, true);
                }
                psCommand.Commands.Add("Out-String");
                powershell.Commands = psCommand;

                // get results
                Collection<PSObject> PSOutput = powershell.Invoke();

                // get the error
                Collection<ErrorRecord> errors = powershell.Streams.Error.ReadAll();
                // Error text becomes the result, so for Command calls the result stays "" when no
                // errors were written.
                if (errors != null && errors.Count > 0)
                {
                    foreach (ErrorRecord error in errors)
                        result += error.Exception.ToString();

                    if (!result.Equals(""))
                        log("Error:" + result);
                }

                // display results, with BaseObject added
                if (PSOutput != null)
                {
                    foreach (PSObject outputObj in PSOutput)
                    {
                        if (outputObj != null)
                        {
                            log(outputObj.ToString());
                            iLength = outputObj.ToString().Length;
                        }
                    }
                }

                // Same rule as pipelineInvoke: a string script whose last output text is empty, or
                // that produced nothing, returns "true".
                if (iLength == 0 && shellcommand.GetType().ToString().EndsWith(".String"))
                    return "true";
            }
            catch (MethodInvocationException exp)
            {
                log("MethodInvocationException Exception :" + exp.Message);

                // The first MethodInvocationException on this object rebuilds the runspace and
                // runs the command once more through a recursive call. Later ones just return the
                // message.
                if (reloadOnException)
                {
                    reloadOnException = false;
                    log(" Reloading Runspace Called due to MethodInvocation - It should be called once it is dead");
                    reloadRunspace();
                    result = executeRemoteCommand(shellcommand);
                }
                else
                    result = exp.Message;
            }
            catch (Exception exp)
            {
                log("RemotePowershell Execute Command: Exception  -   " + exp.Message);
                // The exception message becomes the result, and callers treat it as an error
                // because it is not empty.
                result = exp.Message;
            }

            return result;

        }

        /// <summary>
        /// createMailBox
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="distinguishedName"></param>
        /// <param name="mailAlias"></param>
        /// <param name="homeMDB"></param>
        /// <returns>String</returns>
        public String createMailBox(String dcName,String distinguishedName, String mailAlias, String homeMDB)
        {
            String result = "";
            try
            {
                // Builds enable-Mailbox with the given distinguished name as Identity, pinned to
                // dcName. The returned string is "" when no errors were written, otherwise the
                // error text or the unable-to-load key.
                Command command = new Command("enable-Mailbox");
                log("Creating mailbox:" + distinguishedName);
                command.Parameters.Add("Identity", distinguishedName);

                // "0" means no database was chosen, so Exchange picks one automatically.
                if (homeMDB != "0")
                {
                    command.Parameters.Add("Database", homeMDB);
                    log("Mailbox Creation -- Manual DB Selected:" + homeMDB);
                }
                else
                {
                    log("Mailbox Creation -- Mailbox DB Automatically Selected");
                }
                command.Parameters.Add("DomainController", dcName);
                command.Parameters.Add("Alias", mailAlias);

                result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }

            return result;
        }

        /// <summary>
        /// Enables an archive for an existing user. It uses the same "0" convention for the
        /// database as createMailBox, but passes the database as ArchiveDatabase and sends the
        /// Archive switch.
        /// </summary>
        public String enableArchiveMailbox(String dcName, String distinguishedName, String homeMDB)
        {
            log("----EnableArchiveMailbox---");
            String result = "";
            try
            {
                Command command = new Command("enable-Mailbox");
                log("Creating mailbox:" + distinguishedName);
                command.Parameters.Add("Identity", distinguishedName);
                command.Parameters.Add("Archive", true);

                if (homeMDB != "0")
                {
                    command.Parameters.Add("ArchiveDatabase", homeMDB);
                    log("Mailbox Creation -- Manual DB Selected:" + homeMDB);
                }
                else
                {
                    log("Mailbox Creation -- Mailbox DB Automatically Selected");
                }
                command.Parameters.Add("DomainController", dcName);

               result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }

            return result;
        }

        /// <summary>
        /// disableMailBox
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="username"></param>
        /// <returns>String</returns>
        public String disableMailBox(String dcName, String username)
        {
            String result = "";
            try
            {
                Command command = new Command("Disable-Mailbox");
                log("Disabling Mailbox:" + username);
                command.Parameters.Add("Identity", username);
                    command.Parameters.Add("DomainController", dcName);
                // Confirm false suppresses the cmdlet's confirmation prompt, which a
                // non-interactive runspace has no way to answer.
                command.Parameters.Add("Confirm", false);
                    result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }

            // An empty result means no errors were reported, so it is replaced by the success
            // resource key. Error text, an exception message or the unable-to-load key passes
            // through unchanged.
            if(result == "")
                result = "admp.mgmt.user_mgmt.disable_del_mailbox.statmsg_successfully_disabled_mailbox";


            return result;
        }

        /// <summary>
        /// deleteMailBox
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="username"></param>
        /// <param name="permanent"></param>
        /// <returns>String</returns>
        public String deleteMailBox(String dcName, String username, Boolean permanent)
        {
            String result = "";
            try
            {
                Command command = new Command("Remove-Mailbox");
                log("Mailbox:" + username);
                command.Parameters.Add("Identity", username);
                command.Parameters.Add("DomainController", dcName);
                command.Parameters.Add("Confirm", false);
                // Permanent is always sent, even when false, and the same flag selects between the
                // two success keys below.
                command.Parameters.Add("Permanent", permanent);
                result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }

            if (result == "")
            {
                // Example: with no errors, permanent true gives the deleted key and false gives
                // the disconnected key.
                if (permanent)
                    result = "admp.mgmt.user_mgmt.disable_del_mailbox.statmsg_successfully_deleted_mailbox";
                else
                    result = "admp.mgmt.user_mgmt.disable_del_mailbox.statmsg_successfully_disconnected_mailbox";
            }

            return result;
        }

        /// <summary>
        /// Enables unified messaging for a mailbox. Any pinExpired value containing "false" sets
        /// PINExpired false; anything else, including "False", sets it true. An empty
        /// SIPResourceIdentifier leaves that parameter out, while a null one throws and its message
        /// is returned.
        /// </summary>
        public String EnableUMMailbox(string samAccountName, string mailboxPolicy, string Extensions, string Pin, string pinExpired , string SIPResourceIdentifier)
        {
            String result = "";
            try
            {
                Command command = new Command("Enable-UMMailbox");
                command.Parameters.Add("Identity", samAccountName);
                command.Parameters.Add("UMMailboxPolicy", mailboxPolicy);
                command.Parameters.Add("Extensions", Extensions);
                command.Parameters.Add("PIN", Pin);
                command.Parameters.Add("IgnoreDefaultScope", true);
                if (pinExpired.Contains("false"))
                    command.Parameters.Add("PINExpired", false);
                else
                    command.Parameters.Add("PINExpired", true);
                if(!SIPResourceIdentifier.Equals(""))
                    command.Parameters.Add("SIPResourceIdentifier",SIPResourceIdentifier);
                result = executeCommand(command);
                // When the result contains this message, the runspace is rebuilt and the same
                // Command object runs once more. The second result is returned whatever it holds.
                if (result.Contains("The SMTP address has no mailbox associated with it")) {
                    reloadRunspace();
                    result = executeCommand(command);
                }
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }

            return result;
        }

        /// <summary>
        /// createMailEnabled
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="username"></param>
        /// <param name="alias"></param>
        /// <param name="externalEmail"></param>
        /// <returns>String</returns>
        public String createMailEnabled(String dcName, String username, String alias, String externalEmail)
        {
            String result = "";
            try
            {
                // Mail-enables an existing user with an external address through Enable-MailUser.
                // The result follows executeCommand: "" on success, otherwise error text or the
                // unable-to-load key.
                Command command = new Command("Enable-MailUser");
                log("MailEnabling User:" + username);
                command.Parameters.Add("Identity", username);
                command.Parameters.Add("Alias", alias);
                command.Parameters.Add("ExternalEmailAddress", externalEmail);
                command.Parameters.Add("DomainController", dcName);
                result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }
            return result;
        }

        /// <summary>
        /// createMailEnabledContact
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="contactName"></param>
        /// <param name="alias"></param>
        /// <param name="externalEmail"></param>
        /// <returns>String</returns>
        public String createMailEnabledContact(String dcName, String contactName, String alias, String externalEmail)
        {
            String result = "";
            try
            {
                // Same shape as createMailEnabled, but for a contact object through
                // Enable-MailContact.
                Command command = new Command("Enable-MailContact");
                log("MailEnabling Contact:" + contactName);
                command.Parameters.Add("Identity", contactName);
                command.Parameters.Add("Alias", alias);
                command.Parameters.Add("ExternalEmailAddress", externalEmail);
                command.Parameters.Add("DomainController", dcName);
                result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }
            return result;
        }

        /// <summary>
        /// createDistributionGroup
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="groupName"></param>
        /// <param name="alias"></param>
        /// <returns>String</returns>
        public String createDistributionGroup(String dcName, String groupName, String alias)
        {
            String result = "";
            try
            {
                // Mail-enables an existing group through enable-DistributionGroup, pinned to
                // dcName. The result is error text or "".
                Command command = new Command("enable-DistributionGroup");
                log("checking Group:" + groupName);
                command.Parameters.Add("Identity", groupName);
                command.Parameters.Add("Alias", alias);
                command.Parameters.Add("DomainController", dcName);
                result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns true only when executeCommand yields exactly "true", which for this script
        /// happens when it produced no output or its last output text is empty. Error text, the
        /// unable-to-load key or any other output gives false.
        /// </summary>
        public Boolean isMailboxAvailable(String distinguishedName)
        {
            String result = "";

            // The distinguished name goes into script text, so it is wrapped by quoteForScript;
            // otherwise its commas and quotes would change how PowerShell parses the command.
            String command = "Get-MailboxPermission -Identity " + quoteForScript(distinguishedName) + " -User \"S-1-5-10\" -ErrorAction SilentlyContinue |fw IsValid";
            try
            {
                result = executeCommand(command);
                log("Get Mailbox Permission : " + result);

                if (result.Equals("true"))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                log("Error ");
            }
            return false;
        }

        /// <summary>
        /// Points the session's directory access at dcName and, when gcName is not empty, at
        /// gcName. It calls pipelineInvoke or executeRemoteCommand directly rather than
        /// executeCommand, so no runspace state check or reload happens here.
        /// </summary>
        public String setADSessionSettings(String dcName, String gcName)
        {
            String result = "";

            try
            {
                if (isRunspaceLoaded)
                {
                    if (isEx2010)
                    {
                        // Newer versions set the same preference with Set-ADServerSettings through
                        // whichever runspace is loaded.
                        Command command = new Command("Set-ADServerSettings");

                        command.Parameters.Add("PreferredServer", dcName);
                        if (gcName.Length > 0)
                            command.Parameters.Add("PreferredGlobalCatalog", gcName);

                        if (useRemoteShell)
                            result = executeRemoteCommand(command);
                        else
                            result = pipelineInvoke(command);
                    }
                    else
                    {
                        // The older route sets the global AdminSessionADSettings object through
                        // three scripts, or four when a global catalog is named. Example: gcName
                        // "" gives iLen 3 and only the domain controller is set. A null gcName
                        // throws, and its message is returned.
                        int iLen = 3;
                        if (gcName.Length > 0)
                            iLen = 4;

                        String[] scripts = new String[iLen];
                        scripts[0] = "$global:AdminSessionADSettings = [Microsoft.Exchange.Data.Directory.AdminSessionADSettings]::Instance";
                        scripts[1] = "$global:AdminSessionADSettings.ViewEntireForest = $false";
                        scripts[2] = "$global:AdminSessionADSettings.PreferredDomainControllers=" + quoteForScript(dcName);
                        if (gcName.Length > 0)
                            scripts[3] = "$global:AdminSessionADSettings.PreferredGlobalCatalog=" + quoteForScript(gcName);

                        // All entries run on one local pipeline. The $global: prefix keeps the
                        // settings after each script's local scope ends.
                        result = pipelineInvoke(scripts);
                    }
                }
                else
                {
                    result = "admp.mgmt.user_mgmt.create_mailbox.error.unable_to_load_runspace";
                }
            }
            catch (Exception e)
            {
                log("Error: " + e.Message);
                result = e.Message;
            }
            return result;
        }

        /// <summary>
        /// addMailboxPermission
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="distinguishedName"></param>
        /// <param name="objectName"></param>
        /// <param name="accessRights"></param>
        /// <param name="accessType"></param>
        /// <param name="inheritanceType"></param>
        /// <returns></returns>
        public String addMailboxPermission(String dcName, String distinguishedName, String objectName, long accessRights, long accessType, long inheritanceType)
        {
            // accessType 1 means a deny entry, as setMailboxPermission shows. Each call removes
            // the opposite kind of entry for the same rights. For an allow, the matching deny is
            // removed first and then the allow is added. For a deny, the deny is added first and
            // then the matching allow is removed. Only setMailboxPermission's result is returned.
            String result = "";

            if (accessType != 1)
            {
                removeMailboxPermission(dcName, distinguishedName, objectName, accessRights, accessType);
                result = setMailboxPermission(dcName, distinguishedName, objectName, accessRights, accessType, inheritanceType);
            }
            else
            {
                result = setMailboxPermission(dcName, distinguishedName, objectName, accessRights, accessType, inheritanceType);
                removeMailboxPermission(dcName, distinguishedName, objectName, accessRights, accessType);
            }
            return result;
        }


        /// <summary>
        /// setMailboxPermission
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="distinguishedName"></param>
        /// <param name="objectName"></param>
        /// <param name="accessRights"></param>
        /// <param name="accessType"></param>
        /// <param name="inheritanceType"></param>
        /// <returns>String</returns>
        public String setMailboxPermission(String dcName, String distinguishedName, String objectName, long accessRights, long accessType, long inheritanceType)
        {
            String result = "";
            try
            {
                // Adds the entry with Deny only for accessType 1. accessRights is passed as its
                // numeric value, and inheritance is sent as "ALL".
                Command command = new Command("Add-mailboxpermission");
                command.Parameters.Add("Identity", distinguishedName);
                command.Parameters.Add("DomainController", dcName);
                command.Parameters.Add("User", objectName);
                if (accessType == 1)
                {
                    command.Parameters.Add("Deny", true);
                }
                command.Parameters.Add("AccessRights", accessRights);
                command.Parameters.Add("inheritanceType", "ALL");
                result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }
            return result;
        }

        /// <summary>
        /// removeMailboxPermission
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="distinguishedName"></param>
        /// <param name="objectName"></param>
        /// <param name="accessRights"></param>
        /// <param name="accessType"></param>
        public void removeMailboxPermission(String dcName, String distinguishedName, String objectName, long accessRights, long accessType)
        {
            String result = "";
            try
            {
                // Removes the entry opposite to accessType: deny entries when accessType is not 1,
                // allow entries when it is. The result is discarded, and exceptions are only
                // logged.
                Command command = new Command("Remove-mailboxpermission");
                command.Parameters.Add("Identity", distinguishedName);
                command.Parameters.Add("DomainController", dcName);
                command.Parameters.Add("User", objectName);
                if (accessType != 1)
                    command.Parameters.Add("Deny", true);
                command.Parameters.Add("AccessRights", accessRights);
                command.Parameters.Add("Confirm", false);
                result = executeCommand(command);
                log("Successfully removed the existing deny/allow permission for the given rights"); 
            }
            catch (Exception exp)
            {
                log(exp.ToString());
            }
        }

        /// <summary>
        /// UpdateEmailPolicy
        /// </summary>
        /// <param name="dcName"></param>
        /// <param name="name"></param>
        /// <returns>String</returns>
        public String UpdateEmailPolicy(String dcName, String name)
        {
            String result = "";
            try
            {
                // Runs Update-Recipient for the named object against dcName. The result is error
                // text, the unable-to-load key or "".
                Command command = new Command("Update-Recipient");
                command.Parameters.Add("Identity", name);
                command.Parameters.Add("DomainController", dcName);
                result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }
            return result;
        }

        /// <summary>
        /// SetAddressBook
        /// </summary>
        /// <param name="name"></param>
        /// <param name="recipientType"></param>
        /// <param name="hideFromAddrList"></param>
        /// <returns>String</returns>
        public String SetAddressBook(String name, String recipientType, String hideFromAddrList)
        {
            String result = "";
            try
            {
                Command command = null;
                // An unknown recipient type leaves command null, and the call below throws; the
                // catch returns that exception's message.
                if (string.Compare(recipientType, "mailBox") == 0)
                    command = new Command("Set-Mailbox");
                else if (string.Compare(recipientType, "mail") == 0)
                    command = new Command("Set-MailUser");
                else if (string.Compare(recipientType, "group") == 0)
                    command = new Command("Set-DistributionGroup");
                else if (string.Compare(recipientType, "mailContact") == 0)
                    command = new Command("Set-MailContact");

                command.Parameters.Add("Identity", name);
                // IgnoreDefaultScope is added only on newer versions.
                if (isEx2010)
                {
                    command.Parameters.Add("IgnoreDefaultScope", true);
                }

                // Only the exact lowercase "true" hides the recipient; "True" or any other value
                // sets HiddenFromAddressListsEnabled to false. A null value throws, and its
                // message is returned.
                if (hideFromAddrList.Equals("true"))
                    command.Parameters.Add("HiddenFromAddressListsEnabled", true);
                else
                    command.Parameters.Add("HiddenFromAddressListsEnabled", false);

                result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }
            return result;
        }

        /// <summary>
        /// migrateMailBox
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="homeMDB"></param>
        /// <param name="dcFqdn"></param>
        /// <returns>String</returns>
        public String migrateMailBox(String identity, String homeMDB, String dcFqdn)
        {
            String result = "";
            try
            {
                // Older versions use Move-Mailbox and newer ones New-MoveRequest. Both get the
                // same Identity, DomainController, TargetDatabase and Confirm false parameters.
                String moveCmd = "Move-Mailbox";
                if (isEx2010)
                    moveCmd = "New-MoveRequest";

                Command command = new Command(moveCmd);
                log("Migrating mailbox:" + identity);
                command.Parameters.Add("Identity", identity);
                command.Parameters.Add("DomainController", dcFqdn);
                command.Parameters.Add("TargetDatabase", homeMDB);
                command.Parameters.Add("Confirm", false);
                result = executeCommand(command);
            }
            catch (Exception exp)
            {
                log(exp.ToString());
                result = exp.Message;
            }
            return result;
        }

        public static void Main(String[] args)
        {
        }       
    }
}
