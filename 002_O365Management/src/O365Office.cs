/*
 * Connects native callers to PowerShell cmdlets run against Office 365 and Exchange Online.
 * CppDelegateHandler holds process-wide callbacks that native code registers, and each of its
 * instances sends a data row to either the add or the update callback. O365CSharp runs a Command,
 * or a PowerShell object the caller has built, on the shared runspace pool, and can connect first.
 * It turns pipeline errors either into concatenated message keys or into one JSON error object
 * built by constructJsonError. O365User wraps one user's license list and reports which service
 * plans of a license are enabled or disabled at user or tenant scope.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using Microsoft.PowerShell;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace O365Management
{
     /// <summary>
     /// Dispatches data to native callbacks. Because it derives from MarshalByRefObject, other
     /// application domains call it through a proxy, while the callbacks stay in static fields
     /// shared by every instance in this domain.
     /// </summary>
     public class CppDelegateHandler : MarshalByRefObject
     {
         /// <summary>
         /// Signature for every native callback: a hashtable of values plus an opaque handle that
         /// is passed through untouched. The bool result is returned unchanged to the caller.
         /// </summary>
         public delegate bool CppAddUpdateDelegate(Hashtable Arg, IntPtr javaObjHolder);

         /// <summary>
         /// Chooses which callback addOrUpdateData uses. The parameterless constructor keeps the
         /// default true, which routes to the add callback.
         /// </summary>
         private bool isAdd = true;

         public CppDelegateHandler()
         {
         }
         public CppDelegateHandler( bool isAdd)
         {
             this.isAdd = isAdd;
         }

         /// <summary>
         /// Each static callback can be set only once through its setter. None of the callers here
         /// check for null, so the matching setter must run before any call that uses the delegate,
         /// or a NullReferenceException follows.
         /// </summary>
         public static CppAddUpdateDelegate addFuncDelegate = null;
         public static CppAddUpdateDelegate updateFuncDelegate = null;
         public static CppAddUpdateDelegate checkIsCompleted = null;

         /// <summary>
         /// The first non-null registration wins, and later calls are ignored. Passing null while
         /// the field is still empty leaves it empty, so a real delegate can still be registered
         /// afterwards.
         /// </summary>
         public static void setAddFuncDelegate(CppAddUpdateDelegate funcDelegate)
         {
             if (addFuncDelegate == null) addFuncDelegate=funcDelegate;
         }

         public static void setUpdateFuncDelegate(CppAddUpdateDelegate funcDelegate)
         {
             if (updateFuncDelegate == null) updateFuncDelegate=funcDelegate;
         }

         public static void setCheckIsCompletedDelegate(CppAddUpdateDelegate funcDelegate)
         {
             if (checkIsCompleted == null) checkIsCompleted=funcDelegate;
         }

         /// <summary>
         /// Sends the hashtable and handle to addFuncDelegate when the instance was created with
         /// isAdd true, and to updateFuncDelegate otherwise. It returns that callback's result.
         /// </summary>
         public bool addOrUpdateData(Hashtable psoHash, IntPtr javaObjHandler)
         {
             if (isAdd)
             {
                 return addFuncDelegate(psoHash, javaObjHandler);
             }
             else
             {
                 return updateFuncDelegate(psoHash, javaObjHandler);
             }
         }

         /// <summary>
         /// Passes its arguments to the registered checkIsCompleted callback, whatever the value of
         /// isAdd.
         /// </summary>
         public bool callCheckIsCompleted(Hashtable psoHash, IntPtr javaObjHandler)
         {
             return checkIsCompleted(psoHash, javaObjHandler);
         }

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the proxy stays valid for as long
        /// as the domain holds this object.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        } 

     }


    public partial class O365CSharp : MarshalByRefObject
    {
        private static Hashtable runSpaceCache = new Hashtable();
        private static object lockObject = new object();
        private static object exchangeOnlineLock = new object();
        
        private static bool isInitialized = false;
        private static bool isExchPoolInitialized = false;        

        /// <summary>
        /// Holds a user identified either by ObjectId or by UserPrincipalName, together with that
        /// user's licenses. Each entry in licenseDetails must have a "LicenseName" and a
        /// "ServicePlans" List&lt;Hashtable&gt;. Each plan in that list needs "TargetClass"
        /// (string), "IsDisabled" (bool) and "ServicePlanName", or the casts in the lookups throw.
        /// </summary>
        public class O365User
        {
            private string objectId;
            private string userPrincipalName;
            private string uniqueValue;
            private string uniqueValueParamName;
            private string usageLocation = "";            

            /// <summary>
            /// Replaced by the constructor's licDetails argument, so the list is shared with the
            /// caller rather than copied here.
            /// </summary>
            private List<Hashtable> licenseDetails = new List<Hashtable>();

            /// <summary>
            /// uniqueValueParamName is compared case-insensitively. "objectid" fills objectId and
            /// "USERPRINCIPALNAME" fills userPrincipalName. Any other name leaves both null and
            /// only logs the problem, while uniqueValue is still stored.
            /// </summary>
            public O365User(string uniqueValue, List<Hashtable> licDetails, string uniqueValueParamName)
            {
                this.uniqueValue = uniqueValue;                
                this.uniqueValueParamName = uniqueValueParamName;
                if (uniqueValueParamName.Equals("ObjectId", StringComparison.OrdinalIgnoreCase)) 
                {
                    objectId = uniqueValue;
                }
                else if (uniqueValueParamName.Equals("UserPrincipalName", StringComparison.OrdinalIgnoreCase))
                {
                    userPrincipalName = uniqueValue;
                }
                else {
                    O365CSharp.log("ERROR: UNRECOGNIZED UNIQUEVALUEPARAMNAME: " + uniqueValueParamName + " and its val is: " + uniqueValue);
                }
                this.licenseDetails = licDetails;
            }

            public List<Hashtable> getLicenseDetails() 
            {
                return this.licenseDetails;
            }

            /// <summary>
            /// Returns the names in list order, with duplicates kept. A null "LicenseName" throws.
            /// </summary>
            public List<String> getLicenseNames()
            {
                List<String> licNames = new List<String>();
                foreach (Hashtable lic in licenseDetails) {
                    licNames.Add(lic["LicenseName"].ToString());
                }
                return licNames;
            }

            public string getObjectId()
            {
                return objectId;
            }

            public string getUsageLocation()
            {
                return this.usageLocation;
            }

            public string getUniqueValue()
            {
                return this.uniqueValue;
            }

            public string getUniqueValueParamName()
            {
                return this.uniqueValueParamName;
            }

            public void setUsageLocation(string usageLoc)
            {
                this.usageLocation = usageLoc;
            }               

            /// <summary>
            /// True if the named license has at least one User-scoped plan that is disabled.
            /// </summary>
            public bool containsDisabledUserSPsforLicense(String licenseName)
            {
                return containsRequiredSPs(licenseName, "User", true);
            }

            /// <summary>
            /// True if the named license has at least one Tenant-scoped plan that is enabled.
            /// </summary>
            public bool containsEnabledTenanatSPs(String licenseName)
            {
                return containsRequiredSPs(licenseName, "Tenant", false);
            }

            /// <summary>
            /// Scans every license whose name matches exactly (ordinal and case-sensitive) and
            /// returns true at the first plan whose TargetClass and IsDisabled both match. It
            /// returns false for an unknown license or an empty plan list.
            /// </summary>
            private bool containsRequiredSPs(String licenseName, String targetClass, bool isDisabled)
            {
                foreach (Hashtable lic in licenseDetails)
                {
                    if (licenseName.Equals(lic["LicenseName"].ToString())) 
                    { 
                        List<Hashtable> spList = (List<Hashtable>) lic["ServicePlans"];
                        foreach (Hashtable sp in spList)
                        {
                           String tClass = (string)sp["TargetClass"];
                           bool disabled = (bool)sp["IsDisabled"];

                           // targetClass is the receiver here, so a plan with a null TargetClass
                           // simply fails to match.
                           if (targetClass.Equals(tClass) && isDisabled == disabled)
                           {
                               return true;
                           }
                        }
                    }
                }
                return false;
            }

            public List<string> getDisabledUserSPsforLicense(String licenseName) 
            {
                return getRequiredUserSPsforLicense(licenseName, true);
            }

            public List<string> getEnabledUserSPsforLicense(String licenseName)
            {
                return getRequiredUserSPsforLicense(licenseName, false);
            }

            /// <summary>
            /// Collects the names of User-scoped plans whose disabled flag equals isDisabled. If
            /// two license entries share the name, plans from both are appended. An unknown license
            /// gives an empty list, never null.
            /// </summary>
            private List<string> getRequiredUserSPsforLicense(String licenseName, bool isDisabled)
            {
                List<string> userSPsForLic = new List<string>();
                foreach (Hashtable lic in licenseDetails)
                {
                    if (licenseName.Equals(lic["LicenseName"].ToString()))
                    {
                        List<Hashtable> spList = (List<Hashtable>)lic["ServicePlans"];
                        foreach (Hashtable sp in spList)
                        {
                            String tClass = (string)sp["TargetClass"];
                            bool disabled = (bool)sp["IsDisabled"];

                            // The receiver here is the plan's TargetClass, unlike in
                            // containsRequiredSPs, so a plan with a null TargetClass throws
                            // instead of being skipped.
                            if (tClass.Equals("User") && disabled == isDisabled)
                            {
                                userSPsForLic.Add(sp["ServicePlanName"].ToString());
                            }
                        }
                    }
                }
                return userSPsForLic;
            }

            /// <summary>
            /// type 1 returns every Tenant-scoped plan and type 2 only the enabled ones. Any other
            /// value returns an empty list. For example, with tenant plans A (enabled) and B
            /// (disabled), type 1 gives [A, B] and type 2 gives [A].
            /// </summary>
            public List<String> getTenantSPsforLicense(String licenseName, int type)
            {
                List<string> tenantSPs = new List<string>();
                foreach (Hashtable lic in licenseDetails)
                {
                    if (licenseName.Equals(lic["LicenseName"].ToString()))
                    {
                        List<Hashtable> spList = (List<Hashtable>)lic["ServicePlans"];
                        foreach (Hashtable sp in spList)
                        {
                            String tClass = (string)sp["TargetClass"];
                            bool disabled = (bool)sp["IsDisabled"];

                            if (tClass.Equals("Tenant"))
                            {
                                // IsDisabled is read before this branch, so even for type 1 a plan
                                // whose flag is missing or not a bool throws.
                                if (type == 1)
                                {
                                    tenantSPs.Add(sp["ServicePlanName"].ToString());
                                }
                                else if (type == 2) 
                                {
                                    if (!disabled) {
                                        tenantSPs.Add(sp["ServicePlanName"].ToString());
                                    }

                                }
                            }
                        }
                    }
                }
                return tenantSPs;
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

        /// <summary>
        /// Runs one command on the shared runspace pool and returns its output. On any failure it
        /// returns null, and errorString receives the concatenated error texts. On success
        /// errorString is set to the empty string. When connectToOffice365 is false, the caller's
        /// incoming errorString is used as is: a non-empty value skips the command and is reported
        /// as the error, and a null value throws.
        /// </summary>
        private ICollection<PSObject> executeCommand(Command shellCommand, ref string errorString, bool connectToOffice365)
        {
            Collection<string> errors = new Collection<string>();
            ICollection<PSObject> results = null;

            // When the pool is not loaded, nothing is executed and a single generic error key is
            // returned.
            if (isRunspacePoolLoaded)
            {
                if (connectToOffice365)
                {
                    // A non-empty string from connectPowershellService is treated as the
                    // connection error, and the command is not run.
                    errorString = connectPowershellService();
                }

                if (errorString.Length > 0) errors.Add(errorString);
                else
                {
                    // Each call creates its own PowerShell object that borrows a runspace from the
                    // pool. powershellInvoke disposes this object after the invocation.
                    PowerShell ps = PowerShell.Create();
                    ps.RunspacePool = powerShellRunspacePool;
                    ps.Commands.AddCommand(shellCommand);

                    results = powershellInvoke(ps, errors);
                }
            }
            else
            {
                errors.Add("admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support");
            }
            // The errors are collapsed with no separator, for example ["x", "y"] becomes "xy". An
            // empty list gives "".
            errorString = getCollectionAsString(errors);
            return results;
        }

        /// <summary>
        /// Same flow as executeCommand, but every failure is reported as a JSON object from
        /// constructJsonError. On success errorString is not written, so it keeps whatever it held
        /// on entry.
        /// </summary>
        private ICollection<PSObject> executeCommandJsonErrorString(Command shellCommand, ref string errorString, bool connectToOffice365)
        {
            ICollection<PSObject> results = null;            

            if (isRunspacePoolLoaded)
            {
                if (connectToOffice365)
                {
                    errorString = connectPowershellService();
                    if (errorString.Length > 0) 
                    { 
                        // The raw connection message is used both as the native error and as the
                        // friendly message.
                        errorString = constructJsonError("error", errorString, errorString, "", "", false);
                        return results;
                    }
                }
                PowerShell ps = PowerShell.Create();
                ps.RunspacePool = powerShellRunspacePool;
                ps.Commands.AddCommand(shellCommand);

                // This overload writes errorString only on an error, and only the last error
                // record's JSON is kept.
                results = powershellInvoke(ps, ref errorString);
            }
            else
            {
                 errorString = constructJsonError("error", "admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support", "admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support", "", "", false);
            }
            return results;
        }

        /// <summary>
        /// Runs a PowerShell object the caller has already set up, including its runspace or pool.
        /// Errors are appended to errorList, and null is returned on failure.
        /// </summary>
        private ICollection<PSObject> executeCommand(PowerShell powerShellObj, Collection<string> errorList)
        {
            ICollection<PSObject> results = null;

            if (isRunspacePoolLoaded)
            {
                results = powershellInvoke(powerShellObj, errorList);
            }
            else
            {
                // The generic key is added only if the list is still empty, so errors the caller
                // already recorded stay as the only report.
                if (errorList.Count == 0) errorList.Add("admp.mgmt.waad.csharp.some_internal_error_try_again_contact_support");
            }
            return results;
        }

        /// <summary>
        /// Builds a flat JSON object with six string fields. scanErrorMsg is written as "True" or
        /// "False" by bool.ToString. Key order follows Hashtable enumeration, not the order in
        /// which the keys are set.
        /// </summary>
        public static string constructJsonError(string errorType, string nativeError, string friendlyErrorMsg, string exceptionName, string fullyQualifiedErrorId, bool scanErrorMsg)
        {
            Hashtable errorDetails = new Hashtable();            
            errorDetails["errorType"] = errorType;
            errorDetails["nativeError"] = nativeError;
            errorDetails["friendlyErrorMsg"] = friendlyErrorMsg;            
            errorDetails["exception"] = exceptionName;
            errorDetails["fullyQualifiedErrorId"] = fullyQualifiedErrorId;
            errorDetails["scanErrorMsg"] = scanErrorMsg.ToString();
            
            return serializeToJsonString(errorDetails);
        }

        /// <summary>
        /// Invokes the pipeline and maps error records to message keys in errorList. It returns
        /// null whenever the error stream has any record, even if output was produced. The
        /// PowerShell object is disposed in every case.
        /// </summary>
        private ICollection<PSObject> powershellInvoke(PowerShell powerShellObj, Collection<string> errorList)
        {
            ICollection<PSObject> results = null;
            try
            {
                // Cmdlet failures that do not terminate the pipeline do not throw. They land in
                // Streams.Error and are checked right after this call.
                results = powerShellObj.Invoke();                
                if (powerShellObj.Streams.Error.Count > 0)
                {
                    log("There is pipeline errors...");

                    foreach (ErrorRecord error in powerShellObj.Streams.Error)
                    {
                        log("PipielineError: " + error.ToString());

                        // The exception type is compared by its full name as a string, so no
                        // reference to the System.ServiceModel types is needed.
                        string exceptionStr = error.Exception.GetType().ToString();
                        Exception ex = error.Exception;

                        // A lost connection adds one key and stops scanning, so any error records
                        // after it are not reported.
                        if (exceptionStr.Equals("System.ServiceModel.EndpointNotFoundException") || exceptionStr.Equals("System.ServiceModel.CommunicationException"))
                        {
                            log("Connection to Office 365 might have been lost: " + ex.Message);
                            errorList.Add("admp.report.o365.disconnected");
                            break;
                        }
                        
                        string fullyQualifiedErrorId = error.FullyQualifiedErrorId;

                        // Each check is a case-insensitive substring test on
                        // FullyQualifiedErrorId. The first match decides the key, and the two hex
                        // codes both map to the unauth_cred key. The usage-location key also needs
                        // "UsageLocation" in the record's text.
                        if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.RequiredPropertyNotSetException", StringComparison.OrdinalIgnoreCase) >= 0 && error.ToString().IndexOf("UsageLocation", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            errorList.Add("admp.mgmt.o365.error.usage_location_not_set");
                        }
                        else if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.LicenseQuotaExceededException", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            errorList.Add("admp.mgmt.o365.error.license_quota_exceeded");                            
                        }
                        else if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.InvalidPasswordWeakException", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            errorList.Add("admp.mgmt.o365.error.pass");
                        }
                        else if (fullyQualifiedErrorId.IndexOf("0x800488D6", StringComparison.OrdinalIgnoreCase) >= 0 || fullyQualifiedErrorId.IndexOf("0x80048862", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            errorList.Add("admp.mgmt.o365.error.unauth_cred");
                        }
                        else
                        {
                            log("fullyQualifiedErrorId: " + fullyQualifiedErrorId);
                            // Unmapped errors add the record's full text instead of a message key.
                            errorList.Add(error.ToString());
                        }
                    }
                    // Any pipeline error discards the output that was produced.
                    return null;
                }
            }
            catch (Exception e)
            {
                log("Exception -" + e.Message);
                log(e.StackTrace);
                errorList.Add(e.Message);
            }
            finally
            {
                // Dispose is wrapped so that a failure while disposing is logged and cannot hide
                // the result or the earlier errors.
                try
                {
                    powerShellObj.Dispose();
                }
                catch (Exception ex)
                {
                    log("Exception when disposing PowerShell Object: " + ex);
                }
            }
            return results;
        }

        /// <summary>
        /// JSON-reporting counterpart of powershellInvoke. Every error record builds a new JSON
        /// object and overwrites errorString, so only the last record is reported. It returns null
        /// whenever the error stream is non-empty.
        /// </summary>
        private ICollection<PSObject> powershellInvoke(PowerShell powerShellObj, ref string errorString)
        {
            ICollection<PSObject> results = null;
            try
            {                
                results = powerShellObj.Invoke();
                
                if (powerShellObj.Streams.Error.Count > 0)
                {
                    log("There is pipeline errors...");

                    foreach (ErrorRecord error in powerShellObj.Streams.Error)
                    {
                        log("PipielineError: " + error.ToString());

                        string exceptionStr = error.Exception.GetType().ToString();
                        Exception ex = error.Exception;

                        String fullyQualifiedErrorId = error.FullyQualifiedErrorId;

                        // A disconnect is recorded and scanning continues, so a later record can
                        // replace the disconnect report.
                        if (exceptionStr.Equals("System.ServiceModel.EndpointNotFoundException") || exceptionStr.Equals("System.ServiceModel.CommunicationException"))
                        {
                            log("Connection to Office 365 might have been lost: " + ex.Message);
                            errorString = constructJsonError("error", error.ToString(), "admp.report.o365.disconnected", exceptionStr, fullyQualifiedErrorId, false);
                            continue;
                        }

                        String friendlyErrorMessage = error.ToString();
                        bool scanErrorMsg = false;

                        // Mapping order matters. The first substring match sets
                        // friendlyErrorMessage, and unmatched records keep the full error text as
                        // the friendly message.
                        if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.RequiredPropertyNotSetException", StringComparison.OrdinalIgnoreCase) >= 0 && error.ToString().IndexOf("UsageLocation", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            friendlyErrorMessage = "admp.mgmt.o365.error.usage_location_not_set";
                        }
                        else if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.LicenseQuotaExceededException", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            friendlyErrorMessage = "admp.mgmt.o365.error.license_quota_exceeded";
                            
                        }
                        else if (fullyQualifiedErrorId.IndexOf("Microsoft.Exchange.Management.RecipientTasks.EnableMailbox", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // An EnableMailbox failure is split on its category text: one
                            // containing "InvalidArgument" means the recipient is missing, and any
                            // other is reported as already archived.
                            String errorCategory = error.CategoryInfo.GetMessage();
                            if (errorCategory.IndexOf("InvalidArgument", StringComparison.OrdinalIgnoreCase) >= 0) friendlyErrorMessage = "admp.mgmt.o365.error.this_recipient_does_not_exist";
                            else friendlyErrorMessage = "admp.mgmt.o365.error.this_recipient_is_already_archived";
                        }
                        else if (fullyQualifiedErrorId.IndexOf("Microsoft.Exchange.Management.RecipientTasks.SetMailbox", StringComparison.OrdinalIgnoreCase) >= 0 && fullyQualifiedErrorId.IndexOf("Cmdlet-RecipientTaskException", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            friendlyErrorMessage = "admp.mgmt.o365.error.not_licensed_for_lit_hold";
                        }
                        else if (fullyQualifiedErrorId.IndexOf("Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The generic text is kept, and the flag asks the consumer of the JSON
                            // to look into the message itself.
                            scanErrorMsg = true;
                            
                        }
                        else
                        {
                            log("fullyQualifiedErrorId: " + fullyQualifiedErrorId);
                            
                        }
                        // The native error is the full record text. The friendly message is either
                        // a message key or that same text.
                        errorString = constructJsonError("error", error.ToString(), friendlyErrorMessage, exceptionStr, fullyQualifiedErrorId, scanErrorMsg);
                    }
                    // The output is discarded whenever any pipeline error occurred.
                    return null;
                }
            }
            catch (Exception e)
            {
                log("Exception -" + e.Message);
                log(e.StackTrace);
                errorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
            }
            finally
            {
            try
            {  
                powerShellObj.Dispose();
            }
            catch (Exception ex)
            {
                log("Exception when disposing PowerShell Object: " + ex);

            }
            }
            return results;
        }
        
        /// <summary>
        /// Returns "" when the member is missing or its value is null, and otherwise the value's
        /// ToString().
        /// </summary>
        public string getPSObjectMemberAsString(PSObject psobject, string key)
        {
            string result = "";
            if (psobject.Members[key] != null && psobject.Members[key].Value != null)
            {
                result = psobject.Members[key].Value.ToString();
            }
            return result; 
        }


        /// <summary>
        /// Joins the strings with no separator and logs the result when it is non-empty. A null or
        /// empty collection returns "" without logging.
        /// </summary>
        public string getCollectionAsString(Collection<string> strCollection)
        {
            string result = "";

            StringBuilder builder = new StringBuilder();
            if (strCollection != null && strCollection.Count > 0)
            {
                foreach (string str in strCollection)
                {
                    builder.Append(str.ToString());
                }
            }
            if (builder.ToString().Length > 0)
            {
                log("ErrorList: " + builder.ToString());
                result = builder.ToString();
            }
            return result; 
        }
        
        /// <summary>
        /// Each call opens the file, appends one line and closes it again. Every exception is
        /// swallowed, so a logging failure never reaches the caller. The relative path is resolved
        /// against the process's current directory.
        /// </summary>
        public static void log(string message)
        {
            System.IO.StreamWriter sw = null;
            try
            {
                // AppendText creates the file when it is missing.
                sw = System.IO.File.AppendText("..\\logs\\O365Logs.txt");
                sw.WriteLine(DateTime.Now + ":" + AppDomain.CurrentDomain.FriendlyName + ":" + message);
            }
            catch (Exception) { }
            finally
            {
                if (sw != null) sw.Close();
            }
        }

        /// <summary>
        /// Hand-built JSON writer: only String, Hashtable and ArrayList values are written, and
        /// nested tables and lists recurse. A null value throws inside the try block. The exception
        /// is logged and the closing brace is still added to whatever was built so far.
        /// </summary>
        private static string serializeToJsonString(Hashtable hash)
        {
            string json = "{";
            try
            {
                // The keys are copied into an array first so that the index can tell when to stop
                // adding ", ". This requires every key to be a string, or the copy throws.
                String[] keyArr = new String[hash.Keys.Count];
                hash.Keys.CopyTo(keyArr, 0);

                for (int i = 0, length = keyArr.Length; i < length; i++)
                {

                    String key = keyArr[i];
                    object val = hash[key];
                    json = json + "\"" + key + "\":";

                    // Types are matched by the suffix of their full name, so a value of type
                    // System.String ends with ".String".
                    if (val.GetType().ToString().EndsWith(".String"))
                    {
                        json = json + "\"" + escapeStringForJson(hash[key].ToString()) + "\"";
                    }
                    else if (val.GetType().ToString().EndsWith(".Hashtable"))
                    {
                        json += serializeToJsonString((Hashtable)val);
                    }
                    else if (val.GetType().ToString().EndsWith(".ArrayList"))
                    {
                        json += serializeToJsonString((ArrayList)val);
                    }

                    // The separator is added after every entry except the last, so {"a":"x",
                    // "b":"y"} has no trailing comma.
                    if (i < length - 1) json = json + ", ";
                }
            }
            catch (Exception e)
            {
                log("Error when serializing: " + e.Message);
            }
            json = json + "}";
            return json;            
        }

        /// <summary>
        /// Writes an ArrayList as a JSON array with the same type rules as the Hashtable overload.
        /// This overload has no try block, so a null item's exception goes back to the caller.
        /// </summary>
        private static string serializeToJsonString(ArrayList list)
        {
            string json = "[";

            // list.Count is read in the initializer before the null check runs, so a null list
            // throws there.
            for (int i = 0, length=list.Count; list != null && i<length; i++)
            {
                Object item = list[i];
                if (item.GetType().ToString().EndsWith(".String"))
                {
                    json = json + "\"" + escapeStringForJson(list[i].ToString()) + "\"";
                }
                else if (item.GetType().ToString().EndsWith(".Hashtable"))
                {
                    json += serializeToJsonString((Hashtable)item);
                }
                else if (item.GetType().ToString().EndsWith(".ArrayList"))
                {
                    json += serializeToJsonString((ArrayList)item);
                }


                if(i<length-1) json = json + ", ";

            }
            json = json + "]";
            return json;            
        }

        /// <summary>
        /// Escapes backslashes and double quotes and turns CR and LF into spaces. For example,
        /// a"b\c followed by a newline becomes a\"b\\c and then a trailing space.
        /// </summary>
        private static string escapeStringForJson(String inputStr)
        {
            // Backslashes are doubled first, so that the backslashes added for quotes in the next
            // step are not doubled as well.
            inputStr = inputStr.Replace("\\", "\\\\");
            inputStr = inputStr.Replace("\"", "\\\"");            
            inputStr = inputStr.Replace("\n", " ");
            inputStr = inputStr.Replace("\r", " ");
            return inputStr;
        }
    }
}
