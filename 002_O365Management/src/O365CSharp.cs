/*
 * Runs Office 365 reports from .NET through PowerShell runspace pools kept per tenant, and can be
 * called across AppDomains because the class derives from MarshalByRefObject. Constructors record
 * the tenant credentials, environment, connection URI and module; initialize then either reuses
 * the pools and command table cached in runSpaceCache for that tenant or rebuilds them through
 * reInitRunspaceData. The command table is one of two hashtables with identical keys, one for
 * AzureAD cmdlets and one for MSOnline cmdlets, so report methods build pipelines by key without
 * checking the module. Most reports attach a pipeline to the shared pool and hand it to
 * runO365Report, returning its error text or a resource key. The inactive-users report instead
 * spreads mailbox statistics queries over parallel pipelines on the Exchange Online pool and polls
 * them until they finish or the caller asks to stop.
 */
using System;
using System.Security;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using PowerShell = System.Management.Automation.PowerShell;
using Runspace = System.Management.Automation.Runspaces.Runspace;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Management.Automation.Security;
using System.ServiceProcess;
using System.Reflection.Emit;
using System.Threading;
using System.Web;


namespace O365Management
{
   public partial class O365CSharp : MarshalByRefObject
    {
        /// <summary>
        /// tenantId is the key into runSpaceCache; tenantPass is compared with the password stored
        /// in the cache entry to decide whether cached pools can be reused.
        /// </summary>
        private string tenantId;
        private string tenantPass;
        private string azureEnv;
        private string connectionUri;
        private string moduleName;
        /// <summary>
        /// Native handle handed back to delegateHandler when the inactive-users report asks whether
        /// it should stop.
        /// </summary>
        private IntPtr javaObjHolder;

        /// <summary>
        /// Directory cmdlets run on this pool and Exchange Online scripts on the next one; both
        /// come from the tenant's cache entry, so instances that load the same entry share them.
        /// </summary>
        private RunspacePool powerShellRunspacePool = null;
        private RunspacePool exchangeOnlineRunspace = null;

        /// <summary>
        /// Maps keys such as GET_USER or CONTACT to command text for the selected module, and is
        /// replaced by the table held in the cache entry.
        /// </summary>
        private Hashtable commandList = new Hashtable();

        private bool isRunspacePoolLoaded = false;
        private bool isProxyConfigured = false;
        /// <summary>
        /// Starts false and is only passed into initializeRunspacePool together with
        /// isProxyConfigured.
        /// </summary>
        private bool isProxyAutoConfigUrlNotFound = false;

        /// <summary>
        /// Bit flags given to getO365Users: 1 all users, 2 licensed, 4 unlicensed, and 16, 32 and
        /// 64 exclude shared, room and equipment mailboxes; 8 sets none of the tested bits.
        /// </summary>
        private int reportFilter = 0;

        /// <summary>
        /// Mailbox objects to leave out of the user report; getO365Users refills it when an
        /// exclusion bit is set and leaves it empty if the lookup returned null.
        /// </summary>
        private ArrayList excludedObjects = new ArrayList();
        /// <summary>
        /// User ObjectId mapped to an ArrayList of the selected group ids the user was found under,
        /// rebuilt on each getO365GroupMembers call.
        /// </summary>
        private Hashtable userObjectIdsVsGroupIds = new Hashtable();
        public List<string> attributeList = new List<string>();
        /// <summary>
        /// Group ids from the native caller, passed to the membership script as $groupids.
        /// </summary>
        private List<string> selectedGroupsList = new List<string>();

        public AppDomain parentAppDomain = null;
        private CppDelegateHandler delegateHandler = null;

        private ArrayList tmpParameters = new ArrayList();
        ArrayList licenseOptionObjects = new ArrayList();
        ArrayList licenseAccountSkuIds = new ArrayList();
        ArrayList licenseOptionAzureAD = new ArrayList();
        bool licenseAvailability = true;
        PSObject passwordValue = null;
        Hashtable accountSkuDetails = new Hashtable();

        /// <summary>
        /// Set from the caller's stop check while waiting on parallel pipelines; when true the wait
        /// ends and EndInvoke is skipped.
        /// </summary>
        private bool isReportStopping = false;
        /// <summary>
        /// Set to true when getO365InactiveUsers starts and not reset there.
        /// </summary>
        private bool isExchOnlineReport = false;

        public O365CSharp()
        {
        }

        public O365CSharp(string azureEnv, string connectionUri)
        {
            this.azureEnv = azureEnv;
            this.connectionUri = connectionUri;
        }

        public O365CSharp(AppDomain parentAppDomain, string azureEnv, string connectionUri, string module)
        {
            this.azureEnv = azureEnv;
            this.connectionUri = connectionUri;
            this.parentAppDomain = parentAppDomain;
            moduleName = module;
        }

        /// <summary>
        /// Same as the next constructor with isProxyConfigured false.
        /// </summary>
        public O365CSharp(AppDomain parentAppDomain, string tenantId, string azureEnv, string connectionUri, string module)
            : this(parentAppDomain, tenantId, azureEnv, connectionUri, module, false)
        {

        }

        /// <summary>
        /// Attaches to pools already cached for tenantId without connecting or checking a password.
        /// runSpaceCache must hold an entry for the tenant: a missing entry leaves runspaceDetails
        /// null and the next indexing throws NullReferenceException.
        /// </summary>
        public O365CSharp(AppDomain parentAppDomain, string tenantId, string azureEnv, string connectionUri, string module, bool isProxyConfigured)
        {
            this.parentAppDomain = parentAppDomain;
            this.tenantId = tenantId;
            this.azureEnv = azureEnv;
            this.connectionUri = connectionUri;
            Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
            powerShellRunspacePool = (RunspacePool)runspaceDetails["runspacePool"];
            exchangeOnlineRunspace = (RunspacePool)runspaceDetails["exchOnlineRunspace"];
            commandList = (Hashtable)runspaceDetails["commandList"];
            isRunspacePoolLoaded = true;
            moduleName = module;
            this.isProxyConfigured = isProxyConfigured;
        }

        /// <summary>
        /// Tests credentials on freshly built pools. Clearing the cache first stops an older entry
        /// for the tenant from being reused, and clearing it again afterwards leaves nothing cached
        /// by the test. The message from connectPowershellService is returned; any exception is
        /// logged and turned into a fixed resource key.
        /// </summary>
        public string testConnection(string tenantId, string tenantPass, string module)
        {
            string errorMsg = "";
            try
            {
                this.tenantId = tenantId;
                this.tenantPass = tenantPass;
                moduleName = module;

                clearRunspaceData(this.tenantId);
                initialize(false);

                errorMsg = connectPowershellService();

                clearRunspaceData(this.tenantId);
            }
            catch (Exception e)
            {
                errorMsg = "admp.mgmt.waad.test_connection_failed_alert";
                log("Exception when testing connection: " + e);
            }

            return errorMsg;
        }

        /// <summary>
        /// Command table for the AzureAD module. GET_LICESNED_USER and GET_UNLICENSED_USER are
        /// Where-Object filter bodies rather than commands, and LICENSE_SCRIPT uses the $user and
        /// $stats variables defined by the inactive-users script.
        /// </summary>
        public static Hashtable getCommandForAzureAD()
        {
            Hashtable azureAD = new Hashtable();
            azureAD["CONNECT_SERVICE"] = "Connect-AzureAD";
            azureAD["SECURITY_GROUP"] = "Get-AzureADGroup -All $true -Filter \"SecurityEnabled eq true\"";
            azureAD["DISTRIBUTION_GROUP"] = "Get-AzureADGroup -All $true -Filter \"SecurityEnabled eq false\"";
            azureAD["GET_GROUP"] = "Get-AzureADGroup";
            azureAD["GET_OBJECTID_AND_IMMUTABLEID"] = "$list = Get-AzureADUser -All $true | Select ObjectId, ImmutableId";
            // Flat membership: for each id in $groupids, emits each direct member whose ObjectType
            // is User with a GroupID note property holding that group id as a Guid; member groups
            // are not expanded.
            azureAD["GROUP_MEMBER_EXCLUDE"] = "foreach ($id in $groupids) {$members = Get-AzureADGroupMember -All $true -ObjectId $id; foreach ($mem in $members) {if($mem.ObjectType -eq \"User\") {$guid = New-Object System.guid($id);add-member -InputObject $mem -type NoteProperty -Name GroupID -Value $guid;$mem}}}";
            // Recursive membership: for each selected group, getO365Members walks member groups
            // depth first and tags every user with the selected group's id in GroupID. $list is
            // reset per selected group and records the group ids already visited, so a cycle or a
            // group reached twice is walked once. A call written with parentheses and a comma
            // passes one array, so $guid holds both arguments and the id is read as $guid[0]. A
            // user reached through two nested groups is emitted twice.
            azureAD["GROUP_MEMBER"] = "$list = New-Object System.Collections.ArrayList; $parentGuid =  New-Object System.Object; Function getO365Members($guid, $parent){$members = Get-AzureADGroupMember -All $true -ObjectId $guid[0];foreach ($mem in $members) {if ($mem.ObjectType -eq \"user\") {add-member -InputObject $mem -type NoteProperty -Name GroupID -Value $parentGuid;$mem} elseif (($mem.ObjectType -eq \"group\")-and (-not ($list -contains ($mem.ObjectId.ToString())))){$list.Add($mem.ObjectId.ToString()); getO365Members($mem.ObjectId.ToString(), $parentGuid)}}};for ($i=0;$i -lt $groupids.Count;$i++){$list = New-Object System.Collections.ArrayList;$list.Add($groupids[$i]);$parentGuid = $groupids[$i];getO365Members($parentGuid, $parentGuid)};";
            azureAD["CONTACT"] = "Get-AzureADContact";
            azureAD["GET_USER"] = "Get-AzureADUser";
            azureAD["DIR_SYNC"] = "(get-azureadtenantdetail).dirsyncenabled";
            azureAD["GET_USER_ALL"] = "Get-AzureADUser -All $true";
            azureAD["SET_USER"] = "Set-AzureADUser";
            // Where-Object bodies: a user counts as licensed when AssignedLicenses is non-empty.
            azureAD["GET_LICESNED_USER"] = "$_.AssignedLicenses.Count -ne 0";
            azureAD["GET_UNLICENSED_USER"] = "$_.AssignedLicenses.Count -eq 0";
            azureAD["ADD_GROUPMEMBER"] = "Add-AzureADGroupMember -ObjectId";
            azureAD["MEMBER_OBJECT_ID"] = "RefObjectId";
            // Spliced into the inactive-users script, where $user is the mailbox row and $stats
            // its statistics; it copies the user's Licenses onto $stats as a note property.
            azureAD["LICENSE_SCRIPT"] = "$Licenses = Get-AzureADUser -ObjectId $user.UserPrincipalName | Select-Object Licenses;add-member -InputObject $stats -type NoteProperty -Name Licenses -Value $Licenses.Licenses; ";

            return azureAD;
        }

        /// <summary>
        /// MSOnline equivalent of getCommandForAzureAD with the same keys; SECURITY_GROUP runs two
        /// commands so both plain and mail-enabled security groups are returned.
        /// </summary>
        public static Hashtable getCommandForMSOnline()
        {
            Hashtable msOnline = new Hashtable();
            msOnline["CONNECT_SERVICE"] = "Connect-MsolService";
            msOnline["SECURITY_GROUP"] = "Get-MsolGroup -All -GroupType Security; Get-MsolGroup -All -GroupType MailEnabledSecurity";
            msOnline["DISTRIBUTION_GROUP"] = "Get-MsolGroup -All -GroupType DistributionList";
            msOnline["GET_GROUP"] = "Get-MsolGroup";
            msOnline["GET_OBJECTID_AND_IMMUTABLEID"] = "$list = Get-MsolUser -all| Select-Object ObjectId, ImmutableId";
            // Same flat walk as the AzureAD version, but the member kind is read from
            // GroupMemberType.
            msOnline["GROUP_MEMBER_EXCLUDE"] = "foreach ($id in $groupids) {$members = Get-MsolGroupMember -All -GroupObjectId $id;foreach ($mem in $members) {if ($mem.GroupMemberType -eq \"user\") {$guid = New-Object System.guid($id);add-member -InputObject $mem -type NoteProperty -Name GroupID -Value $guid;$mem} }}";
            msOnline["GROUP_MEMBER"] = "$list = New-Object System.Collections.ArrayList; $parentGuid =  New-Object System.Object; Function getO365Members($guid, $parent){$members = Get-MsolGroupMember -All -GroupObjectId $guid[0];foreach ($mem in $members) {if ($mem.GroupMemberType -eq \"user\") {add-member -InputObject $mem -type NoteProperty -Name GroupID -Value $parentGuid;$mem} elseif (($mem.GroupMemberType -eq \"group\")-and (-not ($list -contains ($mem.ObjectId.ToString())))){$list.Add($mem.ObjectId.ToString()); getO365Members($mem.ObjectId.ToString(), $parentGuid)}}};for ($i=0;$i -lt $groupids.Count;$i++){$list = New-Object System.Collections.ArrayList;$list.Add($groupids[$i]);$parentGuid = $groupids[$i];getO365Members($parentGuid, $parentGuid)};";
            msOnline["CONTACT"] = "Get-MsolContact";
            msOnline["GET_USER"] = "Get-MsolUser";
            msOnline["DIR_SYNC"] = "(Get-MSOLCompanyInformation).DirectorySynchronizationEnabled";
            msOnline["GET_USER_ALL"] = "Get-MsolUser -All";
            msOnline["SET_USER"] = "Set-MsolUser";
            // With MSOnline, licensing is decided by the isLicensed flag instead of counting
            // licenses.
            msOnline["GET_LICESNED_USER"] = "$_.isLicensed -eq $TRUE";
            msOnline["GET_UNLICENSED_USER"] = "$_.isLicensed -eq $FALSE";
            msOnline["ADD_GROUPMEMBER"] = "Add-MsolGroupMember -GroupObjectId";
            msOnline["MEMBER_OBJECT_ID"] = "GroupMemberObjectId";
            msOnline["LICENSE_SCRIPT"] = "$Licenses = Get-MsolUser -UserPrincipalName $user.UserPrincipalName | Select-Object Licenses;add-member -InputObject $stats -type NoteProperty -Name Licenses -Value $Licenses.Licenses; ";

            return msOnline;
        }

        /// <summary>
        /// Each pool is removed under its own lock, so changes to the directory pools and to the
        /// Exchange Online pools are serialised separately before the cache entry is dropped.
        /// </summary>
        private void clearRunspaceData(string tenantId)
        {
            lock(lockObject) {
                removeCurrentO365Pool(tenantId);
            }
            lock (exchangeOnlineLock) {
                removeCurrentExchOnlinePool(tenantId);
            }
            runSpaceCache.Remove(this.tenantId);
        }

        public O365CSharp(string tenantId, string tenantPass, AppDomain parentAppDomain, IntPtr javaObjHolder, string azureEnv, string connectionUri, string module)
            : this(tenantId, tenantPass, parentAppDomain, javaObjHolder, azureEnv, connectionUri, module, false)
        {

        }

        /// <summary>
        /// Loads or builds the pools and connects at once; the connection message is only logged,
        /// so a failed connection does not stop construction.
        /// </summary>
        public O365CSharp(string tenantId, string tenantPass, AppDomain parentAppDomain, IntPtr javaObjHolder, string azureEnv, string connectionUri, string module, bool isProxyConfigured)
        {
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            this.azureEnv = azureEnv;
            this.connectionUri = connectionUri;
            moduleName = module;
            this.parentAppDomain = parentAppDomain;
            this.javaObjHolder = javaObjHolder;
            this.isProxyConfigured = isProxyConfigured;
            initialize(false);
            string errMsg = connectPowershellService();
            log("Office 365 initializing for Reporting. Message: " + errMsg);
        }

        public O365CSharp(string tenantId, string tenantPass, AppDomain parentAppDomain, IntPtr javaObjHolder, bool connectToOffice365, string azureEnv, string connectionUri, string module)
            : this(tenantId, tenantPass, parentAppDomain, javaObjHolder, connectToOffice365, azureEnv, connectionUri, module, false)
        {

        }

        /// <summary>
        /// Like the constructor above, but connects only when connectToOffice365 is true.
        /// </summary>
        public O365CSharp(string tenantId, string tenantPass, AppDomain parentAppDomain, IntPtr javaObjHolder, bool connectToOffice365, string azureEnv, string connectionUri, string module, bool isProxyConfigured)
        {
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            this.azureEnv = azureEnv;
            this.connectionUri = connectionUri;
            moduleName = module;
            this.parentAppDomain = parentAppDomain;
            this.javaObjHolder = javaObjHolder;
            this.isProxyConfigured = isProxyConfigured;

            initialize(connectToOffice365);
        }

        /// <summary>
        /// Reads size native string pointers starting at ptr and converts each from UTF-16; a size
        /// of 0 just clears the list. Only the first "Services" entry is then removed from the
        /// list.
        /// </summary>
        public void setAttributeList(IntPtr ptr, int size)
        {
            IntPtr[] ptrArray = new IntPtr[size];
            Marshal.Copy(ptr, ptrArray, 0, size);
            attributeList.Clear();
            for (int i = 0; i < size; i++)
            {
                attributeList.Add(Marshal.PtrToStringUni(ptrArray[i]));
            }
            attributeList.Remove("Services");
        }

        /// <summary>
        /// Same native copy as setAttributeList, with no entries removed.
        /// </summary>
        public void setSelectedGroupsList(IntPtr ptr, int size)
        {
            IntPtr[] ptrArray = new IntPtr[size];
            Marshal.Copy(ptr, ptrArray, 0, size);
            selectedGroupsList.Clear();
            for (int i = 0; i < size; i++)
            {
                selectedGroupsList.Add(Marshal.PtrToStringUni(ptrArray[i]));
            }
        }

        public O365CSharp(string tenantId, string tenantPass, bool connectToOffice365, string azureEnv, string connectionUri, string module)
            : this(tenantId, tenantPass, connectToOffice365, azureEnv, connectionUri, module, false)
        {

        }

        /// <summary>
        /// Variant without AppDomain or native handle; connects only when connectToOffice365 is
        /// true.
        /// </summary>
        public O365CSharp(string tenantId, string tenantPass, bool connectToOffice365, string azureEnv, string connectionUri, string module, bool isProxyConfigured)
        {
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            this.azureEnv = azureEnv;
            moduleName = module;
            this.connectionUri = connectionUri;
            this.isProxyConfigured = isProxyConfigured;

            initialize(connectToOffice365);
        }

        /// <summary>
        /// Defaults connectToOffice365 to true, so these two overloads connect during construction.
        /// </summary>
        public O365CSharp(string tenantId, string tenantPass, string azureEnv, string connectionUri, string module)
            : this(tenantId, tenantPass, true, azureEnv, connectionUri, module)
        {
        }

        public O365CSharp(string tenantId, string tenantPass, string azureEnv, string connectionUri, string module, bool isProxyConfigured)
            : this(tenantId, tenantPass, true, azureEnv, connectionUri, module, isProxyConfigured)
        {
        }

        /// <summary>
        /// The cache is reused only when an entry exists and its stored tenantPass equals the
        /// current one; a changed password causes a rebuild. An entry that matches but holds no
        /// runspacePool is rebuilt too. Returns the connection message when connecting and an empty
        /// string otherwise.
        /// </summary>
        private string initialize(bool connectToOffice365)
        {
            string errorMsg = "";

            Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];

            bool isCacheDetailsMissing = (runspaceDetails == null || !runspaceDetails["tenantPass"].Equals(tenantPass));
            if (!isCacheDetailsMissing)
            {
                log("Cached runspaceDetails found for " + tenantId);
                powerShellRunspacePool = (RunspacePool)runspaceDetails["runspacePool"];
                exchangeOnlineRunspace = (RunspacePool)runspaceDetails["exchOnlineRunspace"];
                commandList = (Hashtable)runspaceDetails["commandList"];

                isCacheDetailsMissing = (powerShellRunspacePool == null);
                if (isCacheDetailsMissing)
                    reInitRunspaceData();
                else
                {
                    log("Loading cached runspaceDetails for " + tenantId);
                    isRunspacePoolLoaded = true;
                }
            }
            else
            {
                reInitRunspaceData();
            }

            if (connectToOffice365)
            {
                errorMsg = connectPowershellService();
            }
            return errorMsg;
        }

        /// <summary>
        /// Fields are copied from the cache entry after initializeRunspacePool; if the tenant still
        /// has no entry, isRunspacePoolLoaded becomes false and the pool fields keep their earlier
        /// values.
        /// </summary>
        private void reInitRunspaceData()
        {
            log("Re-Initializing RunspaceDetails");
            initializeRunspacePool(tenantId, tenantPass, azureEnv, connectionUri, moduleName, isProxyConfigured, isProxyAutoConfigUrlNotFound);
            if (runSpaceCache[tenantId] != null)
            {
                Hashtable runspaceDetails = (Hashtable)runSpaceCache[tenantId];
                powerShellRunspacePool = (RunspacePool)runspaceDetails["runspacePool"];
                exchangeOnlineRunspace = (RunspacePool)runspaceDetails["exchOnlineRunspace"];
                commandList = (Hashtable)runspaceDetails["commandList"];
                isRunspacePoolLoaded = true;
            }
            else
                isRunspacePoolLoaded = false;
            log("Initialization completed..");
        }
        
        /// <summary>
        /// initialize is told not to connect so that the connection is made once, by the
        /// parameterless overload below.
        /// </summary>
        public string connectPowershellService(string tenantId, string tenantPass, string moduleName)
        {
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            this.moduleName = moduleName;
            
            initialize(false);
            return connectPowershellService();
        }

        /// <summary>
        /// Builds the user pipeline from filter bits. Example: filter 18 (2 plus 16) leaves bit 1
        /// clear, so a Where-Object keeps licensed users, and 18 is above 8, so shared mailboxes
        /// are looked up for exclusion. The filter is stored in reportFilter before runO365Report
        /// runs.
        /// </summary>
        public string getO365Users(int filter)
        {
            DateTime startTime = DateTime.Now;
            StringBuilder errorMsg = new StringBuilder();

            try
            {
                reportFilter = filter;
                PowerShell psObj = PowerShell.Create();
                psObj.RunspacePool = powerShellRunspacePool;
                psObj.AddCommand((String) commandList["GET_USER"]);
                psObj.AddParameter("All");

                // Bit 1 means all users, so no Where-Object is added. If both 2 and 4 are set, the
                // unlicensed filter overwrites the licensed one.
                if ((filter & 1) != 1)
                {
                    string psCommand = null;
                    if ((filter & 2) == 2)
                    {
                        psCommand = (string)commandList["GET_LICESNED_USER"];
                    }
                    
                    if ((filter & 4) == 4)
                    {
                        psCommand = (string)commandList["GET_UNLICENSED_USER"];
                    }

                    if (psCommand != null)
                    {
                        psObj.AddCommand("Where-Object");
                        ScriptBlock where = ScriptBlock.Create(psCommand);
                        psObj.AddParameter("FilterScript", where);
                    }
                }

                bool isMailboxOptionsNotApplied = false;
                // A filter of exactly 8, as used by getO365GroupMembers, skips this block and
                // leaves excludedObjects unchanged.
                if (filter > 8)
                {
                    ArrayList excObjectList = new ArrayList();
                    if ((filter & 16) == 16)
                    {
                        excObjectList.Add("SharedMailbox");
                    }
                    
                    if ((filter & 32) == 32)
                    {
                        excObjectList.Add("RoomMailbox");
                    }
                    
                    if ((filter & 64) == 64)
                    {
                        excObjectList.Add("EquipmentMailbox");
                    }
                    
                    if (excObjectList.Count > 0)
                    {
                        string[] arr = (string[])excObjectList.ToArray(typeof(string));
                        // Excluded mailboxes are identified by ExternalDirectoryObjectId; a null
                        // result means the lookup failed, so the report runs unfiltered and a
                        // notice is added below.
                        excludedObjects = getMailboxObjects(arr, "ExternalDirectoryObjectId", true);

                        if (excludedObjects == null)
                        {
                            isMailboxOptionsNotApplied = true;
                            excludedObjects = new ArrayList();
                        }
                    }
                }

                errorMsg = runO365Report(psObj, false);

                // The notice is added only when the report itself returned no error, so a real
                // error message is not mixed with it.
                if ((errorMsg.ToString().Length == 0) && isMailboxOptionsNotApplied)
                {
                    errorMsg.Append("admp.reports.common.text.unable_to_connect_filter_not_applied");
                }
            }
            catch (Exception e)
            {
                log("Exception in getO365Users in csharp: " + e);
                errorMsg.Append(e.Message);
            }

            DateTime endTime = DateTime.Now;
            log("Report Duration: "+endTime.Subtract(startTime).TotalMilliseconds);

            return errorMsg.ToString();
        }

        /// <summary>
        /// Returns the properties of the last non-empty user that matches, or null on an error, no
        /// result or an exception.
        /// </summary>
        public Hashtable getO365UserProperties(string ldapName, string key)
        {
            Hashtable userProps = null;
            try {
                PowerShell psObj = PowerShell.Create();
                psObj.RunspacePool = powerShellRunspacePool;
                psObj.AddCommand((String)commandList["GET_USER"]);

                string propKey = ldapName;
                // Get-AzureADUser has no UserPrincipalName parameter, so the key is passed as
                // -ObjectId instead.
                if (moduleName.Equals("AzureAD") && ldapName.Equals("UserPrincipalName", StringComparison.OrdinalIgnoreCase))
                    propKey = "ObjectId";

                psObj.AddParameter(propKey, key);
                    
                string ErrorMsg = "";
                ICollection<PSObject> resultCollection = executeCommand(psObj, ref ErrorMsg);
                if (ErrorMsg.Length != 0 || resultCollection == null)
                    return userProps;

                foreach (PSObject outputItem in resultCollection)
                {
                    if (outputItem != null && outputItem.ToString() != "")
                        userProps = getPSOHash(outputItem);
                }
            }
            catch (Exception e)
            {
                log("Exception in getO365Users props in csharp: " + e);
            }

            return userProps;
        }

        public string getO365Contacts()
        {
            StringBuilder errorMsg = new StringBuilder();
            try
            {
                PowerShell psObj = PowerShell.Create();
                psObj.RunspacePool = powerShellRunspacePool;
                psObj.AddCommand((String)commandList["CONTACT"]);
                psObj.AddParameter("All");

                errorMsg = runO365Report(psObj, false);
                log("Returning from getO365Contacts..");
            }
            catch (Exception e)
            {
                log("Exception in getO365Contacts in csharp: " + e);
                errorMsg.Append(e.Message);
            }

            return errorMsg.ToString();
        }

        /// <summary>
        /// Fills userObjectIdsVsGroupIds from the membership script and then runs the user report
        /// with filter 8, which adds no licence filter and no mailbox exclusion. A failure while
        /// fetching members is only logged and the user report still runs.
        /// </summary>
        public string getO365GroupMembers(bool excludeNested)
        {
            string ErrorMsg = "";
            try
            {
                PowerShell psObj = PowerShell.Create();
                psObj.RunspacePool = powerShellRunspacePool;

                // Param($groupids) binds the ArrayList given to AddArgument below.
                string queryForO365Users = "Param($groupids);";
                ArrayList groupIdList = new ArrayList();
                foreach(string id in selectedGroupsList)
                {
                    groupIdList.Add(id);
                }
                
                if (excludeNested)
                    queryForO365Users += (String) commandList["GROUP_MEMBER_EXCLUDE"];
                else
                    queryForO365Users += (String) commandList["GROUP_MEMBER"];

                psObj.AddScript(queryForO365Users);
                psObj.AddArgument(groupIdList);

                userObjectIdsVsGroupIds.Clear();
                ICollection<PSObject> resultCollection = executeCommand(psObj, ref ErrorMsg);
                if (ErrorMsg.Length == 0 && resultCollection != null)
                {
                    foreach (PSObject outputItem in resultCollection)
                    {
                        if (outputItem != null && outputItem.ToString() != "")
                        {
                            string userObjectId = getPSObjectMemberAsString(outputItem, "ObjectId");
                            string groupObjectId = getPSObjectMemberAsString(outputItem, "GroupID");
                            
                            // Rows missing either the user ObjectId or the GroupID are skipped.
                            if (userObjectId != null && userObjectId.Length > 0 && groupObjectId != null && groupObjectId.Length > 0)
                            {
                                ArrayList groupIds = (ArrayList)userObjectIdsVsGroupIds[userObjectId];
                                if (groupIds == null)
                                    groupIds = new ArrayList();

                                groupIds.Add(groupObjectId);
                                userObjectIdsVsGroupIds[userObjectId] = groupIds;

                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log("Exception occurred when trying to get Office365 Group Members" + e);
            }

            return getO365Users(8);
        }

        /// <summary>
        /// Defaults reportType to 3, the users whose last logon is older than days.
        /// </summary>
        public string getO365InactiveUsers(long days, bool isDirSyncEnabled)
        {
            return getO365InactiveUsers(days, isDirSyncEnabled, 3);
        }

        /// <summary>
        /// First collects all user mailboxes into a shared list, then runs parallel pipelines that
        /// each take mailboxes from that list and query their statistics. reportType 1 emits
        /// mailboxes with any last logon time, 2 emits mailboxes never logged on (the mailbox row,
        /// not its statistics), and 3 emits those whose last logon is before the cutoff; any other
        /// value emits nothing.
        /// </summary>
        public string getO365InactiveUsers(long days, bool isDirSyncEnabled, int reportType)
        {
            DateTime startTime = DateTime.Now;
            StringBuilder errorMsg = new StringBuilder();

            isExchOnlineReport = true;
            
            if (getExchangeOnlineRunspace() == null){
                errorMsg.Append("admp.reports.common.text.no_data_exchange_online_found");
                return errorMsg.ToString();
            }
            // Serialises reports that use the same Exchange Online pool object.
            lock(exchangeOnlineRunspace)
            {
                string mailboxAttr = "UserPrincipalName, ExternalDirectoryObjectId, DataBase, ServerName, DisplayName ";
                string queryForUserMailbox = "Param($mailboxList);";

                // Runs Get-Mailbox in the existing remote session and keeps only the listed
                // properties.
                queryForUserMailbox = queryForUserMailbox + "$userobject = Invoke-Command -Session (Get-PSSession) -ScriptBlock {Get-Mailbox -RecipientTypeDetails UserMailbox -ResultSize Unlimited | Select-Object " + mailboxAttr + "};";
                // A single mailbox is not returned as an array, so it is added alone; [void]
                // suppresses the index that Add returns.
                queryForUserMailbox = queryForUserMailbox + "if($userobject.count -gt 1){$mailboxList.AddRange($userobject)}else{[void]$mailboxList.Add($userobject)};";

                ArrayList mailboxObjectList = new ArrayList();
                // The synchronized wrapper's SyncRoot is the object the worker scripts lock with
                // Monitor.
                mailboxObjectList = ArrayList.Synchronized(mailboxObjectList);
                List<Hashtable> pipelineDetails = new List<Hashtable>();

                try
                {
                    PowerShell psObj = PowerShell.Create();
                    psObj.RunspacePool = exchangeOnlineRunspace;
                    psObj.AddScript(queryForUserMailbox);
                    psObj.AddArgument(mailboxObjectList);
                    errorMsg = runO365Report(psObj, true);

                    string commonScript = "Param($mailboxList);";

                    string criticalCmdStart = "[System.Threading.Monitor]::Enter($mailboxList.SyncRoot);";
                    string criticalCmdEnd = "[System.Threading.Monitor]::Exit($mailboxList.SyncRoot);";

                    string licenseScript = (String)commandList["LICENSE_SCRIPT"];

                    string reportFilterScript = "";
                    if (reportType == 1)
                        reportFilterScript = reportFilterScript + "if($stats.LastLogonTime){" + licenseScript + "$stats | add-member -type NoteProperty -Name ExternalDirectoryObjectId -Value $user.ExternalDirectoryObjectId; add-member -InputObject $stats -type NoteProperty -Name UserPrincipalName -Value $user.UserPrincipalName;$stats}";
                    else if (reportType == 2)
                        reportFilterScript += "if(-not ($stats.LastLogonTime)){$user}";
                    else if (reportType == 3)
                    {
                        // Example: days 30 becomes -30, so AddDays("-30") gives a cutoff 30 days
                        // before now; days 0 stays 0 and the cutoff is the current time.
                        if (days != 0)
                            days *= -1;
                        log("Days value in minus : " + days);
                        //Period is calculated only if "Last logon time" is not null and less than given days
                        reportFilterScript = reportFilterScript + "if($stats.LastLogonTime -and $stats.LastLogonTime -lt (Get-Date).AddDays(\"" + days + "\")){" + licenseScript + "$stats | add-member -type NoteProperty -Name ExternalDirectoryObjectId -Value $user.ExternalDirectoryObjectId; add-member -InputObject $stats -type NoteProperty -Name UserPrincipalName -Value $user.UserPrincipalName;$stats}";
                    }

                    // Each worker loops: take the lock, stop if the list is empty, otherwise
                    // remove its last mailbox, release the lock, then fetch statistics outside the
                    // lock. The lock is released before break, so an exiting worker does not keep
                    // other workers blocked.
                    queryForUserMailbox = commonScript + "while ($true){" + criticalCmdStart + "$count = $mailboxList.Count; if($count -eq 0){" + criticalCmdEnd + "break;};" +
                                        " $user = $mailboxList[$count-1];$mailboxList.RemoveRange($count-1,1);" +
                                        criticalCmdEnd + "$stats = Get-MailboxStatistics -Identity $user.UserPrincipalName;" + reportFilterScript + "};";

                    // Each returned hashtable holds a started PowerShell under psObj and its
                    // IAsyncResult under asyncResult.
                    pipelineDetails = runScriptParallely(queryForUserMailbox, mailboxObjectList);
                    bool isWaiting = true;

                    // Each pass checks the pipelines in order; at the first unfinished one it asks
                    // the caller whether to stop, then sleeps 2.5 seconds and starts over. On a
                    // stop request only that pipeline is stopped and isWaiting stays false, so the
                    // loop ends.
                    while(isWaiting)
                    {
                        isWaiting = false;
                        foreach (Hashtable psObjDetails in pipelineDetails)
                        {
                            PowerShell powershellObj = (PowerShell)psObjDetails["psObj"];
                            IAsyncResult syncResult = (IAsyncResult)psObjDetails["asyncResult"];
                            if (!syncResult.IsCompleted) {
                                isReportStopping = delegateHandler.callCheckIsCompleted(new Hashtable(), javaObjHolder);
                                if (isReportStopping)
                                {
                                    powershellObj.Stop();
                                    break;
                                }
                                isWaiting = true;
                                Thread.Sleep(2500);
                                break;
                            }
                        }
                    }

                    // Error records from each pipeline are only logged; EndInvoke is called only
                    // when no stop was requested, and every pipeline is disposed.
                    foreach (Hashtable psObjDetails in pipelineDetails)
                    {
                        IAsyncResult asyncResult = (IAsyncResult)psObjDetails["asyncResult"];
                        psObj = (PowerShell)psObjDetails["psObj"];

                        if (psObj.Streams.Error.Count > 0)
                        {
                            foreach (ErrorRecord errRecord in psObj.Streams.Error)
                            {
                                string cmdErrType = errRecord.Exception.GetType().ToString();
                                Exception er = errRecord.Exception;
                                log(er.Message);
                            }
                        }

                        if (!isReportStopping)
                            psObj.EndInvoke(asyncResult);

                        psObj.Dispose();
                    }

                    log("Returning from getO365InactiveUsers..");
                }
                catch (Exception e)
                {
                    log("Exception in getO365InactiveUsers in csharp: " + e);
                    errorMsg.Append(e.Message);
                }

                DateTime endTime = DateTime.Now;
                log("Report Duration: " + endTime.Subtract(startTime).TotalMilliseconds);

                return errorMsg.ToString();
            }
        }
    }
}
