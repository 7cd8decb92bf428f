/*
 * Runs Exchange management cmdlets through a PowerShell runspace. Each operation method builds one
 * Command with its parameters, runs it through pipelineInvoke, and reports non-terminating errors
 * either as a returned string or only as log lines. The runspace is opened lazily from a snap-in
 * picked by the constructor's version string. Every cmdlet-running method closes it in its finally
 * block and clears r and rc, so the next call opens a fresh one. Because calls on one instance
 * share r and rc, they must not overlap.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Collections;
using System.IO;
using System.Collections.Generic;

namespace MailBox
{
    public class MailBoxCSharp
    {
        /// <summary>
        /// Name of the PowerShell snap-in that initializeRunspace loads. It is set only by the
        /// constructors and picks which Exchange cmdlet set the runspace exposes.
        /// </summary>
        string snapInName;
        /// <summary>
        /// Configuration the runspace is built from. It is replaced on every initializeRunspace
        /// call and cleared together with r after each operation.
        /// </summary>
        public RunspaceConfiguration rc = null;
        /// <summary>
        /// Shared runspace. A null value means none is open, and pipelineInvoke then opens one.
        /// Each operation method closes it and sets it back to null in its finally block, so a
        /// runspace never outlives a single operation call.
        /// </summary>
        public Runspace r = null;
        /// <summary>
        /// Read only by migrateMailBox, where true selects New-MoveRequest instead of Move-Mailbox.
        /// </summary>
        bool isEx2010 = false;
        /// <summary>
        /// Uses the Admin snap-in and leaves isEx2010 false, so this instance behaves like the
        /// non-"Version 14" branch of the other constructor.
        /// </summary>
        public MailBoxCSharp()
        {
            snapInName = "Microsoft.Exchange.Management.PowerShell.Admin";
        }

        /// <summary>
        /// Chooses the snap-in from a version string, using a case-sensitive prefix test. For
        /// example, "Version 14.1" selects the E2010 snap-in and sets isEx2010, while "Version 8.3"
        /// falls back to the Admin snap-in. A null argument makes StartsWith throw, so construction
        /// fails.
        /// </summary>
        public MailBoxCSharp(string exchangeVersion)
        {
            // The raw version string is logged before any test, so a later failure can be matched
            // to the input that caused it.
            log(exchangeVersion);
            if (exchangeVersion.StartsWith("Version 14"))
            {
                snapInName = "Microsoft.Exchange.Management.PowerShell.E2010";
                isEx2010 = true;
            }
            else
            {
                snapInName = "Microsoft.Exchange.Management.PowerShell.Admin";
            }
        }

        ~MailBoxCSharp()
        {
        }

        /// <summary>
        /// Appends one timestamped line to a log path resolved against the current working
        /// directory. Any exception from opening or writing the file is swallowed, so logging can
        /// silently do nothing but never breaks the caller.
        /// </summary>
        public void log(string message)
        {
            StreamWriter file = null;
            try
            {
                file = File.AppendText(@"..\logs\Exchange2007Logs.txt");
                file.WriteLine(DateTime.Now + ":" + message);
            }
            catch (Exception)
            {
            }
            finally
            {
                // The null check covers the case where AppendText itself threw. In that case file
                // was never assigned and there is nothing to close.
                if (file != null)
                    file.Close();
            }
        }

        /// <summary>
        /// Builds a configuration, adds the chosen snap-in, then opens a runspace from it. If
        /// adding the snap-in reports an exception, the message is logged and r stays null.
        /// pipelineInvoke then fails with a NullReferenceException on CreatePipeline, which the
        /// calling operation catches and logs.
        /// </summary>
        public void initializeRunspace()
        {
            rc = RunspaceConfiguration.Create();
            PSSnapInException snapInException = null;
            // The returned PSSnapInInfo is not needed. Failure is signalled only through the out
            // parameter, which is checked next.
            PSSnapInInfo info = rc.AddPSSnapIn(snapInName, out snapInException);
            if (snapInException != null)
            {
                log(snapInException.Message);
                return;
            }
            r = RunspaceFactory.CreateRunspace(rc);
            r.Open();


        }

        /// <summary>
        /// Runs a single command in the shared runspace, opening it first if needed. Terminating
        /// errors are thrown from Invoke to the caller. Non-terminating errors are logged one per
        /// line and make the method return null, even if Invoke produced output. Callers must
        /// therefore treat null as failure.
        /// </summary>
        public ICollection<PSObject> pipelineInvoke(Command shellCommand)
        {
            if (r == null) initializeRunspace();
            Pipeline p = r.CreatePipeline();
            p.Commands.Add(shellCommand);
            ICollection<PSObject> ret = p.Invoke();
            if (p.Error != null && p.Error.Count > 0)
            {
                log("There is pipeline errors...");
                // ReadToEnd drains the error reader, so each error is logged once.
                foreach (object o in p.Error.ReadToEnd())
                    log(o.ToString());
                return null;
            }
            else
                p = null;

            return ret;
        }

        /// <summary>
        /// Same flow as the one-argument overload, except each non-terminating error's text is also
        /// appended to errorList for the caller to return. errorList must not be null, because Add
        /// is called on it when errors exist.
        /// </summary>
        public ICollection<PSObject> pipelineInvoke(Command shellCommand, Collection<string> errorList)
        {
            if (r == null) initializeRunspace();
            Pipeline p = r.CreatePipeline();
            p.Commands.Add(shellCommand);
            ICollection<PSObject> ret = p.Invoke();
            if (p.Error != null && p.Error.Count > 0)
            {
                log("There is pipeline errors...");
                foreach (object o in p.Error.ReadToEnd())
                {
                    errorList.Add(o.ToString());
                    log(o.ToString());
                }
                return null;
            }
            else
                p = null;
            return ret;
        }

        /// <summary>
        /// Enables a mailbox for an existing directory object on the given database and domain
        /// controller. Error texts are concatenated with no separator, so a return of "" means
        /// success. Two errors "A" and "B" come back as "AB". An exception replaces the whole
        /// result with its Message.
        /// </summary>
        public string createMailBox(string dcName, string distinguishedName, string mailAlias, string homeMDB)
        {
            string error = "";
            try
            {
                ICollection<PSObject> psObjects = null;
                Collection<string> errorList = new Collection<string>();
                Command commandEnableMailbox = new Command("enable-Mailbox");
                log("checking username:" + distinguishedName);
                commandEnableMailbox.Parameters.Add("Identity", distinguishedName);
                commandEnableMailbox.Parameters.Add("Database", homeMDB);
                commandEnableMailbox.Parameters.Add("DomainController", dcName);
 
                commandEnableMailbox.Parameters.Add("Alias", mailAlias);
                // On pipeline errors psObjects is null and the result-logging block below is
                // skipped. Only the error text comes back.
                psObjects = pipelineInvoke(commandEnableMailbox, errorList);
                if (errorList != null && errorList.Count > 0)
                    foreach (string errString in errorList)
                        error += errString;



                if (psObjects != null)
                {
                    foreach (PSObject psObject in psObjects)
                    {

                        // Properties[...] yields null when the returned object has no Name
                        // property. That case is logged as not created rather than treated as an
                        // error.
                        PSPropertyInfo pinfo = psObject.Properties["Name"];
                        if (pinfo != null)
                        {
                            log("Created mailbox:" + pinfo.Value.ToString());
                        }
                        else
                        {
                            log("Mailbox not Created...");
                        }
                    }
                }

            }
            catch (Exception e)
            {
                log(e.ToString());
                error = e.Message;
            }
            finally
            {
                log("Closing....");
                // The runspace is closed even on exceptions, so every call to this method ends
                // with r null and later calls reopen it.
                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
            return error;
        }

        /// <summary>
        /// Disables the mailbox with confirmation turned off, so the cmdlet does not prompt inside
        /// the non-interactive runspace. Unlike createMailBox, success returns a fixed status
        /// string rather than "", so callers must compare against that string.
        /// </summary>
        public string disableMailBox(string dcName,string username)
        {
            string error = "";
            try
            {
                ICollection<PSObject> psObjects = null;
                Collection<string> errorList = new Collection<string>();
                Command comm = new Command("Disable-Mailbox");
                log("checking username:" + username);
                comm.Parameters.Add("Identity", username);
                comm.Parameters.Add("DomainController", dcName);
                comm.Parameters.Add("Confirm", false);
                psObjects = pipelineInvoke(comm, errorList);
                if (errorList != null && errorList.Count > 0)
                    foreach (string errString in errorList)
                        error += errString;
                else error = "admp.mgmt.user_mgmt.disable_del_mailbox.statmsg_successfully_disabled_mailbox";
 
            }
            catch (Exception e)
            {
                log(e.ToString());
                error = e.Message;
            }
            finally
            {
                log("finally closing");

                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
            return error;
        }

        /// <summary>
        /// Removes the mailbox, passing the permanent flag straight to the cmdlet. With no errors,
        /// permanent=true returns the "deleted" status string and permanent=false returns the
        /// "disconnected" one. Error texts are concatenated as in the other methods.
        /// </summary>
        public string deleteMailBox(string dcName, string username,bool permanent)
        {
            string error = "";
            try
            {
                ICollection<PSObject> psObjects = null;
                Command comm = new Command("Remove-Mailbox");
                Collection<string> errorList = new Collection<string>();
                log("checking username:" + username);
                comm.Parameters.Add("Identity", username);
                comm.Parameters.Add("DomainController", dcName);
                comm.Parameters.Add("Confirm", false);
                comm.Parameters.Add("Permanent", permanent);
                psObjects = pipelineInvoke(comm, errorList);
                if (errorList != null && errorList.Count > 0)
                    foreach (string errString in errorList)
                        error += errString;
                else if (permanent)
                    error = "admp.mgmt.user_mgmt.disable_del_mailbox.statmsg_successfully_deleted_mailbox";
                else error = "admp.mgmt.user_mgmt.disable_del_mailbox.statmsg_successfully_disconnected_mailbox";
 
            }
            catch (Exception e)
            {
                log(e.ToString());
                error = e.Message;
            }
            finally
            {
                log("finally closing");
                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
            return error;
        }

        /// <summary>
        /// Mail-enables an existing user with an external address. The return follows
        /// createMailBox: "" on success, otherwise the concatenated error texts or an exception
        /// message.
        /// </summary>
        public string createMailEnabled(string dcName, string username, string alias, string externalEmail)
        {
            string error = "";
            try
            {
                ICollection<PSObject> psObjects = null;
                Command comm = new Command("Enable-MailUser");
                Collection<string> errorList = new Collection<string>();
                log("checking username:" + username);
                comm.Parameters.Add("Identity", username);
                comm.Parameters.Add("Alias", alias);
                comm.Parameters.Add("ExternalEmailAddress", externalEmail);
                comm.Parameters.Add("DomainController", dcName);
                psObjects = pipelineInvoke(comm, errorList);
                if (errorList != null && errorList.Count > 0)
                    foreach (string errString in errorList)
                        error += errString;

                if (psObjects != null)
                {
                    foreach (PSObject psObject in psObjects)
                    {
                        PSPropertyInfo pinfo = psObject.Properties["Name"];
                        if (pinfo != null)
                        {
                            log("Created mail enabled User:" + pinfo.Value.ToString());
                        }
                        else
                        {
                            log("Mail User not Created...");
                        }
                    }

                }

            }
            catch (Exception e)
            {
                log(e.ToString());
                error=e.Message;
            }
            finally
            {
                log("finally closing");

                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
            return error;
        }

        /// <summary>
        /// Mail-enables a contact using the one-argument pipelineInvoke. Pipeline errors and
        /// exceptions reach only the log file, and this method reports neither success nor failure
        /// to its caller.
        /// </summary>
        public void createMailEnabledContact(string dcName, string contactName, string alias, string externalEmail)
        {
            try
            {
                ICollection<PSObject> psObjects = null;
                Command comm = new Command("Enable-MailContact");

                log("checking contactName:" + contactName);
                comm.Parameters.Add("Identity", contactName);
                comm.Parameters.Add("Alias", alias);
                comm.Parameters.Add("ExternalEmailAddress", externalEmail);
                comm.Parameters.Add("DomainController", dcName);
                psObjects = pipelineInvoke(comm);
                if (psObjects != null)
                {
                    foreach (PSObject psObject in psObjects)
                    {
                        PSPropertyInfo pinfo = psObject.Properties["Name"];
                        if (pinfo != null)
                        {
                            log("Created mail enabled Contact:" + pinfo.Value.ToString());
                        }
                        else
                        {
                            log("Mail Contact not Created...");
                        }
                    }

                }

            }
            catch (Exception e)
            {
                log(e.ToString());
            }
            finally
            {
                log("finally closing");

                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
        }

        /// <summary>
        /// Mail-enables a group with the given alias. Like createMailEnabledContact, it returns
        /// nothing, and failures are visible only in the log.
        /// </summary>
        public void createDistributionGroup(string dcName, string groupName, string alias)
        {
            try
            {
                ICollection<PSObject> psObjects = null;
                Command comm = new Command("enable-DistributionGroup");

                log("checking Group:" + groupName);
                comm.Parameters.Add("Identity", groupName);
                comm.Parameters.Add("Alias", alias);

                comm.Parameters.Add("DomainController", dcName);
                psObjects = pipelineInvoke(comm);
                if (psObjects != null)
                {
                    foreach (PSObject psObject in psObjects)
                    {
                        PSPropertyInfo pinfo = psObject.Properties["Name"];
                        if (pinfo != null)
                        {
                            log("Created DistributionGroup:" + pinfo.Value.ToString());
                        }
                        else
                        {
                            log("DistributionGroup not Created...");
                        }
                    }

                }

            }
            catch (Exception e)
            {
                log(e.ToString());
            }
            finally
            {
                log("finally closing");

                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
        }

        /// <summary>
        /// Grants or denies mailbox access for objectName on the mailbox identified by
        /// distinguishedName. The return is "" on success, otherwise the concatenated error texts
        /// or an exception message. This method writes no "closing" log line.
        /// </summary>
        public string addMailboxPermission(string dcName, string distinguishedName,string objectName,long accessRights,long deny,long inheritanceType)
        {
            string error = "";
            try
            {
                ICollection<PSObject> psObjects = null;
                Command comm = new Command("Add-mailboxpermission");
                Collection<string> errorList = new Collection<string>();
                comm.Parameters.Add("Identity", distinguishedName);
                comm.Parameters.Add("DomainController", dcName);
                comm.Parameters.Add("User", objectName);
                // Deny is added as a switch only when deny is exactly 1. A value of 0, or any
                // other value, produces an allow entry.
                if (deny==1)  comm.Parameters.Add("Deny");
                // accessRights is passed through as a raw long and left for the cmdlet to
                // interpret.
                comm.Parameters.Add("AccessRights", accessRights);
                comm.Parameters.Add("inheritanceType", "ALL");
                psObjects = pipelineInvoke(comm, errorList);
                if (errorList != null && errorList.Count > 0)
                    foreach (string errString in errorList)
                        error += errString;
 
            }
            catch (Exception e)
            {
                log(e.ToString());
                error = e.Message;
            }
           
            finally
            {
                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
            return error;
        }

        /// <summary>
        /// Lists every email address policy, then applies them one by one by calling the string
        /// overload.
        /// </summary>
        public void applyEmailAddressPolicy()
        {
            try
            {
                ICollection<PSObject> psObjects = null;
                Command comm = new Command("Get-EmailAddressPolicy");
                psObjects = pipelineInvoke(comm);
                // Throws NullReferenceException when pipelineInvoke returned null after errors.
                // The exception is caught below, so no policy is applied.
                int policyCount = psObjects.Count;
                // Policies are updated in ascending Priority order: pass i looks for priority i+1,
                // so with 3 policies the order is 1, 2, 3. The comparison is on strings, and a
                // priority outside 1..Count is never applied. If Get-EmailAddressPolicy reported
                // errors, psObjects is null and reading its Count throws; the exception is logged.
                for (int i = 0; i < policyCount; i++)
                {
                    // The full result list is scanned on each pass, so n policies cost n×n
                    // property reads. With 3 policies that is 9 reads for 3 updates.
                    foreach (PSObject psObject in psObjects)
                    {
                        PSPropertyInfo priorityInfo = psObject.Properties["Priority"];
                        string priority = priorityInfo.Value.ToString();
                        if (priority == (i + 1).ToString())
                        {
                            PSPropertyInfo pinfo = psObject.Properties["Name"];
                            // The overload's finally closes the runspace after each update. The
                            // next update therefore reopens it, while psObjects, already fully
                            // read into memory, stays valid for the remaining passes.
                            applyEmailAddressPolicy(pinfo.Value.ToString());
                        }
                    }

                }
            }
            catch (Exception e)
            {
                log(e.ToString());
            }
            finally
            {
                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
        }

        /// <summary>
        /// Runs the update cmdlet for one named policy. Errors and exceptions are only logged, and
        /// the runspace is closed afterwards like in every other operation.
        /// </summary>
        public void applyEmailAddressPolicy(string policyName)
        {
            try
            {
                ICollection<PSObject> psObjects = null;
                Command comm = new Command("Update-EmailAddressPolicy");
                comm.Parameters.Add("Identity", policyName);
                psObjects = pipelineInvoke(comm);
            }
            catch (Exception e)
            {
                log(e.ToString());
            }
            finally
            {
                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
        }

        /// <summary>
        /// Runs Update-Recipient for one recipient against the given domain controller. Failures go
        /// only to the log.
        /// </summary>
        public void UpdateEmailPolicy(string dcName, string name)
        {
            try
            {
                ICollection<PSObject> psObjects = null;
                Command comm = new Command("Update-Recipient");
                comm.Parameters.Add("Identity", name);
                comm.Parameters.Add("DomainController", dcName);
                psObjects = pipelineInvoke(comm);
            }
            catch (Exception e)
            {
                log(e.ToString());
            }
            finally
            {
                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
        }

        /// <summary>
        /// Makes a recipient visible in address lists by setting HiddenFromAddressListsEnabled to
        /// false. The cmdlet is chosen by an exact, case-sensitive match of recipientType against
        /// "mailBox", "mail" or "group".
        /// </summary>
        public void SetAddressBook(string name, string recipientType)
        {
            try
            {
                ICollection<PSObject> psObjects = null;
                Command comm = null;
                if (string.Compare(recipientType, "mailBox") == 0)
                    comm = new Command("Set-Mailbox");
                else if (string.Compare(recipientType, "mail") == 0)
                    comm = new Command("Set-MailUser");
                else if (string.Compare(recipientType, "group") == 0)
                    comm = new Command("Set-DistributionGroup");
                // For any other recipientType, comm is still null here. The NullReferenceException
                // is caught and logged, and nothing is run.
                comm.Parameters.Add("Identity", name);
                comm.Parameters.Add("HiddenFromAddressListsEnabled", false);
                psObjects = pipelineInvoke(comm);
            }
            catch (Exception e)
            {
                log(e.ToString());
            }
            finally
            {
                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
        }

        /// <summary>
        /// Moves a mailbox to the target database. isEx2010 chooses New-MoveRequest, otherwise
        /// Move-Mailbox, with the same three parameters sent to either cmdlet. The return is "" on
        /// success, otherwise the concatenated error texts or an exception message.
        /// </summary>
        public string migrateMailBox(string identity, string homeMDB)
        {
            string error = "";
            try
            {
                string moveCmd = "Move-Mailbox";
                if (isEx2010) moveCmd = "New-MoveRequest";
                ICollection<PSObject> psObjects = null;
                Command comm = new Command(moveCmd);
                Collection<string> errorList = new Collection<string>();
                log("Migrating mailbox:" + identity);
                comm.Parameters.Add("Identity", identity);
                comm.Parameters.Add("TargetDatabase", homeMDB);
                comm.Parameters.Add("Confirm", false);
                psObjects = pipelineInvoke(comm, errorList);
                if (errorList != null && errorList.Count > 0)
                    foreach (string errString in errorList)
                        error += errString;
                if (psObjects != null)
                {
                    foreach (PSObject psObject in psObjects)
                    {
                        // Results are logged by DisplayName, not Name as in the creation methods.
                        // An object without that property is logged as not migrated.
                        PSPropertyInfo pinfo = psObject.Properties["DisplayName"];
                        if (pinfo != null)
                        {
                            log("Migrated mailbox:" + pinfo.Value.ToString());
                        }
                        else
                        {
                            log("Mailbox not Migrated...");
                        }
                    }
                }

            }
            catch (Exception e)
            {
                log(e.ToString());
                error = e.Message;
            }
            finally
            {
                if (r != null)
                {
                    r.Close();
                    r = null;
                    rc = null;
                }
            }
            return error;
        }
        /// <summary>
        /// Runs a single migration with the "Version 14" constructor, so it exercises the
        /// New-MoveRequest path and the E2010 snap-in.
        /// </summary>
        public static void Main(string[] args)
        {
            MailBoxCSharp mCsharp = new MailBoxCSharp("Version 14");
            string error = mCsharp.migrateMailBox("9E771C1B-415A-4D03-8AF8-0115E6C89EAB", "CN=Mailbox Database 1191661938,CN=Databases,CN=Exchange Administrative Group (FYDIBOHF23SPDLT),CN=Administrative Groups,CN=First Organization,CN=Microsoft Exchange,CN=Services,CN=Configuration,DC=corp,DC=example");
        }
    }
}
