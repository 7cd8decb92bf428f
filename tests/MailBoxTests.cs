/*
 * Exercises the Exchange mailbox wrappers from two referenced assemblies, aliased MailBox001 and
 * MailBox009. Each test calls recipient jobs, then checks either the returned string or the $store
 * state read back through Setup.Store. MailBox1 instances are built locally from a version string,
 * while MailBox9 instances come from Remote. Successful jobs return an empty string, except
 * disable and delete, which return a status-message key. Failures hand back the error text.
 * Setup.WithModules limits which modules can load for the duration of one lambda, so that
 * missing-snap-in paths can be reached.
 */
extern alias MailBox001;
extern alias MailBox009;
using Xunit;
using MailBox1 = MailBox001::MailBox.MailBoxCSharp;
using MailBox9 = MailBox009::MailBox.MailBoxCSharp;

namespace Tests
{
    public class MailBoxTests
    {
        /// <summary>
        /// Database names given to the jobs and compared against Mailbox.Database after a create or
        /// a move.
        /// </summary>
        const string Db1 = "Mailbox Database 01", Db2 = "Mailbox Database 02";
        /// <summary>
        /// Keys that disableMailBox and deleteMailBox return on success in place of an empty
        /// string. deleteMailBox gives Deleted when its flag is true and Disconnected when it is
        /// false.
        /// </summary>
        const string Disabled = "admp.mgmt.user_mgmt.disable_del_mailbox.statmsg_successfully_disabled_mailbox";
        const string Deleted = "admp.mgmt.user_mgmt.disable_del_mailbox.statmsg_successfully_deleted_mailbox";
        const string Disconnected = "admp.mgmt.user_mgmt.disable_del_mailbox.statmsg_successfully_disconnected_mailbox";
        /// <summary>
        /// Key that createMailBox returns when no runspace could be loaded, checked when the Admin
        /// snap-in fallback is not allowed.
        /// </summary>
        const string NoRunspace = "admp.mgmt.user_mgmt.create_mailbox.error.unable_to_load_runspace";

        [Fact]
        public void LocalSnapInRunsEveryRecipientJob()
        {
            // The constructor takes the Exchange version string. Here it is 14.3, while the
            // Exchange 2007 test passes 8.1.
            var mb = new MailBox1("Version 14.3");
            // The user is given by distinguished name and gets an alias that differs from it. A
            // second create for the same account by its short name then fails, because that
            // account is already mail-enabled.
            Assert.Equal("", mb.createMailBox("dc1.corp.example", "CN=John Doe,OU=Staff,DC=corp,DC=example", "johnd", Db2));
            Assert.Contains("already mail-enabled", mb.createMailBox("dc1.corp.example", "jdoe", "johnd", Db2));
            // The three trailing ints shape the stored permission. With the second one at 1, the
            // entry has Deny true. The remote test shows that a repeat call with it at 0 turns
            // Deny to false.
            Assert.Equal("", mb.addMailboxPermission("dc1.corp.example", "johnd", "asmith", 1, 1, 0));
            Assert.Equal(true, Setup.Store("$store.users.jdoe.Mailbox.Permissions[0].Deny"));
            // The job takes the alias, but the store is keyed by account name, so the changed
            // Database is read under the account.
            Assert.Equal("", mb.migrateMailBox("johnd", Db1));
            Assert.Equal(Db1, Setup.Store("$store.users.jdoe.Mailbox.Database"));

            // Hides the mailbox through the store first, so that SetAddressBook's effect is
            // visible. Called with no third argument, it shows the mailbox again.
            Setup.Store("$store.users.jdoe.Mailbox.HiddenFromAddressListsEnabled = $true");
            mb.SetAddressBook("johnd", "mailBox");
            Assert.Equal(false, Setup.Store("$store.users.jdoe.Mailbox.HiddenFromAddressListsEnabled"));
            // The return is not checked here. Only the RecipientUpdated flag set in the store is
            // asserted.
            mb.UpdateEmailPolicy("dc1.corp.example", "johnd");
            Assert.Equal(true, Setup.Store("$store.users.jdoe.Mailbox.RecipientUpdated"));

            // Mail-enables an existing user with an external address. Repeating the call returns
            // the already-mail-enabled error rather than overwriting.
            Assert.Equal("", mb.createMailEnabled("dc1.corp.example", "dlee", "dlee", "dan@elsewhere.example"));
            Assert.Contains("already mail-enabled", mb.createMailEnabled("dc1.corp.example", "dlee", "dlee", "dan@elsewhere.example"));
            // Contacts and groups land in their own store collections, keyed by name, with the
            // external address or the alias recorded.
            mb.createMailEnabledContact("dc1.corp.example", "vendor1", "vendor1", "sales@vendor1.example");
            Assert.Equal("sales@vendor1.example", Setup.Store("$store.contacts.vendor1.MailContact.ExternalEmailAddress"));
            mb.createDistributionGroup("dc1.corp.example", "Sales", "sales");
            Assert.Equal("sales", Setup.Store("$store.groups.Sales.DistributionGroup.Alias"));

            // Disabling removes the Mailbox object but leaves the user entry. After the
            // disconnecting delete, the user entry itself is gone from the store.
            Assert.Equal(Disabled, mb.disableMailBox("dc1.corp.example", "johnd"));
            Assert.Null(Setup.Store("$store.users.jdoe.Mailbox"));
            Assert.Equal(Deleted, mb.deleteMailBox("dc1.corp.example", "cjones", true));
            Assert.Equal(Disconnected, mb.deleteMailBox("dc1.corp.example", "emiller", false));
            Assert.Equal(false, Setup.Store("$store.users.Contains('emiller')"));
            // An unknown account returns the lookup error text rather than a status key.
            Assert.Contains("couldn't be found", mb.deleteMailBox("dc1.corp.example", "nobody", true));
        }

        [Fact]
        public void AppliesEmailAddressPoliciesInPriorityOrder()
        {
            // With no name, applyEmailAddressPolicy applies the staff and sales policies once
            // each, and the default policy's AppliedCount stays null. Naming the default policy
            // applies it.
            var mb = new MailBox1();
            mb.applyEmailAddressPolicy();
            Assert.Equal(1, Setup.Store("$store.exchange.policies['Staff Policy'].AppliedCount"));
            Assert.Equal(1, Setup.Store("$store.exchange.policies['Sales Policy'].AppliedCount"));
            Assert.Null(Setup.Store("$store.exchange.policies['Default Policy'].AppliedCount"));
            mb.applyEmailAddressPolicy("Default Policy");
            Assert.Equal(1, Setup.Store("$store.exchange.policies['Default Policy'].AppliedCount"));
        }

        [Fact]
        public void Exchange2007MovesWithMoveMailbox()
        {
            // Version 8.1 drives the Exchange 2007 move path. Only the resulting database is
            // checked.
            var mb = new MailBox1("Version 8.1");
            Assert.Equal("", mb.migrateMailBox("administrator", Db2));
            Assert.Equal(Db2, Setup.Store("$store.users.administrator.Mailbox.Database"));
        }

        [Fact]
        public void MissingSnapInGivesErrorText()
        {
            // With just DirectoryStore loadable, the Exchange snap-in is absent. createMailBox
            // then returns the .NET null-reference message instead of throwing.
            Setup.WithModules(new[] { "DirectoryStore" }, () =>
                Assert.Equal("Object reference not set to an instance of an object.", new MailBox1("Version 14").createMailBox("dc1", "gkim", "gkim", Db1)));
        }

        // The remote session cannot open (no WSMan client here), so the E2010 snap-in serves.
        static MailBox9 Remote(string server, string version = "Version 15.1", bool loadAvailable = false) =>
            new MailBox9("CORP", "administrator", "Adm1n!Pass", server, version, "https://localhost/powershell?serializationLevel=Full", false, loadAvailable);

        [Fact]
        public void RemoteFailsOverToSnapInForEveryJob()
        {
            // Records the preferred global catalog in the server settings. A domain controller
            // that cannot be contacted gives the contact error text instead.
            var mb = Remote("exch-a");
            Assert.Equal("", mb.setADSessionSettings("dc1.corp.example", "gc1.corp.example"));
            Assert.Equal("gc1.corp.example", Setup.Store("$store.exchange.serverSettings.PreferredGlobalCatalog"));
            Assert.Contains("Unable to contact", mb.setADSessionSettings("dc9.elsewhere.example", ""));

            // With "0" as the database argument, the mailbox is still created and lands on Db1.
            Assert.Equal("", mb.createMailBox("dc1", "CN=Alice Smith,OU=Staff,DC=corp,DC=example", "alice", "0"));
            Assert.Equal(Db1, Setup.Store("$store.users.asmith.Mailbox.Database"));
            // The archive can go to a different database from the primary mailbox.
            Assert.Equal("", mb.enableArchiveMailbox("dc1", "alice", Db2));
            Assert.Equal(Db2, Setup.Store("$store.users.asmith.Mailbox.ArchiveDatabase"));
            // EnableUMMailbox takes its flags as strings: "false" ends up as PINExpired false. An
            // unknown policy returns the not-found error.
            Assert.Equal("", mb.EnableUMMailbox("asmith", "Default UM Policy", "4321", "909090", "false", ""));
            Assert.Equal(false, Setup.Store("$store.users.asmith.Mailbox.UM.PINExpired"));
            Assert.Contains("wasn't found", mb.EnableUMMailbox("fgarcia", "No Policy", "4322", "909090", "true", ""));
            // Reports whether a name is free: false for the alias just created, true for an
            // unknown one.
            Assert.False(mb.isMailboxAvailable("alice"));
            Assert.True(mb.isMailboxAvailable("nobody"));

            // A second call for the same trustee replaces the first entry instead of adding one.
            // The count stays 1, and Deny follows the latest call.
            Assert.Equal("", mb.addMailboxPermission("dc1", "alice", "bwong", 1, 1, 0));
            Assert.Equal("", mb.addMailboxPermission("dc1", "alice", "bwong", 1, 0, 0));
            Assert.Equal(1, Setup.Store("@($store.users.asmith.Mailbox.Permissions).Count"));
            Assert.Equal(false, Setup.Store("$store.users.asmith.Mailbox.Permissions[0].Deny"));

            // The remote move also takes a domain controller as its third argument.
            Assert.Equal("", mb.migrateMailBox("alice", Db2, "dc1"));
            Assert.Equal(Db2, Setup.Store("$store.users.asmith.Mailbox.Database"));
            Assert.Equal("", mb.createMailEnabled("dc1", "gkim", "grace", "grace@elsewhere.example"));
            Assert.Equal("", mb.createMailEnabledContact("dc1", "vendor2", "vendor2", "info@vendor2.example"));
            Assert.Equal("", mb.createDistributionGroup("dc1", "Engineers", "engineers"));
            // The second argument names the recipient kind, here a contact, and "true" hides that
            // recipient from address lists.
            Assert.Equal("", mb.SetAddressBook("vendor2", "mailContact", "true"));
            Assert.Equal(true, Setup.Store("$store.contacts.vendor2.MailContact.HiddenFromAddressListsEnabled"));
            Assert.Equal("", mb.UpdateEmailPolicy("dc1", "engineers"));
            Assert.Equal(true, Setup.Store("$store.groups.Engineers.DistributionGroup.RecipientUpdated"));

            // Disable and both delete modes return their status keys on this path too. The
            // not-found text also comes back from disable.
            Assert.Equal(Disabled, mb.disableMailBox("dc1", "alice"));
            Assert.Equal(Deleted, mb.deleteMailBox("dc1", "fgarcia", true));
            Assert.Equal(Disconnected, mb.deleteMailBox("dc1", "hpatel", false));
            Assert.Contains("couldn't be found", mb.disableMailBox("dc1", "nobody"));
        }

        [Fact]
        public void ServerRunspaceOutlivesFailedSessionsAndAnotherUsersRebuild()
        {
            // Highest runspace id before construction, so that only runspaces opened by the
            // constructor are counted below.
            object last = Setup.Store("(Get-Runspace | Measure-Object Id -Maximum).Maximum");
            var first = Remote("exch-d");
            // Only the snap-in runspace stays; those opened for the failed remote sessions are released.
            Assert.Equal(1, Setup.Store($"@(Get-Runspace | ? {{ $_.Id -gt {last} -and -not $_.ConnectionInfo -and $_ -ne [runspace]::DefaultRunspace }}).Count"));
            // Another user building a wrapper for the same server leaves the first wrapper usable:
            // its later job still runs and returns the lookup error for an unknown account.
            new MailBox9("CORP", "jdoe", "Jd0e!Pass", "exch-d", "Version 15.1", "https://localhost/powershell?serializationLevel=Full", false, false);
            Assert.Contains("couldn't be found", first.disableMailBox("dc1", "nobody"));
        }

        [Fact]
        public void Exchange2007SessionSettingsThroughScript()
        {
            // For 8.3, the settings are applied through a script. The preferred domain controller
            // is read back from AdminSessionADSettings rather than from $store.
            var mb = Remote("exch-2007", "Version 8.3");
            Assert.Equal("", mb.setADSessionSettings("dc1.corp.example", "gc1.corp.example"));
            Assert.Equal("dc1.corp.example", Setup.Store("[Microsoft.Exchange.Data.Directory.AdminSessionADSettings]::Instance.PreferredDomainControllers"));
        }

        [Fact]
        public void MissingE2010FallsBackToAdminOnlyWhenAllowed()
        {
            // Only the directory module and the Exchange 2007 Admin snap-in can load inside this
            // lambda.
            Setup.WithModules(new[] { "DirectoryStore", "Microsoft.Exchange.Management.PowerShell.Admin" }, () =>
            {
                // With the last argument true, a 14.2 server falls back to the Admin snap-in. That
                // snap-in has no New-MoveRequest, so the move returns the not-recognized error.
                // With false, createMailBox returns NoRunspace.
                var fallback = Remote("exch-b", "Version 14.2", true);
                Assert.Contains("'New-MoveRequest' is not recognized", fallback.migrateMailBox("administrator", Db1, "dc1"));
                Assert.Equal(NoRunspace, Remote("exch-c", "Version 14.2", false).createMailBox("dc1", "gkim", "gkim", "0"));
            });
        }
    }
}
