/*
 * Drives two further builds of the O365 wrapper, aliased O365003 and O365008, through reporting,
 * user and licence jobs. It reuses Admin, Password, NativeStrings, Result and Licensing from
 * O365Tests through the static import. Each instance hands every reported row to a callback that
 * appends it to rows3 (Hashtable rows) or rows8 (PSObject rows). Tests therefore clear the list,
 * run a job, then read names back through Names3 or Names8. Writes are checked in the store
 * through Setup.Store.
 */
extern alias O365003;
extern alias O365008;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Xunit;
using static Tests.O365Tests;
using AppDomainProcessor = O365003::O365Management.AppDomainProcessor;
using O365CSharp3 = O365003::O365Management.O365CSharp;
using O365CSharp8 = O365008::O365Management.O365CSharp;

namespace Tests
{
    // 003 through AppDomainProcessor and its callbacks, and 008 with its CFuncDelegate, over the
    // MSOnline stand-in.
    public class O365TenantPartsTests
    {
        /// <summary>
        /// Static and shared by every test in the class, so each helper and test clears the list
        /// before a job.
        /// </summary>
        static readonly List<Hashtable> rows3 = new List<Hashtable>();
        static readonly List<PSObject> rows8 = new List<PSObject>();

        // .NET 10 cannot make the tenant domain, so every instance comes from the current-domain
        // fallback, linked to the callback.
        static O365CSharp3 Part3(bool isAdd = true, params string[] attributes)
        {
            // Cleared here so that only this instance's output is collected.
            rows3.Clear();
            // The callback appends each row and returns false. A zero holder is passed through to
            // it.
            var o365 = AppDomainProcessor.getInstance().newO365CSharp(Admin, Password, (row, holder) => { rows3.Add(row); return false; }, IntPtr.Zero, isAdd);
            // With no attributes given, rows carry UPN, display name, object id and licences,
            // which Names3 and the licence checks read.
            if (attributes.Length == 0) attributes = new[] { "UserPrincipalName", "DisplayName", "ObjectId", "Licenses" };
            // The count passed must match the number of strings in the native array.
            o365.setAttributeList(NativeStrings(attributes), attributes.Length);
            return o365;
        }

        static O365CSharp8 Part8()
        {
            rows8.Clear();
            // 008 takes the callback in its constructor rather than through a processor, and no
            // attribute list is set.
            return new O365CSharp8(Admin, Password, (row, holder) => { rows8.Add(row); return false; }, IntPtr.Zero);
        }

        /// <summary>
        /// Users are named by UPN. Groups, which lack one, fall back to display name, so one list
        /// serves both.
        /// </summary>
        static List<string> Names3 => rows3.Select(r => (string)r["UserPrincipalName"] ?? (string)r["DisplayName"]).ToList();
        /// <summary>
        /// A missing property gives null from Properties, so ?? picks DisplayName before Value is
        /// read.
        /// </summary>
        static List<string> Names8 => rows8.Select(r => (string)(r.Properties["UserPrincipalName"] ?? r.Properties["DisplayName"]).Value).ToList();

        [Fact]
        public void FallsBackToCurrentDomainWithTheTenantsCredential()
        {
            // This overload takes no holder. The instance's parentAppDomain is the current domain,
            // and the credential still reaches the tenant, since the group report returns all
            // three groups.
            var o365 = AppDomainProcessor.getInstance().newO365CSharp(Admin, Password, (row, holder) => { rows3.Add(row); return false; }, true);
            Assert.Same(AppDomain.CurrentDomain, o365.parentAppDomain);
            rows3.Clear();
            o365.setAttributeList(NativeStrings("DisplayName"), 1);
            Assert.Equal("", o365.getO365Groups());
            Assert.Equal(3, rows3.Count);
        }

        [Fact]
        public void Part3ConnectsWithTheTenantAdministratorOnly()
        {
            // Built from the admin name alone. testConnection and connectMsolService get the
            // password per call, and a wrong one returns the authentication error text.
            var o365 = AppDomainProcessor.getInstance().newO365CSharp(Admin);
            Assert.Equal("", o365.testConnection(Admin, Password));
            Assert.Contains("Bad username or password", o365.testConnection(Admin, "wrong"));
            Assert.Equal("", o365.connectMsolService(Admin, Password));
        }

        [Fact]
        public void Part3Reports()
        {
            var o365 = Part3();
            // In 003 the int picks the user filter: 2 keeps licensed users and 4 unlicensed ones.
            o365.getO365Users(2);
            Assert.Contains("jdoe@corp.example", Names3);
            Assert.DoesNotContain("yuri@contoso.onmicrosoft.com", Names3);
            rows3.Clear();
            o365.getO365Users(4);
            Assert.Contains("yuri@contoso.onmicrosoft.com", Names3);
            Assert.DoesNotContain("jdoe@corp.example", Names3);

            rows3.Clear();
            o365.getO365DistributionGroups();
            Assert.Equal(new[] { "Cloud Sales" }, Names3);
            rows3.Clear();
            o365.getO365SecurityGroups();
            Assert.Equal(new[] { "Cloud Admins", "Sales Leads" }, Names3);
            rows3.Clear();
            // The group is chosen by object id through a native array. With false, both member
            // users come back, in store order.
            o365.setSelectedGroupsList(NativeStrings("c1000000-0000-4000-8000-000000000001"), 1);
            o365.getO365GroupMembers(false);
            Assert.Equal(new[] { "jdoe@corp.example", "asmith@corp.example" }, Names3);

            // The SKU and domain jobs return JSON text, and the directory-sync job returns a bool,
            // rather than callback rows.
            Assert.Contains("\"AccountSkuId\":\"contoso:PROJECTPREMIUM\"", o365.getAccountSkuDetails());
            Assert.Contains("\"Name\":\"corp.example\"", o365.getConfiguredDomains());
            Assert.True(o365.getDirSyncConfiguration());
        }

        [Fact]
        public void Part3ManagesUsers()
        {
            var o365 = Part3();
            // Values carry a type prefix: S: for strings, and I: for the immutable id below. The
            // licence option is added before createO365User, which answers with the new user as
            // JSON.
            o365.addParameter("UserPrincipalName", "S:uma@corp.example");
            o365.addParameter("DisplayName", "S:Uma New");
            o365.addParameter("Password", "S:U4a!Passw0rd");
            o365.addParameter("UsageLocation", "S:US");
            Assert.Equal("", o365.addLicenseOption("contoso:ENTERPRISEPACK", "MCOSTANDARD"));
            Assert.Contains("\"IsLicensed\":\"True\"", o365.createO365User());

            // The immutable id anchors the user. 003's lookup, reset, delete and revoke take it
            // once, whereas 002's take it twice.
            const string carol = "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1005";
            var anchored = Part3();
            anchored.addParameter("UserPrincipalName", "S:cjones@corp.example");
            anchored.addParameter("DisplayName", "S:Carol Jones");
            anchored.addParameter("ImmutableId", "I:" + carol);
            Assert.Contains("\"UserPrincipalName\":\"cjones@corp.example\"", anchored.createO365UserFromADUser(Admin, IntPtr.Zero));
            Assert.Equal("cjones@corp.example", anchored.getO365UserAttributeValue(carol, "UserPrincipalName")["UserPrincipalName"]);
            // result holds the affected UPN, and an empty errorString means success. The second
            // delete finds nobody and answers with both fields empty.
            Assert.Equal(("cjones@corp.example", ""), Result(anchored.resetO365UserPassword(carol, "C4rol!Reset", false, -1)));
            Assert.Equal("C4rol!Reset", Setup.Store("($store.tenant.users.Values | ? UserPrincipalName -eq 'cjones@corp.example').Password"));
            Assert.Equal(("cjones@corp.example", ""), Result(anchored.deleteO365User(carol)));
            Assert.Equal(("", ""), Result(anchored.deleteO365User(carol)));

            const string admin = "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1001";
            // Revoke removes every licence, so a fresh instance's second revoke gets the
            // no-licence key.
            Assert.Equal(("administrator@corp.example", ""), Result(anchored.revokeO365UserLicence(admin)));
            Assert.Contains("no_lic_are_present_to_be_removed", Part3().revokeO365UserLicence(admin));
        }

        [Fact]
        public void Part3ChangesLicences()
        {
            // isAdd false is the mode the licence updates run in. Each changed user comes back as
            // one row, whose Licenses list holds the SKU as LicenseName.
            var o365 = Part3(false);
            // Operation 1 adds the licence with the named plan disabled.
            Assert.Equal("", o365.updateO365Licenses(Admin, Password, "victor@contoso.onmicrosoft.com", 1, "", Licensing("contoso:PROJECTPREMIUM", "SHAREPOINT_PROJECT"), IntPtr.Zero, "UserPrincipalName"));
            Assert.Equal("contoso:PROJECTPREMIUM", ((Hashtable)((ArrayList)rows3.Single()["Licenses"])[0])["LicenseName"]);
            // The next user on the same instance gets none of the earlier user's disabled plans.
            Assert.Equal("", o365.updateO365Licenses(Admin, Password, "xena@contoso.onmicrosoft.com", 1, "", Licensing("contoso:PROJECTPREMIUM"), IntPtr.Zero, "UserPrincipalName"));
            // Null DisabledPlans on the second user's licence means it was assigned with every
            // plan on.
            Assert.Null(Setup.Store("($store.tenant.users.Values | ? UserPrincipalName -eq 'xena@contoso.onmicrosoft.com').Licenses | ? AccountSkuId -eq 'contoso:PROJECTPREMIUM' | % DisabledPlans"));
            // Assigning the quota-limited SKU returns the quota key.
            Assert.Contains("license_quota_exceeded", Part3(false).updateO365Licenses(Admin, Password, "victor@contoso.onmicrosoft.com", 1, "", Licensing("contoso:VISIOCLIENT"), IntPtr.Zero, "UserPrincipalName"));
            // A connection test drops the tenant's cached pool.
            Assert.Equal("", AppDomainProcessor.getInstance().newO365CSharp(Admin).testConnection(Admin, Password));
            rows3.Clear();
            // The old instance still works after its pool is dropped. Operation 4 with no licences
            // leaves the reported row with null Licenses.
            Assert.Equal("", o365.updateO365Licenses(Admin, Password, "victor@contoso.onmicrosoft.com", 4, "", new List<Hashtable>(), IntPtr.Zero, "UserPrincipalName"));
            Assert.Null(rows3.Single()["Licenses"]);
        }

        [Fact]
        public void Part8ConnectsWithTheTenantAdministratorOnly()
        {
            // The parameterless constructor is enough for connection checks.
            var o365 = new O365CSharp8();
            Assert.Equal("", o365.testConnection(Admin, Password));
            Assert.Contains("Bad username or password", o365.testConnection(Admin, "wrong"));
            Assert.Equal("", o365.connectMsolService(Admin, Password));
        }

        [Fact]
        public void Part8Reports()
        {
            var o365 = Part8();
            // 008 numbers the filter differently: 1 returns both kinds, 3 drops licensed users,
            // and 2 drops unlicensed ones.
            o365.getO365Users(1);
            Assert.Contains("jdoe@corp.example", Names8);
            Assert.Contains("yuri@contoso.onmicrosoft.com", Names8);
            rows8.Clear();
            o365.getO365Users(3);
            Assert.DoesNotContain("jdoe@corp.example", Names8);
            Assert.Contains("yuri@contoso.onmicrosoft.com", Names8);
            rows8.Clear();
            o365.getO365Users(2);
            Assert.Contains("jdoe@corp.example", Names8);
            Assert.DoesNotContain("yuri@contoso.onmicrosoft.com", Names8);

            rows8.Clear();
            o365.getO365Groups();
            Assert.Equal(3, rows8.Count);
            rows8.Clear();
            o365.getO365DistributionGroups();
            Assert.Equal(new[] { "Cloud Sales" }, Names8);
            rows8.Clear();
            o365.getO365SecurityGroups();
            Assert.Equal(new[] { "Cloud Admins", "Sales Leads" }, Names8);
            Assert.Contains("\"AccountSkuId\":\"contoso:EMS\"", o365.getAccountSkuDetails());
            Assert.Contains("\"Name\":\"pending.example\"", o365.getConfiguredDomains());
        }

        [Fact]
        public void Part8CreatesUserAndChangesLicences()
        {
            // Built without a callback, so only createO365User's returned JSON is checked.
            var o365 = new O365CSharp8(Admin, Password);
            o365.addParameter("UserPrincipalName", "S:wes@corp.example");
            o365.addParameter("DisplayName", "S:Wes New");
            o365.addParameter("UsageLocation", "S:US");
            Assert.Equal("", o365.addLicenseOption("contoso:ENTERPRISEPACK", "YAMMER_ENTERPRISE"));
            Assert.Contains("\"IsLicensed\":\"True\"", o365.createO365User());

            rows8.Clear();
            var licensing = new O365CSharp8(Admin, Password);
            // A connection test drops the tenant's cached pool.
            Assert.Equal("", new O365CSharp8().testConnection(Admin, Password));
            // 008 takes the row callback per call, and its row is a PSObject whose IsLicensed
            // property holds a bool.
            Assert.Equal("", licensing.updateO365Licenses(Admin, Password, "xena@contoso.onmicrosoft.com", 1, "", Licensing("contoso:ENTERPRISEPACK", "MCOSTANDARD"),
                (row, holder) => { rows8.Add(row); return false; }, IntPtr.Zero, "UserPrincipalName"));
            Assert.Equal(true, rows8.Single().Properties["IsLicensed"].Value);
            // The next user on the same instance gets none of the earlier user's disabled plans.
            Assert.Equal("", licensing.updateO365Licenses(Admin, Password, "asmith@corp.example", 1, "", Licensing("contoso:ENTERPRISEPACK"),
                (row, holder) => false, IntPtr.Zero, "UserPrincipalName"));
            // The check covers every licence of the second user, not only the one just assigned.
            Assert.Null(Setup.Store("($store.tenant.users.Values | ? UserPrincipalName -eq 'asmith@corp.example').Licenses | % DisabledPlans"));
            // The quota refusal uses the same key as in 003.
            Assert.Contains("license_quota_exceeded", new O365CSharp8(Admin, Password).updateO365Licenses(Admin, Password, "xena@contoso.onmicrosoft.com", 1, "", Licensing("contoso:VISIOCLIENT"),
                (row, holder) => false, IntPtr.Zero, "UserPrincipalName"));
        }
    }
}
