/*
 * Wraps Exchange Online PowerShell cmdlets for mailboxes, mail users, unified messaging dial plans
 * and mailbox permissions, and runs each through the shared exchangeOnlineRunspace pool. Read
 * methods pass a cmdlet name, a where-filter script and ResultSize=Unlimited to refreshObjects.
 * Update methods run a Set, Enable or Disable cmdlet or a caller-supplied script, then read the
 * changed object back and push each result hash to delegateHandler.addOrUpdateData along with the
 * caller's javaObjHolder. The update methods lock the pool object and retry once after clearing
 * the pool when the error text shows PromptForCredential or CommandNotFoundException. Callers get
 * back a localization key, JSON from serializeToJsonString or constructJsonError, or raw error
 * text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace O365Management
{
    public partial class O365CSharp : MarshalByRefObject
    {
        /// <summary>
        /// Loads mailboxes and then mail users in two refreshObjects passes. It returns an empty
        /// string when both passes finish without an exception, and the exception message when
        /// either pass throws.
        /// </summary>
        public string getO365MailUsers()
        {
            StringBuilder sb = new StringBuilder();
            // When no pool is available, the method returns a localization key and does not lock
            // or run any cmdlet.
            if (getExchangeOnlineRunspace() == null)
            {
                sb.Append("admp.reports.common.text.no_data_exchange_online_found_try_later");
                return sb.ToString();
            }

            // The lock takes the pool object itself, so other methods here that lock the same pool
            // instance wait for this one to finish.
            lock (exchangeOnlineRunspace)
            {
                try
                {
                    // This is a PowerShell where-filter script rather than a cmdlet parameter. It
                    // keeps only objects whose ExternalDirectoryObjectId is not an empty string.
                    String uniqueValueObjFilter = "$_.ExternalDirectoryObjectId -ne \"\"";
                    Hashtable optionalParams = new Hashtable();
                    // ResultSize=Unlimited lifts the cmdlets' default result cap so that every
                    // matching object is returned. The same optionalParams table is reused for
                    // both calls.
                    optionalParams["ResultSize"] = "Unlimited";
                    refreshObjects("Get-Mailbox", uniqueValueObjFilter, optionalParams);
                    // Runs second, so mail users are refreshed only after the mailbox pass
                    // returns. If the mailbox pass throws, this line never runs.
                    refreshObjects("Get-MailUser", uniqueValueObjFilter, optionalParams);
                }
                catch (Exception e)
                {
                    log("Exception in getO365mailusers in csharp: " + e);
                    sb.Append(e.Message);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Runs Get-UMDialPlan and reduces each result to four fields. It returns a JSON array, or
        /// a localization key when no pool is available or the command fails. Unlike the methods
        /// around it, it takes no lock on the pool.
        /// </summary>
        public string getUMDialPlanDetails()
        {
            if (getExchangeOnlineRunspace() == null)
                return "admp.reports.common.text.umdialplans_couldnotbe_updated";
            PowerShell ps = PowerShell.Create();
            ps.RunspacePool = exchangeOnlineRunspace;
            ps.AddCommand("Get-UMDialPlan");
            string errorString = "";
            ICollection<PSObject> executionResult = executeCommand(ps, ref errorString);
            // The JSON is built only when executeCommand left the error text empty and returned a
            // collection. Any other outcome replaces the error text with the dial-plan failure
            // key, so the raw error text never reaches the caller.
            if (errorString.Length == 0 && executionResult != null)
            {
                ArrayList udpObjsList = new ArrayList();
                foreach (PSObject dpObj in executionResult)
                {
                    // Null results and results whose string form is empty are skipped, so an empty
                    // pool result yields the JSON of an empty list.
                    if (dpObj != null && dpObj.ToString() != "")
                    {
                        Hashtable udpObjHash = new Hashtable();
                        udpObjHash["Name"] = getPSObjectMemberAsString(dpObj, "Name");
                        // NumberOfDigitsInExtension is stored under the shorter key "Digits".
                        // Consumers of the JSON must use the hash keys, not the cmdlet property
                        // names.
                        udpObjHash["Digits"] = getPSObjectMemberAsString(dpObj, "NumberOfDigitsInExtension");
                        udpObjHash["PhoneContext"] = getPSObjectMemberAsString(dpObj, "PhoneContext");
                        udpObjHash["URIType"] = getPSObjectMemberAsString(dpObj, "URIType");

                        udpObjsList.Add(udpObjHash);
                    }
                }
                // errorString is reused to hold the serialized list, so on success the same
                // variable that carried errors becomes the return value.
                errorString = serializeToJsonString(udpObjsList);
                log(errorString);
            }
            else
            {
                errorString = "admp.mgmt.waad.unable_to_get_dialplans";
            }
            log(errorString);
            return errorString;
        }

        /// <summary>
        /// Sets or clears litigation hold on one mailbox with Set-Mailbox, then reads the mailbox
        /// back with Get-Mailbox and pushes it to delegateHandler. It returns the JSON of the
        /// refreshed mailbox hash, the raw PowerShell error text, or a constructJsonError payload
        /// when an exception is thrown.
        /// </summary>
        public string updateO365Mbs(String tenantId, String tenantPass, String uniqueValue, int litHoldDays, bool isLitHoldEnabled, IntPtr javaObjHolder, String uniqueValueParamName, bool retryOnSessionExpiry)
        {
            string jsonErrorString = "";
            StringBuilder sb = new StringBuilder();
            bool dbUpdateFailed = false;
            // tenantId and tenantPass are stored on the instance before the pool is fetched. They
            // are set even when the method returns early because no pool is available.
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            if (getExchangeOnlineRunspace() == null)
            {
                sb.Append("admp.reports.common.text.no_data_exchange_online_found_try_later");
                return sb.ToString();
            }
            // isRunspacePoolLoaded is raised only after getExchangeOnlineRunspace returns a
            // non-null pool.
            isRunspacePoolLoaded = true;
            lock (exchangeOnlineRunspace)
            {
                try
                {
                    using PowerShell ps = PowerShell.Create();
                    ps.RunspacePool = exchangeOnlineRunspace;
                    Command updateMailbox = new Command("Set-Mailbox");
                    ps.Commands.AddCommand(updateMailbox);
                    ps.AddParameter("Identity", uniqueValue);
                    ps.AddParameter("LitigationHoldEnabled", isLitHoldEnabled);

                    if (isLitHoldEnabled)
                    {
                        // A litHoldDays value of 0 means no time limit and is sent as the string
                        // "Unlimited". Any other value is sent as a day count, for example 365
                        // gives LitigationHoldDuration 365. No duration is sent at all when the
                        // hold is being disabled.
                        if (litHoldDays == 0)
                            ps.AddParameter("LitigationHoldDuration", "Unlimited");
                        else
                            ps.AddParameter("LitigationHoldDuration", litHoldDays);
                    }

                    // powershellInvoke writes any failure text into jsonErrorString by reference.
                    // An empty string after this call is the only signal that Set-Mailbox
                    // succeeded.
                    ICollection<PSObject> executionResult = powershellInvoke(ps, ref jsonErrorString);
                    if (jsonErrorString.Length == 0)
                    {
                        using PowerShell getUpdatedMbs = PowerShell.Create();
                        getUpdatedMbs.RunspacePool = exchangeOnlineRunspace;
                        Hashtable mbHash = null;
                        string errorString = "";
                        Command getMbsCmd = new Command("Get-Mailbox");
                        getMbsCmd.Parameters.Add("Identity", uniqueValue);
                        getUpdatedMbs.Commands.AddCommand(getMbsCmd);
                        ICollection<PSObject> mbsList = powershellInvoke(getUpdatedMbs, ref errorString);
                        // The success test checks the first command's executionResult together
                        // with the read-back errorString.
                        if (errorString.Length == 0 && executionResult != null)
                        {
                            foreach (PSObject ps_mb_obj in mbsList)
                            {
                                // Each returned mailbox is pushed to delegateHandler separately,
                                // but mbHash keeps only the last one. That last hash is what gets
                                // serialized for the caller.
                                mbHash = getPSOHash(ps_mb_obj);
                                delegateHandler.addOrUpdateData(mbHash, javaObjHolder);
                            }
                        }
                        else
                        {
                            if (errorString.Length > 0)
                                log("errorString while updating O365mailboxtodb: " + errorString);
                        }
                        // If the read-back failed, mbHash is still null and null is what gets
                        // serialized. The Set-Mailbox change has already been applied in that
                        // case.
                        jsonErrorString = serializeToJsonString(mbHash);
                    }
                    else
                    {
                        // Only these two error substrings count as session expiry. Any other error
                        // text is returned unchanged, with no retry.
                        if (jsonErrorString.Contains("PromptForCredential") || jsonErrorString.Contains("CommandNotFoundException"))
                        {
                            log("Session Expiry occurred during the execution of Resource Mailbox going to reInitRunspaceData");
                            dbUpdateFailed = true;
                        }
                    }
                    if (dbUpdateFailed && retryOnSessionExpiry)
                    {
                        log("Retrying updateo365Mbs..");
                        // Clearing the field before the recursive call makes that call's
                        // getExchangeOnlineRunspace check start from an empty field. The call
                        // passes retryOnSessionExpiry=false, so at most one retry happens.
                        exchangeOnlineRunspace = null;
                        return updateO365Mbs(tenantId, tenantPass, uniqueValue, litHoldDays, isLitHoldEnabled, javaObjHolder, uniqueValueParamName, false);
                    }
                }
                catch (Exception e)
                {
                    log("Exception in updateO365Mbs in csharp: " + e.Message);
                    // The exception message fills both message slots of constructJsonError, and
                    // the exception's type name goes in alongside them.
                    jsonErrorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
                }
                return jsonErrorString;
            }
        }

        /// <summary>
        /// Enables or disables the in-place archive on one mailbox, then reads the mailbox back and
        /// pushes it to delegateHandler. The return values and the single session-expiry retry work
        /// as in updateO365Mbs.
        /// </summary>
        public string enableO365ArchiveHold(String tenantId, String tenantPass, String uniqueValue,
                                        string archiveName, bool isInPlaceArchiveEnabled, IntPtr javaObjHolder,
                                        String uniqueValueParamName, bool retryOnSessionExpiry)
        {
            string jsonErrorString = "";
            StringBuilder sb = new StringBuilder();
            bool dbUpdateFailed = false;
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            if (getExchangeOnlineRunspace() == null)
            {
                sb.Append("admp.reports.common.text.no_data_exchange_online_found_try_later");
                return sb.ToString();
            }
            isRunspacePoolLoaded = true;
            lock (exchangeOnlineRunspace)
            {
                try
                {
                    PowerShell ps = PowerShell.Create();
                    ps.RunspacePool = exchangeOnlineRunspace;
                    Command updateMbCommand = null;
                    // The same Archive switch is sent to Enable-Mailbox or Disable-Mailbox,
                    // depending on isInPlaceArchiveEnabled.
                    if (isInPlaceArchiveEnabled)
                        updateMbCommand = new Command("Enable-Mailbox");
                    else
                        updateMbCommand = new Command("Disable-Mailbox");
                    ps.Commands.AddCommand(updateMbCommand);
                    ps.AddParameter("Identity", uniqueValue);
                    ps.AddParameter("Archive");
                    // Disabling gets Confirm:$false so the cmdlet does not stop for an interactive
                    // prompt. Enabling adds ArchiveName only when a non-empty name is given. A
                    // null archiveName throws here when enabling, and the catch below turns that
                    // into a JSON error.
                    if (!isInPlaceArchiveEnabled)
                        ps.AddParameter("Confirm", false);
                    else
                    {
                        if (archiveName.Length > 0)
                            ps.AddParameter("ArchiveName", archiveName);
                    }
                    ICollection<PSObject> executionResult = powershellInvoke(ps, ref jsonErrorString);
                    if (jsonErrorString.Length == 0)
                    {
                        PowerShell getUpdatedMbs = PowerShell.Create();
                        getUpdatedMbs.RunspacePool = exchangeOnlineRunspace;
                        Hashtable mbHash = null;
                        string errorString = "";
                        Command getMbsCmd = new Command("Get-Mailbox");
                        getMbsCmd.Parameters.Add("Identity", uniqueValue);
                        getUpdatedMbs.Commands.AddCommand(getMbsCmd);
                        ICollection<PSObject> mbsList = powershellInvoke(getUpdatedMbs, ref errorString);
                        // On success, each mailbox read back is pushed to delegateHandler, and the
                        // last one's hash becomes the returned JSON. If the read-back failed, null
                        // is serialized instead.
                        if (errorString.Length == 0 && executionResult != null)
                        {
                            foreach (PSObject ps_mb_obj in mbsList)
                            {
                                mbHash = getPSOHash(ps_mb_obj);
                                delegateHandler.addOrUpdateData(mbHash, javaObjHolder);
                            }
                        }
                        else
                        {
                            if (errorString.Length > 0)
                                log("errorString while updating inplacearchivemailbox settings: " + errorString);
                        }
                        jsonErrorString = serializeToJsonString(mbHash);
                    }
                    else
                    {
                        if (jsonErrorString.Contains("PromptForCredential") || jsonErrorString.Contains("CommandNotFoundException"))
                        {
                            log("Session Expiry occurred during the execution of Resource Mailbox going to reInitRunspaceData");
                            dbUpdateFailed = true;
                        }
                    }
                    // The retry recurses with retryOnSessionExpiry=false and the same arguments,
                    // so a second session-expiry error is returned to the caller as text.
                    if (dbUpdateFailed && retryOnSessionExpiry)
                    {
                        log("Retrying updateo365Mailboxes..");
                        exchangeOnlineRunspace = null;
                        return enableO365ArchiveHold(tenantId, tenantPass, uniqueValue, archiveName, isInPlaceArchiveEnabled,
                                            javaObjHolder, uniqueValueParamName, false);
                    }
                }
                catch (Exception e)
                {
                    log("Exception in enableo365archivehold in csharp: " + e.Message);
                    jsonErrorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
                }
                return jsonErrorString;
            }
        }
        
        /// <summary>
        /// Refreshes mailboxes that have a non-empty ExternalDirectoryObjectId. It returns an empty
        /// string on success or the exception message on failure.
        /// </summary>
        public string getO365Mbs(bool isMgmtReport)
        {
            StringBuilder sb = new StringBuilder();
            if (getExchangeOnlineRunspace() == null)
            {
                sb.Append("admp.reports.common.text.no_data_exchange_online_found_try_later");
                return sb.ToString();
            }
            lock (exchangeOnlineRunspace)
            {
                try
                {
                    string ediOptions = "";
                    // When isMgmtReport is false, an extra clause is appended so that only
                    // mailboxes with LitigationHoldEnabled set to $true pass the filter. When it
                    // is true, every mailbox with a directory object id passes.
                    if (!isMgmtReport)
                        ediOptions = "-and ($_.LitigationHoldEnabled -eq $true)";
                    // The first clause requires the id to be truthy and the second requires it to
                    // differ from "". With isMgmtReport false, the litigation-hold clause is
                    // appended directly after the closing parenthesis.
                    string uniqueValueObjFilter = "($_.ExternalDirectoryObjectId) -and" + "($_.ExternalDirectoryObjectId -ne \"\")" + ediOptions;
                    Hashtable optionalParams = new Hashtable();
                    optionalParams["ResultSize"] = "Unlimited";
                    refreshObjects("Get-Mailbox", uniqueValueObjFilter, optionalParams);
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
        /// Reads the EmailAddresses of one recipient. It uses Get-MailUser for the recipient type
        /// "MailUser" and Get-Mailbox for any other type. It returns null when the cmdlet reports
        /// an error, and otherwise an ArrayList that stays empty when nothing matches. It takes no
        /// lock of its own, and updateO365ProxyAddresses calls it inside its lock.
        /// </summary>
        ArrayList getEmailAddresses(String uniqueValue, String recipientType)
        {
            PowerShell ps = PowerShell.Create();
            ps.RunspacePool = exchangeOnlineRunspace;
            Command Cmd = null;
            if (recipientType.Equals("MailUser"))
                Cmd = new Command("Get-MailUser");
            else
                Cmd = new Command("Get-Mailbox");
            ps.Commands.AddCommand(Cmd);
            ps.AddParameter("Identity", uniqueValue);
            string errStr = "";
            ICollection<PSObject> result = powershellInvoke(ps, ref errStr);
            ArrayList emailAddrs = null;
            if (errStr.Length > 0)
                log("error occurred when getting email addresses :" + errStr);
            else
            {
                emailAddrs = new ArrayList();
                // If several objects come back, the addresses of the last one that has an
                // EmailAddresses member win.
                foreach (PSObject i in result)
                {
                    string str = "EmailAddresses";
                    if (i.Members[str] != null)
                    {
                        PSObject value = (PSObject)i.Members[str].Value;
                        // The member value is unwrapped from its PSObject and cast to ArrayList. A
                        // base object of any other type throws InvalidCastException to the caller.
                        emailAddrs = (ArrayList)value.BaseObject;
                    }
                }
            }
            return emailAddrs;
        }

        /// <summary>
        /// Runs Get-User for one identity and returns the JSON of its property hash, used as input
        /// for naming formats. Unlike the update methods, it does not store tenantId or tenantPass
        /// on the instance.
        /// </summary>
        public string getO365DetsForNamingFormats(String tenantId, String tenantPass, String uniqueValue, IntPtr javaObjHolder, String uniqueValueParamName, bool retryOnSessionExpiry)
        {
            Hashtable userDetails = null;
            string jsonErrorString = null;
            StringBuilder sb = new StringBuilder();
            bool getDetsFailed = false;
            if (getExchangeOnlineRunspace() == null)
            {
                sb.Append("admp.reports.common.text.no_data_exchange_online_found_try_later");
                return sb.ToString();
            }
            isRunspacePoolLoaded = true;
            lock (exchangeOnlineRunspace)
            {
                try
                {
                    PowerShell ps = PowerShell.Create();
                    ps.RunspacePool = exchangeOnlineRunspace;
                    ps.Commands.AddCommand("Get-User");
                    ps.AddParameter("Identity", uniqueValue);
                    string errorString = "";
                    ICollection<PSObject> executionResult = powershellInvoke(ps, ref errorString);
                    // When several users match, userDetails keeps only the hash of the last one.
                    if (errorString.Length == 0 && executionResult != null)
                    {
                        foreach (PSObject o in executionResult)
                        {
                            userDetails = getPSOHash(o);
                        }
                    }
                    else
                    {
                        // Errors other than session expiry leave userDetails null, and that null
                        // is what gets serialized and returned. The error text itself is not
                        // returned to the caller.
                        if (errorString.Contains("PromptForCredential") || errorString.Contains("CommandNotFoundException"))
                        {
                            log("Session Expiry occurred during the execution of Resource Mailbox going to reInitRunspaceData");
                            getDetsFailed = true;
                        }
                    }
                    if (getDetsFailed && retryOnSessionExpiry)
                    {
                        log("Retrying updateo365ProxyAddresses..");
                        exchangeOnlineRunspace = null;
                        // The retry runs once, with retryOnSessionExpiry=false, after the pool
                        // field is cleared.
                        return getO365DetsForNamingFormats(tenantId, tenantPass, uniqueValue, javaObjHolder, uniqueValueParamName, false);
                    }
                    jsonErrorString = serializeToJsonString(userDetails);
                }
                catch (Exception e)
                {
                    log("Exception in geto365detsfornamingformats in csharp: " + e.Message);
                    jsonErrorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
                }
                return jsonErrorString;
            }
        }

        /// <summary>
        /// Changes a recipient's proxy addresses and, for mail users, its external email address.
        /// It then reads the addresses back and pushes a five-field hash to delegateHandler.
        /// userDets must contain RecipientType; when it is missing, the Equals call throws and the
        /// catch returns a JSON error.
        /// </summary>
        public string updateO365ProxyAddresses(String tenantId, String tenantPass, String uniqueValue, ArrayList proxyAddresses, String externalEmail, bool primaryAddrExists, IntPtr javaObjHolder, String uniqueValueParamName, Hashtable userDets, bool retryOnSessionExpiry)
        {
            string jsonErrorString = "";
            StringBuilder sb = new StringBuilder();
            bool dbUpdateFailed = false;
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            if (getExchangeOnlineRunspace() == null)
            {
                sb.Append("admp.reports.common.text.no_data_exchange_online_found_try_later");
                return sb.ToString();
            }
            isRunspacePoolLoaded = true;
            lock (exchangeOnlineRunspace)
            {
                try
                {
                    PowerShell ps = PowerShell.Create();
                    String recipientType = (string)userDets["RecipientType"];
                    ps.RunspacePool = exchangeOnlineRunspace;
                    Command updateMbCommand = null;
                    // Recipients of type MailUser are changed with Set-MailUser. Any other
                    // recipient type is treated as a mailbox and changed with Set-Mailbox.
                    if (recipientType.Equals("MailUser"))
                        updateMbCommand = new Command("Set-MailUser");
                    else
                        updateMbCommand = new Command("Set-Mailbox");
                    ps.Commands.AddCommand(updateMbCommand);
                    ps.AddParameter("Identity", uniqueValue);
                    // When primaryAddrExists is true, the whole EmailAddresses list is replaced
                    // rather than added to. If the current addresses cannot be read, no
                    // EmailAddresses parameter is sent.
                    if (primaryAddrExists)
                    {
                        ArrayList emailAddrs = getEmailAddresses(uniqueValue, recipientType);
                        if (emailAddrs != null)
                        {
                            ArrayList finalList = new ArrayList();
                            foreach (string oldEmailAddr in emailAddrs)
                            {
                                string data = oldEmailAddr.Substring(0, oldEmailAddr.IndexOf(":")).ToLower() + oldEmailAddr.Substring(oldEmailAddr.IndexOf(":"));
                                finalList.Add(data);
                            }
                            // The new proxyAddresses are placed after the rewritten existing ones
                            // in the replacement list.
                            finalList.AddRange(proxyAddresses);
                            ps.AddParameter("EmailAddresses", finalList);
                        }
                    }
                    else
                    {
                        Hashtable proxyAddrsHash = new Hashtable();
                        // A hashtable with an "add" key asks Exchange to append these addresses
                        // and leave the existing ones in place.
                        proxyAddrsHash["add"] = proxyAddresses;
                        ps.AddParameter("EmailAddresses", proxyAddrsHash);
                    }
                    // For a mail user, a non-empty externalEmail is sent as ExternalEmailAddress.
                    // For a mailbox it is never sent.
                    if (externalEmail.Length > 0)
                    {
                        if (recipientType.Equals("MailUser"))
                            ps.AddParameter("ExternalEmailAddress", externalEmail);
                        else
                        {
                            // For a mailbox with no proxy addresses, the error key is placed in
                            // jsonErrorString before the invoke. The command still runs with that
                            // variable passed by reference, and what the invoke leaves there
                            // decides the branch below.
                            if (proxyAddresses.Count == 0)
                                jsonErrorString = "admp.mgmt.office365.error.external_email_cannot_be_set_for_mailboxes";
                        }
                    }
                    ICollection<PSObject> executionResult = powershellInvoke(ps, ref jsonErrorString);
                    if (jsonErrorString.Length == 0)
                    {
                        Hashtable proxyAddrsHash = new Hashtable();
                        // The addresses are read back after the change so that the stored data
                        // reflects what Exchange now holds, not what was requested.
                        ArrayList finalList = getEmailAddresses(uniqueValue, recipientType);
                        if (finalList != null)
                        {
                            proxyAddrsHash["EmailAddresses"] = finalList;
                            // The other four fields come from the caller's userDets rather than
                            // from a fresh query.
                            proxyAddrsHash["ExternalDirectoryObjectId"] = userDets["ExternalDirectoryObjectId"];
                            proxyAddrsHash["UserPrincipalName"] = userDets["UserPrincipalName"];
                            proxyAddrsHash["DisplayName"] = userDets["DisplayName"];
                            proxyAddrsHash["RecipientType"] = userDets["RecipientType"];
                            delegateHandler.addOrUpdateData(proxyAddrsHash, javaObjHolder);
                        }
                        else
                            log("errorString while updating O365proxyAddresses to db ");
                        // If the read-back failed, proxyAddrsHash is empty and serializes as an
                        // empty object, and nothing is pushed to delegateHandler.
                        jsonErrorString = serializeToJsonString(proxyAddrsHash);
                    }
                    else
                    {
                        if (jsonErrorString.Contains("PromptForCredential") || jsonErrorString.Contains("CommandNotFoundException"))
                        {
                            log("Session Expiry occurred during the execution of Resource Mailbox going to reInitRunspaceData");
                            dbUpdateFailed = true;
                        }
                    }
                    if (dbUpdateFailed && retryOnSessionExpiry)
                    {
                        log("Retrying updateo365ProxyAddresses..");
                        exchangeOnlineRunspace = null;
                        return updateO365ProxyAddresses(tenantId, tenantPass, uniqueValue, proxyAddresses,
                                                        externalEmail, primaryAddrExists, javaObjHolder, uniqueValueParamName,
                                                        userDets, false);
                    }
                }
                catch (Exception e)
                {
                    log("Exception in updateO365ProxyAddresses in csharp: " + e.Message);
                    jsonErrorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
                }
                return jsonErrorString;
            }
        }

        /// <summary>
        /// Runs arbitrary script text on the pool and returns an empty string on success, or the
        /// error text otherwise. It takes no lock and never retries; session expiry is only logged.
        /// </summary>
        public string executeCommand(string cmdlet)
        {
            string errorString = "";
            PowerShell powershellinstance = PowerShell.Create();
            if (getExchangeOnlineRunspace() == null)
            {
                return "admp.reports.common.text.no_data_exchange_online_found";
            }
            powershellinstance.RunspacePool = exchangeOnlineRunspace;
            log("executeCommand " + cmdlet);
            // The text is added with AddScript, so it runs as a full script and may contain
            // pipelines and several statements.
            powershellinstance.AddScript(cmdlet);
            try
            {
                ICollection<PSObject> executionResult = executeCommand(powershellinstance, ref errorString);
                if (errorString.Length == 0 && executionResult != null)
                {
                    foreach (PSObject o in executionResult)
                    {
                        if (o != null && o.ToString() != "")
                        {
                            log("Command executed Successfully... ");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Session expiry is recognized by the same two substrings used elsewhere, but here
                // it only changes the log line. The exception message is returned either way.
                if (e.Message.Contains("PromptForCredential") || e.Message.Contains("CommandNotFoundException"))
                {
                    log("Session Expiry occurred during the execution");
                }
                errorString = e.Message;
            }
            return errorString;
        }

        /// <summary>
        /// Runs a caller-supplied update script, then a caller-supplied read-back script, and
        /// pushes each object read back to delegateHandler. It returns the JSON of the last object
        /// read back, the error text, or a constructJsonError payload. The single retry works as in
        /// the other update methods.
        /// </summary>
        public String updateO365Mailboxes(String tenantId, String tenantPass, String cmdlet, String getCommand, int filterId, String uniqueValue, IntPtr javaObjHolder, String uniqueValueParamName, Hashtable userDetails, bool retryOnSessionExpiry)
        {
            string jsonErrorString = "";
            StringBuilder sb = new StringBuilder();
            bool dbUpdateFailed = false;
            this.tenantId = tenantId;
            this.tenantPass = tenantPass;
            if (getExchangeOnlineRunspace() == null)
            {
                sb.Append("admp.reports.common.text.no_data_exchange_online_found_try_later");
                return sb.ToString();
            }
            isRunspacePoolLoaded = true;
            lock (exchangeOnlineRunspace)
            {
                try
                {
                    PowerShell ps = PowerShell.Create();
                    ps.RunspacePool = exchangeOnlineRunspace;
                    log("executeCommand " + cmdlet);
                    ps.AddScript(cmdlet);
                    ICollection<PSObject> executionResult = powershellInvoke(ps, ref jsonErrorString);
                    if (jsonErrorString.Length == 0)
                    {
                        PowerShell getUpdatedMbs = PowerShell.Create();
                        getUpdatedMbs.RunspacePool = exchangeOnlineRunspace;
                        Hashtable mbHash = null;
                        string errorString = "";
                        // The read-back script is attached only when filterId is not -1.
                        if (filterId != -1)
                        {
                            getUpdatedMbs.AddScript(getCommand);
                            log("Returning from getO365Mailboxes..");
                        }
                        ICollection<PSObject> mbsList = powershellInvoke(getUpdatedMbs, ref errorString);
                        if (errorString.Length == 0 && executionResult != null)
                        {
                            // Each object read back is pushed to delegateHandler on its own, and
                            // mbHash ends as the last one.
                            foreach (PSObject ps_mb_obj in mbsList)
                            {
                                mbHash = getPSOHash(ps_mb_obj);
                                delegateHandler.addOrUpdateData(mbHash, javaObjHolder);
                            }
                        }
                        else
                        {
                            if (errorString.Length > 0)
                                log("errorString while updating O365mailboxtodb: " + errorString);
                        }
                        jsonErrorString = serializeToJsonString(mbHash);
                    }
                    else
                    {
                        if (jsonErrorString.Contains("PromptForCredential") || jsonErrorString.Contains("CommandNotFoundException"))
                        {
                            log("Session Expiry occurred during the execution of Resource Mailbox going to reInitRunspaceData");
                            dbUpdateFailed = true;
                        }
                    }
                    if (dbUpdateFailed && retryOnSessionExpiry)
                    {
                        log("Retrying updateo365Mailboxes..");
                        exchangeOnlineRunspace = null;
                        // All arguments are passed through unchanged except retryOnSessionExpiry,
                        // which becomes false so the recursion stops after one retry.
                        return updateO365Mailboxes(tenantId, tenantPass, cmdlet, getCommand, filterId, uniqueValue,
                                                    javaObjHolder, uniqueValueParamName, userDetails, false);
                    }
                }
                catch (Exception e)
                {
                    log("Exception in updateO365Mailboxes in csharp: " + e.Message);
                    jsonErrorString = constructJsonError("error", e.Message, e.Message, e.GetType().ToString(), "", false);
                }
                return jsonErrorString;
            }
        }

        //  Office 365 Shared Mailbox Permissions
        public string setMailBoxPermissions(string mailBoxName)
        {
            // Builds permission scripts from the shared tmpParameters list and runs them as one
            // batch on mailBoxName. It returns an empty string on success or the error text
            // otherwise. The list must already hold Hashtables with paramName and paramValue keys.
            log("Applying Permissions to Office 365 Mailbox Starts..");
            string errorString = "";
            PowerShell mailboxPs = PowerShell.Create();
            if (getExchangeOnlineRunspace() == null)
            {
                return "admp.reports.common.text.no_data_exchange_online_found";
            }
            mailboxPs.RunspacePool = exchangeOnlineRunspace;
            // Parameter names are matched without regard to case, and entries with any other name
            // are skipped. This loop runs outside the try block, so a null paramName or paramValue
            // throws to the caller.
            for (int ctr = 0; ctr < tmpParameters.Count; ctr++)
            {
                Hashtable permObj = (Hashtable)tmpParameters[ctr];
                string paramName = (string)permObj["paramName"];
                string paramValue = (string)permObj["paramValue"];
                if (paramName.Equals("fullPermission", StringComparison.OrdinalIgnoreCase))
                {
                    String[] permissions = paramValue.Split(',');
                    for (int j = 0; j < permissions.Length; j++)
                    {
                        // The identities are bound through the script's param block with
                        // AddArgument rather than pasted into the script text. Every AddScript
                        // call here adds to the pipeline of the same mailboxPs.
                        mailboxPs.AddScript("param($identity, $user) Add-MailboxPermission -Identity $identity -User $user -AccessRights FullAccess -InheritanceType All")
                            .AddArgument(mailBoxName).AddArgument(permissions[j].Trim());
                    }
                }
                else if (paramName.Equals("o365SendAs", StringComparison.OrdinalIgnoreCase) ||
                            paramName.Equals("sendAs", StringComparison.OrdinalIgnoreCase))
                {
                    String[] permissions = paramValue.Split(',');
                    for (int j = 0; j < permissions.Length; j++)
                    {
                        // Both parameter names, o365SendAs and sendAs, map to
                        // Add-RecipientPermission SendAs. Confirm:$False is passed so the cmdlet
                        // does not prompt.
                        mailboxPs.AddScript("param($identity, $trustee) Add-RecipientPermission -Identity $identity -Trustee $trustee -AccessRights SendAs -Confirm:$False")
                            .AddArgument(mailBoxName).AddArgument(permissions[j].Trim());
                    }
                }
                else if (paramName.Equals("GrantSendOnBehalfTo", StringComparison.OrdinalIgnoreCase))
                {
                    // Unlike the two branches above, all delegates go into a single Set-Mailbox
                    // call as a trimmed array. The @{add=...} form appends them to
                    // GrantSendOnBehalfTo and keeps the existing entries.
                    String[] mbs = paramValue.Split(',');
                    for (int j = 0; j < mbs.Length; j++)
                        mbs[j] = mbs[j].Trim();
                    mailboxPs.AddScript("param($identity, $mbs) Set-Mailbox -Identity $identity -GrantSendOnBehalfTo @{add=$mbs}")
                        .AddArgument(mailBoxName).AddArgument(mbs);
                }
            }
            try
            {
                // The scripts built above are sent in one executeCommand call, so they run
                // together rather than one at a time.
                ICollection<PSObject> executionResult = executeCommand(mailboxPs, ref errorString);
                if (errorString.Length == 0 && executionResult != null)
                {
                    foreach (PSObject o in executionResult)
                    {
                        if (o != null && o.ToString() != "")
                        {
                            log("O365 Mailbox Permissions applied to: " + mailBoxName);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Session expiry is logged here but not retried, and the exception message is
                // returned.
                if (e.Message.Contains("PromptForCredential") || e.Message.Contains("CommandNotFoundException"))
                {
                    log("Session Expiry occurred during the execution of full permission");
                }
                errorString = e.Message;
            }
            return errorString;
        }

        /// <summary>
        /// Builds a New-Mailbox command with the Shared switch and the parameters from
        /// tmpParameters, then hands it to the two-argument createO365SharedMailbox overload.
        /// </summary>
        public string createO365SharedMailbox()
        {
            log("Creating Office 365 Shared Mailbox Starts..");
            PowerShell mailboxPs = PowerShell.Create();
            if (getExchangeOnlineRunspace() == null)
            {
                return "admp.reports.common.text.no_data_exchange_online_found";
            }
            mailboxPs.RunspacePool = exchangeOnlineRunspace;
            mailboxPs.AddCommand("New-Mailbox");
            // The PowerShell instance is passed by ref so that addTmpParamsToCommand can add the
            // stored parameters to the same New-Mailbox command before Shared is appended.
            addTmpParamsToCommand(ref mailboxPs);
            mailboxPs.AddParameter("Shared");
            return createO365SharedMailbox(mailboxPs, true);
        }
    }
}
