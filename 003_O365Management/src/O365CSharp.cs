/*
 * Wraps PowerShell runspace pools so one tenant's directory and mailbox data can be read and
 * changed. An MSOnline pool runs the Msol cmdlets, and a one-runspace pool holds selected Exchange
 * Online commands imported from a remote session. Both pools are kept per tenant id in a static
 * cache, together with the password that built them, so later instances reuse them until the
 * password changes or the entry is cleared. Report methods stream each output object through
 * getPSOHash into a hashtable of the attributes named by setAttributeList and hand it to a handler
 * created in the parent AppDomain, which can stop the run. Write methods first gather typed
 * parameters and license options through addParameter and addLicenseOption, then run one cmdlet
 * and return an empty string, error text or a small JSON text from the local serializer.
 */
using System;
using System.Collections;
using System.Security;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
namespace O365Management
{
    /// <summary>
    /// This class will be used to connect to Microsoft Online and perform all the 
    /// office 365 related commands.
    /// </summary>
    public class O365CSharp: MarshalByRefObject
    {
        /// <summary>
        /// Static map from tenant id to a Hashtable with the keys runspacePool, tenantPass,
        /// exchOnlineRunspace and exchOnlineSession. Because it is static, every instance in this
        /// AppDomain shares it. Writers of the MSOnline entries hold lockObject, and writers of the
        /// Exchange entries hold exchangeOnlineLock.
        /// </summary>
        private static Hashtable runSpaceCache = new Hashtable();
        /// <summary>
        /// Guards creation and removal of the MSOnline pool and removal of whole cache entries.
        /// initializeRunspacePool takes exchangeOnlineLock while holding this one, so code that
        /// needs both must take this one first.
        /// </summary>
        private static object lockObject=new object();
        private static object exchangeOnlineLock=new object();
        /// <summary>
        /// Set to true when a pool build under lockObject finishes, and cleared at the start of the
        /// next call to initializeRunspacePool.
        /// </summary>
        private static bool isInitialized = false;
        /// <summary>
        /// Same role as isInitialized, for the Exchange pool built under exchangeOnlineLock.
        /// </summary>
        private static bool isExchPoolInitialized = false;

        //private instance fields
        private string tenantId;
        /// <summary>
        /// Plain-text password. It is compared with the cached tenantPass to decide whether cached
        /// pools can be reused, and it is turned into a SecureString for each connection.
        /// </summary>
        private string tenantPass;
        /// <summary>
        /// Opaque pointer passed unchanged to delegateHandler.addOrUpdateData with every row.
        /// </summary>
        private IntPtr javaObjHolder;

        /// <summary>
        /// MSOnline pool of one to two runspaces, taken from the cache; every Msol command of this
        /// instance runs on it.
        /// </summary>
        private RunspacePool powerShellRunspacePool = null;
        /// <summary>
        /// Exchange Online pool with a single runspace that holds the imported remote commands.
        /// Setting it to null forces getExchangeOnlineRunspace to build a fresh one.
        /// </summary>
        private RunspacePool exchangeOnlineRunspace = null;
        /// <summary>
        /// Checked by the executeCommand overloads. While it is false, no command runs and a fixed
        /// internal-error string is returned instead.
        /// </summary>
        private bool isRunspacePoolLoaded = false;
        /// <summary>
        /// Bit flags from the last getO365Users call: 1 means no license filter, 2 keeps licensed
        /// users, 4 keeps unlicensed users, 8 keeps only ids in objectIdsToDisplay, and 16, 32 and
        /// 64 exclude shared, room and equipment mailboxes. outputCollection_DataAdded reads it for
        /// every row, including rows of other reports this instance runs later.
        /// </summary>
        private int reportFilter = 0;
        /// <summary>
        /// Upper-cased ExternalDirectoryObjectId values of mailboxes to skip when reportFilter is
        /// above 8.
        /// </summary>
        private ArrayList excludedObjects = new ArrayList();
        /// <summary>
        /// Object ids of group members to keep when reportFilter is exactly 8; getO365GroupMembers
        /// fills it.
        /// </summary>
        private ArrayList objectIdsToDisplay = new ArrayList();
        /// <summary>
        /// Names of the PSObject members that getPSOHash copies into each row; set through
        /// setAttributeList.
        /// </summary>
        public List<string> attributeList = new List<string>();
        /// <summary>
        /// Object ids of the groups whose user members getO365GroupMembers collects.
        /// </summary>
        private List<string> selectedGroupsList = new List<string>();

        /// <summary>
        /// AppDomain in which createParentDelegateObject creates the row handler.
        /// </summary>
        public AppDomain parentAppDomain = null;
        /// <summary>
        /// Receives each report row. It is null until createParentDelegateObject runs, so reports
        /// and createO365UserFromADUser need that call first.
        /// </summary>
        private CppDelegateHandler delegateHandler=null;
        /// <summary>
        /// Ordered list of {paramName, paramValue} Hashtables from addParameter.
        /// addTmpParamsToCommand and setMailBoxPermissions read it, and only clearTmpParams empties
        /// it.
        /// </summary>
        private ArrayList tmpParameters = new ArrayList();
        /// <summary>
        /// Option objects from New-MsolLicenseOptions, passed as LicenseOptions to New-MsolUser or
        /// Set-MsolUserLicense.
        /// </summary>
        private ArrayList licenseOptionObjects = new ArrayList();
        /// <summary>
        /// SKU ids recorded by the string overload of addLicenseOption and passed as
        /// LicenseAssignment when users are created.
        /// </summary>
        private ArrayList licenseAccountSkuIds = new ArrayList();
        /// <summary>
        /// Set by outputCollection_DataAdded when the handler asks to stop. runO365Report polls it
        /// to stop the pipeline and skip EndInvoke.
        /// </summary>
        private bool isReportStopping = false;

	#region Constructors
        public O365CSharp()
        { }

        public O365CSharp(AppDomain parentAppDomain)
        {
            this.parentAppDomain = parentAppDomain;
        }

        /// <summary>
        /// Reuses the cached MSOnline pool of tenantId without building or connecting. The tenant
        /// must already be in runSpaceCache; otherwise the lookup gives null and reading its
        /// runspacePool throws.
        /// </summary>
        public O365CSharp(AppDomain parentAppDomain, string tenantId)
        {
            this.parentAppDomain = parentAppDomain;
            Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
            this.powerShellRunspacePool = (RunspacePool)runspaceDetails["runspacePool"];
            this.isRunspacePoolLoaded = true;
        }
        
        /*
         * test connection
         */
        public String testConnection(string tenantId, string tenantPass)
        {
            // Returns an empty string when Connect-MsolService succeeds. Otherwise it returns the
            // error text, or a fixed failure string when an exception escapes.
            string errorString = "";
            try
            {
                this.tenantId = tenantId;
                this.tenantPass = tenantPass;
                // Evicting the tenant first forces initialize to build fresh pools with the
                // credentials under test instead of reusing cached ones.
                clearRunspaceData(this.tenantId);
                initialize(false);
                errorString = connectMsolService();
                // Evicting again afterwards closes the test pools, so a connection test leaves no
                // pools in the cache for other instances.
                clearRunspaceData(this.tenantId);
            }
            catch (Exception e)
            {
                errorString = "admp.mgmt.waad.test_connection_failed_alert";
                log("Exception when testing connection: " + e);
            }
            return errorString;
        }

        private void clearRunspaceData(string tenantId)
        {
                // Closes the MSOnline pool, then the Exchange session and pool, and finally drops
                // the whole entry. Each step takes its own lock, so the two locks are never held
                // together here.
                lock (lockObject)
                {
                    removeCurrentO365Pool(tenantId);
                }
                lock (exchangeOnlineLock)
                {
                    removeCurrentExchOnlinePool(tenantId);
                }
                lock (lockObject)
                {
                    runSpaceCache.Remove(this.tenantId);
                }
        }

        /// <summary>
        /// Builds or reuses the tenant's pools, then connects to MSOnline. The connection result is
        /// only logged and is not returned to the caller.
        /// </summary>
        public O365CSharp(string tenantId, string tenantPass, AppDomain parentAppDomain, IntPtr javaObjHolder)
        {
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            this.parentAppDomain = parentAppDomain;
            this.javaObjHolder = javaObjHolder;
            initialize(false);
            string errorString = connectMsolService();
            log("Office 365 initializing for Reporting. Message: " + errorString);
        }

        /// <summary>
        /// ptr must point to size native pointers, each to a null-terminated UTF-16 string.
        /// Marshal.Copy reads the pointer array and PtrToStringUni reads each string. The list is
        /// replaced, not appended to.
        /// </summary>
        public void setAttributeList(IntPtr ptr, int size)
        {
            IntPtr[] ptrArray = new IntPtr[size];
            Marshal.Copy(ptr, ptrArray, 0, size);
            this.attributeList.Clear();
            for (int i = 0; i < size; i++)
            {
                this.attributeList.Add(Marshal.PtrToStringUni(ptrArray[i]));
            }
            // The first entry named Services is dropped before any row is built.
            this.attributeList.Remove("Services");
        }

        /// <summary>
        /// Uses the same marshalling as setAttributeList; the ids are later quoted into the
        /// group-member script.
        /// </summary>
        public void setSelectedGroupsList(IntPtr ptr, int size)
        {
            IntPtr[] ptrArray = new IntPtr[size];
            Marshal.Copy(ptr, ptrArray, 0, size);
            this.selectedGroupsList.Clear();
            for (int i = 0; i < size; i++)
            {
                this.selectedGroupsList.Add(Marshal.PtrToStringUni(ptrArray[i]));
            }
        }

        public void createParentDelegateObject(bool isAdd)
        {
            try
            {
                // Creates the handler inside parentAppDomain from this assembly's file, passes
                // isAdd to its constructor, and unwraps the returned reference for use in this
                // domain.
                delegateHandler = (CppDelegateHandler)parentAppDomain.CreateInstanceFromAndUnwrap(
                    typeof(CppDelegateHandler).Assembly.Location,
                    typeof(CppDelegateHandler).FullName, false, BindingFlags.Default, null, new object[] { isAdd }, null, null);
            }
            catch (Exception)
            {
                // If the first attempt throws, a resolver that answers every assembly request with
                // this assembly is added to this domain, and the creation is tried once more. An
                // exception from the second try propagates to the caller.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                delegateHandler = (CppDelegateHandler)parentAppDomain.CreateInstanceFromAndUnwrap(
                    typeof(CppDelegateHandler).Assembly.Location,
                    typeof(CppDelegateHandler).FullName, false, BindingFlags.Default, null, new object[] { isAdd }, null, null);
            }
        }

        private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Returns this assembly, whatever name args asks for.
            return typeof(O365CSharp).Assembly;
        }

        /// <summary>
        /// initialize reuses or builds the tenant's pools, and connects only when
        /// connectToOffice365 is true.
        /// </summary>
        public O365CSharp(string tenantId, string tenantPass, bool connectToOffice365)
        {
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            initialize(connectToOffice365);
        }

        public O365CSharp(string tenantId, string tenantPass): this(tenantId, tenantPass, true)
        { }

        #endregion

        #region Public Methods

        /// <summary>
        /// Chooses between the cached pools and a rebuild. The cache is reused only if an entry
        /// exists, its stored password equals tenantPass and it still holds an MSOnline pool;
        /// otherwise reInitRunspaceData builds both pools again. The returned string is empty
        /// unless connectToOffice365 asks for Connect-MsolService and that fails.
        /// </summary>
        private string initialize(bool connectToOffice365) 
        {
            string errorString = "";
            Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
            // Example: an entry cached with password p1 and a new instance using p2 gives reInit
            // true, so the pools built with the old credentials are replaced.
            bool reInit = (runspaceDetails == null || 
                ! (runspaceDetails["tenantPass"].Equals(tenantPass)));

            if(!reInit)
            {
                log("Cached runspaceDetails found for " + tenantId);
                powerShellRunspacePool = (RunspacePool)runspaceDetails["runspacePool"];
                // The Exchange pool may be null here if its build failed;
                // getExchangeOnlineRunspace builds it on demand.
                exchangeOnlineRunspace = (RunspacePool)runspaceDetails["exchOnlineRunspace"];
                // An entry can outlive its MSOnline pool, because removeCurrentO365Pool deletes
                // only that key. An entry with a matching password therefore can still need a
                // rebuild.
                reInit = powerShellRunspacePool == null;

                if(reInit)
                {
                    reInitRunspaceData();
                } else {
                    log("Loading cached runspaceDetails for " +tenantId);
                    this.isRunspacePoolLoaded = true;
                }

            } else {
                    reInitRunspaceData();
            }

            if(connectToOffice365)
            {                
                errorString = connectMsolService();
            }
            return errorString;
        }

        /// <summary>
        /// Rebuilds the pools through initializeRunspacePool, then copies them from the cache
        /// instead of using its return value. If no entry exists afterwards, isRunspacePoolLoaded
        /// becomes false and the executeCommand overloads refuse to run.
        /// </summary>
        private void reInitRunspaceData()
        {
            log("Re-Initializing RunspaceDetails");
            initializeRunspacePool(tenantId, tenantPass);
            if(runSpaceCache[tenantId] != null)
            {
                Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
                powerShellRunspacePool = (RunspacePool)runspaceDetails["runspacePool"];
                exchangeOnlineRunspace = (RunspacePool)runspaceDetails["exchOnlineRunspace"];
                isRunspacePoolLoaded = true;
            } else {
                isRunspacePoolLoaded = false;
            }
            log("Initialization completed..");
        }

        /// <summary>
        /// Sets the credentials on this instance, reuses or rebuilds the pools, then connects.
        /// Returns an empty string on success, or the error text.
        /// </summary>
        public String connectMsolService(string tenantId, string tenantPass)
        {
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            initialize(false);
            return connectMsolService();
        }

        /// <summary>
        /// returns strings(EOMs) of userObj seperated by space
        /// formattedResult->displayNameService<s>lastPasswordResetService<s>username
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public String getO365Users(int filter)
        {
            // Streams the matching users to the row handler and returns only error text; an empty
            // string means the report ran. The filter bits are applied in two places: the license
            // bits become a Where-Object stage, and the mailbox bits become a list of ids that
            // outputCollection_DataAdded skips.
            var startTime = DateTime.Now;
            StringBuilder errorString = new StringBuilder();
            PowerShell shellCommand;
            // Stored for outputCollection_DataAdded, which reads it while rows arrive.
            reportFilter = filter;
            try
            { 
                shellCommand = PowerShell.Create();
                shellCommand.RunspacePool = powerShellRunspacePool;
                shellCommand.AddCommand("Get-MsolUser");
                shellCommand.AddParameter("All");
                // Bit 1 means no license filter. Otherwise bit 2 keeps licensed users and bit 4
                // keeps unlicensed ones; if both are set, the bit 4 script is assigned last and
                // wins. Example: filter 6 adds a Where-Object stage for unlicensed users only.
                if((filter & 1) != 1)
                {
                    string filterScript = null;
                    if((filter & 2) == 2)
                    {
                        filterScript = "$_.isLicensed -eq $TRUE";                        
                    }
                    if((filter & 4) == 4)
                    {
                        filterScript = "$_.isLicensed -eq $FALSE";
                    }
                    if(filterScript != null)
                    {
                        shellCommand.AddCommand("Where-Object");
                        // The script block runs in the pool's runspace against each object
                        // Get-MsolUser outputs.
                        ScriptBlock filterScriptBlock = ScriptBlock.Create(filterScript);
                        shellCommand.AddParameter("FilterScript", filterScriptBlock);
                    }
                }

                bool notFoundOnFilter = false;
                // Values above 8 carry mailbox-type bits. Example: filter 18 is 16 plus 2, so
                // licensed users are kept, and users whose ids belong to shared mailboxes are
                // dropped as rows arrive.
                if(filter > 8)
                {
                    ArrayList recipientTypes = new ArrayList();
                    if((filter & 16) == 16)
                    {
                        recipientTypes.Add("SharedMailbox");
                    }
                    if((filter & 32) == 32)
                    {
                        recipientTypes.Add("RoomMailbox");
                    }
                    if((filter & 64) == 64)
                    {
                        recipientTypes.Add("EquipmentMailbox");
                    }

                    if(recipientTypes.Count > 0)
                    {
                        string[] recipientArray = (string[])recipientTypes.ToArray(typeof(string));
                        // Fetches the ExternalDirectoryObjectId of the chosen mailbox types from
                        // Exchange Online, upper-cased for the case-insensitive match in
                        // outputCollection_DataAdded.
                        excludedObjects = getMailboxObjects(recipientArray, "ExternalDirectoryObjectId", true);

                        // A null result means Exchange Online could not be queried. The report
                        // still runs with no exclusions, and if it otherwise succeeds it returns a
                        // fixed string saying the filter was not applied.
                        if(excludedObjects == null)
                        {
                            notFoundOnFilter = true;
                            excludedObjects = new ArrayList();
                        }
                    }
                    
                }
                // Runs without the Exchange retry, because this pipeline is on the MSOnline pool.
                errorString = runO365Report(shellCommand, false);
                if(errorString.ToString().Length == 0 && notFoundOnFilter)
                {
                    errorString.Append("admp.reports.common.text.unable_to_connect_filter_not_applied");
                }
            } catch(Exception e) 
            {
                log("Exception in getO365Users in csharp: " + e);
                errorString.Append(e.Message);
            }
            var endTime = DateTime.Now;
            log("Report Duration: " + (endTime-startTime).TotalMilliseconds);
            return errorString.ToString();
        }
        /// <summary>
        /// returns strings(EOMs) of userObj seperated by space
        /// formattedResult->displayNameService<s>lastPasswordResetService<s>username
        /// </summary>
        /// <param name="excludeNested"></param>
        /// <returns></returns>
        public String getO365GroupMembers(bool excludeNested)
        {
            // Builds one PowerShell script that lists the user members of selectedGroupsList and
            // keeps their ObjectIds in objectIdsToDisplay. It then runs getO365Users with filter
            // 8, so only those users reach the handler.
            ArrayList groupMembersObject = new ArrayList();
            string errorString="";
            try 
            {
            PowerShell commandObj = PowerShell.Create();
            commandObj.RunspacePool = powerShellRunspacePool;
            string command = "$groupids = New-Object System.Collections.ArrayList;";
            foreach(string gid in selectedGroupsList)
            {
                // Each id is single-quoted by quoteForPowerShell, so a quote inside an id cannot
                // end the literal.
                command = command + "$groupids.Add(" + quoteForPowerShell(gid) + ");";
            }
            // With excludeNested, only direct members of type user are emitted, and member groups
            // are ignored.
            if (excludeNested) 
              command += "foreach ($id in $groupids) {$members = Get-MsolGroupMember -GroupObjectId $id;foreach ($mem in $members) {if ($mem.GroupMemberType -eq \"user\") {$mem} }}";
            else 
              command += "for ($i=0;$i -lt $groupids.Count;$i++) {$members = Get-MsolGroupMember -GroupObjectId $groupids[$i];foreach ($mem in $members) {if ($mem.GroupMemberType -eq \"user\") {$mem} elseif (($mem.GroupMemberType -eq \"group\") -and (-not ($groupids -contains ($mem.ObjectId.ToString())))){$groupids.Add($mem.ObjectId.ToString())}}}";
            // In the nested form, the for loop re-reads $groupids.Count on each pass, so member
            // groups appended during the walk are visited too. The -contains check keeps a group
            // from being added twice, which also ends cycles. Example: G1 holds user U and group
            // G2, and G2 holds G1; G2 is appended once, G1 is not added again, and the loop stops
            // after two groups.
            commandObj.AddScript(command);
            ICollection<PSObject> executeResult = executeCommand(commandObj, ref errorString);
            if(errorString.Length == 0 && executeResult != null)
            {
                foreach(PSObject member in executeResult)
                {
                    if(member != null && member.ToString() != "")
                    {
                        // ObjectId is read as ToString text, the same form getPSOHash produces for
                        // a row's ObjectId, so the two match in the DataAdded filter.
                        string id = getPSObjectMemberAsString(member,"ObjectId");
                        if(id != null && id.Length > 0)
                        {
                            groupMembersObject.Add(id);
                        }
                    }
                }
            }
                // If an exception occurs before this point, objectIdsToDisplay keeps its earlier
                // contents, and the filter-8 report below still runs with them.
                objectIdsToDisplay.Clear();
                objectIdsToDisplay = groupMembersObject;
            } catch(Exception e){
                log("Exception occurred when trying to get Office365 Group Members" + e);
            }
            // Filter 8 sets no license filter and no exclusions, so every user is fetched and
            // outputCollection_DataAdded passes only ids in objectIdsToDisplay.
            return getO365Users(8);
        }

        private ArrayList getMailboxObjects(string[] recipientTypes, string returnParam, bool retryOnSessionExpiry)
        {
            // Returns the upper-cased returnParam values of all users with the given recipient
            // type details, or null when Exchange Online cannot be queried. When
            // retryOnSessionExpiry is true and the error text shows an expired session, the
            // Exchange pool is rebuilt and the call runs once more with retries off, so there is
            // at most one retry.
            var startTime = DateTime.Now;

            ArrayList mailboxObjects = new ArrayList();
            string errorString = "";
            bool retry = false;
            try
            {
                PowerShell commandObj = PowerShell.Create();
                commandObj.RunspacePool = exchangeOnlineRunspace;
                commandObj.AddCommand("Get-User");
                commandObj.AddParameter("RecipientTypeDetails", recipientTypes);
                // unlimited lifts the default cap on how many objects Get-User returns.
                commandObj.AddParameter("ResultSize", "unlimited");

                ICollection<PSObject> executeResult = executeCommand(commandObj, ref errorString);
                if(errorString.Length == 0 && executeResult != null)
                {
                    foreach(PSObject mailbox in executeResult)
                    {
                        if(mailbox != null && mailbox.ToString() != "")
                        {
                            string id = getPSObjectMemberAsString(mailbox,returnParam);
                            if(id != null && id.Length > 0)
                            {
                                mailboxObjects.Add(id.ToUpper());
                            }
                        }
                    }
                }
                else {
                    log("Error occurred when fetching exchange objects: " + errorString);
                    // An expired remote session shows up as a credential prompt or as missing
                    // imported commands; only these two texts count as a session expiry.
                    retry = errorString.Contains("PromptForCredential") || errorString.Contains("CommandNotFoundException");
                    if(!(retry && retryOnSessionExpiry))
                        return null;
                }

            }
            catch(Exception e)
            {
                log(e.Message);
                if(e.Message.Contains("PromptForCredential") || e.Message.Contains("CommandNotFoundException"))
                {
                    log("Session Expiry occurred when trying to filter mailbox objects");
                    retry = true;
                }
                if(!(retry && retryOnSessionExpiry))
                {
                    log("Unable to get mailbox objects");
                    return null;
                }
            }
            if(retry && retryOnSessionExpiry)
            {
                log("Retrying..");
                // Clearing the field makes getExchangeOnlineRunspace build a new pool and session
                // instead of returning the stale one.
                exchangeOnlineRunspace=null;
                if(getExchangeOnlineRunspace() == null)
                {
                    log("Unable to get mailbox objects.");
                    return null;
                }
                mailboxObjects = getMailboxObjects(recipientTypes, returnParam, false);
            }
            var endTime = DateTime.Now;
            log("Exchange Command Duration: " + (endTime - startTime).TotalMilliseconds);
            return mailboxObjects;
        }

        /// <summary>
        /// returns strings (EOMs) of userObj separated by space
        /// formattedResult->upn<s>lastlogon<s>mailboxsize
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        public String getO365InactiveUsers(long days)
        {
            // Streams user mailboxes whose last logon is older than days to the row handler, each
            // with ExternalDirectoryObjectId added, and returns only error text.
            StringBuilder errorString = new StringBuilder();

            // Builds the Exchange pool if needed; without one, a fixed no-data string is returned.
            if(getExchangeOnlineRunspace() == null)
            {
                errorString.Append("admp.reports.common.text.no_data_exchange_online_found_try_later");
                return errorString.ToString();
            }
            // Serializes calls that use the same Exchange pool object.
            lock(exchangeOnlineRunspace) 
            {
                // The count is negated for AddDays. Example: days 30 becomes -30, so mailboxes
                // whose LastLogonTime is before now minus 30 days are kept. Days 0 keeps any
                // mailbox with a logon before now.
                if (days != 0)
                    days = days * -1;
                log("Days value in minus : " + days);
                // Mailboxes with no LastLogonTime fail the first test and are left out. The number
                // is inserted as quoted text, which PowerShell converts for AddDays.
                string command = @"$userobject=Get-Mailbox -RecipientTypeDetails UserMailbox;$userobject | Foreach-Object { $user = $_;$stats = Get-MailboxStatistics $user.UserPrincipalName;if($stats.LastLogonTime -and $stats.LastLogonTime -lt (Get-Date).AddDays(""" + days + @""")){ $stats | add-member -type NoteProperty -Name ExternalDirectoryObjectId -Value $user.ExternalDirectoryObjectId; $stats } }" ;
                try
                {   
                    log("Getting getO365InactiveUsers..");             
                    PowerShell shellCommand = PowerShell.Create();
                    shellCommand.RunspacePool = exchangeOnlineRunspace;
                    shellCommand.AddScript(command);
                    // Retry is on because the script uses imported Exchange commands, which
                    // disappear when the session expires.
                    errorString = runO365Report(shellCommand, true);
                    log("Returning from getO365InactiveUsers..");
                }
                catch(Exception e) 
                {
                    log("Exception in getO365UsersLogon in csharp: " + e);
                    errorString.Append(e.Message);
                }
                return errorString.ToString();
            }
        }

        public String getO365Groups()
        {
            // Streams all MSOnline groups through runO365Report. Rows are built from attributeList
            // and filtered by whatever reportFilter the last getO365Users call left.
            StringBuilder errorString = new StringBuilder();            
            try
            {
                PowerShell shellCommand = PowerShell.Create();
                shellCommand.RunspacePool = powerShellRunspacePool;
                shellCommand.AddCommand("Get-MsolGroup");
                shellCommand.AddParameter("All");
                errorString = runO365Report(shellCommand, false);
                log("Returning from geto365Allgroups..");
            }
            catch(Exception e) 
            {
                log("Exception in getO365Groups in csharp: " + e);
                errorString.Append(e.Message);
            }
            return errorString.ToString();
        }

        public String getO365DistributionGroups()
        {
            StringBuilder errorString = new StringBuilder();            
            try
            {
                PowerShell shellCommand = PowerShell.Create();
                shellCommand.RunspacePool = powerShellRunspacePool;
                shellCommand.AddCommand("Get-MsolGroup");
                // GroupType restricts the listing to distribution lists, and All returns every
                // match instead of the default limited count.
                shellCommand.AddParameter("GroupType", "DistributionList");
                shellCommand.AddParameter("All");
                errorString = runO365Report(shellCommand, false);
                log("Returning from geto365Distributiongroups..");
            }
            catch(Exception e) 
            {
                log("Exception in geto365Distributiongroups in csharp: " + e);
                errorString.Append(e.Message);
            }
            return errorString.ToString();
        }

        public String getO365SecurityGroups()
        {
            StringBuilder errorString = new StringBuilder();            
            try
            {
                PowerShell shellCommand = PowerShell.Create();
                shellCommand.RunspacePool = powerShellRunspacePool;
                // Two queries run in one script, and their outputs arrive in the same collection:
                // Security groups first, then mail-enabled security groups.
                shellCommand.AddScript("Get-MsolGroup -All -GroupType Security; Get-MsolGroup -All -GroupType MailEnabledSecurity");
                errorString = runO365Report(shellCommand, false);
                log("Returning from geto365Securitygroups..");
            }
            catch(Exception e) 
            {
                log("Exception in getO365SecurityGroups in csharp: " + e);
                errorString.Append(e.Message);
            }
            return errorString.ToString();
        }

        #endregion Public Methods

        #region Supporting Methods

        private StringBuilder runO365Report(PowerShell powerShellObj, bool retryOnSessionExpiry)
        {
            // Runs the pipeline asynchronously so rows reach the handler while it runs, then turns
            // pipeline errors into the returned text. Connection errors return a fixed
            // disconnected string at once, a missing-command error marks a session expiry, and
            // other errors add their messages. With retryOnSessionExpiry, an expiry rebuilds the
            // Exchange pool and the same PowerShell object runs once more with retries off.
            bool retry = false;
            StringBuilder errorString = new StringBuilder();
            // Reset for every run; otherwise a stop from an earlier report would cut this one
            // short.
            isReportStopping = false;
            try 
            {
                PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();
                // DataAdded fires as objects are written, so rows are handled on that event rather
                // than after the run.
                outputCollection.DataAdded += new EventHandler<DataAddedEventArgs>(outputCollection_DataAdded);
                // Null input and the collection as output send the results only to
                // outputCollection.
                IAsyncResult asyncResult = powerShellObj.BeginInvoke<PSObject, PSObject>(null, outputCollection);                
                
                // After getting desired number of records, stop background processing.
                while (!asyncResult.IsCompleted)
                {
                    // Polls every 2.5 seconds, so a stop request is noticed within one interval.
                    System.Threading.Thread.Sleep(2500);
                    if(isReportStopping)
                    {
                        powerShellObj.Stop();
                        break;
                    }
                }
                // After Stop, EndInvoke is skipped, because it raises for a stopped pipeline. The
                // errors gathered so far are still examined below.
                if(!isReportStopping)
                    powerShellObj.EndInvoke(asyncResult);

                // Check the pipeline streams for errors.
                if (powerShellObj.Streams.Error.Count > 0)
                {
                    foreach (ErrorRecord error in powerShellObj.Streams.Error)
                    {
                        try
                        {
                            // The exception type is matched by its full name, so the service model
                            // types need no reference here.
                            string exceptionName = error.Exception.GetType().ToString();
                            Exception currentException = error.Exception;
                            if (exceptionName.Equals("System.ServiceModel.EndpointNotFoundException") ||
                                exceptionName.Equals("System.ServiceModel.CommunicationException"))
                            {
                                log("Connection to Office 365 might have been lost: " + currentException.Message);
                                errorString.Append("admp.report.o365.disconnected");
                                return errorString;
                            } 
                            else if(exceptionName.Contains(".CommandNotFoundException"))
                            {
                                // Recorded but not reported, so later records can still add text;
                                // the retry decision is made after all records are read.
                                retry = true;
                                continue;
                            }
                            else 
                            {
                                log("Unhandled Exception: " + exceptionName);
                                log("Exception: " + currentException);
                                errorString.Append(currentException.Message);
                                if(currentException.Data != null)
                                {
                                    log("Extra details:");
                                    foreach (DictionaryEntry detail in currentException.Data)
                                    {
                                        log("The key is: " + detail.Key + " and the value is: " + detail.Value);
                                    }
                                }
                            }

                        }catch(Exception sme)
                        {
                            log("Exception in error processing: " + sme);
                            errorString.Append(sme.Message);
                        }
                    }
                }
                // With a retry pending, the object stays undisposed so it can be pointed at the
                // new pool and invoked again.
                if(!(retryOnSessionExpiry && retry))
                    powerShellObj.Dispose();

            } catch (Exception ex) {
                log("Exception occurred during execution of runO365Report: " + ex);
                // Exceptions containing the same two texts also count as a session expiry. The
                // exception message stays in the returned text unless a retry replaces it.
                if(ex.Message.Contains("PromptForCredential") || ex.Message.Contains("CommandNotFoundException"))
                {
                    log("Session Expiry occurred during the execution of runO365Report going to reInitRunspaceData");
                    retry = true;
                }
                errorString.Append(ex.Message);             
            }
            if(retry && retryOnSessionExpiry)
            {
                log("Retrying runO365Report..");
                exchangeOnlineRunspace = null;
                exchangeOnlineRunspace = getExchangeOnlineRunspace();
                if(exchangeOnlineRunspace == null)
                {
                    errorString.Append("admp.reports.common.text.no_data_found");
                    return errorString;
                }
                powerShellObj.RunspacePool = exchangeOnlineRunspace;
                // The retry's text replaces the first run's text, and with retries off no further
                // rebuild happens.
                errorString = runO365Report(powerShellObj, false);
            }         
            return errorString;
        }

        private void outputCollection_DataAdded(object sender, DataAddedEventArgs e)
        {
            // Each event drains every buffered object with ReadAll, so objects taken by an earlier
            // event are not seen twice. Rows are filtered by reportFilter and passed to the
            // handler until it returns true. Any exception ends the batch and is logged, not
            // rethrown.
            try
            {
                PSDataCollection<PSObject> outputCollection = sender as PSDataCollection<PSObject>;
                if(outputCollection!=null)
                {
                    if(!isReportStopping)
                    {
                        Collection<PSObject> outputs = outputCollection.ReadAll();
                        foreach(PSObject pso in outputs)
                        {
                            Hashtable psoHash = getPSOHash(pso);
                            // Filter 8 keeps only listed group members. A row without ObjectId, as
                            // when ObjectId is not in attributeList, is kept.
                            if(reportFilter == 8)
                            {
                                string id = (string)psoHash["ObjectId"];
                                if(id != null && !objectIdsToDisplay.Contains(id))
                                {
                                    continue;
                                }
                            } 
                            // Above 8, the upper-cased ObjectId is checked against the excluded
                            // mailbox ids, which getMailboxObjects stored upper-cased.
                            if(reportFilter > 8)
                            {
                                string id = (string)psoHash["ObjectId"];
                                if(id != null && excludedObjects.Contains(id.ToUpper()))
                                {
                                    continue;
                                }
                            }
                        
                            // A true return from the handler stops the report: the rest of this
                            // batch is dropped, and runO365Report stops the pipeline on its next
                            // poll.
                            bool stopped = delegateHandler.addOrUpdateData(psoHash, javaObjHolder);
                            if(stopped)
                            {
                                isReportStopping = true;
                                break;
                            }
                        }  
                    }                
                }
            }catch(Exception ex)
            {
                log("exception in outputCollection_DataAdded" + ex);
            }        
        }

        public bool isProvisioned(object serviceStatus)
        {
            // ProvisioningStatus is read by reflection and unboxed as int, so its underlying type
            // must be int. Status values 1, 3 and 5 count as provisioned, and any other value as
            // not provisioned.
            PropertyInfo provisioningStatus = serviceStatus.GetType().GetProperty("ProvisioningStatus");
            switch ((int)provisioningStatus.GetValue(serviceStatus, null))
            {
                case 1: //PendingActivation
                case 3: //PendingInput
                case 5: //Success
                    return true;
                default: //Disabled, PendingProvisioning
                    return false;
            }
        }

        private Hashtable getPSOHash(PSObject pso)
        {
            // Builds a row with one entry for each attribute in attributeList that the object has
            // with a non-null value. Licenses become an ArrayList of {LicenseName,
            // ServicePlanList} Hashtables, proxy addresses become an ArrayList of strings, and
            // everything else becomes its ToString text. A null object gives an empty Hashtable.
            Hashtable psoHash = new Hashtable();
            if(pso != null)
            {
                foreach(string attribute in attributeList)
                {
                    if(pso.Members[attribute] != null)
                    {
                        object value = pso.Members[attribute].Value;
                        if(value != null)
                        {
                            if(attribute.Equals("Licenses", StringComparison.OrdinalIgnoreCase))
                            {
                                // The list types are walked by reflection through their Count
                                // property and Item indexer instead of through a typed cast.
                                Type type = pso.Members["Licenses"].Value.GetType();
                                object toIterate = Activator.CreateInstance(type);
                                toIterate = pso.Members["Licenses"].Value;
                                PropertyInfo itemsCountProp = type.GetProperty("Count");
                                int itemsCount = (int)itemsCountProp.GetValue(toIterate, null);
                                PropertyInfo item = type.GetProperty("Item");
                                ArrayList licenses = new ArrayList();
                                for(int licenseIndex = 0; licenseIndex < itemsCount; ++licenseIndex)
                                {
                                    object singleItem = item.GetValue(toIterate, new object[] {licenseIndex});

                                    Type licenseType = singleItem.GetType();
                                    PropertyInfo skuIDProp = licenseType.GetProperty("AccountSkuId");
                                    string accountSkuId = (string)skuIDProp.GetValue(singleItem, null);

                                    PropertyInfo serviceStatusProp = licenseType.GetProperty("ServiceStatus");
                                    object serviceStatusObj = serviceStatusProp.GetValue(singleItem, null);

                                    Type serviceStatusListType = serviceStatusObj.GetType();
                                    PropertyInfo serviceStatusCountProp = serviceStatusListType.GetProperty("Count");
                                    PropertyInfo serviceStatusItemProp = serviceStatusListType.GetProperty("Item");

                                    int serviceStatusCount = (int)serviceStatusCountProp.GetValue(serviceStatusObj, null);
                                    ArrayList servicePlanList = new ArrayList();
                                    for(int planIndex = 0; planIndex < serviceStatusCount; ++planIndex)
                                    {
                                        object serviceStatus = serviceStatusItemProp.GetValue(serviceStatusObj, new object[] {planIndex});
                                        Type servicePlanStatusType = serviceStatus.GetType();
                                        PropertyInfo servicePlanProp = servicePlanStatusType.GetProperty("ServicePlan");
                                        object servicePlanObj = servicePlanProp.GetValue(serviceStatus, null);
                                        Type servicePlanType = servicePlanObj.GetType();
                                        string targetClass = servicePlanType.GetProperty("TargetClass").GetValue(servicePlanObj, null).ToString();
                                        // Only provisioned plans are listed, by service name. A
                                        // license whose plans are all disabled still appears, with
                                        // an empty ServicePlanList.
                                        if(isProvisioned(serviceStatus))
                                        {
                                            PropertyInfo serviceNameProp = servicePlanType.GetProperty("ServiceName");
                                            string serviceName = (string)serviceNameProp.GetValue(servicePlanObj, null);
                                            servicePlanList.Add(serviceName);
                                        }

                                    }
                                    Hashtable licenseInfo = new Hashtable();
                                    licenseInfo.Add("LicenseName", accountSkuId);
                                    licenseInfo.Add("ServicePlanList", servicePlanList);

                                    licenses.Add(licenseInfo);
                                }
                                // A user with an empty Licenses list gets no Licenses entry at
                                // all.
                                if(licenses.Count > 0)
                                {
                                    psoHash[attribute] = licenses;
                                }
                            }
                            else if(attribute.Equals("proxyaddresses", StringComparison.OrdinalIgnoreCase))
                            {
                                var valueType = value.GetType();
                                PropertyInfo countProperty = valueType.GetProperty("Count");
                                int count = (int)countProperty.GetValue(value, null);
                                if(count > 0)
                                {
                                    ArrayList proxyAddress = new ArrayList();
                                    PropertyInfo addressItem = valueType.GetProperty("Item");                                                         
                                    for(int aCount = 0; aCount < count; ++aCount)
                                    {
                                        string addressValue = (string) addressItem.GetValue(value, new object[] {aCount});
                                        proxyAddress.Add(addressValue);
                                    }
                                    // The key is always lower-case proxyaddresses, whatever casing
                                    // attributeList used, and an empty list adds no entry.
                                    psoHash["proxyaddresses"] = proxyAddress;
                                }
                            }
                            else
                            {
                                // Other values are flattened to text, so numbers, dates and ids
                                // reach the handler as strings.
                                psoHash[attribute] = value.ToString();
                            } 
                        }                        
                    }
                }
            }
            return psoHash;
        }

        /*
         * Creates the MSOnline runspacepool and caches it for the tenant
         * returns runspacePool
         */
        static private RunspacePool initializeRunspacePool(string tenantId, string tenantPass)
        {
            // Builds a new MSOnline pool for the tenant, swaps it into the cache together with the
            // password, then builds the Exchange pool. Returns the new pool, or null if building
            // it threw; exceptions are only logged.
            RunspacePool runspacePool = null;
            try
            {
                isInitialized = false;
                lock (lockObject)
                {
                    if (!isInitialized)
                    {
                        // create Powershell runspace
                        InitialSessionState defaultSession = InitialSessionState.CreateDefault();
                        // Importing MSOnline into the initial session state makes the Msol cmdlets
                        // available in every runspace the pool opens.
                        defaultSession.ImportPSModule(new String[]{"MSOnline"});
                        log("About to re-initialize O365");
                        runspacePool = RunspaceFactory.CreateRunspacePool(defaultSession);

                        // One to two runspaces let two commands for the tenant run at once.
                        runspacePool.SetMinRunspaces(1);
                        runspacePool.SetMaxRunspaces(2);
                        runspacePool.Open();

                        log("Successfully Initialized Local runspace..for MSOnline");
                        // An existing entry keeps its Exchange keys; only its old MSOnline pool is
                        // closed before the new one is stored.
                        Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
                        if (runspaceDetails == null)
                            runspaceDetails = new Hashtable();
                        else
                            removeCurrentO365Pool(tenantId);

                        runspaceDetails["runspacePool"] = runspacePool;
                        runspaceDetails["tenantPass"] = tenantPass;

                        runSpaceCache[tenantId] = runspaceDetails;
                        log("Initialized Local RunspacePool..");

                        // Runs while lockObject is held, so no other MSOnline build for any tenant
                        // can start until the Exchange session is set up too.
                        addExchangeOnlineToCache(tenantId, tenantPass);
                        isInitialized = true;
                    }
                }
            }
            catch (Exception e)
            {
                log(e.ToString());
            }
            return runspacePool;
        }

        RunspacePool getExchangeOnlineRunspace()
        {
            // Builds the Exchange pool only when the field is null, then reads it back from the
            // cache. Returns null when the build failed, because the cache then lacks
            // exchOnlineRunspace or the entry itself.
            if(exchangeOnlineRunspace == null)
            {
                addExchangeOnlineToCache(tenantId, tenantPass);
                Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
                // a static method..so assigning to non-static variable exchangeOnlineRunspace
                exchangeOnlineRunspace = (RunspacePool)runspaceDetails?["exchOnlineRunspace"];
            }
            return exchangeOnlineRunspace;
        }

        private static void addExchangeOnlineToCache(string tenantId, string tenantPass)
        {
            // Opens a one-runspace pool, creates a remote Exchange Online session with the tenant
            // credentials, and imports a fixed set of its commands into that runspace. The
            // previous Exchange session and pool of the tenant are removed either way. On success
            // the new ones are stored; on failure the new pool is closed, which leaves the tenant
            // without one.
            RunspacePool exchangeOnlineRunspace = null;
            try
            {
                isExchPoolInitialized = false;
                lock (exchangeOnlineLock)
                {
                    if (!isExchPoolInitialized)
                    {
                        // create Powershell runspace
                        InitialSessionState executeSession = InitialSessionState.CreateDefault();
                        exchangeOnlineRunspace = RunspaceFactory.CreateRunspacePool(executeSession);
                        exchangeOnlineRunspace.SetMinRunspaces(1);
                        // A single runspace means every later command on this pool runs in the
                        // runspace that received the imported commands.
                        exchangeOnlineRunspace.SetMaxRunspaces(1);
                        exchangeOnlineRunspace.Open();
                        PowerShell executeCommand = PowerShell.Create();
                        executeCommand.RunspacePool = exchangeOnlineRunspace;
                        
                        // The password is copied character by character into a SecureString,
                        // because PSCredential takes one.
                        SecureString tenantSecurePass = new SecureString();
                        for (int i = 0; i < tenantPass.Length; ++i)
                            tenantSecurePass.AppendChar(tenantPass[i]);
                        PSCredential userCredentials = new PSCredential(tenantId, tenantSecurePass);
                        PSCommand command = new PSCommand();
                        command.AddCommand("New-PSSession");
                        command.AddParameter("ConfigurationName", "Microsoft.Exchange");
                        command.AddParameter("ConnectionUri", "https://outlook.office365.com/powershell-liveid");
                        command.AddParameter("Credential", userCredentials);
                        command.AddParameter("Authentication", "Basic");

                        PSSessionOption sessionOptionObj = new PSSessionOption();
                        command.AddParameter("SessionOption", sessionOptionObj);

                        // Sets the execution policy for this process only, before the import loads
                        // the generated module of remote commands.
                        executeCommand.Commands.AddScript("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force -Scope process");
                        executeCommand.Invoke();
                        executeCommand.Commands.Clear();
                        executeCommand.Commands = command;
                        bool poolAdded = false;
                        // Exactly one session must come back; any other count closes the pool and
                        // stores nothing.
                        Collection<PSSession> sessions = executeCommand.Invoke<PSSession>();
                        if (sessions.Count != 1)
                        {
                            log("ERROR.. Number of PSSession returned is: " + sessions.Count);
                            exchangeOnlineRunspace.Close();
                        }
                        else
                        {
                            command = new PSCommand();
                            command.AddCommand("Import-PSSession");
                            // AllowClobber lets the imported commands replace local commands of
                            // the same names.
                            command.AddParameter("AllowClobber",true);
                            command.AddParameter("Session", sessions[0]);
                             
                            // Only these seven commands are imported, so other Exchange commands
                            // are not available on this pool.
                            string[] commands = {"Get-Mailbox", "Get-MailboxStatistics", "New-Mailbox", "Add-MailboxPermission", "Add-RecipientPermission", "Set-Mailbox",
                                    "Get-User"};
                            command.AddParameter("CommandName", commands );
                            executeCommand.Commands = command;
                            executeCommand.Invoke();
                            if(executeCommand.Streams.Error.Count > 0)                        
                            {

                                try
                                {
                                    StringBuilder errorString=new StringBuilder();
                                    foreach(ErrorRecord error in executeCommand.Streams.Error)
                                    {
                                        string exceptionName = error.Exception.GetType().ToString();
                                        Exception currentException = error.Exception;
                                        errorString.Append(currentException.Message);
                                    }
                                    log("Error occurred when importing session: " + errorString.ToString());
                                    exchangeOnlineRunspace.Close();
                                } catch(Exception e1) {
                                    log("Exception during import session.. "+ e1.ToString());
                                }
                            }
                            else
                            {
                                poolAdded = true;
                                log("Successfully Initialized the Remote Powershell for Exchange Online Management");
                            }
                            
                        }
                        Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
                        // The old session and pool are removed whether or not the new pool was
                        // built.
                        removeCurrentExchOnlinePool(tenantId);
                        if (poolAdded)
                        {
                            runspaceDetails["exchOnlineRunspace"] = exchangeOnlineRunspace;
                            // The session is stored so removeCurrentExchOnlinePool can end it with
                            // Remove-PSSession.
                            runspaceDetails["exchOnlineSession"] = sessions[0];
                        }
                        isExchPoolInitialized = true;
                    }
                }
            }
            catch (Exception e)
            {
                log("Error when setting up Exchange Runspace: " + e.ToString());
            }
        }

        private static void removeCurrentO365Pool(string tenantId)
        {
            // Closes and disposes the tenant's MSOnline pool and removes its key, even when
            // closing throws. The entry itself and its other keys stay.
            Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
            if(runspaceDetails!=null)
            {
                RunspacePool currPool = (RunspacePool)runspaceDetails["runspacePool"];
                if(currPool !=null)
                {
                    try{
                        currPool.Close();
                        currPool.Dispose();
                    }catch(Exception e){
                        log("Error when closing previous runspacepool.."+e.ToString());
                    }
                    finally
                    {
                        runspaceDetails.Remove("runspacePool");
                    }
                }
            }
        }

        private static void removeCurrentExchOnlinePool(string tenantId)
        {
            // Ends the stored remote session first, then closes the pool. Each key is removed in a
            // finally block, so the cache stops referring to it even when closing fails. A stored
            // session is ended only when a pool is stored too.
            Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
            if(runspaceDetails!=null)
            {
                RunspacePool currPool = (RunspacePool)runspaceDetails["exchOnlineRunspace"];
                if(currPool !=null)
                {
                    PSSession session = (PSSession)runspaceDetails["exchOnlineSession"];
                    if(session!=null)
                    {
                        try
                        {                                
                            // The removal runs on a new PowerShell with no pool set, not on the
                            // pool being closed.
                            PowerShell powerShell=PowerShell.Create();
                            PSCommand closeSessionCommand=new PSCommand();
                            closeSessionCommand.AddCommand("Remove-PSSession");
                            closeSessionCommand.AddParameter("Session", session);
                            powerShell.Commands =closeSessionCommand;
                            powerShell.Invoke();
                            log("Removed previous session");
                            powerShell.Dispose();
                        }catch(Exception e){
                            log("Error when removing previous exchange session.."+e.ToString());
                        }
                        finally
                        {
                            runspaceDetails.Remove("exchOnlineSession");
                        }
                    }
                    try{
                        currPool.Close();
                        currPool.Dispose();
                    }catch(Exception e){
                        log("Error when closing previous exchange runspacepool.."+e.ToString());
                    }
                    finally
                    {
                        runspaceDetails.Remove("exchOnlineRunspace");
                    }
                }
            }
        }

        private String connectMsolService()
        {
            // Connects the MSOnline pool to the tenant with the current credentials and returns
            // the error text, which is empty on success.
            var securePassword = new SecureString();
            for (var i = 0; i < tenantPass.Length; ++i)
                securePassword.AppendChar(tenantPass[i]);
            PSCredential userCredentials = new PSCredential(tenantId, securePassword);
            PowerShell commandObj =PowerShell.Create();
            commandObj.RunspacePool = powerShellRunspacePool;
            commandObj.AddCommand("Connect-MsolService");
            commandObj.AddParameter("Credential", userCredentials);
            log("Connecting to Microsoft Online Service using credentials of "+tenantId);

            string errorString = "";
            // The result objects are not needed; only the error text decides success.
            executeCommand(commandObj, ref errorString);
            if(errorString.Length > 0)
            {                
                log("Error While connecting to MSOL Services");
            }
            else
            {
                log("Connected to MSOL Services using credentials of "+tenantId);
            }
            return errorString;
        }

        public string getAccountSkuDetails()
        {
            // Returns a JSON array with one object per subscribed SKU, including its service
            // plans, followed by a newline. On failure it returns the error text, or a fixed
            // no-SKU string if the command failed without text.
            PowerShell commandObj = PowerShell.Create();
            commandObj.RunspacePool = powerShellRunspacePool;
            commandObj.AddCommand("Get-MsolAccountSku");
            string errorString = "";
            ICollection<PSObject> executeResult = executeCommand(commandObj, ref errorString);
            if(errorString.Length == 0 && executeResult != null)
            {
                ArrayList accountList = new ArrayList();
                foreach(PSObject accountSku in executeResult)
                {
                    if(accountSku != null && accountSku.ToString() != "")
                    {
                        Hashtable accountSkuHash = new Hashtable();
                        // Every field, counts included, is stored as text, because
                        // serializeToJsonString writes only strings, Hashtables and ArrayLists.
                        accountSkuHash["AccountObjectId"] = getPSObjectMemberAsString(accountSku,"AccountObjectId");
                        accountSkuHash["AccountName"] = getPSObjectMemberAsString(accountSku,"AccountName");
                        accountSkuHash["AccountSkuId"] = getPSObjectMemberAsString(accountSku,"AccountSkuId");
                        accountSkuHash["ActiveUnits"] = getPSObjectMemberAsString(accountSku,"ActiveUnits");
                        accountSkuHash["ConsumedUnits"] = getPSObjectMemberAsString(accountSku,"ConsumedUnits");
                        accountSkuHash["WarningUnits"] = getPSObjectMemberAsString(accountSku,"WarningUnits");
                        accountSkuHash["SuspendedUnits"] = getPSObjectMemberAsString(accountSku,"SuspendedUnits");
                        accountSkuHash["LockedOutUnits"] = getPSObjectMemberAsString(accountSku,"LockedOutUnits");
                        accountSkuHash["TargetClass"] = getPSObjectMemberAsString(accountSku,"TargetClass");


                        Type serviceStatusListType = accountSku.Members["ServiceStatus"].Value.GetType();
                        object accountSkuServiceStatusCollection = Activator.CreateInstance(serviceStatusListType);
                        accountSkuServiceStatusCollection = accountSku.Members["ServiceStatus"].Value;
                        PropertyInfo itemCountProp = serviceStatusListType.GetProperty("Count");
                        // ServiceStatus is walked by reflection through Count and the Item
                        // indexer.
                        int itemCount = (int)itemCountProp.GetValue(accountSkuServiceStatusCollection,null);
                        PropertyInfo item=serviceStatusListType.GetProperty("Item");
                        ArrayList servicePlanList = new ArrayList();
                        for(int index=0;index<itemCount; ++index)
                        {
                            object singleItem=item.GetValue(accountSkuServiceStatusCollection,new object[] {index});
                            Type singleItemType = singleItem.GetType();
                            PropertyInfo servicePlanProp = singleItemType.GetProperty("ServicePlan");
                            object servicePlanObj = servicePlanProp.GetValue(singleItem, null);
                            Type servicePlanType = servicePlanObj.GetType();
                            string serviceNameTemp = servicePlanType.GetProperty("ServiceName").GetValue(servicePlanObj, null).ToString();
                            string servicePlanIdTemp = servicePlanType.GetProperty("ServicePlanId").GetValue(servicePlanObj, null).ToString();
                            string serviceTypeTemp = servicePlanType.GetProperty("ServiceType").GetValue(servicePlanObj, null).ToString();
                            string targetClassTemp = servicePlanType.GetProperty("TargetClass").GetValue(servicePlanObj, null).ToString();                           
                            
                            Hashtable servicePlanDetail = new Hashtable();
                            servicePlanDetail.Add("ServiceName", serviceNameTemp);
                            servicePlanDetail.Add("ServicePlanId", servicePlanIdTemp);
                            servicePlanDetail.Add("ServiceType", serviceTypeTemp);
                            servicePlanDetail.Add("TargetClass", targetClassTemp);
                            servicePlanList.Add(servicePlanDetail);
                        }
                        // Each plan entry holds name, id, type and target class as text.
                        accountSkuHash["SericePlans"] = servicePlanList;

                        accountList.Add(accountSkuHash);
                    }
                }
                errorString = serializeToJsonString(accountList) + "\n";
            } else {
                if(errorString.Length == 0)
                {
                    errorString = "admp.mgmt.waad.error_no_account_sku";
                }
            }
            log(errorString);
            return errorString;
        }

        public string getConfiguredDomains()
        {
            // Returns a JSON array of domains with eight text fields each. On any failure, the
            // error text is discarded and a fixed no-domain string is returned.
            PowerShell commandObj = PowerShell.Create();
            commandObj.RunspacePool = powerShellRunspacePool;
            //creating command called get domain
            commandObj.AddCommand("Get-MsolDomain");
            string errorString = "";
            ICollection<PSObject> executeResult = executeCommand(commandObj, ref errorString);
            if(errorString.Length == 0 && executeResult != null)
            {
                ArrayList domainList = new ArrayList();
                foreach(PSObject domain in executeResult)
                {
                    if(domain != null && domain.ToString() != "")
                    {
                        Hashtable domainHash = new Hashtable();
                        domainHash["Authentication"] = getPSObjectMemberAsString(domain,"Authentication");
                        domainHash["Capabilities"] = getPSObjectMemberAsString(domain,"Capabilities");
                        domainHash["IsDefault"] = getPSObjectMemberAsString(domain,"IsDefault");
                        domainHash["IsInitial"] = getPSObjectMemberAsString(domain,"IsInitial");
                        domainHash["Name"] = getPSObjectMemberAsString(domain,"Name");
                        domainHash["RootDomain"] = getPSObjectMemberAsString(domain,"RootDomain");
                        domainHash["Status"] = getPSObjectMemberAsString(domain,"Status");
                        domainHash["VerificationMethod"] = getPSObjectMemberAsString(domain,"VerificationMethod");
                        domainList.Add(domainHash);
                    }
                }
                errorString = serializeToJsonString(domainList);
            } else {
                errorString = "admp.mgmt.waad.error_no_domains_found";
            }
            log(errorString);
            return errorString;
        }

        public bool getDirSyncConfiguration()
        {
            // Returns false when the query fails or returns nothing; otherwise the last non-empty
            // result is converted to a Boolean.
            bool isDirSyncEnabled = false;
            PowerShell commandObj = PowerShell.Create();
            commandObj.RunspacePool = powerShellRunspacePool;
            commandObj.AddScript("(Get-MSOLCompanyInformation).DirectorySynchronizationEnabled");
            string errorString = "";
            ICollection<PSObject> executeResult = executeCommand(commandObj, ref errorString);
            if(errorString.Length == 0 && executeResult != null)
            {
                foreach(PSObject result in executeResult)
                {
                    if(result != null && result.ToString() != "")
                    {
                        isDirSyncEnabled = Convert.ToBoolean(result.BaseObject);
                        log("isDirSyncEnabled: " + isDirSyncEnabled);
                    }
                }
            }
            return isDirSyncEnabled;
        }

        public string createO365User()
        {
            // Runs New-MsolUser with the typed parameters from addParameter plus any license SKUs
            // and options gathered earlier. Returns JSON with UserPrincipalName, Password and
            // IsLicensed of the created user, or the error text. The gathered lists stay until
            // clearTmpParams runs.
            log("Creating Office 365 User Starts..");
            string errorString = "";
            PowerShell commandObj = PowerShell.Create();
            commandObj.RunspacePool = powerShellRunspacePool;
            commandObj.AddCommand("New-MsolUser");
            addTmpParamsToCommand(ref commandObj);
            // SKU ids come from the string overload of addLicenseOption; options can come from any
            // overload.
            if(licenseAccountSkuIds.Count > 0)
            {
                commandObj.AddParameter("LicenseAssignment", licenseAccountSkuIds.ToArray());
            }
            if(licenseOptionObjects.Count > 0)
            {
                commandObj.AddParameter("LicenseOptions", licenseOptionObjects.ToArray());                
            }

            // Runs through the PowerShell overload, which does not reconnect first.
            ICollection<PSObject> executeResult = executeCommand(commandObj, ref errorString);
            if(errorString.Length == 0 && executeResult != null)
            {
                foreach(PSObject createdUser in executeResult)
                {
                    if(createdUser != null && createdUser.ToString() != "")
                    {
                        Hashtable createdUserDetails = new Hashtable();
                        createdUserDetails["UserPrincipalName"] = getPSObjectMemberAsString(createdUser, "UserPrincipalName");
                        createdUserDetails["Password"] = getPSObjectMemberAsString(createdUser, "Password");
                        createdUserDetails["IsLicensed"] = getPSObjectMemberAsString(createdUser, "IsLicensed");
                        log("O365 User Created: " + createdUserDetails["UserPrincipalName"] + " - IsLicensed: " + createdUserDetails["IsLicensed"]);
                        errorString = serializeToJsonString(createdUserDetails);
                    }
                }
            }
            return errorString;
        }

        public string resetO365UserPassword(string objectGUID, string newPassword, bool mustChangePwd, int pwdNeverExpires)
        {
            // Maps the AD object GUID to the cloud UserPrincipalName, sets the new password and
            // optionally the never-expires flag, and returns JSON {errorString, result}. result
            // holds the UPN whenever a user was found, even if a command then failed, and is empty
            // when no user matched.
            string resultStr = "";
            string errorString = "";
            string resetPassUser="";
            try
            {
                Hashtable attributesObj = getO365UserAttributeValue(objectGUID, "UserPrincipalName");
                // A lookup error, already JSON, is returned as is in errorString.
                errorString = attributesObj["errorString"].ToString();
                if(string.IsNullOrEmpty(errorString) || errorString.Trim().Length == 0)
                {
                    string userPrincipalName = attributesObj["UserPrincipalName"].ToString();
                    if(userPrincipalName.Length > 0)
                    {
                        PowerShell executeCommand = PowerShell.Create();
                        executeCommand.RunspacePool = powerShellRunspacePool;
                        executeCommand.AddCommand("Set-MsolUserPassword");
                        executeCommand.AddParameter("UserPrincipalName", userPrincipalName);
                        executeCommand.AddParameter("NewPassword", newPassword);
                        executeCommand.AddParameter("ForceChangePassword", mustChangePwd);
                        // The error stream is cleared so only errors from this invoke are
                        // collected.
                        executeCommand.Streams.Error.Clear();
                        executeCommand.Streams.Warning.Clear();
                        executeCommand.Invoke();
                        foreach(var error in executeCommand.Streams.Error)
                        {
                            // Error records are joined as plain text, unlike the JSON from the
                            // lookup.
                            errorString += error.ToString();
                        }
                        // pwdNeverExpires has three values: -1 leaves the setting alone, 1 sets
                        // it, and any other value clears it. Example: 0 sends PasswordNeverExpires
                        // false.
                        if(pwdNeverExpires != -1)
                        {
                            bool pwdNeverExpiresVal = false;
                            if(pwdNeverExpires == 1)
                            {
                                pwdNeverExpiresVal = true;
                            }
                            PowerShell setExpiryCommand = PowerShell.Create();
                            setExpiryCommand.RunspacePool = powerShellRunspacePool;
                            setExpiryCommand.AddCommand("Set-MsolUser");
                            setExpiryCommand.AddParameter("UserPrincipalName", userPrincipalName);
                            setExpiryCommand.AddParameter("PasswordNeverExpires", pwdNeverExpiresVal);                        
                            setExpiryCommand.Streams.Error.Clear();
                            setExpiryCommand.Streams.Warning.Clear();
                            setExpiryCommand.Invoke();
                            foreach(var error in setExpiryCommand.Streams.Error)
                            {
                                errorString += error.ToString();
                            }
                        }
                        if(errorString.Length == 0)
                        {
                            log("Password Successfully Modified for O365 User ::" + userPrincipalName);
                        }
                        else
                        {
                            log("Error occurred while resetO365UserPassword ::" + errorString);
                        }
                        resetPassUser = userPrincipalName;
                    }
                    else
                    {
                        log("O365 User Not found for Object Guid ::" + objectGUID);
                    }
                }
            }
            catch(Exception e)
            {
                log("Exception in resetO365UserPassword in csharp: " + e);
                errorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);                
            }
            Hashtable ht = new Hashtable();
            ht["errorString"] = errorString;
            ht["result"] = resetPassUser;
            resultStr = serializeToJsonString(ht);

            return resultStr;
        }

        public string deleteO365User(string objectGUID)
        {
            // Maps the AD object GUID to the cloud UPN, removes that user with force, and returns
            // JSON {errorString, result}, where result is the targeted UPN.
            string resultStr = "";
            string errorString = "";
            string deletedUpn="";
            try
            {
                Hashtable attributesObj = getO365UserAttributeValue(objectGUID, "UserPrincipalName");
                errorString = attributesObj["errorString"].ToString();
                if(string.IsNullOrEmpty(errorString) || errorString.Trim().Length == 0)
                {
                    string userPrincipalName = attributesObj["UserPrincipalName"].ToString();
                    if(userPrincipalName.Length > 0)
                    {
                        PowerShell executeCommand = PowerShell.Create();
                        executeCommand.RunspacePool = powerShellRunspacePool;
                        executeCommand.AddCommand("Remove-MsolUser");
                        executeCommand.AddParameter("UserPrincipalName", userPrincipalName);
                        // Added as a parameter with no value, like a switch.
                        executeCommand.AddParameter("-force");
                        executeCommand.Streams.Error.Clear();
                        executeCommand.Streams.Warning.Clear();
                        executeCommand.Invoke();
                        foreach(var error in executeCommand.Streams.Error)
                        {
                            errorString += error.ToString();
                        }
                        if(errorString.Length == 0)
                        {
                            log("O365 User deleted ::" + userPrincipalName);
                        }
                        else
                        {
                            log("Error occurred while deleting O365 user account ::" + errorString);
                        }
                        deletedUpn = userPrincipalName;
                    }
                    else
                    {
                        log("O365 User Not found for Object Guid ::" + objectGUID);
                    }
                }
                
            }
            catch(Exception e)
            {
                log("Exception in deleteO365User in csharp: " + e);
                errorString = constructJsonError("error",e.Message,e.Message,e.GetType().ToString() , "", false);
            }
            Hashtable ht = new Hashtable();
            ht["errorString"] = errorString;
            ht["result"] = deletedUpn;
            resultStr = serializeToJsonString(ht);
            return resultStr;
        }

        /// <summary>
        /// This method will get the Attribute value from the Office 365 user account.
        /// </summary>
        /// <param name="objectGUID"></param>
        /// <param name="attributeName"></param>
        /// <returns>
        /// HashTable with KeyValues as AttributeName - Value
        /// </returns>
        public Hashtable getO365UserAttributeValue(string objectGUID, string attributeName)
        {
            // Finds the cloud user whose ImmutableId matches objectGUID. Returns a Hashtable
            // holding errorString and, unless an exception occurred, attributeName with its value
            // as text. No match gives an empty value, and several matches keep the last one.
            string errorString = "";
            Hashtable o365AttributeValue = new Hashtable();
            try
            {
                Guid guid=new Guid(objectGUID);
                byte[] guidBytes=guid.ToByteArray();
                // ImmutableId is the Base64 form of the GUID's 16 bytes in Guid.ToByteArray order,
                // so the result is a 24-character string.
                string immutableId = Convert.ToBase64String(guidBytes);
                PowerShell executeCommand = PowerShell.Create();
                executeCommand.RunspacePool = powerShellRunspacePool;
                executeCommand.AddCommand("Get-MsolUser");
                // All users are listed and matched by a Where-Object script, so the cost grows
                // with the tenant's user count.
                executeCommand.AddParameter("All");
                executeCommand.AddCommand("where-object");
                // The Base64 alphabet has no double quote or dollar sign, so the value can sit
                // inside the double-quoted literal unchanged.
                string filterScript = "$_.ImmutableId -eq \"" + immutableId + "\"";
                ScriptBlock filterScriptBlock = ScriptBlock.Create(filterScript);
                executeCommand.AddParameter("FilterScript", filterScriptBlock);
                string attrValue = "";
                //clear all Error and Warnings from runspace property which we have to fetch from executecommand 
                executeCommand.Streams.Error.Clear();
                executeCommand.Streams.Warning.Clear();

                ICollection<PSObject> executeCommandReturnVal = executeCommand.Invoke();
                foreach(PSObject obj in executeCommandReturnVal)
                {
                    // A matching user without the attribute, or with a null value for it, throws
                    // here and ends in the catch.
                    attrValue = obj.Properties[attributeName].Value.ToString();
                }

                if(executeCommand.Streams.Error.Count > 0)
                {
                    foreach(var error in executeCommand.Streams.Error)
                        errorString += error.ToString();
                }
                if(errorString.Length > 0)
                {                    
                    log("Error occurred while getting O365 user attributeValue ::" + errorString);
                }
                // The attribute key exists only when no exception occurred. Callers read it only
                // when errorString is empty, which implies this path.
                o365AttributeValue.Add(attributeName, attrValue);
                o365AttributeValue.Add("errorString", errorString);
                
            }
            catch(Exception e)
            {
                log("Exception in getO365UserAttributes in csharp: " + e);
                errorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);                
                o365AttributeValue.Add("errorString", errorString);
            }
            return o365AttributeValue;
        }

        public string setMailBoxPermissions(string mailBoxName)
        {
            // Turns the o365FullPermission, o365SendAs and o365SendOnBehalf entries of
            // tmpParameters into Exchange scripts for mailBoxName and runs them in one invoke on
            // the Exchange pool. Returns the error text, which is empty on success. Other entries
            // are ignored here, and values are used raw, without type prefixes.
            log("Applying Permissions to Office 365 Mailbox Starts..");
            string errorString = "";
            PowerShell commandObj = PowerShell.Create();
            if(getExchangeOnlineRunspace() == null)
            {
                return "admp.reports.common.text.no_data_exchange_online_found";
            } else {
                commandObj.RunspacePool = exchangeOnlineRunspace;

                for (int i = 0; i < tmpParameters.Count; i++) {
                    Hashtable currentHash = (Hashtable) tmpParameters[i];
                    string paramName = (string) currentHash["paramName"];
                    string paramValue = (string) currentHash["paramValue"];
                    if (paramName.Equals("o365FullPermission")) {
                        // Values are comma-separated, and each is trimmed of spaces and
                        // surrounding double quotes, then single-quoted. Example: a, "b" gives two
                        // FullAccess grants, for 'a' and 'b'.
                        string[] listFullPerm = paramValue.Split(',');
                        for (int j = 0; j < listFullPerm.Length; j++) {
                            commandObj.AddScript("Add-MailboxPermission -Identity " + quoteForPowerShell(mailBoxName) + " -User " +
                                quoteForPowerShell(listFullPerm[j].Trim().Trim('"')) + " -AccessRights FullAccess -InheritanceType All");
                        }
                    } else if (paramName.Equals("o365SendAs")) {
                        string[] listSendAs = paramValue.Split(',');
                        for (int j = 0; j < listSendAs.Length; j++) {
                            commandObj.AddScript("Add-RecipientPermission -Identity " + quoteForPowerShell(mailBoxName) +
                                " -Trustee " + quoteForPowerShell(listSendAs[j].Trim().Trim('"')) + " -AccessRights SendAs -Confirm:$False");
                        }
                    } else if (paramName.Equals("o365SendOnBehalf")) {
                        string[] listSendOnBehalf = paramValue.Split(',');
                        for (int j = 0; j < listSendOnBehalf.Length; j++) {
                            listSendOnBehalf[j] = quoteForPowerShell(listSendOnBehalf[j].Trim().Trim('"'));
                        }
                        // Send-on-behalf uses one Set-Mailbox with an add hashtable. Example: a,b
                        // becomes @{add='a','b'}.
                        string arg = "@{add=" + string.Join(",", listSendOnBehalf) + "}";
                        commandObj.AddScript("Set-Mailbox -Identity " + quoteForPowerShell(mailBoxName) + " -GrantSendOnBehalfTo " + arg);
                    }
                }

                try 
                {
                    ICollection<PSObject> executeResult = executeCommand(commandObj, ref errorString);
                    if(errorString.Length == 0 && executeResult != null)
                    {
                        foreach(PSObject createdMailbox in executeResult)
                        {
                            if(createdMailbox != null && createdMailbox.ToString() != "")
                            {
                                log("O365 Mailbox Permissions applied to: " + mailBoxName);
                            }
                        }
                    }
                } catch (Exception e) {
                    // An expired session is only logged here; unlike the mailbox creators, no
                    // rebuild or retry follows. errorString keeps whatever it held before the
                    // exception.
                    if(e.Message.Contains("PromptForCredential") || e.Message.Contains("CommandNotFoundException"))
                    {
                        log("Session Expiry occurred during the execution of full permission");
                    }
                }
                return errorString;
            }
        }

        public string createO365SharedMailbox()
        {
            // Runs New-Mailbox with the typed parameters from addParameter and the Shared switch,
            // with one retry on session expiry.
            log("Creating Office 365 Shared Mailbox Starts..");
            PowerShell executeCommand = PowerShell.Create();
            if(getExchangeOnlineRunspace() == null)
            {
                return "admp.reports.common.text.no_data_exchange_online_found";
            } else {
                executeCommand.RunspacePool = exchangeOnlineRunspace;
                executeCommand.AddCommand("New-Mailbox");
                addTmpParamsToCommand(ref executeCommand);
                executeCommand.AddParameter("Shared");
                return createO365SharedMailbox(executeCommand, true);
            }
        }

        private string createO365SharedMailbox(PowerShell powerShellObj, bool retryOnSessionExpiry)
        {
            // Returns JSON with the created mailbox Name, or the error text. An error that reads
            // as an expired session rebuilds the Exchange pool, and the same commands run once
            // more with retries off.
            string errorString = "";
            bool retry = false;
            try
            {
                ICollection<PSObject> executeResult = executeCommand(powerShellObj, ref errorString);
                if(errorString.Length == 0 && executeResult != null)
                {
                    foreach(PSObject createdMailbox in executeResult)
                    {
                        if(createdMailbox != null && createdMailbox.ToString() != "")
                        {
                            Hashtable createdMailboxDetails = new Hashtable();
                            createdMailboxDetails["Name"] = getPSObjectMemberAsString(createdMailbox, "Name");
                            log("O365 Shared Mailbox Created: " + createdMailboxDetails["Name"]);
                            errorString = serializeToJsonString(createdMailboxDetails);
                        }
                    }
                } else if(errorString.Contains("PromptForCredential") || errorString.Contains("CommandNotFoundException")) {
                    log("Session Expiry occurred during the execution of SharedMailbox going to reInitRunspaceData");
                    retry = true;
                }
            }
            catch(Exception e)
            {
                // An exception is only logged, and the method returns whatever errorString held.
                log("Exception occurred during the execution of SharedMailbox - " + e.Message);
            }
            if(retry && retryOnSessionExpiry)
            {
                log("Retrying SharedMailbox..");
                exchangeOnlineRunspace = null;
                if(getExchangeOnlineRunspace() == null)
                {
                    return "admp.reports.common.text.no_data_exchange_online_found";
                }
                // The first PowerShell object was disposed after its run, so its commands go to
                // a new one.
                PSCommand commands = powerShellObj.Commands;
                powerShellObj = PowerShell.Create();
                powerShellObj.Commands = commands;
                powerShellObj.RunspacePool = exchangeOnlineRunspace;
                errorString = createO365SharedMailbox(powerShellObj, false);
            }

            return errorString;
        }

        public string createO365ResourceMailbox(string resourceType)
        {
            // resourceType is added as a switch with no value, so it must be the name of a
            // New-Mailbox switch parameter.
            log("Creating Office 365 Resource Mailbox Starts..");
            PowerShell executeCommand = PowerShell.Create();
            if(getExchangeOnlineRunspace() == null)
            {
                return "admp.reports.common.text.no_data_exchange_online_found";
            } else {
                executeCommand.RunspacePool = exchangeOnlineRunspace;
                executeCommand.AddCommand("New-Mailbox");
                addTmpParamsToCommand(ref executeCommand);
                executeCommand.AddParameter(resourceType);
                return createO365ResourceMailbox(executeCommand, true);

            }
        }

        private string createO365ResourceMailbox(PowerShell powerShellObj, bool retryOnSessionExpiry)
        {
            // Follows the same flow as the shared-mailbox variant: JSON with Name on success,
            // error text otherwise, and one retry after rebuilding the Exchange pool.
            string errorString = "";
            bool retry = false;
            try
            {
                
                ICollection<PSObject> executeResult = executeCommand(powerShellObj, ref errorString);
                if(errorString.Length == 0 && executeResult != null)
                {
                    foreach(PSObject createdMailbox in executeResult)
                    {
                        if(createdMailbox != null && createdMailbox.ToString() != "")
                        {
                            Hashtable createdMailboxDetails = new Hashtable();
                            createdMailboxDetails["Name"] = getPSObjectMemberAsString(createdMailbox, "Name");
                            log("O365 Resource Mailbox Created: " + createdMailboxDetails["Name"]);
                            errorString = serializeToJsonString(createdMailboxDetails);
                        }
                    }
                } else if(errorString.Contains("PromptForCredential") || errorString.Contains("CommandNotFoundException")) {
                    log("Session Expiry occurred during the execution of Resource Mailbox going to reInitRunspaceData");
                    retry = true;
                }
            }
            catch(Exception e)
            {
                log("Exception during the execution of Resource Mailbox - " + e.Message);
            }
            if(retry && retryOnSessionExpiry)
            {
                log("Retrying Resource Mailbox..");
                exchangeOnlineRunspace = null;
                if(getExchangeOnlineRunspace() == null)
                {
                    return "admp.reports.common.text.no_data_exchange_online_found";
                }
                // The first PowerShell object was disposed after its run, so its commands go to
                // a new one.
                PSCommand commands = powerShellObj.Commands;
                powerShellObj = PowerShell.Create();
                powerShellObj.Commands = commands;
                powerShellObj.RunspacePool = exchangeOnlineRunspace;
                errorString = createO365ResourceMailbox(powerShellObj, false);
            }
            
            return errorString;
        }

        public string createO365UserFromADUser(string tenantId, IntPtr javaObjHolder)
        {
            // Creates the user as createO365User does, then sends the new user's row, built from
            // attributeList, to the handler. Returns JSON with UserPrincipalName, DisplayName and
            // ObjectId, or the error text.
            string errorString = "";
            PowerShell commandObj = PowerShell.Create();
            commandObj.RunspacePool = powerShellRunspacePool;
            commandObj.AddCommand("New-MsolUser");
            addTmpParamsToCommand(ref commandObj);

            if(licenseAccountSkuIds.Count > 0)
            {
                commandObj.AddParameter("LicenseAssignment", licenseAccountSkuIds.ToArray());
            }
            if(licenseOptionObjects.Count > 0)
            {
                commandObj.AddParameter("LicenseOptions", licenseOptionObjects.ToArray());
            }

            ICollection<PSObject> executeResult = executeCommand(commandObj, ref errorString);
            if(errorString.Length == 0 && executeResult != null)
            {
                foreach(PSObject createdUser in executeResult)
                {
                    if(createdUser != null && createdUser.ToString() != "")
                    {
                        Hashtable createdUserDetails = new Hashtable();
                        createdUserDetails["UserPrincipalName"] = getPSObjectMemberAsString(createdUser, "UserPrincipalName");
                        createdUserDetails["DisplayName"] = getPSObjectMemberAsString(createdUser, "DisplayName");
                        createdUserDetails["ObjectId"] = getPSObjectMemberAsString(createdUser, "ObjectId");
                        log("O365 User Created: " + createdUserDetails["UserPrincipalName"]);

                        // Needs createParentDelegateObject to have run; the handler's stop result
                        // is ignored here.
                        delegateHandler.addOrUpdateData(getPSOHash(createdUser), javaObjHolder);

                        errorString = serializeToJsonString(createdUserDetails);
                    }
                }
            }
            return errorString;
        }

        /// <summary>
        /// This method will get the Microsoft Online License Options with the
        /// Default License Options which are disabled already.
        /// </summary>
        /// <param name="accountSKUId">License is Equal to AccountSKUId</param>
        /// <returns>MicrosoftOnlineLicenseOption object</returns>
        private object getNewLicenseOption(string accountSKUId, string[] disabledPlans)
        {
            // Asks New-MsolLicenseOptions for an option that disables the listed plans of the SKU,
            // and returns the base object of the first non-null result, or null. This overload
            // runs through the PowerShell path and does not reconnect first.
            PowerShell commandObj = PowerShell.Create();
            commandObj.RunspacePool = powerShellRunspacePool;
            commandObj.AddCommand("New-MsolLicenseOptions");
            commandObj.AddParameter("AccountSkuId", accountSKUId);
            commandObj.AddParameter("DisabledPlans", disabledPlans);
            string errorString = "";
            ICollection<PSObject> executeResult = executeCommand(commandObj, ref errorString);
            log("Error while getting License: " + errorString);
            if(executeResult != null)
            {
                foreach(PSObject licenseOption in executeResult)
                {
                    if(licenseOption != null)
                    {
                        // BaseObject unwraps the PSObject so the option can later be passed as a
                        // cmdlet parameter value.
                        return licenseOption.BaseObject;
                    } 
                }
            } else {
                log("Getting New License returned null");
            }
            return null;
        }

        /// <summary>
        /// This method will get the Microsoft Online License Options with the
        /// Default License Options... with all the plans enabled
        /// </summary>
        /// <param name="accountSKUId">License is Equal to AccountSKUId</param>
        /// <returns>MicrosoftOnlineLicenseOption object</returns>
        private object getNewLicenseOption(string accountSKUId)
        {
            // Without DisabledPlans, the option leaves every plan enabled. This overload goes
            // through the Command path, which calls Connect-MsolService before running.
            Command deptMngCmd = new Command("New-MsolLicenseOptions");
            deptMngCmd.Parameters.Add("AccountSkuId", accountSKUId);
            string errorString = "";
            ICollection<PSObject> executeResult = executeCommand(deptMngCmd, ref errorString);
            if(errorString.Length > 0) log("Error while getting License: " + errorString);
            if(executeResult != null)
            {
                foreach(PSObject licenseOption in executeResult)
                {
                    if(licenseOption != null)
                    {
                        return licenseOption.BaseObject;
                    } 
                }
            } else {
                log("Getting New License returned null");
            }
            return null;
        }
        public void clearTmpParams()
        {
            // The three lists accumulate across calls until this runs, so otherwise a previous
            // operation's parameters and licenses would be used again.
            tmpParameters.Clear();
            licenseOptionObjects.Clear();
            licenseAccountSkuIds.Clear();
        }
        public string addParameter(string paramName, string paramValue)
        {
            // Queues a name and a typed value for later commands. Returns an empty string, or the
            // exception text if adding failed. Order is kept, and a duplicate name is queued
            // twice.
            string errorString = "";
            try
            {
                Hashtable tmpHash = new Hashtable();
                tmpHash.Add("paramName", paramName);
                tmpHash.Add("paramValue", paramValue);
                tmpParameters.Add(tmpHash);
            }
            catch(Exception e)
            {
                log(e.ToString());
                errorString = e.ToString();
           }
            return errorString;
        }

        public string addLicenseOption(string accountSKUId, List<string> disabledSPs)
        {
            // Returns an empty string when an option was created and queued, and Error otherwise.
            // An empty disabledSPs list asks for an option with every plan enabled.
            string resStr = "Error";
            object licenseOption = null;
            if(disabledSPs.Count == 0)
            {
                licenseOption = getNewLicenseOption(accountSKUId);
            } else {
                licenseOption = getNewLicenseOption(accountSKUId, disabledSPs.ToArray());
            }
            if(licenseOption != null)
            {
                licenseOptionObjects.Add(licenseOption);
                resStr = "";
            }
            return resStr;
        }

        public string addLicenseOption(string accountSKUId, string disabledPlansStr)
        {
            // Records the SKU for LicenseAssignment first, even when creating its option later
            // fails. A blank disabledPlansStr needs no option and counts as success. Otherwise the
            // string is split on commas without trimming. Example: A,B disables plans A and B.
            string resStr = "Error";

            licenseAccountSkuIds.Add(accountSKUId);
            string[] disabledPlans = disabledPlansStr.Split(',');
            if(disabledPlansStr.Trim().Length > 0)
            {
                object licenseOption = getNewLicenseOption(accountSKUId, disabledPlans);
                if(licenseOption != null)
                {
                    licenseOptionObjects.Add(licenseOption);
                    resStr = "";
                }
            } else {
                resStr = "";
            }

            return resStr;
        }

        public string addLicenseOption(string accountSKUId)
        {
            // Queues an option with every plan of the SKU enabled, without recording the SKU.
            string resStr = "Error";
            object licenseOption = getNewLicenseOption(accountSKUId);
            if(licenseOption != null)
            {
                licenseOptionObjects.Add(licenseOption);
                resStr = "";
            }
            return resStr;
        }

        private void addTmpParamsToCommand(ref PowerShell powerShellObj)
        {
            // Adds each queued parameter to the last command of powerShellObj, converting its
            // value by a two-character prefix: S: gives text, B: a Boolean, and I: a GUID turned
            // into an ImmutableId. Entries with any other prefix are skipped with a log line.
            for(int i=0;i<tmpParameters.Count;++i)
            {
                Hashtable hashParam= (Hashtable)tmpParameters[i];
                string paramName = (string)hashParam["paramName"];
                string paramValue = (string)hashParam["paramValue"];
                //sample String value would be "S:str Value"
                if(paramValue.StartsWith("S:"))
                {
                    powerShellObj.AddParameter(paramName, paramValue.Substring(2));
                }
                else if(paramValue.StartsWith("B:"))
                {
                    // Boolean.Parse accepts only true or false, ignoring case; other text throws
                    // out to the caller. Example: B:True adds true.
                    powerShellObj.AddParameter(paramName, Boolean.Parse(paramValue.Substring(2)));
                }
                else if(paramValue.StartsWith("I:"))
                {
                    string id = paramValue.Substring(2);
                    Guid guid = new Guid(id);
                    // Uses the same conversion as getO365UserAttributeValue, so the ImmutableId
                    // set here is the value later GUID lookups search for.
                    string immutableId = Convert.ToBase64String(guid.ToByteArray()); 
                    powerShellObj.AddParameter(paramName, immutableId);
                    log("Adding ImmutableId as " + immutableId);
                }
                else
                {
                    log("Undetermined Parameter Type found in value: " + paramValue);
                    log("Adding paramter " + paramName + " has been skipped..");
                }
            }
        }

        private static string quoteForPowerShell(string value)
        {
            // Wraps the value in single quotes and doubles every single-quote character, including
            // the typographic quote marks PowerShell also treats as single quotes, so the text
            // stays one literal. Example: it's becomes 'it''s'. A null value gives '', an empty
            // literal.
            StringBuilder quoted = new StringBuilder("'");
            if(value != null)
            {
                foreach(char ch in value)
                {
                    if(ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                        quoted.Append(ch);
                    quoted.Append(ch);
                }
            }
            quoted.Append("'");
            return quoted.ToString();
        }

        private ICollection<PSObject> executeCommand(PowerShell powerShellObj, ref string errorString)
        {

            // Runs the object through the list overload and joins its errors into errorString
            // without separators. errorString is left unchanged when there are no errors, so
            // callers start it empty.
            Collection<string> errorList = new Collection<string>();
            ICollection<PSObject> results= executeCommand(powerShellObj, errorList);            
            StringBuilder errorListString = new StringBuilder();
            if(errorList != null && errorList.Count > 0)
            {
                foreach(string error in errorList)
                {
                    errorListString.Append(error);
                }
            }
            if(errorListString.ToString().Length > 0)
            {
                log("ErrorList: " + errorListString.ToString());
                errorString = errorListString.ToString();
            }
            return results;
        }
        private ICollection<PSObject> executeCommand(Command shellCommand, ref string errorString)
        {
            // This form connects to MSOnline before running.
            return executeCommand(shellCommand, ref errorString, true);
        }
        private ICollection<PSObject> executeCommand(Command shellCommand, ref string errorString, bool connectToOffice365)
        {
            // Wraps the Command in a new PowerShell on the MSOnline pool. When connectToOffice365
            // is true, a failed Connect-MsolService becomes the error and the command is not run.
            Collection<string> errorList = new Collection<string>();
            ICollection<PSObject> results = null;
            if(isRunspacePoolLoaded)
            {
                if(connectToOffice365)
                {
                    errorString = connectMsolService();
                }
                if(errorString.Length > 0)
                    errorList.Add(errorString);
                else
                {
                        PowerShell executeCommand = PowerShell.Create();
                        executeCommand.RunspacePool = powerShellRunspacePool;
                        executeCommand.Commands.AddCommand(shellCommand);
                        results = powershellInvoke(executeCommand, errorList);
                }

            } else {
                errorList.Add("admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support");
            }
            // errorString is always overwritten here, with the joined errors or an empty string.
            errorString = getCollectionAsString(errorList);
            return results;
        }

        private ICollection<PSObject> executeCommandJsonErrorString(Command shellCommand, ref string errorString, bool connectToOffice365)
        {
            // Same as the Command overload above, but every error comes back as a JSON object from
            // constructJsonError.
            ICollection<PSObject> resultObj = null;
            if(isRunspacePoolLoaded)
            {                
                if(connectToOffice365)
                {
                    errorString = connectMsolService();
                    if(errorString.Length > 0)
                    {
                        errorString = constructJsonError("error",errorString,errorString,"","",false);
                        return resultObj;
                    }
                }
                       
                    PowerShell executeCommand = PowerShell.Create();
                    executeCommand.RunspacePool = powerShellRunspacePool;
                    executeCommand.Commands.AddCommand(shellCommand);
                    resultObj = powershellInvoke(executeCommand, ref errorString);
                
            } else {
                errorString = constructJsonError("error","admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support"
                                        ,"admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support","","",false);
            }
            
            return resultObj;
        } 
        /// <summary>
        /// Overriden Module function which will have a PSObject as command parameter
        /// and a collection object to get the error message specific to WAAD domain
        /// </summary>
        /// <param name="powerShellObj"></param>
        /// <param name="errorList">Ensure that no null object gets passed in the errorList 
        /// parameter. Use the Collection object as 
        /// <code>
        /// Collection collErr = new Collection();
	    /// </code>
        /// </param>
        /// <returns>if no errors occurs will return the respective records 
        /// or will return null</returns>
        private ICollection<PSObject> executeCommand(PowerShell powerShellObj,
            Collection<string> errorList)
        {
            // The fixed internal-error string is added only if errorList is still empty, so
            // earlier errors are not followed by it.
            ICollection<PSObject> executeResult = null;
            if(isRunspacePoolLoaded)
            {
                executeResult = powershellInvoke(powerShellObj, errorList);
            } else {
                if(errorList.Count == 0)
                    errorList.Add("admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support");
            }
            return executeResult;
        }

        private ICollection<PSObject> powershellInvoke(PowerShell powerShellObj, Collection<string> errorList)
        {
            // Invokes synchronously and returns the results, or null when any error record was
            // written, even if results came back. Each record adds one entry to errorList; a lost
            // connection adds a fixed disconnected string and stops reading further records. The
            // object is disposed in every case, so callers cannot invoke it again.
            ICollection<PSObject> executeResult = null;
            try 
            {
                executeResult = powerShellObj.Invoke();

                if (powerShellObj.Streams.Error.Count > 0)
                {
                    log("There is pipeline errors...");
                    foreach (ErrorRecord error in powerShellObj.Streams.Error)
                    {
                        log("PipielineError: " + error.ToString());
                        string exceptionName = error.Exception.GetType().ToString();
                        Exception currentException = error.Exception;
                        if (exceptionName.Equals("System.ServiceModel.EndpointNotFoundException") ||
                            exceptionName.Equals("System.ServiceModel.CommunicationException"))
                        {
                            log("Connection to Office 365 might have been lost: " + currentException.Message);
                            errorList.Add("admp.report.o365.disconnected");
                            break;
                        }

                        //check for sse
                        string fullyQualifiedErrorId = error.FullyQualifiedErrorId;
                        // Known error ids become fixed strings: a required UsageLocation, an
                        // exceeded license quota, and a password that is too weak. The
                        // UsageLocation case also needs that word in the error text.
                        if(fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.RequiredPropertyNotSetException", StringComparison.OrdinalIgnoreCase)>=0    
                            &&    error.ToString().IndexOf("UsageLocation", StringComparison.OrdinalIgnoreCase)>=0)
                        {
                            errorList.Add("admp.mgmt.o365.error.usage_location_not_set");
                        } 
                        else if(fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.LicenseQuotaExceededException", StringComparison.OrdinalIgnoreCase)>=0)
                        {
                            errorList.Add("admp.mgmt.o365.error.license_quota_exceeded");
                        } 
                        else if(fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.InvalidPasswordWeakException", StringComparison.OrdinalIgnoreCase)>=0)
                        {
                            errorList.Add("admp.mgmt.o365.error.pass");
                        } 
                        else
                        {
                            log("fullyQualifiedErrorId: " + fullyQualifiedErrorId);
                            errorList.Add(error.ToString());
                        }
                    }
                    return null;
                }

            } catch (Exception e) {
               log("Exception -" + e.Message);
               log(e.StackTrace);
               // An exception adds its message, and the results stay null.
               errorList.Add(e.Message);
            } finally {
                try{
                    powerShellObj.Dispose();
                } catch(Exception ex){
                    log("Exception when disposing PowerShell Object: " + ex);
                }
            }
            return executeResult;
        }

        private ICollection<PSObject> powershellInvoke(PowerShell powerShellObj, ref string errorString)
        {
            // JSON variant of the method above. Each error record is turned into a
            // constructJsonError object and overwrites errorString, so only the last one is
            // returned. Returns null whenever any error record exists.
            ICollection<PSObject> executeResult = null;
            try 
            {
                executeResult = powerShellObj.Invoke();

                if (powerShellObj.Streams.Error.Count > 0)
                {
                    log("There is pipeline errors...");
                    foreach (ErrorRecord error in powerShellObj.Streams.Error)
                    {
                        log("PipielineError: " + error.ToString());
                        string exceptionName = error.Exception.GetType().ToString();
                        Exception currentException = error.Exception;
                        string fullyQualifiedErrorId = error.FullyQualifiedErrorId;
                        if (exceptionName.Equals("System.ServiceModel.EndpointNotFoundException") ||
                            exceptionName.Equals("System.ServiceModel.CommunicationException"))
                        {
                            log("Connection to Office 365 might have been lost: " + currentException.Message);
                            errorString = constructJsonError("error",error.ToString(), "admp.report.o365.disconnected",exceptionName,fullyQualifiedErrorId, false);                            
                        } else {
                            //check for sse
                            string friendlyErrorMsg = error.ToString();
                            bool scanErrorMsg = false;
                            if(fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.RequiredPropertyNotSetException", StringComparison.OrdinalIgnoreCase)>=0    
                                &&    error.ToString().IndexOf("UsageLocation", StringComparison.OrdinalIgnoreCase)>=0)
                            {
                                friendlyErrorMsg = "admp.mgmt.o365.error.usage_location_not_set";
                            } 
                            else if(fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.LicenseQuotaExceededException", StringComparison.OrdinalIgnoreCase)>=0)
                            {
                                friendlyErrorMsg = "admp.mgmt.o365.error.license_quota_exceeded";
                            } 
                            else if(fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException", StringComparison.OrdinalIgnoreCase)>=0)
                            {
                                // For an invalid license configuration, the native text stays as
                                // the friendly message and scanErrorMsg is written as True.
                                scanErrorMsg = true;
                            }
                            else
                            {
                                log("fullyQualifiedErrorId: " + fullyQualifiedErrorId);
                            }
                            errorString = constructJsonError("error", error.ToString(),friendlyErrorMsg,exceptionName,fullyQualifiedErrorId, scanErrorMsg);
                        }
                    }
                    return null;
                }

            } catch (Exception e) {
               log("Exception -" + e.Message);
               log(e.StackTrace);
               errorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
            } finally {
                try{
                    powerShellObj.Dispose();
                } catch(Exception ex){
                    log("Exception when disposing PowerShell Object: " + ex);
                }
            }
            return executeResult;
        }

        public static string constructJsonError(string errorType, string nativeError, string friendlyErrorMsg, string exceptionName, string fullyQualifiedErrorId, bool scanErrorMsg)
        {
            // Builds a flat JSON object of six text fields. scanErrorMsg becomes the text True or
            // False, because the serializer writes only strings, Hashtables and ArrayLists. Key
            // order follows Hashtable enumeration, not this order of assignment.
            Hashtable ht = new Hashtable();
            ht["errorType"] = errorType;
            ht["nativeError"] = nativeError;
            ht["friendlyErrorMsg"] = friendlyErrorMsg;
            ht["exception"] = exceptionName;
            ht["fullyQualifiedErrorId"] = fullyQualifiedErrorId;
            ht["scanErrorMsg"] = scanErrorMsg.ToString();
            return serializeToJsonString(ht);
        }
        /// <summary>
        /// This Method will log the message to O365 Log file
        /// </summary>
        /// <param name="message"></param>
        public static void log(string message) {
            // Appends one line, prefixed with the local time and this AppDomain's friendly name,
            // to a file whose path is relative to the current directory. Any failure, such as a
            // missing folder, is swallowed, so logging never throws.
            StreamWriter logFile = null;
			try {
                logFile = System.IO.File.AppendText(@"..\logs\O365Logs.txt");
                logFile.WriteLine(DateTime.Now + ":" + AppDomain.CurrentDomain.FriendlyName +  ":" + message);                
			} catch (Exception) {

            } finally {
				if(logFile != null)
					logFile.Close();
			}
        }

        private static string serializeToJsonString(Hashtable hash)
        {
            // Writes a JSON object from a Hashtable whose keys are all strings; the copy into
            // string[] throws otherwise. Keys are written without escaping, string values are
            // escaped, and Hashtables and ArrayLists are written recursively. Any exception is
            // logged, and the text built so far is closed with a brace.
            string resultStr = "{";
            try
            {
                string[] keys = new string[hash.Keys.Count];
                hash.Keys.CopyTo(keys, 0);
                for (int i = 0, count = keys.Length; i < count; ++i)
                {
                    string key = keys[i];
                    Object value = hash[key];
                    resultStr += "\"" + key + "\":";
                    // Types are matched by name suffix, so System.String,
                    // System.Collections.Hashtable and System.Collections.ArrayList are the three
                    // recognized kinds.
                    if (value.GetType().ToString().EndsWith(".String"))
                        resultStr += "\"" + escapeStringForJson(hash[key].ToString()) + "\"";
                    else if (value.GetType().ToString().EndsWith(".Hashtable"))
                        resultStr += serializeToJsonString((Hashtable) value);
                    else if (value.GetType().ToString().EndsWith(".ArrayList"))
                    {                    
                        resultStr += serializeToJsonString((ArrayList) value);
                    }
                    if (i < count - 1)
                        resultStr += ", ";
                }
            }
            catch (Exception e)
            {
                log("Error when serializing: " + e.Message);
            }
            resultStr += "}";
            return resultStr;
        }

        private static string serializeToJsonString(ArrayList list)
        {
            // Writes a JSON array, casting every element to Hashtable, so a list of strings cannot
            // be serialized here.
            string resultStr = "[";
            for(int i=0, count = list.Count; i < count; ++i)
            {
                resultStr += serializeToJsonString((Hashtable) list[i]);
                if (i < count - 1)
                    resultStr += ", ";
            }
            resultStr += "]";
            return resultStr;
        }

        private static string escapeStringForJson(string inputStr)
        {
            // Backslashes are escaped before quotes. If the order were reversed, the backslash
            // added in front of each quote would be doubled again. For example, a"b must become
            // a\"b, not a\\"b. Carriage returns, newlines and tabs are escaped as well.
            inputStr=inputStr.Replace(@"\",@"\\");
            inputStr=inputStr.Replace("\"","\\\"");
            inputStr=inputStr.Replace("\r","\\r").Replace("\n","\\n").Replace("\t","\\t");
            return inputStr;
        }

        public string getPSObjectMemberAsString(PSObject psobject, string key)
        {
            // Returns the member's ToString text, or an empty string when the member is missing or
            // its value is null.
            string resultStr = "";
            if (!(psobject.Members[key] == null || psobject.Members[key].Value == null))
            {
                resultStr = psobject.Members[key].Value.ToString();
            }
            return resultStr;
        }

        public string getCollectionAsString(Collection<string> strCollection)
        {           
            // Concatenates the strings with no separator and logs them. Returns an empty string
            // for a null or empty collection.
            string errorString="";
            StringBuilder strBuffer = new StringBuilder();
            if(strCollection != null && strCollection.Count > 0)
            {
                foreach(string _str in strCollection)
                {                    
                    strBuffer.Append(_str.ToString());
                }
            }
            if(strBuffer.ToString().Length > 0)
            {
                log("ErrorList: " + strBuffer.ToString());
                errorString = strBuffer.ToString();
            }
            return errorString;
        }

        public string revokeO365UserLicence(string objectGuid)
        {
            // Maps the AD object GUID to the cloud UPN, loads that user's licenses and removes
            // them all. Returns JSON {errorString, result}, with result holding the UPN once it is
            // found.
            string resultStr = "";
            string errorString = "";
            string user="";
            string uniqueValueParamName = "userPrincipalName";
            try
            {
                Hashtable attributesObj = getO365UserAttributeValue(objectGuid, "UserPrincipalName");
                errorString = attributesObj["errorString"].ToString();
                
                if(string.IsNullOrEmpty(errorString) || errorString.Trim().Length == 0)
                {
                    string uniqueValue = attributesObj["UserPrincipalName"].ToString();
                    if(uniqueValue.Length > 0)
                    {
                        user = uniqueValue;
                        // The lookup is by userPrincipalName, so the O365User built from it
                        // carries that parameter name for Set-MsolUserLicense.
                        Hashtable resultHash = getO365UserDetails(uniqueValue, uniqueValueParamName);
                        //if result is modified then return its error string
                        string resStr = (string)resultHash["result"];
                        // getO365UserDetails returns an empty result when no user matched, and
                        // that empty string then becomes errorString.
                        if(resStr.Equals("Success"))
                        {
                            O365CSharp.O365User o365User = (O365CSharp.O365User)resultHash["o365User"];                            
                            errorString = revokeAllLicenses(o365User);
                        } else {
                            log("resultStr is: " + resStr);
                            errorString = resStr;
                        }

                    }
                    else
                    {
                        log("O365 User Not found for Object Guid ::" + objectGuid);
                    }
                }
            }
            catch(Exception e)
            {
                log("Exception in revokeO365UserLicence in csharp: " + e);
                errorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
            }
            Hashtable ht = new Hashtable();
            ht["errorString"] = errorString;
            ht["result"] = user;
            resultStr = serializeToJsonString(ht);
            return resultStr;
        }

        public string updateO365Licenses(string tenantId, string tenantPass, string uniqueValue, int operationId, string usageLoc, List<Hashtable> licenseDetails, IntPtr javaObjHolder, string uniqueValueParamName)
        {
            // Runs one license operation for the user named by uniqueValue and returns an empty
            // string on success, or JSON error or info text. Steps: load the current licenses, set
            // UsageLocation if one is given, apply operationId, then refresh the user's row
            // through the handler.
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;

            // A tenant evicted from the cache, e.g. by a connection test, is initialized again.
            if(runSpaceCache[tenantId] == null)
                initialize(false);
            Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
            powerShellRunspacePool = (RunspacePool)runspaceDetails?["runspacePool"];
            isRunspacePoolLoaded = true;
            // Only the option list is cleared; SKU ids and typed parameters from earlier calls
            // stay.
            licenseOptionObjects.Clear();

            string errorString = "";
            try
            {
                Hashtable resultHash = getO365UserDetails(uniqueValue, uniqueValueParamName);
                //if result is modified then return its error string
                string resStr = (string)resultHash["result"];
                // A missing user gives an empty result, which is returned as is.
                if(!resStr.Equals("Success"))
                {
                    log("resultStr is: " + resStr);
                    return resStr;
                } 
                else 
                {
                    resStr = "";
                    O365CSharp.O365User oldO365User = (O365CSharp.O365User)resultHash["o365User"];
                
                    // The requested state is held in a second O365User built from licenseDetails.
                    // Each entry must have the shape constructO365UserFromPSObject produces:
                    // LicenseName plus a ServicePlans list of ServicePlanName, TargetClass and
                    // IsDisabled.
                    O365CSharp.O365User newO365User = new O365CSharp.O365User(uniqueValue, licenseDetails, uniqueValueParamName);
                
                    if(usageLoc.Length > 0)
                    {
                        newO365User.setUsageLocation(usageLoc);
                        resStr = setUsageLocation(newO365User);
                    }

                    // A UsageLocation failure stops the call before any license change.
                    if(resStr.Length > 0)
                    {
                        return resStr;
                    }

                    // 1 adds, 2 replaces, 3 revokes selected plans or licenses, and 4 revokes all.
                    // Any other value changes nothing and returns an empty string after the
                    // refresh.
                    switch(operationId)
                    {
                        case 1:
                            resStr = addToExistingLicenseAssignments(oldO365User, newO365User);
                            break;
                        case 2:
                            resStr = replaceExistingLicenses(oldO365User, newO365User);
                            break;
                        case 3:
                            resStr = revokeSelectedLicenses(oldO365User, newO365User);
                            break;
                        case 4:
                            resStr = revokeAllLicenses(oldO365User);
                            break;
                    }

                    // The row is refreshed only after a fully successful change; info results such
                    // as already assigned are non-empty and skip the refresh.
                    if(resStr.Length == 0)
                        updateO365User(javaObjHolder, uniqueValue, uniqueValueParamName);

                    return resStr;
                }
                
            }
            catch(Exception e)
            {
                log("Exception in updateO365Licenses in csharp: " + e);
                errorString = constructJsonError("error",e.Message,e.Message,e.GetType().ToString(), "", false);                
            }
            return errorString;
        }

        public void updateO365User(IntPtr javaObjHolder, string uniqueValue, string uniqueValueParamName)
        {
            try
            {
                // Fetches the user again without reconnecting and sends each returned object's row
                // to the handler; errors are only logged.
                string errorString="";
                Command cmd = new Command("Get-MsolUser");
                cmd.Parameters.Add(uniqueValueParamName, uniqueValue);
                ICollection<PSObject> executeResult = executeCommand(cmd, ref errorString, false);
        
                if(errorString.Length == 0 && executeResult != null)
                {
                    foreach(PSObject user in executeResult)
                    {
                        delegateHandler.addOrUpdateData(getPSOHash(user) ,javaObjHolder);
                    }
                } else {
                    if(errorString.Length > 0)
                        log("errorString in updateO365User: "+errorString);
                }
            }
            catch(Exception e)
            {
                log("Exception in updateO365User in csharp: " + e);
           
            }
        }

        public Hashtable getO365UserDetails(string uniqueValue, string uniqueValueParamName)
        {
            // Returns a Hashtable whose result is Success with an o365User entry, a JSON error, or
            // an empty string when no user matched. Only the first returned object is used.
            Hashtable resultObj = new Hashtable();
            resultObj["result"] = "";
            try
            {
                string errorString="";
                Command cmd = new Command("Get-MsolUser");
                cmd.Parameters.Add(uniqueValueParamName, uniqueValue);
                ICollection<PSObject> executeResult = executeCommandJsonErrorString(cmd, ref errorString, false);
        
                if(errorString.Length == 0 && executeResult != null)
                {
                    foreach(PSObject user in executeResult)
                    {
                        O365CSharp.O365User o365User = constructO365UserFromPSObject(uniqueValue, user, uniqueValueParamName);
                        if(o365User != null)
                        {
                            resultObj["result"] = "Success";
                            resultObj["o365User"] = o365User;
                        } else {
                            log("Error in getting o365user license details..");
                            resultObj["result"] = constructJsonError("error", "Error in getting o365user license details." 
                                                        , "Error in getting o365user license details.","","",false);
                        }
                        return resultObj;
                    }
                } else {
                    if(errorString.Length > 0)
                        resultObj["result"] = errorString;
                    return resultObj;
                }
            }
            catch(Exception e)
            {
                log("Exception in getO365UserDetails in csharp for uniqueValue: "+uniqueValue+", exception: "+e);
                resultObj["result"] = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
            }
            return resultObj;
        }

        public O365CSharp.O365User constructO365UserFromPSObject(string uniqueValue, PSObject obj, string uniqueValueParamName)
        {          
            // Copies the user's licenses into the Hashtable shape O365User works on: LicenseName
            // and a ServicePlans list of {ServicePlanName, TargetClass, IsDisabled}. Unlike
            // getPSOHash, plans that are not provisioned are kept and marked IsDisabled. Returns
            // null if reading any property throws.
            O365CSharp.O365User o365User = null;
            try 
            {
                List<Hashtable> licenseDetails = new List<Hashtable>();
                object value = null;
                if(obj.Members["Licenses"] != null)
                    value = obj.Members["Licenses"].Value;
                if(value != null)
                {
                    Type type = value.GetType();
                    PropertyInfo item = type.GetProperty("Item");
                    int sCount = (int)type.GetProperty("Count").GetValue(value, null);
                    if(sCount > 0)
                    {
                        for(int i = 0; i < sCount; ++i)
                        {
                            object hashedLicense = item.GetValue(value, new object[] {i});
                            Type hashedLicenseType = hashedLicense.GetType();
                            string licenseName = (string)hashedLicenseType.GetProperty("AccountSkuId").GetValue(hashedLicense, null);
                            Hashtable licenseDetail = new Hashtable();
                            List<Hashtable> servicePlanDetailsList = new List<Hashtable>();
                            licenseDetail["LicenseName"] = licenseName;
                            licenseDetail["ServicePlans"] = servicePlanDetailsList;

                            PropertyInfo serviceStatusProp = hashedLicenseType.GetProperty("ServiceStatus");
                            Type serviceStatusObjType = serviceStatusProp.GetValue(hashedLicense, null).GetType();
                            PropertyInfo serviceStatusObjItem = serviceStatusObjType.GetProperty("Item");
                            object serviceStatusObj = serviceStatusProp.GetValue(hashedLicense, null);
                            int lCount = (int)serviceStatusObjType.GetProperty("Count").GetValue(serviceStatusObj, null);
                            if(lCount > 0)
                            {
                                for(int j = 0; j < lCount; ++j)
                                {
                                    object serviceStatusItem = serviceStatusObjItem.GetValue(serviceStatusObj, new object[] {j});
                                    Type serviceStatusItemType = serviceStatusItem.GetType();
                                    object servicePlanObj = serviceStatusItemType.GetProperty("ServicePlan").GetValue(serviceStatusItem, null);
                                    Type servicePlanType = servicePlanObj.GetType();
                                    string servicePlanName = (string)servicePlanType.GetProperty("ServiceName").GetValue(servicePlanObj, null);
                                    // TargetClass is kept as text, which O365User compares with
                                    // User and Tenant.
                                    string targetClass = servicePlanType.GetProperty("TargetClass").GetValue(servicePlanObj, null).ToString();
                                    bool isDisabled = true;
                                    if(isProvisioned(serviceStatusItem))
                                    {
                                        isDisabled = false;
                                    }
                                    
                                    Hashtable servicePlanDetails = new Hashtable();
                                    servicePlanDetails["ServicePlanName"] = servicePlanName;
                                    servicePlanDetails["TargetClass"] = targetClass;
                                    servicePlanDetails["IsDisabled"] = isDisabled;
                                    servicePlanDetailsList.Add(servicePlanDetails);
                                }
                            }
                            licenseDetails.Add(licenseDetail);
                        }
                    }
                }
                o365User = new O365CSharp.O365User(uniqueValue, licenseDetails, uniqueValueParamName);                                    
            } catch(Exception e) {
                log("Error in constructO365UserFromPSObject: "+e);
            }
            return o365User;
        }

        public string setUsageLocation(O365CSharp.O365User inputO365User)
        {
            // Sets UsageLocation without reconnecting, and returns an empty string or a JSON
            // error.
            string resultStr = "";
            try 
            {
                Command cmd = new Command("Set-MsolUser");
                cmd.Parameters.Add(inputO365User.getUniqueValueParamName(), inputO365User.getUniqueValue());
                cmd.Parameters.Add("UsageLocation", inputO365User.getUsageLocation());
                executeCommandJsonErrorString(cmd, ref resultStr, false);                                   
            } catch(Exception e) {
                log("Exception in setUsageLocation: "+e);
                resultStr = constructJsonError("error",e.Message,e.Message,e.GetType().ToString(), "", false);
            }
            return resultStr;
        }

        public string addToExistingLicenseAssignments(O365CSharp.O365User o365User, O365CSharp.O365User inputO365User)
        {
            // Adds the requested licenses and enables requested plans in licenses the user already
            // has, in one Set-MsolUserLicense call. For an owned license, an option is queued only
            // if some requested plan is currently disabled, and its disabled list is the old one
            // minus those plans. Unowned licenses are added, with an option when the request
            // disables user plans. If there is nothing to do, an info JSON says the licenses are
            // already assigned.
            string resultStr = "";
            try 
            {
                List<string> availableLic = new List<string>();
                List<string> licenseNames = inputO365User.getLicenseNames();
                List<string> existingLicenseNames = o365User.getLicenseNames();

                foreach(string licenseName in licenseNames)
                {
                    if(existingLicenseNames.Contains(licenseName))
                    {
                        List<string> disabledSPs = o365User.getDisabledUserSPsforLicense(licenseName);
                        bool isEnabled = false;
                        List<string> enabledUserSPs = inputO365User.getEnabledUserSPsforLicense(licenseName);
                        foreach(string enabledSP in enabledUserSPs)
                        {
                            if(disabledSPs.Contains(enabledSP))
                            {
                                // Example: the user's license L has disabled plans A and B and the
                                // request enables A, so disabledSPs ends as B and the option for L
                                // disables only B.
                                disabledSPs.Remove(enabledSP);
                                isEnabled = true;
                            }
                        }
                        if(isEnabled)
                        {
                            string resStr = addLicenseOption(licenseName, disabledSPs);
                            if(resStr.Length > 0)
                                return constructJsonError("error",resStr,resStr,"","",false);
                        }
                    } else {
                        availableLic.Add(licenseName);
                        if(inputO365User.containsDisabledUserSPsforLicense(licenseName))
                        {
                            string resStr = addLicenseOption(licenseName, inputO365User.getDisabledUserSPsforLicense(licenseName));
                            if(resStr.Length > 0)
                                return constructJsonError("error",resStr,resStr,"","",false);
                        }
                    }
                }

                // When called from updateO365Licenses, licenseOptionObjects holds only options
                // queued by this call, because that method cleared it.
                if(availableLic.Count > 0 || licenseOptionObjects.Count > 0)
                {
                    Command cmd = new Command("Set-MsolUserLicense");
                    cmd.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                    if(availableLic.Count > 0)
                    {
                        cmd.Parameters.Add("AddLicenses", availableLic.ToArray());
                    }
                    if(licenseOptionObjects.Count > 0)
                    {
                        cmd.Parameters.Add("LicenseOptions", licenseOptionObjects.ToArray());
                    }                    
                    executeCommandJsonErrorString(cmd, ref resultStr, false);                    
                } else {
                    resultStr = constructJsonError("info","admp.mgmt.o365.error.specified_lic_already_assigned","admp.mgmt.o365.error.specified_lic_already_assigned","","",false);
                }
                
            } catch(Exception e) {
                log("Exception in addToExistingLicenseAssignments: "+e);
                resultStr = constructJsonError("error",e.Message,e.Message,e.GetType().ToString(), "", false);
            }
            return resultStr;
        }

        public string replaceExistingLicenses(O365CSharp.O365User o365User, O365CSharp.O365User inputO365User)
        {
            // Makes the user's licenses equal the requested set in one Set-MsolUserLicense call.
            // Requested licenses the user lacks are added, owned ones that were not requested are
            // removed, and licenses in both get an option only when their disabled user plans
            // differ.
            string resultStr = "";
            try 
            {
                List<string> availableLic = new List<string>();
                List<string> licenseNames = inputO365User.getLicenseNames();
                List<string> licenseNamesToBeRemoved = o365User.getLicenseNames();

                foreach(string licenseName in licenseNames)
                {
                    if(licenseNamesToBeRemoved.Contains(licenseName))
                    {
                        // What remains in this list after the loop is the set to remove. Example:
                        // owned L1 and L2 with requested L2 and L3 adds L3 and removes L1.
                        licenseNamesToBeRemoved.Remove(licenseName);
                        bool containsDisabledUserSPs = inputO365User.containsDisabledUserSPsforLicense(licenseName);
                        bool containsOriginalDisabledUserSPs = o365User.containsDisabledUserSPsforLicense(licenseName);

                        // The masks match when neither side disables a user plan, or when both
                        // disable the same plans (same count, same names after sorting); then the
                        // license is left alone. Otherwise an option with the requested disabled
                        // plans is queued, and for an empty list that option enables every plan.
                        if(containsDisabledUserSPs == containsOriginalDisabledUserSPs)
                        {                            
                            if(containsDisabledUserSPs)
                            {
                                List<string> tnSPs = inputO365User.getDisabledUserSPsforLicense(licenseName);
                                List<string> origTnSPs = o365User.getDisabledUserSPsforLicense(licenseName);

                                if(tnSPs.Count == origTnSPs.Count)
                                {
                                    //check if masks are same
                                    tnSPs.Sort();
                                    origTnSPs.Sort();
                                    bool maskSame = true;
                                    for(int i = 0; i < tnSPs.Count; ++i)
                                    {
                                        if(! tnSPs[i].Equals(origTnSPs[i]))
                                        {
                                            maskSame = false;
                                            break;
                                        }
                                    } 
                                    if(maskSame)
                                        continue;
                                }
                            }
                            else
                                continue;
                        }
                        string resStr = addLicenseOption(licenseName, inputO365User.getDisabledUserSPsforLicense(licenseName));
                        if(resStr.Length > 0)
                            return constructJsonError("error",resStr,resStr,"","",false);
                    } else {
                        availableLic.Add(licenseName);
                        if(inputO365User.containsDisabledUserSPsforLicense(licenseName))
                        {
                            string resStr = addLicenseOption(licenseName, inputO365User.getDisabledUserSPsforLicense(licenseName));
                            if(resStr.Length > 0)
                                return constructJsonError("error",resStr,resStr,"","",false);
                        }
                    }
                }
                
                if(availableLic.Count > 0 || licenseOptionObjects.Count > 0 || licenseNamesToBeRemoved.Count > 0)
                {
                    Command cmd = new Command("Set-MsolUserLicense");
                    cmd.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                    if(availableLic.Count > 0)
                        cmd.Parameters.Add("AddLicenses", availableLic.ToArray());
                    if(licenseOptionObjects.Count > 0)
                        cmd.Parameters.Add("LicenseOptions", licenseOptionObjects.ToArray());
                    if(licenseNamesToBeRemoved.Count > 0)
                        cmd.Parameters.Add("RemoveLicenses", licenseNamesToBeRemoved.ToArray());
                    
                    executeCommandJsonErrorString(cmd, ref resultStr, false);
                } else {
                    resultStr = constructJsonError("info","admp.mgmt.o365.error.specified_lic_already_assigned","admp.mgmt.o365.error.specified_lic_already_assigned","","",false);
                }

            } catch(Exception e) {
                log("Exception in replaceExistingLicenses: "+e);
                resultStr = constructJsonError("error",e.Message,e.Message,e.GetType().ToString(), "", false);
            }
            return resultStr;
        }

        public string revokeAllLicenses(O365CSharp.O365User o365User)
        {
           // Removes every license the user holds in one call; a user without licenses gets an
           // info JSON instead.
           string resultStr = "";
            try 
            {
                List<Hashtable> licenseDetails = o365User.getLicenseDetails();
                if(licenseDetails.Count == 0)
                {
                    return constructJsonError("info","admp.mgmt.o365.error.no_lic_are_present_to_be_removed","admp.mgmt.o365.error.no_lic_are_present_to_be_removed","","",false);                
                }
                List<string> licenseNames = o365User.getLicenseNames();

                Command cmd = new Command("Set-MsolUserLicense");
                cmd.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                cmd.Parameters.Add("RemoveLicenses", licenseNames.ToArray());

                executeCommandJsonErrorString(cmd, ref resultStr, false);
            } catch(Exception e) {
                log("Exception in revokeAllLicenses: "+e);
                resultStr = constructJsonError("error",e.Message,e.Message,e.GetType().ToString(), "", false);
            }            
            return resultStr;
        }

        public string revokeSelectedLicenses(O365CSharp.O365User o365User, O365CSharp.O365User inputO365User)
        {
            // Disables the requested plans in licenses the user owns, and removes a license
            // outright once nothing in it is left enabled; licenses the user lacks are skipped.
            // One Set-MsolUserLicense call carries the removals and options. If none result, an
            // error is returned when only tenant plans were selected while user plans stay
            // enabled; otherwise an info JSON says the licenses are not assigned.
            string resultStr = "";
            try 
            {
                List<string> licenseNamesToBeRemoved = new List<string>();
                List<string> licenseNames = inputO365User.getLicenseNames();
                List<string> existingLicenseNames = o365User.getLicenseNames();

                bool cannotRemoveTnSP = false;
                foreach(string licenseName in licenseNames)
                {
                    bool removeLicense = false;
                    bool allTSPsSelected = false;
                    if(existingLicenseNames.Contains(licenseName))
                    {
                        List<string> enabledUserSPs = o365User.getEnabledUserSPsforLicense(licenseName);
                        List<string> enabledTenantSPs = o365User.getAllTenantSPsforLicense(licenseName);
                        List<string> disabledUserSPs = o365User.getDisabledUserSPsforLicense(licenseName);
                        List<string> disabledSPs = o365User.getDisabledUserSPsforLicense(licenseName);
                        
                        
                        // Plans marked enabled in the request are the ones to revoke; each that
                        // the user has enabled moves from enabledUserSPs to disabledSPs.
                        List<string> enabledUserSPsInput = inputO365User.getEnabledUserSPsforLicense(licenseName);
                        foreach(string enabledSP in enabledUserSPsInput)
                        {
                            if(enabledUserSPs.Contains(enabledSP))
                            {
                                removeLicense = true;
                                enabledUserSPs.Remove(enabledSP);
                                disabledSPs.Add(enabledSP);
                            }
                        }

                        // Example: license L has enabled user plans A and B and no tenant plans.
                        // Requesting A leaves B, so an option disabling A is queued; requesting A
                        // and B leaves none, so L is removed.
                        if(enabledTenantSPs.Count == 0 && enabledUserSPs.Count == 0)
                        {
                            licenseNamesToBeRemoved.Add(licenseName);
                            removeLicense = true;
                            allTSPsSelected = true;
                        } else if(enabledUserSPs.Count == 0 && inputO365User.containsEnabledTenanatSPs(licenseName)) {
                            if(inputO365User.getEnabledTenantSPs(licenseName).Count == enabledTenantSPs.Count)
                            { 
                                licenseNamesToBeRemoved.Add(licenseName);
                                removeLicense = true;
                                allTSPsSelected = true;
                            }
                        }                        

                        // A full removal needs no option, because the license goes in
                        // RemoveLicenses.
                        if(removeLicense && !allTSPsSelected)
                        {
                            string resStr = addLicenseOption(licenseName, disabledSPs);
                            if(resStr.Length > 0)
                                return constructJsonError("error",resStr,resStr,"","",false);
                        }
                        // Selecting only tenant plans while user plans stay enabled leaves the
                        // license untouched and flags the case for the error below.
                        if(!removeLicense && enabledUserSPsInput.Count == 0 && inputO365User.containsEnabledTenanatSPs(licenseName))
                        {
                            if(enabledUserSPs.Count > 0)
                            {
                                cannotRemoveTnSP = true;
                            }
                        }
                    }
                }

                if(licenseNamesToBeRemoved.Count > 0 || licenseOptionObjects.Count > 0)
                {
                    Command cmd = new Command("Set-MsolUserLicense");
                    cmd.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                    if(licenseNamesToBeRemoved.Count > 0)
                    {
                        cmd.Parameters.Add("RemoveLicenses", licenseNamesToBeRemoved.ToArray());
                    }
                    if(licenseOptionObjects.Count > 0)
                    {
                        cmd.Parameters.Add("LicenseOptions", licenseOptionObjects.ToArray());
                    }
                    executeCommandJsonErrorString(cmd, ref resultStr, false);
                } else {
                    if(cannotRemoveTnSP)
                        resultStr = constructJsonError("error","admp.mgmt.o365.error.cannot_remove_tenantsp_without_removing_usersp_in_a_license","admp.mgmt.o365.error.cannot_remove_tenantsp_without_removing_usersp_in_a_license","","",false);
                    else
                        resultStr = constructJsonError("info","admp.mgmt.o365.error.specified_lic_already_not_assigned","admp.mgmt.o365.error.specified_lic_already_not_assigned","","",false);
                }

            } catch(Exception e) {
                log("Exception in revokeSelectedLicenses: "+e);
                resultStr = constructJsonError("error",e.Message,e.Message,e.GetType().ToString(), "", false);
            }
            return resultStr;
        }
        #endregion Supporting Methods

        /// <summary>
        /// Holds a user identifier and license details in the Hashtable shape built by
        /// constructO365UserFromPSObject. It answers questions about a license's plans, split by
        /// TargetClass User or Tenant and by IsDisabled. The list passed in is stored by reference,
        /// not copied.
        /// </summary>
        public class O365User
        {
            private string objectId;
            private string userPrincipalName;
            private string uniqueValue;
            private string uniqueValueParamName;
            private string usageLocation="";
            private List<Hashtable> licenseDetails = new List<Hashtable>();
            
            public O365User(string uniqueValue, List<Hashtable> licDetails, string uniqueValueParamName)
            {
                this.uniqueValue = uniqueValue;
                this.uniqueValueParamName = uniqueValueParamName;

                // Only ObjectId and UserPrincipalName are recognized, but the stored
                // uniqueValueParamName is used as the cmdlet parameter name either way.
                if(uniqueValueParamName.Equals("ObjectId", StringComparison.OrdinalIgnoreCase))
                {
                    objectId = uniqueValue;
                } else if(uniqueValueParamName.Equals("UserPrincipalName", StringComparison.OrdinalIgnoreCase)) {
                    userPrincipalName = uniqueValue;
                } else {
                    log("ERROR: UNRECOGNIZED UNIQUEVALUEPARAMNAME: " + uniqueValueParamName+ " and its val is: " + uniqueValue);
                }

                licenseDetails = licDetails;
            }

            public List<Hashtable> getLicenseDetails()
            {
                return licenseDetails;
            }
            
            public List<string> getLicenseNames()
            {
                // Each call builds a new list, so callers may remove entries without changing the
                // stored details.
                List<string> licenseNames = new List<string>();
                foreach(Hashtable licenseDetail in licenseDetails)
                {
                    licenseNames.Add(licenseDetail["LicenseName"].ToString());
                }
                return licenseNames;
            }
            
            public string getObjectId()
            {
                return objectId;
            }

            public string getUsageLocation()
            {
                return usageLocation;
            }

            public string getUniqueValue()
            {
                return uniqueValue;
            }

            public string getUniqueValueParamName()
            {
                return uniqueValueParamName;
            }

            public void setUsageLocation(string usageLoc)
            {
                this.usageLocation = usageLoc;
            }

            public bool containsDisabledUserSPsforLicense(string licenseName)
            {
                return containsRequiredSPs(licenseName, "User", true);
            }

            public bool containsEnabledTenanatSPs(string licenseName)
            {
                return containsRequiredSPs(licenseName, "Tenant", false);
            }

            private bool containsRequiredSPs(string licenseName, string targetClass, bool isDisabled)
            {
                // Returns true at the first plan of the license whose TargetClass and disabled
                // state both match.
                foreach(Hashtable licenseDetail in licenseDetails)
                {
                    if(licenseName.Equals(licenseDetail["LicenseName"].ToString()))
                    {
                        List<Hashtable> servicePlanList = (List<Hashtable>)licenseDetail["ServicePlans"];
                        foreach(Hashtable servicePlanDetails in servicePlanList)
                        {
                            string sPType = (string)servicePlanDetails["TargetClass"];
                            bool isDisabledCheck = (bool)servicePlanDetails["IsDisabled"];
                            if(targetClass.Equals(sPType) && isDisabled == isDisabledCheck) //User or Tenant
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }

            public List<string> getDisabledUserSPsforLicense(string licenseName)
            {
                return getRequiredUserSPsforLicense(licenseName, true);
            }

            public List<string> getEnabledUserSPsforLicense(string licenseName) 
            {
                return getRequiredUserSPsforLicense(licenseName, false);
            }

            private List<string> getRequiredUserSPsforLicense(string licenseName, bool isDisabled)
            {
                // Collects the names of User plans of the license in the given disabled state into
                // a new list, so callers such as addToExistingLicenseAssignments can change it
                // without touching the details.
                List<string> servicePlanNames = new List<string>();
                foreach(Hashtable licenseDetail in licenseDetails)
                {
                    if(licenseName.Equals(licenseDetail["LicenseName"].ToString()))
                    {
                        List<Hashtable> servicePlanList = (List<Hashtable>)licenseDetail["ServicePlans"];
                        foreach(Hashtable servicePlanDetails in servicePlanList)
                        {
                            string sPType = (string)servicePlanDetails["TargetClass"];
                            bool isDisabledCheck = (bool)servicePlanDetails["IsDisabled"];
                            if(sPType.Equals("User") && isDisabled == isDisabledCheck)
                            {
                                servicePlanNames.Add(servicePlanDetails["ServicePlanName"].ToString());
                            }
                        }
                    }
                }
                return servicePlanNames;
            }

            public List<string> getTenantSPsforLicense(string licenseName, int type)
            {
                // type 1 collects every Tenant plan of the license and type 2 only enabled ones;
                // any other type gives an empty list.
                List<string> servicePlanNames = new List<string>();
                foreach(Hashtable licenseDetail in licenseDetails)
                {
                    if(licenseName.Equals(licenseDetail["LicenseName"].ToString()))
                    {
                        List<Hashtable> servicePlanList = (List<Hashtable>)licenseDetail["ServicePlans"];
                        foreach(Hashtable servicePlanDetails in servicePlanList)
                        {
                            string sPType = (string)servicePlanDetails["TargetClass"];
                            bool isDisabledCheck = (bool)servicePlanDetails["IsDisabled"];
                            if(sPType.Equals("Tenant"))
                            {
                                if(type == 1)
                                {
                                    servicePlanNames.Add(servicePlanDetails["ServicePlanName"].ToString());
                                } else if(type == 2) {
                                    if(!isDisabledCheck)
                                        servicePlanNames.Add(servicePlanDetails["ServicePlanName"].ToString());
                                }
                            }
                        }
                    }
                }
                return servicePlanNames;
            }

            public List<string> getAllTenantSPsforLicense(string licenseName)
            {
                return getTenantSPsforLicense(licenseName, 1);
            }

            public List<string> getEnabledTenantSPs(string licenseName)
            {
                return getTenantSPsforLicense(licenseName, 2);
            }

        }
    }
}
