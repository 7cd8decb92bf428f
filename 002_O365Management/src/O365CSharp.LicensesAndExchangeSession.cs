/*
 * Manages Office 365 licenses for one user and keeps a cached remote PowerShell connection to
 * Exchange Online for each tenant. The three license methods compare the user's current licenses
 * with a requested set and then issue a single change. Under MSOnline that change is one
 * Set-MsolUserLicense call. Under AzureAD, per-license entries are collected and then applied
 * through setNewLicenseOptionForAzureAD. The Exchange methods lazily build a one-runspace pool,
 * import a remote session into it, store both in runSpaceCache under the tenant id, and run
 * report, refresh and custom scripts on that pool. Report rows are streamed one by one to a
 * handler object created in the parent application domain.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Management.Automation.Remoting;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;

namespace O365Management
{
    public partial class O365CSharp: MarshalByRefObject
    {
#region Member Methods

        /// <summary>
        /// Makes the user's licenses match inputO365User's. Licenses only in the input are added.
        /// Licenses in both keep or get the input's disabled plans. Licenses only on the user are
        /// removed. Example: the user has {A,B}, the input asks for {A,C}, and A's disabled plans
        /// are equal. Then A is skipped, C goes to AddLicenses and B stays in currLicenseNames and
        /// goes to RemoveLicenses. Returns a JSON result string, and any exception becomes a JSON
        /// error.
        /// </summary>
        public string replaceExistingLicenses(O365User o365User, O365User inputO365User)
        {
            string returnJsonStr = "";
            try
            {
                // Licenses the user does not hold yet, which are sent as AddLicenses.
                List<string> licenseNames = new List<string>();
                List<string> currLicenseNames = o365User.getLicenseNames();
                List<string> inputLicenseNames = inputO365User.getLicenseNames();
                foreach (string licenseName in inputLicenseNames)
                {
                    // Removing each matched name leaves currLicenseNames holding only the assigned
                    // licenses the input omits, which are the ones to remove.
                    if (currLicenseNames.Contains(licenseName))
                    {
                        currLicenseNames.Remove(licenseName);
                        bool isDisabledListInInput = inputO365User.containsDisabledUserSPsforLicense(licenseName);
                        bool isDisabledListInUserObj = o365User.containsDisabledUserSPsforLicense(licenseName);
                        // No option is needed when neither side has a disabled-plan list, or when
                        // both lists hold the same plans in any order. Otherwise control falls
                        // through and the input's disabled plans are written for this license.
                        if (isDisabledListInInput == isDisabledListInUserObj)
                        {
                            if (!isDisabledListInInput)
                            {
                                continue;
                            }
                            List<string> inDisableList = inputO365User.getDisabledUserSPsforLicense(licenseName);
                            List<string> curDisableList = o365User.getDisabledUserSPsforLicense(licenseName);

                            // The lists are compared only when their sizes match. Lists of
                            // different sizes differ, so control goes straight on to write the new
                            // option.
                            if (inDisableList.Count == curDisableList.Count)
                            {
                                // Both lists are sorted so that an element-by-element comparison
                                // ignores order. For example, [X,Y] and [Y,X] count as equal.
                                inDisableList.Sort();
                                curDisableList.Sort();
                                bool sameDisabledList = true;
                                for (int i = 0; i < inDisableList.Count; i++)
                                {
                                    if (!inDisableList[i].Equals(curDisableList[i]))
                                    {
                                        sameDisabledList = false;
                                        break;
                                    }
                                }
                                if (sameDisabledList)
                                {
                                    continue;
                                }
                            }
                        }

                        //since MSOnline expects disabled objects as string array and AzureAD expects it as string seperated by comma, separting the 2 implementation
						if (moduleName.Equals("MSOnline"))
                        {
							// Under MSOnline, a non-empty string returned by addLicenseOption
							// aborts the whole operation before any cmdlet runs.
							string errorStr = addLicenseOption(licenseName, inputO365User.getDisabledUserSPsforLicense(licenseName));
							if (errorStr.Length > 0)
							{
								return constructJsonError("error", errorStr, errorStr, "", "", false);
							}
						}
						else
						{
							string disabledPlans = disabledPlanListToString(inputO365User.getDisabledUserSPsforLicense(licenseName));
							addLicenseOption(licenseName, disabledPlans, true);
						}
                    }
                    else 
                    {
                        // The license is new to the user, so it is queued for AddLicenses, and an
                        // option entry records the input's disabled plans for it.
                        licenseNames.Add(licenseName);
                        if ((moduleName.Equals("MSOnline")) && inputO365User.containsDisabledUserSPsforLicense(licenseName))
                        {
                            string errorStr = addLicenseOption(licenseName, inputO365User.getDisabledUserSPsforLicense(licenseName));
                            if (errorStr.Length > 0)
                            {
                                return constructJsonError("error", errorStr, errorStr, "", "", false);
                            }
                        }
                        else
                        {
                            string disabledPlans = disabledPlanListToString(inputO365User.getDisabledUserSPsforLicense(licenseName));
                            addLicenseOption(licenseName, disabledPlans, true);
                        }
                    }
                }

                // Set-MsolUserLicense is called once with only the non-empty parameter groups. If
                // there is nothing to add, change or remove, control falls to the "already
                // assigned" info result.
                if (moduleName.Equals("MSOnline") && ((licenseNames.Count > 0) || (licenseOptionObjects.Count > 0) || (currLicenseNames.Count > 0)))
                {
                    Command setMsolUserLicenseCmdlet = new Command("Set-MsolUserLicense");
                    setMsolUserLicenseCmdlet.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                    if (licenseNames.Count > 0)
                        setMsolUserLicenseCmdlet.Parameters.Add("AddLicenses", licenseNames.ToArray());
                    if (licenseOptionObjects.Count > 0)
                        setMsolUserLicenseCmdlet.Parameters.Add("LicenseOptions", licenseOptionObjects.ToArray());
                    if (currLicenseNames.Count > 0)
                        setMsolUserLicenseCmdlet.Parameters.Add("RemoveLicenses", currLicenseNames.ToArray());
                    executeCommandJsonErrorString(setMsolUserLicenseCmdlet, ref returnJsonStr, false);

                }
                else if (moduleName.Equals("AzureAD") && ((licenseNames.Count > 0) || (currLicenseNames.Count > 0) || (licenseOptionAzureAD.Count > 0)))
                {
                    // Licenses left in currLicenseNames are registered with the flag false, unlike
                    // the true used above for kept or added licenses.
                    // setNewLicenseOptionForAzureAD then applies everything collected for the
                    // user's object id.
                    foreach (string removeLicName in currLicenseNames)
                    {
						string disabledPlans = disabledPlanListToString(inputO365User.getDisabledUserSPsforLicense(removeLicName));
                        addLicenseOption(removeLicName, disabledPlans, false);
                    }                    
                    returnJsonStr = setNewLicenseOptionForAzureAD(o365User.getObjectId());
                }
                else
                {
                    // Reached when the requested set matches what the user already has, and also
                    // when moduleName is neither MSOnline nor AzureAD.
                    returnJsonStr = constructJsonError("info", "admp.mgmt.o365.error.specified_lic_already_assigned", "admp.mgmt.o365.error.specified_lic_already_assigned", "", "", false);
                }
            }
            catch (Exception e)
            {
                log("Exception in replaceExistingLicenses: " + e);
                returnJsonStr = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
            }
            return returnJsonStr;
        }

        /// <summary>
        /// Removes every license the user currently holds. An empty licence-detail list returns an
        /// info result without calling any cmdlet.
        /// </summary>
        public string revokeAllLicenses(O365User o365User)
        {
            string returnJsonStr = "";
            try
            {
                List<Hashtable> licenseDetails = o365User.getLicenseDetails();
                if (licenseDetails.Count == 0)
                {
                    return constructJsonError("info", "admp.mgmt.o365.error.no_lic_are_present_to_be_removed", "admp.mgmt.o365.error.no_lic_are_present_to_be_removed", "", "", false);
                }

                List<string> removeLicenseNames = o365User.getLicenseNames();
				// AzureAD gets one entry per license with an empty disabled-plan string and the
				// flag false, which are then applied together. MSOnline gets one call with the
				// full RemoveLicenses array.
				if (moduleName.Equals("AzureAD"))
				{
					foreach (string name in removeLicenseNames)
					{
						addLicenseOption(name, "", false);
					}
					returnJsonStr = setNewLicenseOptionForAzureAD(o365User.getObjectId());	
				}
				else 
				{
					Command setMsolUserLicenseCmdlet = new Command("Set-MsolUserLicense");
					setMsolUserLicenseCmdlet.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
					setMsolUserLicenseCmdlet.Parameters.Add("RemoveLicenses", removeLicenseNames.ToArray());
					executeCommandJsonErrorString(setMsolUserLicenseCmdlet, ref returnJsonStr, false);	
				}
            }
            catch (Exception e)
            {
                log("Exception in revokeAllLicenses: " + e);
                returnJsonStr = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
            }
            return returnJsonStr;
        }

        /// <summary>
        /// Turns off the service plans named as enabled in the input for each license the user
        /// holds. The whole license is removed once none of its user plans remain enabled and no
        /// tenant plans remain, or once all of its tenant plans are also named. Example: the user's
        /// plans are {X,Y}, there are no tenant plans, and the input names {X}. Then X is added to
        /// the disabled list and the license stays. If the input names {X,Y}, the license is
        /// removed.
        /// </summary>
        public string revokeSelectedLicenses(O365User o365User, O365User inputO365User)
        {
            string returnJsonStr = "";
            try
            {
                List<string> removeLicenseNames = new List<string>();
                List<string> inputLicenseNames = inputO365User.getLicenseNames();
                List<string> currLicenseNames = o365User.getLicenseNames();
                // Set when a request names only tenant plans for a license that still has enabled
                // user plans. It is reported only when nothing else changed.
                bool cannotRemoveTenantSP = false;
                foreach (string licenseName in inputLicenseNames)
                {
                    bool enabledListSame = false;
                    bool tenantListSame = false;
                    if (currLicenseNames.Contains(licenseName))
                    {
                        // currEnabledUserSPs shrinks as matched plans are taken out, and
                        // newDisabledUserSPs grows with them. The two sizes after the loop decide
                        // between removing the license and updating its options.
                        List<string> currEnabledUserSPs = o365User.getEnabledUserSPsforLicense(licenseName);
                        List<string> currTenantUserSPs = o365User.getAllTenantSPsforLicense(licenseName);
                        List<string> currDisabledUserSPs = o365User.getDisabledUserSPsforLicense(licenseName);
                        List<string> newDisabledUserSPs = o365User.getDisabledUserSPsforLicense(licenseName);
                        List<string> inputEnabledUserSPs = inputO365User.getEnabledUserSPsforLicense(licenseName);
                        // enabledListSame here means at least one requested plan is currently
                        // enabled, not that the lists are equal.
                        foreach (string enabledSP in inputEnabledUserSPs)
                        {
                            if (currEnabledUserSPs.Contains(enabledSP))
                            {
                                enabledListSame = true;
                                currEnabledUserSPs.Remove(enabledSP);
                                newDisabledUserSPs.Add(enabledSP);
                            }
                        }
                        // When no user plans stay enabled and the license has no tenant plans, the
                        // license itself is removed instead of being left with every plan
                        // disabled.
                        if ((currTenantUserSPs.Count == 0) && (currEnabledUserSPs.Count == 0))
                        {
                            removeLicenseNames.Add(licenseName);
                            enabledListSame = true;
                            tenantListSame = true;
                        }
                        else if ((currEnabledUserSPs.Count == 0) && inputO365User.containsEnabledTenanatSPs(licenseName))
                        {
                            // When the input names enabled tenant plans, the license is removed
                            // only if their count equals the license's tenant-plan count.
                            if (inputO365User.getEnabledTenantSPs(licenseName).Count == currTenantUserSPs.Count)
                            {
                                removeLicenseNames.Add(licenseName);
                                enabledListSame = true;
                                tenantListSame = true;
                            }
                        }
                        // Some plans were turned off but the license survives, so it gets an
                        // option whose disabled list is the old disabled plans plus the newly
                        // disabled ones.
                        if (enabledListSame && !tenantListSame)
                        {
							//since MSOnline expects disabled objects as string array and AzureAD expects it as string seperated by comma, separting the 2 implementation
							if (moduleName.Equals("MSOnline"))
                            {
                                string errorStr = addLicenseOption(licenseName, newDisabledUserSPs);
                                if (errorStr.Length > 0)
                                {
                                    return constructJsonError("error", errorStr, errorStr, "", "", false);
                                }
                            }
                            else
                            {
								string disabledPlans = disabledPlanListToString(newDisabledUserSPs);
                                addLicenseOption(licenseName, disabledPlans, true);
                            }
                        }
						else
						{
							// Under AzureAD, removals are registered with the flag false, using
							// the input's disabled plans for each name gathered so far.
							if (moduleName.Equals("AzureAD"))
							{
								foreach (string license in removeLicenseNames)
								{
									string disabledPlans = disabledPlanListToString(inputO365User.getDisabledUserSPsforLicense(license));
									addLicenseOption(license, disabledPlans, false);
								}
							}
						}

                        // No requested plan matched and the input named tenant plans only. If user
                        // plans are still enabled, the tenant plans cannot be removed on their
                        // own.
                        if (!enabledListSame && (inputEnabledUserSPs.Count == 0) && (inputO365User.containsEnabledTenanatSPs(licenseName)))
                        {
                            if (currEnabledUserSPs.Count > 0)
                            {
                                cannotRemoveTenantSP = true;
                            }
                        }
                    }
                }

                // As in replaceExistingLicenses, only the non-empty parameter groups are passed to
                // the single Set-MsolUserLicense call.
                if (moduleName.Equals("MSOnline") && ((removeLicenseNames.Count > 0) || (licenseOptionObjects.Count > 0)))
                {
                    Command setMsolUserLicenseCmdlet = new Command("Set-MsolUserLicense");
                    setMsolUserLicenseCmdlet.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());
                    if (removeLicenseNames.Count > 0)
                    {
                        setMsolUserLicenseCmdlet.Parameters.Add("RemoveLicenses", removeLicenseNames.ToArray());
                    }
                    if (licenseOptionObjects.Count > 0)
                    {
                        setMsolUserLicenseCmdlet.Parameters.Add("LicenseOptions", licenseOptionObjects.ToArray());
                    }
                    executeCommandJsonErrorString(setMsolUserLicenseCmdlet, ref returnJsonStr, false);

                }
                else if ((moduleName.Equals("AzureAD") && (removeLicenseNames.Count > 0)) || (licenseOptionAzureAD.Count > 0))
                {
                    // Applies the AzureAD entries gathered in the loop to the user's object id.
                    returnJsonStr = setNewLicenseOptionForAzureAD(o365User.getObjectId());
                }
                else
                {
                    // Nothing was changed, so the result is the tenant-plan error if it was
                    // flagged and an info result otherwise.
                    if (cannotRemoveTenantSP)
                        returnJsonStr = constructJsonError("error", "admp.mgmt.o365.error.cannot_remove_tenantsp_without_removing_usersp_in_a_license", "admp.mgmt.o365.error.cannot_remove_tenantsp_without_removing_usersp_in_a_license", "", "", false);
                    else
                        returnJsonStr = constructJsonError("info", "admp.mgmt.o365.error.specified_lic_already_not_assigned", "admp.mgmt.o365.error.specified_lic_already_not_assigned", "", "", false);
                }
            }
            catch (Exception e)
            {
                log("Exception in revokeSelectedLicenses: " + e);
                returnJsonStr = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
            }
            return returnJsonStr;
        }

        /// <summary>
        /// Joins the plan names with commas and no spaces, the string form used by the AzureAD
        /// path. For example, ["A","B"] gives "A,B", and an empty list gives "".
        /// </summary>
        public string disabledPlanListToString(List<string> disabledPlans)
        {
            string disablePlanString = "";
            foreach (string str in disabledPlans)
            {
                if (!(disablePlanString.Equals("")))
                    disablePlanString += ",";
                disablePlanString += str;
            }
            return disablePlanString;
        }
        /// <summary>
        /// Creates a CppDelegateHandler inside parentAppDomain from this type's assembly, passes
        /// isAdd to its constructor, and keeps the unwrapped proxy in delegateHandler.
        /// outputCollection_DataAdded reads that field, so this must run before a report streams
        /// output.
        /// </summary>
        public void createParentDelegateObject(bool isAdd)
        {
            try
            {
                delegateHandler = (CppDelegateHandler)parentAppDomain.CreateInstanceFromAndUnwrap(typeof(CppDelegateHandler).Assembly.Location, typeof(CppDelegateHandler).FullName, false, System.Reflection.BindingFlags.Default, null, new object[] { isAdd }, null, null);
            }
            catch(Exception e)
            {
                // The same creation is attempted once more, and an exception from this second
                // attempt propagates to the caller.
                delegateHandler = (CppDelegateHandler)parentAppDomain.CreateInstanceFromAndUnwrap(typeof(CppDelegateHandler).Assembly.Location, typeof(CppDelegateHandler).FullName, false, System.Reflection.BindingFlags.Default, null, new object[] { isAdd }, null, null);
            }
        }

        /// <summary>
        /// Handles DataAdded on a PSDataCollection. It converts each new PowerShell object to a
        /// Hashtable and passes it to delegateHandler.addOrUpdateData along with javaObjHolder.
        /// </summary>
        void outputCollection_DataAdded(object sender, DataAddedEventArgs e)
        {
            // The lock on lockObject makes batches from concurrent DataAdded events read and
            // forward one at a time, which keeps isReportStopping consistent.
            lock (lockObject)
            {
                try
                {
                    var outputCollection = sender as PSDataCollection<PSObject>;
                    if ((outputCollection != null) && (!isReportStopping))
                    {
                        // ReadAll takes every item buffered so far, so one event may forward
                        // several objects.
                        Collection<PSObject> outputs = outputCollection.ReadAll();
                        foreach (PSObject pso in outputs)
                        {
                            Hashtable hashtable = getPSOHash(pso);
                            // When reportFilter is 8, objects whose ObjectId is not a key in
                            // userObjectIdsVsGroupIds are skipped. The rest get a GroupID field
                            // holding the matching group list serialized as JSON.
                            if (reportFilter == 8)
                            {
                                string objectId = (string)hashtable["ObjectId"];
                                if ((objectId != null) && (!userObjectIdsVsGroupIds.ContainsKey(objectId)))
                                {
                                    continue;
                                }
                                hashtable["GroupID"] = serializeToJsonString((ArrayList)userObjectIdsVsGroupIds[objectId]);
                            }
                            // When reportFilter is above 8, objects whose upper-cased ObjectId is
                            // in excludedObjects are dropped, so the entries in that set must be
                            // stored upper-case.
                            if (reportFilter > 8)
                            {
                                string objectId = (string)hashtable["ObjectId"];
                                if ((objectId != null) && (excludedObjects.Contains(objectId.ToUpper())))
                                {
                                    continue;
                                }
                            }
                            // The host returns true to stop the report. isReportStopping then
                            // makes this handler ignore the rest of this batch and every later
                            // one of this report.
                            bool isReportStop = delegateHandler.addOrUpdateData(hashtable, javaObjHolder);
                            if (isReportStop)
                            {
                                isReportStopping = true;
                                break;//instead of throwing exception, break from loop
                            }
                        }
                    }
                }
                catch (Exception e1)
                {
                    log("exception in outputCollection_DataAdded" + e1);
                }
            }
        }

        /// <summary>
        /// Returns the cached Exchange Online pool, building it on the first call. The result is
        /// still null if building the session failed, and callers check for that.
        /// </summary>
        RunspacePool getExchangeOnlineRunspace()
        {
            if (exchangeOnlineRunspace == null)
            {
                addExchangeOnlineToCache(tenantId, tenantPass, azureEnv, connectionUri, isProxyConfigured, isProxyAutoConfigUrlNotFound);
                Hashtable tenantCache = (Hashtable)runSpaceCache[tenantId];
                exchangeOnlineRunspace = (RunspacePool)tenantCache["exchOnlineRunspace"];
            }
            return exchangeOnlineRunspace;
        }

        /// <summary>
        /// Opens a remote Exchange PowerShell session with Basic authentication and the given
        /// tenant credentials, then imports a fixed set of cmdlets into the runspace behind the
        /// PowerShell object. It returns true only when both steps succeed. When addToCache is set,
        /// the tenant's old pool and session are replaced.
        /// </summary>
        static bool createAndImportPSSession(PowerShell powershell, string tenantId, string tenantPass, bool addToCache, string azureEnv, string connectionUri, bool isProxyConfigured, bool isProxyAutoConfigUrlNotFound)
        {
            bool isInitialized = false;
            bool addProxyWithoutAutoSetting = false;
            try
            {
                // PSCredential needs a SecureString, so the plain password is copied into one
                // character by character.
                SecureString password = new SecureString();
                int j = 0;
                while (j < tenantPass.Length)
                {
                    password.AppendChar(tenantPass[j]);
                    j++;
                }
                PSCredential tenantCredential = new PSCredential(tenantId, password);
                PSCommand exchangeCommand = new PSCommand();
                exchangeCommand.AddCommand("New-PSSession");
                exchangeCommand.AddParameter("ConfigurationName", "Microsoft.Exchange");
                exchangeCommand.AddParameter("ConnectionUri", connectionUri);
                exchangeCommand.AddParameter("Credential", tenantCredential);
                exchangeCommand.AddParameter("Authentication", "Basic");
                PSSessionOption psso = new PSSessionOption();
                // The Internet Explorer proxy settings are used only when a proxy is configured
                // and its auto-config URL has not already failed. addProxyWithoutAutoSetting
                // records that this attempt relied on them.
                if(isProxyConfigured && !isProxyAutoConfigUrlNotFound)
                {
                    psso.ProxyAccessType = ProxyAccessType.IEConfig;
                    addProxyWithoutAutoSetting = true;
                }
                exchangeCommand.AddParameter("SessionOption", psso);

                // Sets the process-scope execution policy to RemoteSigned before importing, so
                // that the local script module Import-PSSession generates is allowed to load.
                powershell.Commands.AddScript("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force -Scope process");
                powershell.Invoke();
                if (powershell.Streams.Error.Count > 0)
                {
                    try
                    {
                        StringBuilder errorString = new StringBuilder();
                        foreach (ErrorRecord err in powershell.Streams.Error)
                        {
                            Exception ex = err.Exception;
                            errorString.Append(ex.Message);
                        }
                        // The error stream is cleared so that these policy errors are not counted
                        // by the checks after the session commands.
                        powershell.Streams.ClearStreams();
                        log("Error occurred when set the Execution policy: " + errorString.ToString());
                    }
                    catch (Exception exc)
                    {
                        log("Exception during when set the Execution policy: " + exc.ToString());
                    }
                }

                // The script is removed before the New-PSSession command is assigned, so the
                // policy script does not run again.
                powershell.Commands.Clear();
                powershell.Commands = exchangeCommand;

                Collection<PSSession> exchangeSession = powershell.Invoke<PSSession>();

                // Exactly one session is expected. Anything else is treated as failure, and the
                // error records are logged.
                if (exchangeSession.Count != 1)
                {
                    log("ERROR.. Number of PSSession returned is: " + exchangeSession.Count);
                    var errorRecords = powershell.Streams.Error.ReadAll();
                    if ((errorRecords != null) && (errorRecords.Count > 0))
                    {
                        foreach (var err in errorRecords)
                        {
                            string errstr = err.Exception.Message;
                            string errorCategory = ((err.CategoryInfo.Category).ToString());
                            string errorID = err.FullyQualifiedErrorId;
                            log("FQID:" + errorID + " Category:" + errorCategory + " Message:" + errstr);
                            // A missing proxy auto-config URL sets isProxyAutoConfigUrlNotFound.
                            // The finally block then retries without the proxy settings.
                            if (errstr.Contains("The Proxy Auto-configuration URL was not found") && (!isProxyAutoConfigUrlNotFound))
                            {
                                isProxyAutoConfigUrlNotFound = true;
                                log("Proxy Auto Configuration URL not found");
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Import-PSSession brings in only the cmdlets listed in CommandName, and
                    // AllowClobber lets them replace same-named commands already in the runspace.
                    exchangeCommand = new PSCommand();
                    exchangeCommand.AddCommand("Import-PSSession");
                    exchangeCommand.AddParameter("AllowClobber", true);
                    exchangeCommand.AddParameter("Session", exchangeSession[0]);
                    string[] cmdlets = {
                        "Get-Mailbox",
                        "Get-MailboxStatistics",
                        "New-Mailbox",
                        "Add-MailboxPermission",
                        "Add-RecipientPermission",
                        "Set-Mailbox",
                        "Remove-RecipientPermission",
                        "Set-Mailbox",
                        "Get-User",
                        "Get-Group",
                        "Get-DistributionGroupMember",
                        "Get-DistributionGroup",
                        "Set-DistributionGroup",
                        "Get-MailContact",
                        "Get-RecipientPermission",
                        "Set-Group",
                        "Add-DistributionGroupMember",
                        "Remove-DistributionGroupMember",
                        "Get-MailboxPermission",
                        "Get-CASMailbox",
                        "Get-MailUser",
                        "Get-UMDialPlan",
                        "Set-MailUser",
                        "Enable-Mailbox",
                        "Disable-Mailbox",
                        "Add-UnifiedGroupLinks",
                        "Set-CalendarProcessing",
                        "Set-User",
                        "Get-SharingPolicy",
                        "Get-RoleAssignmentPolicy",
                        "New-MailContact",
                        "Set-Contact",
                        "Set-MailContact",
                        "Get-UnifiedGroup",
                        "Remove-UnifiedGrouplinks"
                        };
                    exchangeCommand.AddParameter("CommandName", cmdlets);
                    powershell.Commands = exchangeCommand;
                    powershell.Invoke();
                    if (powershell.Streams.Error.Count > 0)
                    {
                        try
                        {
                            StringBuilder errorString = new StringBuilder();
                            string errType = "";
                            foreach (ErrorRecord err in powershell.Streams.Error)
                            {
                                errType = err.Exception.GetType().ToString();
                                Exception ex = err.Exception;
                                errorString.Append(ex.Message);
                            }
                            log("Error occurred when importing session: " + errorString.ToString());
                            // If the import fails, the pool behind this PowerShell object is
                            // closed, so it is not cached.
                            powershell.RunspacePool.Close();
                        }
                        catch (Exception exc)
                        {
                            log("Exception during import session.. " + exc.ToString());
                        }
                    }
                    else
                    {
                        isInitialized = true;
                        log("Successfully Initialized the Remote Powershell for Exchange Online Management");
                    }
                }
                // A tenant entry must already exist in runSpaceCache. The pool and session are
                // written into it only on success, after any previous ones are torn down.
                Hashtable tenantCache = (Hashtable)runSpaceCache[tenantId];
                if (addToCache)
                {
                    // The old pool and session are removed even when this attempt failed, which
                    // leaves the cache without a pool and makes getExchangeOnlineRunspace return
                    // null.
                    removeCurrentExchOnlinePool(tenantId);
                    if (isInitialized)
                    {
                        tenantCache["exchOnlineRunspace"] = powershell.RunspacePool;
                        tenantCache["exchOnlineSession"] = exchangeSession[0];
                    }
                }

            }
            catch (Exception e)
            {
                log("Error when trying to create and import Exchange Online Session: " + e.ToString());
            }
            finally
            {
                // Retries once without the IE proxy. The retry receives
                // isProxyAutoConfigUrlNotFound as true, so it neither uses the proxy nor sets
                // addProxyWithoutAutoSetting, and the recursion stops there. The retry stores its
                // own pool in the cache, and getExchangeOnlineRunspace reads the cache rather than
                // this return value.
                if (addProxyWithoutAutoSetting && isProxyAutoConfigUrlNotFound)
                {
                    createAndImportPSSession(powershell, tenantId, tenantPass, addToCache, azureEnv, connectionUri, isProxyConfigured, isProxyAutoConfigUrlNotFound);
                }
            }          
            return isInitialized;
        }

        /// <summary>
        /// Builds a new pool for the tenant under exchangeOnlineLock and runs
        /// createAndImportPSSession on it with caching on. Failures are logged, not thrown.
        /// </summary>
        static void addExchangeOnlineToCache(string tenantId, string tenantPass, string azureEnv, string connectionUri, bool isProxyConfigured, bool isProxyAutoConfigUrlNotFound)
        {
            RunspacePool pool = null;
            try
            {
                isExchPoolInitialized = false;
                lock (exchangeOnlineLock)
                {
                    if (!isExchPoolInitialized)
                    {
                        InitialSessionState iss = InitialSessionState.CreateDefault();
                        pool = RunspaceFactory.CreateRunspacePool(iss);
                        // Minimum and maximum are both one runspace, because the imported Exchange
                        // commands exist only in the runspace that ran Import-PSSession. Every
                        // later command must land in that same runspace.
                        pool.SetMinRunspaces(1);
                        pool.SetMaxRunspaces(1);
                        pool.Open();
                        PowerShell ps = PowerShell.Create();
                        ps.RunspacePool = pool;
                        createAndImportPSSession(ps, tenantId, tenantPass, true, azureEnv, connectionUri, isProxyConfigured, isProxyAutoConfigUrlNotFound);
                        isExchPoolInitialized = true;
                    }
                }
            }
            catch (Exception e)
            {
                log("Error when setting up Exchange Runspace: " + e.ToString());
            }
        }

        /// <summary>
        /// Tears down the tenant's cached Exchange session and pool, if there are any.
        /// </summary>
        static void removeCurrentExchOnlinePool(string tenantId)
        {
            Hashtable tenantCache = (Hashtable)runSpaceCache[tenantId];
            if (tenantCache != null)
            {
                RunspacePool pool = (RunspacePool)tenantCache["exchOnlineRunspace"];
                if (pool != null)
                {
                    PSSession session = (PSSession)tenantCache["exchOnlineSession"];
                    if (session != null)
                    {
                        try
                        {
                            // Remove-PSSession runs in a separate PowerShell instance that is not
                            // attached to the pool being closed.
                            PowerShell ps = PowerShell.Create();
                            PSCommand command = new PSCommand();
                            command.AddCommand("Remove-PSSession");
                            command.AddParameter("Session", session);
                            ps.Commands = command;
                            ps.Invoke();
                            log("Removed previous session");
                            ps.Dispose();
                        }
                        catch (Exception e)
                        {
                            log("Error when removing previous exchange session.." + e.ToString());
                        }
                        finally
                        {
                            // The session and pool entries are removed in finally blocks, so the
                            // cache is cleared even when closing them throws.
                            tenantCache.Remove("exchOnlineSession");
                        }
                    }
                    try
                    {
                        pool.Close();
                        pool.Dispose();
                    }
                    catch (Exception e)
                    {
                        log("Error when closing previous exchange runspacepool.." + e.ToString());
                    }
                    finally
                    {
                        tenantCache.Remove("exchOnlineRunspace");
                    }
                }
            }
        }

        /// <summary>
        /// Runs execCommand as a script on the Exchange pool through runO365Report and returns its
        /// text. If no pool could be built, it returns the localization key instead, and an
        /// exception's message is appended to the result.
        /// </summary>
        public string getO365Mailboxes(string execCommand)
        {
            StringBuilder sb = new StringBuilder();

            if (getExchangeOnlineRunspace() == null)
            {
                sb.Append("admp.reports.common.text.no_data_exchange_online_found_try_later");
                return sb.ToString();
            }

            // Locking the pool object makes calls from this code that lock it run one at a time on
            // the single-runspace pool.
            lock (exchangeOnlineRunspace)
            {
                try
                {
                    PowerShell ps = PowerShell.Create();
                    ps.RunspacePool = exchangeOnlineRunspace;
                    ps.AddScript(execCommand);
                    sb = runO365Report(ps, true);
                    log("Returning from getO365Mailboxes..");
                }
                catch (Exception e)
                {
                    log("Exception in getO365UsersLogon in csharp: " + e);
                    sb.Append(e.Message);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Runs one cmdlet on the Exchange pool, optionally piped through Where-Object, and logs
        /// how long it took. The pool must already be built, because this method reads
        /// exchangeOnlineRunspace directly and does not call getExchangeOnlineRunspace.
        /// </summary>
        public void refreshObjects(string cmdlet, string filterScript, Hashtable paramHash)
        {
            DateTime startTime = DateTime.Now;
            ArrayList returnList = new ArrayList();
            StringBuilder sb = new StringBuilder();
            try
            {
                PowerShell ps = PowerShell.Create();
                ps.RunspacePool = exchangeOnlineRunspace;
                ps.AddCommand(cmdlet);
                // An entry with an empty value is added as a switch parameter, so only its name is
                // passed. Any other value is passed as a string.
                foreach (System.Collections.DictionaryEntry entry in paramHash)
                {
                    if (entry.Value.ToString().Length > 0)
                        ps.AddParameter(entry.Key.ToString(), entry.Value.ToString());
                    else
                        ps.AddParameter(entry.Key.ToString());
                }
                // The filter text is compiled into a ScriptBlock, because Where-Object's
                // FilterScript expects a script block.
                if ((filterScript != null) && (filterScript.Length > 0))
                {
                    ps.AddCommand("Where-Object");
                    ScriptBlock filter = ScriptBlock.Create(filterScript);
                    ps.AddParameter("FilterScript", filter);
                }
                // Output goes through runO365Report. The StringBuilder it returns is not used by
                // this method.
                sb = runO365Report(ps, true);
            }
            catch (Exception e)
            {
                log("exception in refresh objects" + e.Message);
            }
            DateTime endTime = DateTime.Now;
            log("Exchange Command Duration: " + endTime.Subtract(startTime).TotalMilliseconds);
        }

        /// <summary>
        /// Runs a script on the Exchange pool and returns the error text, which is empty on
        /// success. The PowerShell object is disposed when the method returns.
        /// </summary>
        public string runCustomExchOnlineScript(string script, bool retryOnSessionExpiry)
        {
            string returnerrstr = "";
            bool retry = false;
            using PowerShell ps = PowerShell.Create();
            if (getExchangeOnlineRunspace() == null)
            {
                return "admp.reports.common.text.no_data_exchange_online_found";
            }
            ps.RunspacePool = exchangeOnlineRunspace;
            ps.AddScript(script);
            try
            {
                ICollection<PSObject> results = executeCommand(ps, ref returnerrstr);
                if ((returnerrstr.Length == 0) && (results != null))
                {
                    foreach (PSObject result in results)
                    {
                        if ((result != null) && (result.ToString() != ""))
                        {
                            log("Successfully ran the script...");
                        }
                    }
                }
                else if (returnerrstr.Contains("PromptForCredential") || returnerrstr.Contains("CommandNotFoundException"))
                {
                    // A credential prompt or a missing imported command is taken to mean the
                    // remote session has expired.
                    log("Session Expiry occurred while executing the custom script, going to reInitRunspaceData");
                    retry = true;
                }
            }
            catch (Exception e)
            {
                log("Exception occured while executing custom script..." + e.ToString());
            }
            // Clearing exchangeOnlineRunspace makes getExchangeOnlineRunspace rebuild the pool.
            // The one retry passes false, so it cannot recurse again, and its error text replaces
            // the first one.
            if (retry && retryOnSessionExpiry)
            {
                log("Retrying customscript..");
                exchangeOnlineRunspace = null;
                returnerrstr = runCustomExchOnlineScript(script, false);
            }

            return returnerrstr;
        }
#endregion
    }
}
