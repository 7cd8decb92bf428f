/*
 * Drives PowerShell from C# to report on and manage the Office 365 users, groups, domains and
 * licenses of a tenant, given its account name and password. Each tenant gets a local runspace
 * pool with the MSOnline module and a runspace holding an imported Exchange Online remote session;
 * both are kept in the static runSpaceCache under the tenant id and reused by later instances.
 * Report methods stream each output object to a delegate together with javaObjHolder, and the
 * delegate can stop the pipeline. Management methods return a string that is empty on success or
 * holds an error key or hand-built JSON. License updates read the user's current licenses into an
 * O365User, compare them with a requested O365User, and send one Set-MsolUserLicense call built
 * from add, remove and license-option lists.
 */
using System;
using System.Runtime.InteropServices;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Threading;

namespace O365Management
{
    /// <summary>
    /// Instance fields hold one tenant's credentials, the runspaces taken from the cache and
    /// per-call scratch lists; runSpaceCache and the two lock objects are static and shared by
    /// every instance in the process.
    /// </summary>
    public class O365CSharp
    {
        #region Vars Used
        /// <summary>
        /// Used as the user name of every PSCredential built here and as the key of this tenant's
        /// entry in runSpaceCache.
        /// </summary>
        String tenantId;
        /// <summary>
        /// Besides building credentials, initialize compares this value with the one stored in the
        /// cache entry; a different password forces new runspaces.
        /// </summary>
        String tenantPass;
        /// <summary>
        /// Called by outputCollection_DataAdded once per report row; a true return asks
        /// runO365Report to stop the pipeline.
        /// </summary>
        public CFuncDelegate addDataDelegate;
        
        /// <summary>
        /// Maps a tenant id to a Hashtable with the keys "runspacePool", "tenantPass" and
        /// "exchOnlineRunspace"; the pool and password are written by initializeRunspacePool, the
        /// Exchange runspace by addExchangeOnlineToCache.
        /// </summary>
        static Hashtable runSpaceCache = new Hashtable();
        /// <summary>
        /// Held by testConnection while it removes entries and by initializeRunspacePool while it
        /// builds a pool and writes the cache, so those steps do not interleave across instances.
        /// </summary>
        static Object lockObject = new Object();
        /// <summary>
        /// Serializes building of Exchange runspaces; initializeRunspacePool takes it inside
        /// lockObject, while getExchangeOnlineRunspace takes it alone.
        /// </summary>
        static Object exchangeOnlineLock = new Object();
        /// <summary>
        /// Copied from the cache entry by initialize or reInitRunspaceData; every MSOnline command
        /// of this instance is run on this pool.
        /// </summary>
        RunspacePool powerShellRunspacePool = null;
        /// <summary>
        /// One runspace holding the imported Exchange cmdlets; it is set to null and rebuilt when
        /// runO365Report sees an expired session.
        /// </summary>
        Runspace exchangeOnlineRunspace = null;
        /// <summary>
        /// Never read here except to pass it unchanged to the delegate along with each row.
        /// </summary>
        private IntPtr javaObjHolder;
        /// <summary>
        /// The executeCommand overloads and executeCommandJsonErrorString run nothing while this is
        /// false and report the internal-error key instead.
        /// </summary>
        Boolean isRunspacePoolLoaded = false;
        /// <summary>
        /// Each entry is a Hashtable with "paramName" and "paramValue"; values carry a
        /// two-character type prefix and are turned into New-MsolUser parameters by
        /// addTmpParamsToCommand.
        /// </summary>
        ArrayList tmpParameters = new ArrayList();
        /// <summary>
        /// Holds the base objects returned by New-MsolLicenseOptions, sent as LicenseOptions by
        /// createO365User and by the license update methods.
        /// </summary>
        ArrayList licenseOptionObjects = new ArrayList();
        /// <summary>
        /// Filled only by the comma-separated addLicenseOption overload and sent as
        /// LicenseAssignment by createO365User.
        /// </summary>
        ArrayList licenseAccountSkuIds = new ArrayList();
        /// <summary>
        /// Set by the DataAdded handler when the delegate returns true and polled by
        /// runO365Report's wait loop; reset at the start of each report.
        /// </summary>
        Boolean isReportStopping = false;
        #endregion

        /// <summary>
        /// Leaves the credentials unset; testConnection supplies them before any runspace work.
        /// </summary>
        public O365CSharp()
        {
        }

        /*For Testing Connection*/
        public String testConnection(String tenantId, String tenantPass)
        {
            // Holds the error string from connectMsolService, which is empty when the connection
            // succeeded.
            String resultStr = "";
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            // Removing the entry first makes initialize build a fresh pool and Exchange runspace
            // with these credentials rather than reuse cached ones.
            lock (lockObject) runSpaceCache.Remove(tenantId);
            initialize();
            // initialize has already connected once; the error text of this second connection is
            // what the caller receives.
            resultStr = connectMsolService();
            // Removed again so later instances for this tenant do not pick up the runspaces built
            // only for the test.
            lock (lockObject) runSpaceCache.Remove(tenantId);
            return resultStr;
        }

        #region MsolService Connect / Initialize

        public O365CSharp(String tenantId, String tenantPass, CFuncDelegate addDataDelegate, IntPtr javaObjHolder)
        {
            // Reporting setup: the delegate and javaObjHolder are stored before initialize so that
            // report methods can stream rows as soon as the constructor returns.
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            this.addDataDelegate = addDataDelegate;
            this.javaObjHolder = javaObjHolder;
            initialize();
            // A failed connection is only logged; the constructor does not throw, so later report
            // calls surface the failure through their own error text.
            String msg = connectMsolService();
            log("Office 365 initializing for Reporting. Message: " + msg);
        }

        //Used only for license management
        public O365CSharp(String tenantId, String tenantPass)
        {
            // Without a delegate this instance is meant for the string-returning management and
            // license methods, which do not stream rows.
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            initialize();
        }

        /// <summary>
        /// Reuses the cached runspaces when the tenant has an entry whose stored password equals
        /// tenantPass and whose pool is not null, and rebuilds them otherwise. Example: a cached
        /// entry holding password "a" with tenantPass "b" gives isReInitTenantAuthNeeded true and a
        /// rebuild. Both paths end by running Connect-MsolService, and its error string is
        /// returned.
        /// </summary>
        private String initialize()
        {
            String resultStr = "";
            Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
            // A missing entry or a changed password both count as needing fresh runspaces.
            Boolean isReInitTenantAuthNeeded = (runspaceDetails == null || !runspaceDetails["tenantPass"].Equals(tenantPass));
            if (!isReInitTenantAuthNeeded)
            {
                log("Cached runspaceDetails found for " + tenantId);
                powerShellRunspacePool = (RunspacePool)runspaceDetails["runspacePool"];
                exchangeOnlineRunspace = (Runspace)runspaceDetails["exchOnlineRunspace"];
                // An entry can exist without a pool, for instance when only the Exchange part was
                // stored, so a null pool also forces a rebuild.
                isReInitTenantAuthNeeded = (powerShellRunspacePool == null);
                if (isReInitTenantAuthNeeded)
                    reInitRunspaceData();
                else
                {
                    log("Loading cached runspaceDetails for " + tenantId);
                    // Marks the pool usable, which the executeCommand overloads check before
                    // running anything.
                    isRunspacePoolLoaded = true;
                }
            }
            else
            {
                reInitRunspaceData();
            }
            // Runs on every path, so each instance signs in on the pool before running commands,
            // even when the pool came from the cache.
            resultStr = connectMsolService();
            return resultStr;
        }

        /// <summary>
        /// Builds new runspaces for this tenant and then reads them back from runSpaceCache rather
        /// than from the return value, so the instance ends up with whatever the cache holds.
        /// </summary>
        private void reInitRunspaceData()
        {
            log("Re-Initializing RunspaceDetails");
            // initializeRunspacePool logs and swallows its own exceptions; whether it succeeded is
            // judged only by the cache entry checked next.
            initializeRunspacePool(tenantId, tenantPass);
            if (runSpaceCache[tenantId] != null)
            {
                Hashtable RunspaceData = (Hashtable)runSpaceCache[tenantId];
                powerShellRunspacePool = (RunspacePool)RunspaceData["runspacePool"];
                // May be null when the Exchange setup failed while the pool succeeded;
                // getExchangeOnlineRunspace builds one on first use in that case.
                exchangeOnlineRunspace = (Runspace)RunspaceData["exchOnlineRunspace"];
                isRunspacePoolLoaded = true;
            }
            else
            {
                // No cache entry means pool creation failed before writing one, so every command
                // of this instance will report the internal-error key.
                isRunspacePoolLoaded = false;
            }
            log("Initialization completed..");
        }
        
        /*Used only for User Logon Management*/
        public String connectMsolService(String tenantId, String tenantPass)
        {
            // initialize already connects; the result of the second Connect-MsolService call below
            // is the one returned.
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            initialize();
            return connectMsolService();
        }

        #endregion

        #region Get Users/Groups Methods

        #region Users API

        /// <summary>
        /// Filter 1 returns every user, 3 only unlicensed users, and any other value only licensed
        /// users. Example: filter 2 pipes Get-MsolUser -All into Where-Object with "$_.isLicensed
        /// -eq $TRUE". Rows go to the delegate; the returned string holds only error text and is
        /// empty on success.
        /// </summary>
        public String getO365Users(int filter)
        {
            StringBuilder resultData = new StringBuilder();
            try
            {
                PowerShell powerShellObj = PowerShell.Create();
                powerShellObj.RunspacePool = this.powerShellRunspacePool;
                powerShellObj.AddCommand("Get-MsolUser");
                powerShellObj.AddParameter("All");
                // With filter 1 no Where-Object stage is added, so the pipeline is Get-MsolUser
                // -All alone.
                if (filter != 1) //All users
                {
                    String filterScript = "$_.isLicensed -eq $TRUE";//Licensed users
                    if (filter == 3)//3 - Unlicensed users
                        filterScript = "$_.isLicensed -eq $FALSE";
                    powerShellObj.AddCommand("Where-Object");
                    // The filter text is compiled into a ScriptBlock because Where-Object's
                    // FilterScript parameter takes a script block, not a string.
                    ScriptBlock scriptBlock = ScriptBlock.Create(filterScript);
                    powerShellObj.AddParameter("FilterScript", scriptBlock);
                }
                // Retry is false because MSOnline commands run on the pool, and the retry path
                // only rebuilds the Exchange runspace.
                resultData = runO365Report(powerShellObj, false);
            }
            catch (Exception ex)
            {
                log("Exception in getO365Users in csharp: " + ex);
                resultData.Append(ex.Message);
            }
            return resultData.ToString();
        }

        /// <summary>
        /// Runs a script on the Exchange runspace that reads each user mailbox's statistics and
        /// keeps those whose LastLogonTime is earlier than now plus the negated day count. Each
        /// kept statistics object gets the mailbox's ExternalDirectoryObjectId added as a note
        /// property before being streamed to the delegate.
        /// </summary>
        public String getO365InactiveUsers(long days)
        {
            StringBuilder resultData = new StringBuilder();
            // The Exchange runspace is built here on first use; when that yields null the no-data
            // key is returned without running anything.
            if (getExchangeOnlineRunspace() == null) {
                resultData.Append("admp.reports.common.text.no_data_found");
                return resultData.ToString();
            }
            // A single Runspace runs one pipeline at a time, and since the runspace is shared
            // through the cache, the lock keeps this instance and others from starting scripts on
            // it together.
            lock (exchangeOnlineRunspace)
            {
                //This query works only if the language is set as en-us.
                if (days != 0)
                    days = days * -1;
                log("Days value in minus : " + days);
                // The "$stats.LastLogonTime -and" test skips mailboxes that have never logged on,
                // so they are not reported as inactive.
                String inactiveUsersScript="$userobject=Get-Mailbox -RecipientTypeDetails UserMailbox;$userobject | Foreach-Object { $user = $_;$stats = Get-MailboxStatistics $user.UserPrincipalName;if($stats.LastLogonTime -and $stats.LastLogonTime -lt (Get-Date).AddDays(\"" + days + "\")){ $stats | add-member -type NoteProperty -Name ExternalDirectoryObjectId -Value $user.ExternalDirectoryObjectId; $stats } }";
                              
                try
                {
                    log("Getting getO365InactiveUsers..");                   
                    PowerShell powerShellObj = PowerShell.Create();
                    powerShellObj.Runspace = exchangeOnlineRunspace;
                    powerShellObj.AddScript(inactiveUsersScript);
                    // Retry is true: if the imported Exchange cmdlets are gone, runO365Report
                    // rebuilds the Exchange runspace once and runs this script again.
                    resultData = runO365Report(powerShellObj, true);
                    log("Returning from getO365InactiveUsers..");
                }
                catch (Exception ex)
                {
                    log("Exception in getO365UsersLogon in csharp: " + ex);
                    resultData.Append(ex.Message);
                }
                return resultData.ToString();
            }

        }

        #endregion

        #region Groups API

        //Used-geto365Allgroups
        public String getO365Groups()
        {
            // Lists every group type with -All; rows are streamed to the delegate and the returned
            // text is empty unless errors occurred.
            StringBuilder resultData = new StringBuilder();
            try
            {
                PowerShell powerShellObj = PowerShell.Create();
                powerShellObj.RunspacePool = this.powerShellRunspacePool;
                powerShellObj.AddCommand("Get-MsolGroup");
                powerShellObj.AddParameter("All");
                resultData = runO365Report(powerShellObj, false);
                log("Returning from geto365Allgroups..");
            }
            catch (Exception ex)
            {
                log("Exception in getO365Groups in csharp: " + ex);
                resultData.Append(ex.Message);
            }
            return resultData.ToString();
        }

        public String getO365DistributionGroups()
        {
            StringBuilder resultData = new StringBuilder();
            try
            {
                PowerShell powerShellObj = PowerShell.Create();
                powerShellObj.RunspacePool = this.powerShellRunspacePool;
                powerShellObj.AddCommand("Get-MsolGroup");
                // Filtering happens on the service side through GroupType, so no Where-Object
                // stage is needed here.
                powerShellObj.AddParameter("GroupType", "DistributionList");
                resultData = runO365Report(powerShellObj, false);
                log("Returning from geto365Distributiongroups..");
            }
            catch (Exception ex)
            {
                log("Exception in geto365Distributiongroups in csharp: " + ex);
                resultData.Append(ex.Message);
            }
            return resultData.ToString();
        }

        public String getO365SecurityGroups()
        {
            StringBuilder resultData = new StringBuilder();
            try
            {
                PowerShell powerShellObj = PowerShell.Create();
                powerShellObj.RunspacePool = this.powerShellRunspacePool;
                powerShellObj.AddCommand("Get-MsolGroup");
                powerShellObj.AddParameter("All");
                // PowerShell's -eq is case-insensitive on strings, so group types differing only
                // in letter case still match either value.
                String filterScript = "$_.grouptype -eq \"mailenabledsecurity\" -or $_.grouptype -eq \"security\"";
                powerShellObj.AddCommand("Where-Object");
                ScriptBlock scriptBlock = ScriptBlock.Create(filterScript);
                powerShellObj.AddParameter("FilterScript", scriptBlock);
                resultData = runO365Report(powerShellObj, false);
                log("Returning from geto365Securitygroups..");
            }
            catch (Exception ex)
            {
                log("Exception in getO365SecurityGroups in csharp: " + ex);
                resultData.Append(ex.Message);
            }
            return resultData.ToString();
        }

        #endregion

        #region Generic Methods Used for Powershell Calls

        /// <summary>
        /// Starts the pipeline asynchronously with an output collection whose DataAdded handler
        /// passes each row to the delegate, then polls until it completes or the delegate asks to
        /// stop. Afterwards it scans the error stream: connectivity exceptions add the disconnected
        /// key, CommandNotFoundException marks the session as expired, and anything else adds the
        /// exception message. With retryOnSessionExpiry, an expired session makes it rebuild the
        /// Exchange runspace and run the same PowerShell object once more. Only error text is
        /// returned; an empty result means success.
        /// </summary>
        private StringBuilder runO365Report(PowerShell powerShellObj, Boolean retryOnSessionExpiry) {
            Boolean isSessionExpired = false;
            StringBuilder resultData = new StringBuilder();
            // The flag is per instance, so it is cleared here or a stop requested by the previous
            // report would end this one at once.
            isReportStopping = false;
            try
            {

                PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();
                // Rows reach the delegate from this handler as they arrive, not after the pipeline
                // finishes, so large reports are streamed.
                outputCollection.DataAdded += new EventHandler<DataAddedEventArgs>(outputCollection_DataAdded);
                // No input is piped in; the output collection receives every object the pipeline
                // writes.
                IAsyncResult asyncResult = powerShellObj.BeginInvoke<PSObject, PSObject>(null, outputCollection);
                while (!asyncResult.IsCompleted)
                {
                    // The 2.5-second poll means a stop request or completion is noticed up to 2.5
                    // seconds late.
                    Thread.Sleep(2500);
                    if (isReportStopping)
                    {
                        // Stop ends the running pipeline; rows already handed over stay delivered.
                        powerShellObj.Stop();
                        break;
                    }
                }
                if (!isReportStopping)
                    powerShellObj.EndInvoke(asyncResult);

                if (powerShellObj.Streams.Error.Count > 0)
                {
                    foreach (var error in powerShellObj.Streams.Error)
                    {
                        try
                        {
                            String errorType = error.Exception.GetType().ToString();
                            Exception ex = error.Exception;
                            // Types are compared by their full name as text, so no reference to
                            // the ServiceModel assembly is needed.
                            if (errorType.Equals("System.ServiceModel.EndpointNotFoundException") || errorType.Equals("System.ServiceModel.CommunicationException"))
                            {
                                log("Connection to Office 365 might have been lost: " + ex.Message);
                                resultData.Append("admp.report.o365.disconnected");
                            }
                            else if (errorType.Contains(".CommandNotFoundException"))
                            {
                                isSessionExpired = true;
                            }
                            else
                            {
                                log("Unhandled Exception: " + errorType);
                                log("Exception: " + ex);
                                resultData.Append(ex.Message);
                                // Any extra key/value pairs carried by the exception are written
                                // to the log only; they are not added to the result.
                                if (ex.Data != null)
                                {
                                    log("Extra details:");
                                    foreach (DictionaryEntry de in ex.Data)
                                        log("The key is: " + de.Key + " and the value is: " + de.Value);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log("Exception in error processing: " + ex);
                            resultData.Append(ex.Message);
                        }
                    }
                }

                // When a retry is coming the object is kept alive, because the retry reuses its
                // command list with a new runspace.
                if (!(retryOnSessionExpiry && isSessionExpired))
                    powerShellObj.Dispose();
            }
            catch (Exception ex)
            {
                log("Exception occurred during execution of runO365Report: " + ex);
                // Terminating errors are matched by message text: a credential prompt or a missing
                // command both signal that the remote session needs rebuilding.
                if (ex.Message.Contains("PromptForCredential") || ex.Message.Contains("CommandNotFoundException"))
                {
                    log("Session Expiry occurred during the execution of runO365Report going to reInitRunspaceData");
                    isSessionExpired = true;
                }
                resultData.Append(ex.Message);
            }
            // Runs after both the normal path and the catch, so an expiry detected either way
            // triggers the single retry.
            if (isSessionExpired && retryOnSessionExpiry)
            {
                log("Retrying runO365Report..");
                // Clearing the field first makes getExchangeOnlineRunspace build a new runspace
                // instead of returning the old one; the new one is also written into the tenant's
                // cache entry.
                exchangeOnlineRunspace = null;
                exchangeOnlineRunspace = getExchangeOnlineRunspace();
                if (exchangeOnlineRunspace == null) {
                    resultData.Append("admp.reports.common.text.no_data_found");
                    return resultData;
                }
                // Only the runspace changes; the commands or script added by the caller stay on
                // powerShellObj and run again.
                powerShellObj.Runspace = exchangeOnlineRunspace;
                // Retry is passed as false so an expiry can cause at most one rebuild. Its rows
                // reach the host through the delegate, and its errors are added to resultData.
                resultData.Append(runO365Report(powerShellObj, false));
            }

            return resultData;
        }

        /// <summary>
        /// Drains everything buffered with ReadAll on each event, so each row is handed to the
        /// delegate once even if several rows arrived between events. Once a stop is requested,
        /// rows still arriving are ignored, and rows after the one that triggered the stop in the
        /// same batch are dropped. Exceptions are logged and not rethrown.
        /// </summary>
        void outputCollection_DataAdded(object sender, DataAddedEventArgs e)
        {
            try
            {
                PSDataCollection<PSObject> output = sender as PSDataCollection<PSObject>;
                if (output != null)
                {
                    if (!isReportStopping)
                    {
                        System.Collections.ObjectModel.Collection<PSObject> resultCollection = output.ReadAll();
                        foreach (PSObject result in resultCollection)
                        {
                            // javaObjHolder goes back with every row unchanged so the receiving
                            // side can tell which report the row belongs to.
                            Boolean isReportTerminated = addDataDelegate(result, javaObjHolder);
                            if (isReportTerminated)
                            {
                                isReportStopping = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                log("exception in outputCollection_DataAdded" + er);

            }
        }

        #endregion

        #region Http Request Handler Modules

        /// <summary>
        /// Under lockObject, builds a pool of one to two runspaces whose initial session state
        /// imports MSOnline, opens it, and stores it with the password in the tenant's cache entry,
        /// then builds the Exchange runspace under exchangeOnlineLock. Any exception is logged and
        /// the pool, possibly null, is returned; a failure after the cache write leaves the new
        /// pool cached.
        /// </summary>
        private static RunspacePool initializeRunspacePool(String tenantId, String tenantPass) {
            RunspacePool runspacePool = null;
            try{            
                lock (lockObject){

                    // Importing MSOnline into the initial session state makes its cmdlets
                    // available in every runspace the pool creates.
                    InitialSessionState localSession = InitialSessionState.CreateDefault();
                    localSession.ImportPSModule(new string[] { "MSOnline" });
                    log("About to re-initialize O365");
                    runspacePool = RunspaceFactory.CreateRunspacePool(localSession);
                    runspacePool.SetMinRunspaces(1);
                    // At most two commands of this tenant can run on the pool at the same time;
                    // further ones wait for a free runspace.
                    runspacePool.SetMaxRunspaces(2);
                    runspacePool.Open();
                    log("Successfully Initialized Local runspace..for MSOnline");
                    // An existing entry is updated in place, so its "exchOnlineRunspace" value
                    // stays until addExchangeOnlineToCache replaces it.
                    Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
                    if (runspaceDetails == null)
                        runspaceDetails = new Hashtable();
                    runspaceDetails["runspacePool"] = runspacePool;
                    runspaceDetails["tenantPass"] = tenantPass;
                    runSpaceCache[tenantId] = runspaceDetails;
                    log("Initialized Local RunspacePool..");

                    // Lock order is lockObject then exchangeOnlineLock; getExchangeOnlineRunspace
                    // takes only the inner lock, so the two paths cannot deadlock each other.
                    lock (exchangeOnlineLock)
                    {
                        // Must follow the cache write above, because addExchangeOnlineToCache
                        // stores its runspace into this tenant's existing entry.
                        addExchangeOnlineToCache(tenantId,tenantPass);
                    }
                }

            }
            catch (Exception ge)
            {
                log(ge.ToString());
            }
            return runspacePool;
        }
        
        /// <summary>
        /// Double-checked creation: the outer null test skips the lock in the common case, and the
        /// inner test stops two threads from both building a runspace. It reads only this
        /// instance's field, not the cache.
        /// </summary>
        private Runspace getExchangeOnlineRunspace() {
            if (exchangeOnlineRunspace == null) {
                lock (exchangeOnlineLock)
                {
                    if (exchangeOnlineRunspace == null)
                    {
                        exchangeOnlineRunspace = addExchangeOnlineToCache(tenantId, tenantPass);
                    }
                }
            }
            return exchangeOnlineRunspace;
        }

        /// <summary>
        /// Opens a local runspace, starts a remote Exchange session with the tenant credentials,
        /// imports its commands into the runspace and stores the runspace in the tenant's cache
        /// entry. The runspace is returned even when the remote session could not be created or
        /// imported.
        /// </summary>
        private static Runspace addExchangeOnlineToCache(String tenantId, String tenantPass)
        {
            Runspace exchangeOnlineRunspace = null;
            try
            {

                InitialSessionState sessionState = InitialSessionState.CreateDefault();
                exchangeOnlineRunspace = RunspaceFactory.CreateRunspace(sessionState);
                exchangeOnlineRunspace.Open();

                PowerShell powerShell = PowerShell.Create();
                powerShell.Runspace = exchangeOnlineRunspace;

                SecureString secstr = new SecureString();
                // Copies the password one character at a time because PSCredential takes a
                // SecureString.
                for (int index = 0; index < tenantPass.Length; index++)
                {
                    secstr.AppendChar(tenantPass[index]);
                }
                PSCredential psc = new PSCredential(tenantId, secstr);
                PSCommand psCommand = new PSCommand();
                psCommand.AddCommand("New-PSSession");
                psCommand.AddParameter("ConfigurationName", "Microsoft.Exchange");
                psCommand.AddParameter("ConnectionUri", "https://outlook.office365.com/powershell-liveid");
                psCommand.AddParameter("Credential", psc);
                psCommand.AddParameter("Authentication", "Basic");
                System.Management.Automation.Remoting.PSSessionOption sessionOption = new System.Management.Automation.Remoting.PSSessionOption();
                psCommand.AddParameter("SessionOption", sessionOption);
                // The process-scoped execution policy is set in this runspace before
                // Import-PSSession runs in it.
                powerShell.Commands.AddScript("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force -Scope process");
                powerShell.Invoke();
                // The script is cleared so that assigning psCommand replaces it and only
                // New-PSSession runs in the next Invoke.
                powerShell.Commands.Clear();
                powerShell.Commands = psCommand;
                Collection<System.Management.Automation.Runspaces.PSSession> remoteSession = powerShell.Invoke<System.Management.Automation.Runspaces.PSSession>();
                // With no session the runspace is still returned and cached without the Exchange
                // commands, so later scripts fail with CommandNotFoundException, which
                // runO365Report treats as an expired session.
                if (remoteSession.Count != 1)
                {
                    log("ERROR.. Number of PSSession returned is: " + remoteSession.Count);

                } else {
                    psCommand = new PSCommand();
                    psCommand.AddCommand("Import-PSSession");
                    // AllowClobber lets the imported proxy commands replace any command of the
                    // same name already in the runspace.
                    psCommand.AddParameter("AllowClobber",true);
                    psCommand.AddParameter("Session", remoteSession[0]);
                    powerShell.Commands = psCommand;
                    powerShell.Invoke();
                    log("Successfully Initialized the Remote Powershell for Exchange Online Management");
                }

                Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
                // Needs the tenant's entry to exist; if it does not, the exception is caught below
                // and the runspace is returned but not cached.
                runspaceDetails["exchOnlineRunspace"] = exchangeOnlineRunspace;
            } catch (Exception ex) {
                log("Error when setting up Exchange Runspace: " + ex.ToString());
            }
            return exchangeOnlineRunspace;
        }

        /// <summary>
        /// Signs in on the pool with Connect-MsolService and returns the collected error text,
        /// empty when the connection succeeded. If the pool never loaded, the text is the
        /// internal-error key instead of a PowerShell message.
        /// </summary>
        private String connectMsolService()
        {
            SecureString secstr = new SecureString();
            for (int index = 0; index < tenantPass.Length; index++)
            {
                secstr.AppendChar(tenantPass[index]);
            }
            PSCredential psc = new PSCredential(tenantId, secstr);
            PowerShell ps = PowerShell.Create();
            ps.RunspacePool = powerShellRunspacePool;
            ps.AddCommand("Connect-MsolService");
            ps.AddParameter("Credential", psc);
            log("Connecting to Microsoft Online Service using credentials of " + tenantId);

            String errorString = "";
            // This executeCommand overload only writes errorString when errors occurred, so it
            // stays "" on success.
            executeCommand(ps, ref errorString);
            if (errorString.Length > 0)
                log("Error While connecting to MSOL Services");
            else
                log("Connected to MSOL Services using credentials of " + tenantId);
            
            return errorString;
        }

        #endregion

        #region License/Domains API

        /// <summary>
        /// Runs Get-MsolAccountSku and turns each non-empty result into a Hashtable of its fields
        /// as strings plus a list of its service plans, read by reflection. The list is returned as
        /// a JSON array followed by a newline; the same string carries the error text when the
        /// command fails, or the no-account-SKU key when it returns nothing without error.
        /// </summary>
        public String getAccountSkuDetails()
        {
            PowerShell ps = PowerShell.Create();
            ps.RunspacePool = this.powerShellRunspacePool;
            ps.AddCommand("Get-MsolAccountSku");
            String errorString = "";

            //Prepare result
            ICollection<PSObject> listAccountSkus  = this.executeCommand(ps, ref errorString);
            if (errorString.Length == 0 && listAccountSkus != null)
            {
                ArrayList listData = new ArrayList();
                foreach (PSObject psobj in listAccountSkus)
                {
                    // Objects whose text is empty are skipped so they add no empty entries to the
                    // JSON.
                    if (psobj != null && psobj.ToString() != "")
                    {
                        Hashtable objData = new Hashtable();
                        objData["AccountObjectId"] = getPSObjectMemberAsString(psobj, "AccountObjectId");
                        objData["AccountName"] = getPSObjectMemberAsString(psobj, "AccountName");
                        objData["AccountSkuId"] = getPSObjectMemberAsString(psobj, "AccountSkuId");
                        objData["ActiveUnits"] = getPSObjectMemberAsString(psobj, "ActiveUnits");
                        objData["ConsumedUnits"] = getPSObjectMemberAsString(psobj, "ConsumedUnits");
                        objData["WarningUnits"] = getPSObjectMemberAsString(psobj, "WarningUnits");
                        objData["SuspendedUnits"] = getPSObjectMemberAsString(psobj, "SuspendedUnits");
                        objData["LockedOutUnits"] = getPSObjectMemberAsString(psobj, "LockedOutUnits");
                        objData["TargetClass"] = getPSObjectMemberAsString(psobj, "TargetClass");

                        #region ServicePlans
                        Type serviceObjType = psobj.Members["ServiceStatus"].Value.GetType();
                        Object serviceObj = Activator.CreateInstance(serviceObjType);
                        serviceObj = psobj.Members["ServiceStatus"].Value;
                        // The ServiceStatus collection is read by reflection through its Count
                        // property and its "Item" indexer, so no compile-time reference to its
                        // type is needed.
                        PropertyInfo countProperty = serviceObjType.GetProperty("Count");
                        int count = (int)countProperty.GetValue(serviceObj, null);
                        PropertyInfo itemProperty = serviceObjType.GetProperty("Item");

                        ArrayList spObjList = new ArrayList();
                        for (int index = 0; index < count; index++)
                        {
                            // Passes the index as the single indexer argument; each element
                            // exposes a ServicePlan whose fields are read next.
                            Object serviceDetailsObj = itemProperty.GetValue(serviceObj, new object[] { index });

                            //To get all the SubProperties
                            Type serviceDetailsType = serviceDetailsObj.GetType();
                            PropertyInfo servicePlanProperty = serviceDetailsType.GetProperty("ServicePlan");
                            Object servicePlanObj = servicePlanProperty.GetValue(serviceDetailsObj, null);
                            Type servicePlanType = servicePlanObj.GetType();
                            String serviceName = servicePlanType.GetProperty("ServiceName").GetValue(servicePlanObj, null).ToString();
                            String servicePlanId = servicePlanType.GetProperty("ServicePlanId").GetValue(servicePlanObj, null).ToString();
                            String serviceType = servicePlanType.GetProperty("ServiceType").GetValue(servicePlanObj, null).ToString();
                            String targetClass = servicePlanType.GetProperty("TargetClass").GetValue(servicePlanObj, null).ToString();
                            
                            Hashtable spObj = new Hashtable();
                            spObj.Add("ServiceName", serviceName);
                            spObj.Add("ServicePlanId", servicePlanId);
                            spObj.Add("ServiceType", serviceType);
                            spObj.Add("TargetClass", targetClass);
                            spObjList.Add(spObj);
                        }

                        // The key is written exactly as spelled here, and whatever reads the JSON
                        // has to use the same spelling.
                        objData["SericePlans"] = spObjList;
                        #endregion

                        listData.Add(objData);
                    }
                }
                // Keys inside each object follow Hashtable enumeration order, not the order they
                // were set above.
                errorString = serializeToJsonString(listData) + "\n";
            }
            else
            {
                if (errorString.Length == 0)
                {
                    errorString = "admp.mgmt.waad.error_no_account_sku";
                }
            }
            log(errorString);
            return errorString;
        }

        /// <summary>
        /// Runs Get-MsolDomain and returns each domain's fields as a JSON array of string-valued
        /// objects. Any error or a null result returns the no-domains key instead, so PowerShell
        /// error text is only logged by executeCommand, never returned.
        /// </summary>
        public String getConfiguredDomains()
        {
            PowerShell ps = PowerShell.Create();
            ps.RunspacePool = this.powerShellRunspacePool;
            ps.AddCommand("Get-MsolDomain");
            String errorString = "";

            //Prepare result
            ICollection<PSObject> listDomains = this.executeCommand(ps, ref errorString);
            if (errorString.Length == 0 && listDomains != null)
            {
                ArrayList listData = new ArrayList();
                foreach (PSObject psobj in listDomains)
                {
                    if (psobj != null && psobj.ToString() != "")
                    {
                        Hashtable objData = new Hashtable();
                        objData["Authentication"] = getPSObjectMemberAsString(psobj, "Authentication");
                        objData["Capabilities"] = getPSObjectMemberAsString(psobj, "Capabilities");
                        objData["IsDefault"] = getPSObjectMemberAsString(psobj, "IsDefault");
                        objData["IsInitial"] = getPSObjectMemberAsString(psobj, "IsInitial");
                        objData["Name"] = getPSObjectMemberAsString(psobj, "Name");
                        objData["RootDomain"] = getPSObjectMemberAsString(psobj, "RootDomain");
                        objData["Status"] = getPSObjectMemberAsString(psobj, "Status");
                        objData["VerificationMethod"] = getPSObjectMemberAsString(psobj, "VerificationMethod");
                        listData.Add(objData);
                    }
                }
                errorString = serializeToJsonString(listData);
            }
            else
            {
                errorString = "admp.mgmt.waad.error_no_domains_found";
            }
            log(errorString);
            return errorString;
        }

        /*Used only for User Management*/
        public String createO365User()
        {
            // Creates a user with New-MsolUser from the parameters collected by addParameter, plus
            // the SKU ids and license options collected by addLicenseOption; the lists are not
            // cleared here, so the caller runs clearTmpParams between users. Returns JSON with
            // UserPrincipalName, Password and IsLicensed, or the error text.
            log("Creating Office 365 User Starts..");
            String errorString = "";
            PowerShell ps = PowerShell.Create();
            ps.RunspacePool = this.powerShellRunspacePool;
            ps.AddCommand("New-MsolUser");
            addTmpParamsToCommand(ref ps);
            if (licenseAccountSkuIds.Count > 0)
            {
                // Sent as an array so several SKUs are assigned in the same call.
                ps.AddParameter("LicenseAssignment", licenseAccountSkuIds.ToArray());
            }

            if (licenseOptionObjects.Count > 0)
            {
                ps.AddParameter("LicenseOptions", licenseOptionObjects.ToArray());
            }
            ICollection<PSObject> userObjects = executeCommand(ps, ref errorString);
            if (errorString.Length == 0 && userObjects != null)
            {
                foreach (PSObject psobj in userObjects)
                {
                    if (psobj != null && psobj.ToString() != "")
                    {
                        Hashtable newUserCreationDetails = new Hashtable();

                        newUserCreationDetails["UserPrincipalName"] = getPSObjectMemberAsString(psobj, "UserPrincipalName");
                        newUserCreationDetails["Password"] = getPSObjectMemberAsString(psobj, "Password");
                        newUserCreationDetails["IsLicensed"] = getPSObjectMemberAsString(psobj, "IsLicensed");
                        log("O365 User Created: " + newUserCreationDetails["UserPrincipalName"] + " - IsLicensed: " + newUserCreationDetails["IsLicensed"]);

                        // If several objects come back, the JSON of the last non-empty one is
                        // returned.
                        errorString = serializeToJsonString(newUserCreationDetails);

                    }
                }
            }
            return errorString;
        }

        /// <summary>
        /// Runs New-MsolLicenseOptions on the pool without reconnecting and returns the BaseObject
        /// of the first non-null result, so the bare options object can later be passed as a
        /// LicenseOptions value. Returns null when the command gives nothing.
        /// </summary>
        private Object getNewLicenseOption(String accountSKUId, String[] disabledPlans)
        {
            PowerShell ps = PowerShell.Create();
            ps.RunspacePool = this.powerShellRunspacePool;
            ps.AddCommand("New-MsolLicenseOptions");
            ps.AddParameter("AccountSkuId", accountSKUId);
            ps.AddParameter("DisabledPlans", disabledPlans);

            String errorString = "";
            ICollection<PSObject> licenseOptions = executeCommand(ps, ref errorString);
            log("Error while getting License: " + errorString);
            if (licenseOptions != null)
            {
                foreach (PSObject psobj in licenseOptions)
                {
                    if (psobj != null)
                    {
                        return psobj.BaseObject;
                    }
                }
            } else {
                log("Getting New License returned null");
            }
            return null;
        }

        /// <summary>
        /// Unlike the overload above, this goes through executeCommand(Command, ...), which runs
        /// Connect-MsolService before the command; no DisabledPlans are passed, so the options
        /// leave every plan enabled.
        /// </summary>
        private Object getNewLicenseOption(String accountSKUId)
        {
            Command cmd = new Command("New-MsolLicenseOptions");
            cmd.Parameters.Add("AccountSkuId", accountSKUId);

            String errorString = "";
            ICollection<PSObject> licenseOptions = executeCommand(cmd, ref errorString);
            if(errorString.Length > 0)
                log("Error while getting License: " + errorString);
            if (licenseOptions != null)
            {
                foreach (PSObject psobj in licenseOptions)
                {
                    if (psobj != null)
                    {
                        return psobj.BaseObject;
                    }
                }
            } else {
                log("Getting New License returned null");
            }
            return null;
        }

        /// <summary>
        /// Empties all three per-instance lists so the next createO365User starts without the
        /// previous user's parameters and licenses.
        /// </summary>
        public void clearTmpParams() {
            tmpParameters.Clear();
            licenseOptionObjects.Clear();
            licenseAccountSkuIds.Clear();
        }

        /// <summary>
        /// Stores the pair as given; the value must start with one of the S:, B: or I: prefixes,
        /// which addTmpParamsToCommand reads only when the command is built. Returns "" or the
        /// exception text.
        /// </summary>
        public String addParameter(String paramName, String paramValue) {
            String resultStr = "";
            try {
                Hashtable paramVal = new Hashtable();
                paramVal.Add("paramName", paramName);
                paramVal.Add("paramValue", paramValue);
                tmpParameters.Add(paramVal);
            } catch (Exception e) {
                log(e.ToString());
                resultStr = e.ToString();
            }
            return resultStr;
        }

        /// <summary>
        /// An empty list gives options with no disabled plans; otherwise the listed plans are
        /// disabled. Returns "" when an options object was added and "Error" when none came back.
        /// The SKU is not added to licenseAccountSkuIds, because the license update methods pass
        /// the SKU through AddLicenses themselves.
        /// </summary>
        public String addLicenseOption(String accountSKUId, List<String> disabledSPs) {
            String resultStr = "Error";
            Object licenseOption = null;
            if (disabledSPs.Count == 0)
            {
                licenseOption = getNewLicenseOption(accountSKUId);
            }
            else {
                licenseOption = getNewLicenseOption(accountSKUId, disabledSPs.ToArray());
            }
            if (licenseOption != null) {
                licenseOptionObjects.Add(licenseOption);
                resultStr = "";
            }
            return resultStr;
        }

        public String addLicenseOption(String accountSKUId, String disabledPlansStr) {
            String resultStr = "Error";
            // The SKU is recorded before any check, so it is assigned by createO365User even when
            // building its options fails.
            licenseAccountSkuIds.Add(accountSKUId);
            // Split on commas without trimming: "A,B" gives ["A","B"], while "A, B" gives ["A","
            // B"].
            String[] disabledSPs = disabledPlansStr.Split(',');
            // A blank or whitespace-only string means no plans to disable: the SKU is assigned
            // with default options and "" is returned.
            if (disabledPlansStr.Trim().Length > 0)
            {
                Object licenseOption = getNewLicenseOption(accountSKUId, disabledSPs);
                if (licenseOption != null)
                {
                    licenseOptionObjects.Add(licenseOption);
                    resultStr = "";
                }
            }
            else {
                resultStr = "";
            }            
            return resultStr;
        }

        /// <summary>
        /// Always asks for an options object with no disabled plans; returns "" on success and
        /// "Error" when none came back.
        /// </summary>
        public String addLicenseOption(String accountSKUId)
        {
            String resultStr = "Error";
            Object licenseOption = getNewLicenseOption(accountSKUId);
            if (licenseOption != null)
            {
                licenseOptionObjects.Add(licenseOption);
                resultStr = "";
            }
            return resultStr;
        }

        /// <summary>
        /// Reads each stored value's two-character prefix to decide the parameter type, and
        /// Substring(2) removes it. Example: "S:jane" adds the string "jane", "B:true" adds the
        /// Boolean true, and "I:" followed by a GUID adds the GUID's 16 bytes as a 24-character
        /// Base64 string ending in "==". Values with any other prefix are logged and skipped; a
        /// FormatException from Boolean.Parse or the Guid constructor is not caught here.
        /// </summary>
        private void addTmpParamsToCommand(ref PowerShell powerShellObj) {
            for (int i = 0; i < tmpParameters.Count; i++) {
                Hashtable paramHash = (Hashtable)tmpParameters[i];
                String paramName = (String)paramHash["paramName"];
                String paramValue = (String)paramHash["paramValue"];
                if (paramValue.StartsWith(STRING_STR_ID))
                {
                    powerShellObj.AddParameter(paramName, paramValue.Substring(2));
                }
                else if (paramValue.StartsWith(BOOLEAN_STR_ID))
                {
                    powerShellObj.AddParameter(paramName, Boolean.Parse(paramValue.Substring(2)));
                }
                else if (paramValue.StartsWith(IMMUTABLEID_STR_ID))
                {
                    String guidStr = paramValue.Substring(2);
                    Guid guid = new Guid(guidStr);
                    // Guid.ToByteArray writes the first three GUID fields little-endian, so the
                    // bytes do not follow the order of the hex text.
                    String base64value = Convert.ToBase64String(guid.ToByteArray());
                    powerShellObj.AddParameter(paramName, base64value);
                    log("Adding ImmutableId as " + base64value);
                }
                else {
                    log("Undetermined Parameter Type found in value: " + paramValue);
                    log("Adding paramter " + paramName + " has been skipped..");
                }
            }
        }
        #endregion

        #region Common APIs

        /// <summary>
        /// Runs the PowerShell object through the list-based overload and joins the collected
        /// errors with no separator, so errors "a" and "b" give "ab". errorString is left untouched
        /// when there are no errors, which is why callers start it as "".
        /// </summary>
        private ICollection<PSObject> executeCommand(PowerShell powerShellObj, ref String errorString)
        {
            Collection<String> errorList = new Collection<String>();
            ICollection<PSObject> resultArr = executeCommand(powerShellObj, errorList);
            StringBuilder errorSb = new StringBuilder();
            if (errorList != null && errorList.Count > 0)
            {
                foreach (String error in errorList)
                    errorSb.Append(error.ToString());
            }
            if (errorSb.ToString().Length > 0)
            {
                log("ErrorList: " + errorSb.ToString());
                errorString = errorSb.ToString();
            }
            return resultArr;
        }

        private ICollection<PSObject> executeCommand(Command shellCommand, ref String errorString)
        {
            // Defaults to reconnecting with Connect-MsolService before the command.
            return executeCommand(shellCommand, ref errorString, true);
        }

        /// <summary>
        /// Wraps the Command in a new PowerShell object on the pool and runs it, after signing in
        /// first when connectToOffice365 is true. errorString is always overwritten at the end by
        /// the joined error list, so it is "" on success.
        /// </summary>
        private ICollection<PSObject> executeCommand(Command shellCommand, ref String errorString, Boolean connectToOffice365)
        {
            Collection<String> errorList = new Collection<String>();
            ICollection<PSObject> result = null;
            if (isRunspacePoolLoaded)
            {
                if (connectToOffice365)
                {
                    errorString = connectMsolService();
                }
                // With connectToOffice365 false, the caller's incoming errorString is checked
                // here, so it must be "" on entry or the command is skipped and that text is
                // returned as an error.
                if (errorString.Length > 0)
                    errorList.Add(errorString);
                else
                {
                    PowerShell powerShellObj = PowerShell.Create();
                    powerShellObj.RunspacePool = powerShellRunspacePool;
                    powerShellObj.Commands.AddCommand(shellCommand);
                    result = powershellInvoke(powerShellObj, errorList);
                }
            }
            else
            {
                errorList.Add("admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support");
            }
            errorString = getCollectionAsString(errorList);
            return result;
        }

        /// <summary>
        /// Same flow as the Command overload above, but each error is reported as a JSON object
        /// from constructJsonError. On success errorString is left as it came in, so callers pass
        /// "" and read a non-empty value as an error.
        /// </summary>
        private ICollection<PSObject> executeCommandJsonErrorString(Command shellCommand, ref String errorString, Boolean connectToOffice365)
        {
            ICollection<PSObject> result = null;
            if (isRunspacePoolLoaded)
            {
                if (connectToOffice365)
                {
                    errorString = connectMsolService();
                    if (errorString.Length > 0)
                    {
                        errorString = constructJsonError("error", errorString, errorString, "", "", false);
                        return result;
                    }
                }

                PowerShell powerShellObj = PowerShell.Create();
                powerShellObj.RunspacePool = powerShellRunspacePool;
                powerShellObj.Commands.AddCommand(shellCommand);
                // The ref overload of powershellInvoke writes JSON, and only the last error record
                // ends up in errorString.
                result = powershellInvoke(powerShellObj, ref errorString);
            }
            else
            {
                errorString = constructJsonError("error", "admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support", "admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support", "", "", false);
            }
            return result;
        }

        /// <summary>
        /// When the pool is not loaded, the internal-error key is added only if no earlier error is
        /// already in the list.
        /// </summary>
        private ICollection<PSObject> executeCommand(PowerShell powerShellObj, Collection<String> errorList)
        {
            ICollection<PSObject> result = null;
            if (isRunspacePoolLoaded)
            {
                result = powershellInvoke(powerShellObj, errorList);
            }
            else
            {
                if (errorList.Count == 0)
                    errorList.Add("admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support");
            }
            return result;
        }

        /// <summary>
        /// Invokes synchronously and maps each error record to a message: connectivity exceptions
        /// to the disconnected key, the two MSOnline exceptions named in FullyQualifiedErrorId to
        /// their keys, and anything else to the record's text. If the error stream has any record,
        /// null is returned even when output was produced. The PowerShell object is disposed in
        /// every case, so callers cannot reuse it.
        /// </summary>
        private ICollection<PSObject> powershellInvoke(PowerShell powerShellObj, Collection<String> errorList)
        {
            ICollection<PSObject> resultArr = null;
            try
            {
                try
                {
                    resultArr = powerShellObj.Invoke();
                    if (powerShellObj.Streams.Error.Count > 0)
                    {
                        log("There is pipeline errors...");
                        foreach (var error in powerShellObj.Streams.Error)
                        {
                            log("PipielineError: " + error);
                            String errorType = error.Exception.GetType().ToString();
                            Exception ex = error.Exception;
                            if (errorType.Equals("System.ServiceModel.EndpointNotFoundException") || errorType.Equals("System.ServiceModel.CommunicationException"))
                            {
                                log("Connection to Office 365 might have been lost: " + ex.Message);
                                errorList.Add("admp.report.o365.disconnected");
                            }
                            else
                            {
                                //Microsoft.Online.Administration.Automation.RequiredPropertyNotSetException
                                //Microsoft.Online.Administration.Automation.LicenseQuotaExceededException

                                String fullyQualifiedErrorId = error.FullyQualifiedErrorId;
                                // A case-insensitive substring test, so the exception name matches
                                // wherever it appears inside the error id.
                                if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.RequiredPropertyNotSetException", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    errorList.Add("admp.mgmt.o365.error.usage_location_not_set");
                                }
                                else if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.LicenseQuotaExceededException", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    errorList.Add("admp.mgmt.o365.error.license_quota_exceeded");
                                }
                                else
                                {
                                    log("fullyQualifiedErrorId: " + fullyQualifiedErrorId);
                                    errorList.Add(error.ToString());
                                }
                            }
                        }
                        // The finally block below still runs on this return, so the object is
                        // disposed here too.
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    log("Exception -" + ex.Message);
                    log(ex.StackTrace);
                    // Thrown exceptions add only their message, and the result stays null.
                    errorList.Add(ex.Message);
                }
            }
            finally
            {
                try
                {
                    powerShellObj.Dispose();
                }
                catch (Exception ex2)
                {
                    log("Exception when disposing PowerShell Object: " + ex2);
                }
            }
            return resultArr;
        }

        /// <summary>
        /// Same mapping as the list overload, but every error record builds a JSON object that
        /// overwrites errorString, so with two records only the second's JSON is returned.
        /// errorString is changed only when an error occurs.
        /// </summary>
        private ICollection<PSObject> powershellInvoke(PowerShell powerShellObj, ref String errorString)
        {
            ICollection<PSObject> resultArr = null;
            try
            {
                try
                {
                    resultArr = powerShellObj.Invoke();
                    if (powerShellObj.Streams.Error.Count > 0)
                    {
                        log("There is pipeline errors...");
                        foreach (var error in powerShellObj.Streams.Error)
                        {
                            String errorStr = "";
                            log("PipielineError: " + error);
                            String errorType = error.Exception.GetType().ToString();
                            Exception ex = error.Exception;
                            String fullyQualifiedErrorId = error.FullyQualifiedErrorId;

                            if (errorType.Equals("System.ServiceModel.EndpointNotFoundException") || errorType.Equals("System.ServiceModel.CommunicationException"))
                            {
                                log("Connection to Office 365 might have been lost: " + ex.Message);
                                // The native text goes in nativeError while the disconnected key
                                // goes in friendlyErrorMsg.
                                errorString = constructJsonError("error", error.ToString(), "admp.report.o365.disconnected", errorType, fullyQualifiedErrorId, false);
                            }
                            else
                            {

                                errorStr = error.ToString();
                                Boolean isScanErrorMsg = false;

                                //Microsoft.Online.Administration.Automation.RequiredPropertyNotSetException
                                //Microsoft.Online.Administration.Automation.LicenseQuotaExceededException

                                if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.RequiredPropertyNotSetException", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    errorStr = "admp.mgmt.o365.error.usage_location_not_set";
                                }
                                else if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.LicenseQuotaExceededException", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    errorStr = "admp.mgmt.o365.error.license_quota_exceeded";
                                }
                                else if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // For this exception the friendly message stays the native
                                    // text, and scanErrorMsg is set true in the JSON.
                                    isScanErrorMsg = true;
                                }
                                else
                                {
                                    log("fullyQualifiedErrorId: " + fullyQualifiedErrorId);
                                }
                                // Unknown error ids keep the full record text as both the native
                                // and the friendly message.
                                errorString = constructJsonError("error", error.ToString(), errorStr, errorType, fullyQualifiedErrorId, isScanErrorMsg);                               
                            }
                        }
                        return null;
                    }
                }
                catch (Exception ex)
                {

                    log("Exception -" + ex.Message);
                    log(ex.StackTrace);
                    errorString = constructJsonError("error", ex.Message, ex.Message, ex.GetType().ToString(), "", false);
                }
            }
            finally
            {
                try
                {
                    powerShellObj.Dispose();
                }
                catch (Exception ex2)
                {
                    log("Exception when disposing PowerShell Object: " + ex2);
                }
            }
            return resultArr;
        }



        /// <summary>
        /// Puts six string fields into a Hashtable and serializes it. The Boolean becomes "True" or
        /// "False" and is written as a JSON string, not a JSON literal. Example:
        /// ("info","k","k","","",false) gives an object whose six keys hold "info", "k", "k", "",
        /// "" and "False", in Hashtable enumeration order.
        /// </summary>
        public static String constructJsonError(String errorType, String nativeError, String friendlyErrorMsg, String exceptionName, String fullyQualifiedErrorId, Boolean scanErrorMsg)
        {
            Hashtable jsonResultHash = new Hashtable();
            jsonResultHash["errorType"] = errorType;
            jsonResultHash["nativeError"] = nativeError;
            jsonResultHash["friendlyErrorMsg"] = friendlyErrorMsg;
            jsonResultHash["exception"] = exceptionName;
            jsonResultHash["fullyQualifiedErrorId"] = fullyQualifiedErrorId;
            jsonResultHash["scanErrorMsg"] = scanErrorMsg.ToString();
            return serializeToJsonString(jsonResultHash);
        }

        /// <summary>
        /// Opens the file, appends one line stamped with local DateTime.Now, and closes it on each
        /// call. The relative path is resolved against the process's current directory, and any
        /// failure, such as an open while another call holds the file, drops the message without
        /// throwing.
        /// </summary>
        public static void log(String message)
        {
            StreamWriter sw = null;
            try
            {
                sw = File.AppendText("..\\logs\\O365Logs.txt");
                sw.WriteLine(DateTime.Now + ":" + message);
                
            }
            catch (Exception)
            {
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Writes a Hashtable as a JSON object with ", " between members. Keys are taken from a
        /// snapshot array, so their order is Hashtable enumeration order and not insertion order,
        /// and keys are written without escaping. String values are escaped, Hashtable values
        /// recurse, and ArrayList values become arrays of objects. An exception is logged and the
        /// closing brace is still appended.
        /// </summary>
        private static String serializeToJsonString(Hashtable hash)
        {
            String resultStr = "{";
            try
            {
                String[] keys = new String[hash.Keys.Count];
                hash.Keys.CopyTo(keys, 0);
                for (int i = 0, len = keys.Length; i < len; i++)
                {
                    String key = keys[i];
                    Object value = hash[key];
                    resultStr = resultStr + "\"" + key + "\":";
                    // Types are matched by the end of their full name, so String, Hashtable and
                    // ArrayList from System and System.Collections are recognized.
                    if (value.GetType().ToString().EndsWith(".String"))
                        resultStr = resultStr + "\"" + escapeStringForJson(hash[key].ToString()) + "\"";
                    else if (value.GetType().ToString().EndsWith(".Hashtable"))
                        resultStr += serializeToJsonString((Hashtable)value);
                    else if (value.GetType().ToString().EndsWith(".ArrayList"))
                    {
                        resultStr += serializeToJsonString((ArrayList)value);
                    }
                    if (i < len - 1)
                        resultStr += ", ";
                }
            }
            catch (Exception ex)
            {
                log("Error when serializing: " + ex.Message);
            }
            resultStr += "}";
            return resultStr;
        }

        /// <summary>
        /// Every element is cast to Hashtable, so the list must hold only Hashtables. Example: two
        /// elements give "[{...}, {...}]"; an empty list gives "[]".
        /// </summary>
        private static String serializeToJsonString(ArrayList list)
        {
            String resultStr = "[";
            for (int i = 0, listLen = list.Count; list != null && i < listLen; i++)
            {
                resultStr += serializeToJsonString((Hashtable)list[i]);
                if (i < listLen - 1)
                    resultStr += ", ";
            }
            resultStr += "]";
            return resultStr;
        }

        /// <summary>
        /// Backslash, double quote, carriage return, newline and tab are escaped.
        /// </summary>
        private static String escapeStringForJson(String inputStr)
        {
            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // added before a quote would itself be doubled, turning a"b into a\\"b instead of
            // a\"b.
            inputStr = inputStr.Replace("\\", "\\\\");
            inputStr = inputStr.Replace("\"", "\\\"");
            inputStr = inputStr.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
            return inputStr;
        }

        public String getPSObjectMemberAsString(PSObject psobject, String key)
        {
            // A member whose value is null becomes "", so empty fields appear as "" in the JSON
            // rather than failing.
            Object value = psobject.Members[key].Value;
            String returnValue = "";
            if (value != null)
            {
                returnValue = value.ToString();
            }
            return returnValue;
        }

        /// <summary>
        /// Joins the strings with no separator, logs the result when it is non-empty, and returns
        /// "" for a null or empty collection.
        /// </summary>
        public String getCollectionAsString(Collection<String> strCollection)
        {
            String resultStr = "";
            StringBuilder errorSb = new StringBuilder();
            if (strCollection != null && strCollection.Count > 0)
            {
                foreach (String str in strCollection)
                    errorSb.Append(str.ToString());
            }
            if (errorSb.ToString().Length > 0)
            {
                log("ErrorList: " + errorSb.ToString());
                resultStr = errorSb.ToString();
            }
            return resultStr;
        }
        #endregion

        #endregion

        #region Update User Licenses API

        // operationId = 1- addToExistingLicenseAssignments, 2- replaceLicenseAssignments, 3- removeLicenseAssignments, 4- removeAllLicenseAssignment
        public String updateO365Licenses(String tenantId, String tenantPass, String uniqueValue, int operationId, String usageLoc, List<Hashtable> licenseDetails, CFuncDelegate updateDataDelegate, System.IntPtr javaObjHolder, String uniqueValueParamName)
        {
            // Loads the tenant's pool, reads the user's current licenses, sets the usage location
            // if one is given, and runs the chosen operation; any operationId other than 1 to 4
            // leaves result empty, so only the refresh runs. On an empty result the refreshed user
            // is pushed to updateDataDelegate. Errors come back as JSON; an info JSON also counts
            // as non-empty and skips the refresh.
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            // A cached tenant is used as it is: the cached password is not checked, and the
            // MSOnline session is not reconnected here. An evicted tenant is initialized again.
            if (runSpaceCache[tenantId] == null)
                initialize();
            Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
            // Read straight from the cache entry, so the pool of another instance for this tenant
            // is used as is.
            powerShellRunspacePool = (RunspacePool)runspaceDetails?["runspacePool"];
            isRunspacePoolLoaded = true;
            String resultStr = "";
            // Options left from an earlier update on this instance would otherwise be sent with
            // this user's Set-MsolUserLicense; licenseAccountSkuIds and tmpParameters are not used
            // on this path.
            licenseOptionObjects.Clear();

            try
            {
                Hashtable processedUserObjResult = getO365UserDetails(uniqueValue, uniqueValueParamName);
                String result = (String)processedUserObjResult["result"];
                // When Get-MsolUser returns no user and reports no error, result stays "" and that
                // empty string is returned here.
                if (!result.Equals("Success"))
                {
                    log("resultStr is: " + result);
                    return result;
                }
                result = "";
                O365CSharp.O365User o365User = (O365CSharp.O365User)processedUserObjResult["o365User"];
                // licenseDetails must have the same shape as the one built by
                // constructO365UserFromPSObject: each entry holds LicenseName and ServicePlans, a
                // List<Hashtable> with ServicePlanName, TargetClass and a Boolean IsDisabled, or
                // the O365User lookups fail with a cast error.
                O365CSharp.O365User inputO365User = new O365CSharp.O365User(uniqueValue, licenseDetails,uniqueValueParamName);
                // The usage location is set before any license change, so the license command runs
                // on a user that already has one; a failure returns its JSON and no license change
                // is made.
                if (usageLoc.Length > 0)
                {
                    /*Setting Usage Location for this User*/
                    inputO365User.setUsageLocation(usageLoc);
                    result = setUsageLocation(inputO365User);
                }
                if (result.Length > 0)
                {
                    return result;
                }
                switch (operationId)
                {
                    case 1:
                        result = addToExistingLicenseAssignments(o365User, inputO365User);
                        break;
                    case 2:
                        result = replaceExistingLicenses(o365User, inputO365User);
                        break;
                    case 3:
                        result = revokeSelectedLicenses(o365User, inputO365User);
                        break;
                    case 4:
                        result = revokeAllLicenses(o365User);
                        break;
                }
                // Only a fully empty result triggers the refresh, so the delegate receives the
                // user's state after the change.
                if (result.Length == 0)
                    updateO365User(updateDataDelegate, javaObjHolder, uniqueValue,uniqueValueParamName);
                return result;
            }
            catch (Exception ex)
            {
                log("Exception in updateO365Licenses in csharp: " + ex);
                resultStr = constructJsonError("error", ex.Message, ex.Message, ex.GetType().ToString(), "", false);
            }
            return resultStr;
        }

        /// <summary>
        /// Reads the user again with Get-MsolUser, without reconnecting, and hands every returned
        /// object to the delegate; the delegate's return value is ignored. Errors are only logged.
        /// </summary>
        public void updateO365User(CFuncDelegate updateDataDelegate, IntPtr javaObjHolder, String uniqueValue,String uniqueValueParamName) {
            try
            {
                String errorString = "";
                Command cmd = new Command("Get-MsolUser");
                cmd.Parameters.Add(uniqueValueParamName, uniqueValue);
                // errorString is "" here, as the connectToOffice365 false path of executeCommand
                // requires.
                ICollection<PSObject> resultArr = executeCommand(cmd, ref errorString, false);
                if (errorString.Length == 0 && resultArr != null)
                {
                    foreach (PSObject psobj in resultArr)
                        updateDataDelegate(psobj, javaObjHolder);
                }
                else
                {
                    if (errorString.Length > 0)
                        log("errorString in updateO365User: " + errorString);
                }
            }
            catch (Exception ex)
            {
                log("Exception in updateO365User in csharp: " + ex);
            }
        }

        /// <summary>
        /// Returns a Hashtable whose "result" is "Success" together with an "o365User", a JSON
        /// error, or "" when Get-MsolUser returned nothing without error. Only the first returned
        /// object is used, since the loop returns after it.
        /// </summary>
        public Hashtable getO365UserDetails(String uniqueValue, String uniqueValueParamName)
        {
            Hashtable result = new Hashtable();
            result["result"] = "";
            try
            {
                String errorString = "";
                Command cmd = new Command("Get-MsolUser");
                cmd.Parameters.Add(uniqueValueParamName, uniqueValue);
                ICollection<PSObject> resultArr = executeCommandJsonErrorString(cmd, ref errorString, false);
                if (errorString.Length == 0 && resultArr != null)
                {
                    foreach (PSObject psobj in resultArr)
                    {
                        O365CSharp.O365User o365User = constructO365UserFromPSObject(uniqueValue, psobj, uniqueValueParamName);
                        if (o365User != null)
                        {
                            result["result"] = "Success";
                            result["o365User"] = o365User;
                        }
                        else
                        {
                            log("Error in getting o365user license details..");
                            result["result"] = constructJsonError("error", "Error in getting o365user license details.", "Error in getting o365user license details.", "", "", false);
                        }
                        return result;
                    }
                }
                else
                {
                    if (errorString.Length > 0)
                        result["result"] = errorString;
                    return result;
                }
            }
            catch (Exception ex)
            {
                log("Exception in getO365UserDetails in csharp for uniqueValue: " + uniqueValue + ", exception: " + ex);
                result["result"] = constructJsonError("error", ex.Message, ex.Message, ex.GetType().ToString(), "", false);
            }
            return result;
        }

        /// <summary>
        /// Reads the Licenses collection by reflection and, for each license, its AccountSkuId and
        /// its ServiceStatus entries. Each entry becomes a Hashtable with the plan's name, its
        /// TargetClass text and whether it counts as disabled. A missing or null Licenses value
        /// gives a user with no licenses; any exception is logged and null is returned.
        /// </summary>
        public O365User constructO365UserFromPSObject(String uniqueValue, PSObject obj, String uniqueValueParamName)
        {
            O365CSharp.O365User o365User = null;
            try
            {
                List<Hashtable> licenses = new List<Hashtable>();
                Object licenseObj = null;
                if (obj.Members["Licenses"] != null)
                    licenseObj = obj.Members["Licenses"].Value;
                if (licenseObj != null)
                {
                    Type licensesType = licenseObj.GetType();
                    PropertyInfo itemProperty = licensesType.GetProperty("Item");
                    // Count and the "Item" indexer are read by reflection because the collection's
                    // type is not referenced at compile time.
                    int count_Licenses = (int)licensesType.GetProperty("Count").GetValue(licenseObj, null);
                    if (count_Licenses > 0)
                    {
                        for (int j = 0; j < count_Licenses; j++)
                        {
                            Object license = itemProperty.GetValue(licenseObj, new object[] { j }); 

                            Type subLicenseType = license.GetType();
                            String accountSkuId = (String)subLicenseType.GetProperty("AccountSkuId").GetValue(license, null);
                            Hashtable planLicense = new Hashtable();
                            List<Hashtable> subData = new List<Hashtable>();
                            planLicense["LicenseName"] = accountSkuId;
                            planLicense["ServicePlans"] = subData;
                            #region ServicePlans
                            PropertyInfo serviceStatusProperty = subLicenseType.GetProperty("ServiceStatus");
                            Type serviceStatusType = serviceStatusProperty.GetValue(license, null).GetType();
                            PropertyInfo serviceItemProperty = serviceStatusType.GetProperty("Item");
                            Object licenseDetailObj = serviceStatusProperty.GetValue(license, null);
                            int serPlancount = (int)serviceStatusType.GetProperty("Count").GetValue(licenseDetailObj, null);
                            if (serPlancount > 0)
                            {
                                for (int k = 0; k < serPlancount; k++)
                                {
                                    Object serviceDetail = serviceItemProperty.GetValue(licenseDetailObj, new object[] { k });
                                    /*Recognizing the serviceName/ServiceType*/
                                    Type serviceTypeVal = serviceDetail.GetType();
                                    // The boxed enum value is unboxed to its underlying int; only
                                    // the values 1 and 3 are treated as enabled, and every other
                                    // value marks the plan disabled.
                                    int provisioningStatus = (int)serviceTypeVal.GetProperty("ProvisioningStatus").GetValue(serviceDetail, null);
                                    Boolean isDisabled = true;
                                    if (provisioningStatus == 1 || provisioningStatus == 3)
                                    {
                                        isDisabled = false;
                                    }
                                    Object servicePlan = serviceTypeVal.GetProperty("ServicePlan").GetValue(serviceDetail, null);
                                    Type spTypeClass = servicePlan.GetType();
                                    String spName = (String)spTypeClass.GetProperty("ServiceName").GetValue(servicePlan, null);
                                    // The enum is turned into its name, and O365User compares that
                                    // text with "User" and "Tenant".
                                    String targetClass = spTypeClass.GetProperty("TargetClass").GetValue(servicePlan, null).ToString();
                                    Hashtable subHash = new Hashtable();
                                    subHash["ServicePlanName"] = spName;
                                    subHash["TargetClass"] = targetClass;
                                    subHash["IsDisabled"] = isDisabled;
                                    subData.Add(subHash);
                                }
                            }
                            #endregion
                            licenses.Add(planLicense);
                        }
                    }
                }
                o365User = new O365CSharp.O365User(uniqueValue, licenses, uniqueValueParamName);
            }
            catch (Exception ge)
            {
                log("Error in constructO365UserFromPSObject: " + ge);
            }
            return o365User;
        }
        #endregion

        #region Update User Licenses - Internal methods

        /// <summary>
        /// Runs Set-MsolUser on the pool without reconnecting, using the user's unique-value
        /// parameter and the stored usage location. Returns "" on success or the JSON error.
        /// </summary>
        public String setUsageLocation(O365CSharp.O365User inputO365User) {
            String result = "";
            try {
                Command cmd = new Command("Set-MsolUser");
                cmd.Parameters.Add(inputO365User.getUniqueValueParamName(), inputO365User.getUniqueValue());
                cmd.Parameters.Add("UsageLocation", inputO365User.getUsageLocation());
                executeCommandJsonErrorString(cmd, ref result, false);
            }catch (Exception e) {
                log("Exception in setUsageLocation: " + e);
                result = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
            }
            return result;
        }

        /// <summary>
        /// For each requested license the user already has, re-enables the requested user plans
        /// that are currently disabled by building options from the remaining disabled list.
        /// Example: existing SKU X with disabled [A, B] and input enabling A gives options for X
        /// with DisabledPlans [B]; if only A was disabled, the empty list gives options with every
        /// plan enabled. New licenses go into AddLicenses. Everything is sent in one
        /// Set-MsolUserLicense call, or the already-assigned info JSON is returned when nothing
        /// changes.
        /// </summary>
        public String addToExistingLicenseAssignments(O365CSharp.O365User o365User, O365CSharp.O365User inputO365User)
        {       
            String result = "";
            try
            {
                List<String> licsToBeAdded = new List<String>();
                List<String> inputLicenses = inputO365User.getLicenseNames();
                // getLicenseNames returns a fresh list each call, so the lists here can be read or
                // changed without affecting either user.
                List<String> existingLicenses = o365User.getLicenseNames();
                foreach (String licenseName in inputLicenses)
                {
                    if (existingLicenses.Contains(licenseName))
                    {
                        List<String> existingDisabledSps = o365User.getDisabledUserSPsforLicense(licenseName);
                        Boolean isSPsAdded = false;
                        List<String> inputEnabledSps = inputO365User.getEnabledUserSPsforLicense(licenseName);
                        foreach (String inputSP in inputEnabledSps)
                        {
                            if (existingDisabledSps.Contains(inputSP))
                            {
                                existingDisabledSps.Remove(inputSP);
                                isSPsAdded = true;
                            }
                        }
                        // Nothing is sent for a license when no requested plan was disabled, which
                        // leaves its plans as they are.
                        if (isSPsAdded)
                        {
                            String error = addLicenseOption(licenseName, existingDisabledSps);
                            if (error.Length > 0)
                                return constructJsonError("error", error, error, "", "", false);
                        }
                    }
                    else {
                        licsToBeAdded.Add(licenseName);
                        // A new license with no disabled user plans in the input gets no options
                        // object, so Set-MsolUserLicense assigns it with its default plans.
                        if (inputO365User.containsDisabledUserSPsforLicense(licenseName))
                        {
                            String error = addLicenseOption(licenseName, inputO365User.getDisabledUserSPsforLicense(licenseName));
                            if (error.Length > 0)
                                return constructJsonError("error", error, error, "", "", false);
                        }
                    }
                }
                if (licsToBeAdded.Count > 0 || licenseOptionObjects.Count > 0) {
                    Command cmd = new Command("Set-MsolUserLicense");

                    cmd.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                    if (licsToBeAdded.Count > 0) {
                        cmd.Parameters.Add("AddLicenses", licsToBeAdded.ToArray());
                    }
                    if (licenseOptionObjects.Count > 0)
                    {
                        cmd.Parameters.Add("LicenseOptions", licenseOptionObjects.ToArray());
                    }
                    executeCommandJsonErrorString(cmd, ref result, false);
                }
                else
                {
                    result = constructJsonError("info", "admp.mgmt.o365.error.specified_lic_already_assigned", "admp.mgmt.o365.error.specified_lic_already_assigned", "", "", false);
                }
            }
            catch (Exception ex)
            {
                log("Exception in addToExistingLicenseAssignments: " + ex);
                result = constructJsonError("error", ex.Message, ex.Message, ex.GetType().ToString(), "", false);
            }
            return result;
        }

        /// <summary>
        /// Makes the user's licenses match the input: input licenses the user lacks go to
        /// AddLicenses, licenses the user has but the input omits go to RemoveLicenses, and shared
        /// licenses get new options only when their disabled user plans differ. Example: user
        /// X(disabled [A]) and Y, input X(disabled [A]) and Z gives AddLicenses [Z], RemoveLicenses
        /// [Y] and no options.
        /// </summary>
        public String replaceExistingLicenses(O365CSharp.O365User o365User, O365CSharp.O365User inputO365User)
        {
            String result = "";
            try
            {
                List<String> licsToBeAdded = new List<String>();
                List<String> inputLicenses = inputO365User.getLicenseNames();
                List<String> existingLicenses = o365User.getLicenseNames();
                /*Identifying the licenses to be added*/
                foreach (String licenseName in inputLicenses)
                {
                    if (existingLicenses.Contains(licenseName))
                    {
                        // Removing each matched name turns existingLicenses into the list of
                        // licenses to remove; whatever remains after the loop is not in the input.
                        existingLicenses.Remove(licenseName);
                        Boolean hasInputDisabledSPs = inputO365User.containsDisabledUserSPsforLicense(licenseName);
                        Boolean hasExistingDisabledSPs = o365User.containsDisabledUserSPsforLicense(licenseName);

                        // When only one side has disabled user plans, the check below is skipped
                        // and options are built from the input's list; an empty list there enables
                        // every plan.
                        if (hasInputDisabledSPs == hasExistingDisabledSPs)
                        {
                            if (!hasInputDisabledSPs)
                                continue;
                            List<String> inputDisabledSPs = inputO365User.getDisabledUserSPsforLicense(licenseName);
                            List<String> existingDisabledSPs = o365User.getDisabledUserSPsforLicense(licenseName);
                            if (inputDisabledSPs.Count == existingDisabledSPs.Count)
                            {
                                // Both lists are fresh copies, so sorting makes the
                                // element-by-element comparison order-independent without changing
                                // either user.
                                inputDisabledSPs.Sort();
                                existingDisabledSPs.Sort();
                                Boolean isSame = true;
                                for (int j = 0; j < inputDisabledSPs.Count; j++)
                                {
                                    if (!inputDisabledSPs[j].Equals(existingDisabledSPs[j]))
                                    {
                                        isSame = false;
                                        break;
                                    }
                                }
                                if (isSame)
                                    continue;
                            }
                        }
                        String error = addLicenseOption(licenseName, inputO365User.getDisabledUserSPsforLicense(licenseName));
                        if (error.Length > 0)
                            return constructJsonError("error", error, error, "", "", false);
                    }
                    else
                    {
                        licsToBeAdded.Add(licenseName);
                        if (inputO365User.containsDisabledUserSPsforLicense(licenseName))
                        {
                            String error = addLicenseOption(licenseName, inputO365User.getDisabledUserSPsforLicense(licenseName));
                            if (error.Length > 0)
                                return constructJsonError("error", error, error, "", "", false);
                        }
                    }
                }

                // Leftover existing licenses alone are enough to send the command, so a removal
                // happens even when nothing is added or changed.
                if (licsToBeAdded.Count > 0 || licenseOptionObjects.Count > 0 || existingLicenses.Count > 0)
                {
                    Command cmd = new Command("Set-MsolUserLicense");
                    cmd.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                    if (licsToBeAdded.Count > 0)
                        cmd.Parameters.Add("AddLicenses", licsToBeAdded.ToArray());
                    if (licenseOptionObjects.Count > 0)
                        cmd.Parameters.Add("LicenseOptions", licenseOptionObjects.ToArray());
                    if (existingLicenses.Count > 0)
                        cmd.Parameters.Add("RemoveLicenses", existingLicenses.ToArray());
                    executeCommandJsonErrorString(cmd, ref result, false);
                }
                else
                {
                    result = constructJsonError("info", "admp.mgmt.o365.error.specified_lic_already_assigned", "admp.mgmt.o365.error.specified_lic_already_assigned", "", "", false);
                }
            }
            catch (Exception ex)
            {
                log("Exception in replaceExistingLicenses: " + ex);
                result = constructJsonError("error", ex.Message, ex.Message, ex.GetType().ToString(), "", false);
            }
            return result;
        }

        /// <summary>
        /// Removes every license the user has in one Set-MsolUserLicense call, or returns the info
        /// JSON when the user has none.
        /// </summary>
        public String revokeAllLicenses(O365CSharp.O365User o365User) {
            String result = "";
            try
            {
                List<Hashtable> licenseDetails = o365User.getLicenseDetails();
                if (licenseDetails.Count == 0)
                {
                    return constructJsonError("info", "admp.mgmt.o365.error.no_lic_are_present_to_be_removed", "admp.mgmt.o365.error.no_lic_are_present_to_be_removed", "", "", false);
                }
                else
                {
                    List<String> existingLicenses = o365User.getLicenseNames();
                    Command cmd = new Command("Set-MsolUserLicense");
                    cmd.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                    cmd.Parameters.Add("RemoveLicenses", existingLicenses.ToArray());
                    executeCommandJsonErrorString(cmd, ref result, false);
                }
            }
            catch (Exception ex)
            {
                log("Exception in revokeAllLicenses: " + ex);
                result = constructJsonError("error", ex.Message, ex.Message, ex.GetType().ToString(), "", false);
            }
            return result;
        }

        /// <summary>
        /// The input marks plans to revoke by listing them as enabled. For each such license the
        /// user has, revoked user plans move from the enabled list to disabledSpsToAdd, which
        /// begins as the user's existing disabled plans. The whole license is removed when no user
        /// plans remain and either the license has no tenant plans or the input lists as many
        /// enabled tenant plans as the license has tenant plans. Otherwise options disabling
        /// disabledSpsToAdd are built. All changes go out in one Set-MsolUserLicense call.
        /// </summary>
        public String revokeSelectedLicenses(O365CSharp.O365User o365User, O365CSharp.O365User inputO365User)
        {
            String result = "";
            try
            {
                List<String> licsToBeRemoved = new List<String>();
                List<String> inputLicenses = inputO365User.getLicenseNames();
                List<String> existingLicenses = o365User.getLicenseNames();
                Boolean cantRemoveTenantWithoutUsers = false;
                foreach (String inputLicense in inputLicenses)
                {
                    Boolean isLicenseRevoked = false;
                    Boolean isLicObjectCreated = false;
                    if (existingLicenses.Contains(inputLicense))
                    {
                        List<String> existingEnabledUserSps = o365User.getEnabledUserSPsforLicense(inputLicense);
                        // Holds every tenant-class plan of the license, enabled or disabled, since
                        // it comes from getAllTenantSPsforLicense.
                        List<String> existingEnabledTenanatSps = o365User.getAllTenantSPsforLicense(inputLicense);
                        List<String> existingDisabledUserSps = o365User.getDisabledUserSPsforLicense(inputLicense);
                        // A second fresh copy of the disabled plans, so adding revoked plans to it
                        // leaves existingDisabledUserSps unchanged.
                        List<String> disabledSpsToAdd = o365User.getDisabledUserSPsforLicense(inputLicense);
                        List<String> inputEnabledUserSps = inputO365User.getEnabledUserSPsforLicense(inputLicense);
                        foreach (String inputEnabSp in inputEnabledUserSps)
                        {
                            if (existingEnabledUserSps.Contains(inputEnabSp))
                            {
                                isLicenseRevoked = true;
                                existingEnabledUserSps.Remove(inputEnabSp);
                                disabledSpsToAdd.Add(inputEnabSp);
                            }
                        }

                        // Example: license X with user plans A and B and no tenant plans, input
                        // enabling A and B, leaves no user plans, so X is removed rather than kept
                        // with every plan disabled; input enabling only A instead gives options
                        // disabling A plus any already disabled.
                        if (existingEnabledTenanatSps.Count == 0 && existingEnabledUserSps.Count == 0)
                        {
                            licsToBeRemoved.Add(inputLicense);
                            isLicenseRevoked = true;
                            isLicObjectCreated = true;
                        }
                        else if (existingEnabledUserSps.Count == 0 && inputO365User.containsEnabledTenanatSPs(inputLicense))
                        {
                            // Only the counts are compared: with tenant plans T1 and T2, an input
                            // listing two enabled tenant plans removes the license, while one
                            // listing only T1 does not.
                            if (inputO365User.getEnabledTenantSPs(inputLicense).Count == existingEnabledTenanatSps.Count)
                            {
                                licsToBeRemoved.Add(inputLicense);
                                isLicenseRevoked = true;
                                isLicObjectCreated = true;
                            }
                        }
                        // A license marked for removal needs no options object, since
                        // RemoveLicenses drops it entirely.
                        if (isLicenseRevoked && !isLicObjectCreated)
                        {
                            String error = addLicenseOption(inputLicense, disabledSpsToAdd);
                            if (error.Length > 0)
                                return constructJsonError("error", error, error, "", "", false);
                        }
                        // Set when the input named only tenant plans for a license whose user
                        // plans are still enabled; it is reported only if nothing else was
                        // changed.
                        if (isLicenseRevoked == false && inputEnabledUserSps.Count == 0 && inputO365User.containsEnabledTenanatSPs(inputLicense) && existingEnabledUserSps.Count > 0)
                        {
                            cantRemoveTenantWithoutUsers = true;
                        }
                    }
                }
                /*Remove All the Licenses at once*/
                if (licsToBeRemoved.Count > 0 || licenseOptionObjects.Count > 0)
                {
                    Command cmd = new Command("Set-MsolUserLicense");
                    cmd.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                    if (licsToBeRemoved.Count > 0)
                    {
                        cmd.Parameters.Add("RemoveLicenses", licsToBeRemoved.ToArray());
                    }
                    if (licenseOptionObjects.Count > 0)
                    {
                        cmd.Parameters.Add("LicenseOptions", licenseOptionObjects.ToArray());
                    }
                    executeCommandJsonErrorString(cmd, ref result, false);
                }
                else
                {
                    if (cantRemoveTenantWithoutUsers)
                        result = constructJsonError("error", "admp.mgmt.o365.error.cannot_remove_tenantsp_without_removing_usersp_in_a_license", "admp.mgmt.o365.error.cannot_remove_tenantsp_without_removing_usersp_in_a_license", "", "", false);
                    else
                        result = constructJsonError("info", "admp.mgmt.o365.error.specified_lic_already_not_assigned", "admp.mgmt.o365.error.specified_lic_already_not_assigned", "", "", false);
                }
            }
            catch (Exception ex)
            {
                log("Exception in revokeSelectedLicenses: " + ex);
                result = constructJsonError("error", ex.Message, ex.Message, ex.GetType().ToString(), "", false);
            }
            return result;
        }
        #endregion

        #region Util Classes for Operations
        /// <summary>
        /// Holds one user's identity and a license list in which each entry has LicenseName and
        /// ServicePlans, a List&lt;Hashtable&gt; of ServicePlanName, TargetClass ("User" or
        /// "Tenant") and Boolean IsDisabled. The same shape describes both the user's current state
        /// and the requested one, and every lookup casts to these types.
        /// </summary>
        public class O365User
        {
            private String objectId;//Mandatory
            private String userPrincipalName;//Read Only
            private String usageLocation = "";
            private String uniqueValue;
            private String uniqueValueParamName;
            private List<Hashtable> licenseDetails = new List<Hashtable>();

            /// <summary>
            /// The parameter name is matched case-insensitively to fill objectId or
            /// userPrincipalName, but it is stored as given and later used as the cmdlet parameter
            /// name; any other name is only logged.
            /// </summary>
            public O365User(String uniqueValue, List<Hashtable> licDetails, String uniqueValueParamName)
            {
                this.uniqueValue = uniqueValue;
                this.uniqueValueParamName = uniqueValueParamName;
                if (uniqueValueParamName.Equals("ObjectId", StringComparison.OrdinalIgnoreCase))
                {
                    objectId = uniqueValue;
                }
                else if (uniqueValueParamName.Equals("UserPrincipalName", StringComparison.OrdinalIgnoreCase)) {
                    userPrincipalName = uniqueValue;
                }
                else {
                    log("ERROR: UNRECOGNIZED UNIQUEVALUEPARAMNAME: " + uniqueValueParamName + " and its val is: " + uniqueValue);
                }
                licenseDetails = licDetails;
            }

            public List<Hashtable> getLicenseDetails() {
                return licenseDetails;
            }

            /// <summary>
            /// Builds a new list on each call, so callers such as replaceExistingLicenses can
            /// remove names from it safely.
            /// </summary>
            public List<String> getLicenseNames() {
                List<String> licenseNames = new List<String>();
                foreach (Hashtable ht in licenseDetails) {
                    licenseNames.Add(ht["LicenseName"].ToString());
                }
                return licenseNames;
            }

            public String getObjectId()
            {
                return objectId;
            }

            public String getUsageLocation()
            {
                return usageLocation;
            }

            public String getUniqueValue() {
                return uniqueValue;
            }

            public String getUniqueValueParamName() {
                return uniqueValueParamName;
            }

            public void setUsageLocation(String usageLoc) {
                usageLocation = usageLoc;
            }

            /// <summary>
            /// True when any User-class plan of the named license is disabled.
            /// </summary>
            public Boolean containsDisabledUserSPsforLicense(String licenseName)
            {
                return containsRequiredSPs(licenseName, "User", true);
            }

            /// <summary>
            /// True when any Tenant-class plan of the named license is enabled.
            /// </summary>
            public Boolean containsEnabledTenanatSPs(String licenseName)
            {
                return containsRequiredSPs(licenseName, "Tenant", false);
            }

            /// <summary>
            /// License names and target classes are compared with case-sensitive Equals, and the
            /// search stops at the first matching plan.
            /// </summary>
            private Boolean containsRequiredSPs(String licenseName, String targetClass, Boolean isDisabled)
            {
                foreach (Hashtable ht in licenseDetails)
                {
                    if (licenseName.Equals(ht["LicenseName"].ToString()))
                    {
                        List<Hashtable> spHTList = (List<Hashtable>)ht["ServicePlans"];
                        foreach (Hashtable innerListHT in spHTList)
                        {
                            String tClassInHT = (String)innerListHT["TargetClass"];
                            Boolean isDisabledInHT = (Boolean)innerListHT["IsDisabled"];
                            if (targetClass.Equals(tClassInHT) && isDisabled == isDisabledInHT)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            public List<String> getDisabledUserSPsforLicense(String licenseName)
            {
                return getRequiredUserSPsforLicense(licenseName, true);
            }

            public List<String> getEnabledUserSPsforLicense(String licenseName)
            {
                return getRequiredUserSPsforLicense(licenseName, false);
            }

            /// <summary>
            /// Gathers User-class plan names with the given disabled state from every entry with
            /// this license name, so duplicate entries contribute to one list.
            /// </summary>
            private List<String> getRequiredUserSPsforLicense(String licenseName, Boolean isDisabled)
            {
                List<String> resultSps = new List<String>();
                foreach (Hashtable ht in licenseDetails)
                {
                    if (licenseName.Equals(ht["LicenseName"].ToString()))
                    {
                        List<Hashtable> spHTList = (List<Hashtable>)ht["ServicePlans"];
                        foreach (Hashtable innerListHT in spHTList)
                        {
                            String tClassInHT = (String)innerListHT["TargetClass"];
                            Boolean isDisabledInHT = (Boolean)innerListHT["IsDisabled"];
                            if (tClassInHT.Equals("User") && isDisabledInHT == isDisabled)
                            {
                                resultSps.Add(innerListHT["ServicePlanName"].ToString());
                            }
                        }
                    }
                }
                return resultSps;
            }

            /// <summary>
            /// Type 1 returns every Tenant-class plan of the license and type 2 only the enabled
            /// ones; any other type returns an empty list.
            /// </summary>
            public List<String> getTenantSPsforLicense(String licenseName, int type)
            {
                List<String> resultSps = new List<String>();
                foreach (Hashtable ht in licenseDetails)
                {
                    if (licenseName.Equals(ht["LicenseName"].ToString()))
                    {
                        List<Hashtable> spHTList = (List<Hashtable>)ht["ServicePlans"];
                        foreach (Hashtable innerListHT in spHTList)
                        {
                            String tClassInHT = (String)innerListHT["TargetClass"];
                            Boolean isDisabledInHT = (Boolean)innerListHT["IsDisabled"];
                            if (tClassInHT.Equals("Tenant"))
                            {
                                if (type == 1)
                                {
                                    /*All*/
                                    resultSps.Add(innerListHT["ServicePlanName"].ToString());
                                }
                                else if (type == 2)
                                {
                                    /*Enabled*/
                                    if (!isDisabledInHT)
                                    {
                                        resultSps.Add(innerListHT["ServicePlanName"].ToString());
                                    }
                                }
                            }
                        }
                    }
                }
                return resultSps;
            }

            public List<String> getAllTenantSPsforLicense(String licenseName)
            {
                return getTenantSPsforLicense(licenseName, 1);
            }

            public List<String> getEnabledTenantSPs(String licenseName)
            {
                return getTenantSPsforLicense(licenseName, 2);
            }
        }
        #endregion

        #region Standard Members
        /// <summary>
        /// Each prefix is two characters long, which is why addTmpParamsToCommand strips values
        /// with Substring(2).
        /// </summary>
        static string STRING_STR_ID = "S:";
        static string BOOLEAN_STR_ID = "B:";
        static string IMMUTABLEID_STR_ID = "I:";

        /// <summary>
        /// Receives one PowerShell output object and the holder pointer; runO365Report's handler
        /// stops the report when it returns true, while updateO365User ignores the return value.
        /// </summary>
        public delegate Boolean CFuncDelegate(PSObject Arg, IntPtr javaObjHolder);
        #endregion
    }
}
