/*
 * Tests the 002 build of the O365 wrapper against both the MSOnline and the AzureAD module, and
 * holds helpers that O365TenantPartsTests imports. Connect builds an instance with its module's
 * account, creates the parent delegate object and sets the attribute list. After that, report jobs
 * deliver rows to the CppDelegateHandler callbacks registered once in the static constructor,
 * which collect them in rows. User jobs answer with {result, errorString} JSON that Result
 * unpacks. Licensing builds the licence tables passed to updateO365Licenses, reading each SKU's
 * plans from the store. Theories pass in expected text that differs between the modules.
 */
extern alias O365002;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Xunit;
using O365CSharp = O365002::O365Management.O365CSharp;
using CppDelegateHandler = O365002::O365Management.CppDelegateHandler;

namespace Tests
{
    // 002 as the native caller drives it: constructed with the module, rows handed to the
    // registered CppDelegateHandler callbacks.
    public class O365Tests
    {
        /// <summary>
        /// Used here and, through the static import, by O365TenantPartsTests.
        /// </summary>
        public const string Admin = "admin@contoso.onmicrosoft.com", Password = "T3nant!Admin";
        // The parts cache one runspace pool per tenant account, with the module it was opened
        // for, so the AzureAD tests sign in with an account of their own.
        public const string AzureAdmin = "aadadmin@contoso.onmicrosoft.com", AzurePassword = "A4d!Admin";
        /// <summary>
        /// Any module name other than AzureAD maps to the MSOnline account. For example, "MSOnline"
        /// gives (Admin, Password).
        /// </summary>
        public static (string, string) Account(string module) => module == "AzureAD" ? (AzureAdmin, AzurePassword) : (Admin, Password);
        /// <summary>
        /// Shared by all tests. Connect clears it, so rows must be read before the next Connect.
        /// </summary>
        static readonly List<Hashtable> rows = new List<Hashtable>();

        static O365Tests()
        {
            // Both delegates append to the same list and return false. They are set through static
            // methods, so registering once here serves every instance.
            CppDelegateHandler.setAddFuncDelegate((row, holder) => { rows.Add(row); return false; });
            CppDelegateHandler.setUpdateFuncDelegate((row, holder) => { rows.Add(row); return false; });
        }

        // A native array of UTF-16 strings, as setAttributeList and setSelectedGroupsList read it.
        public static IntPtr NativeStrings(params string[] items)
        {
            // One pointer slot per item, each pointing at its own unmanaged UTF-16 copy. Three
            // items in a 64-bit process give a 24-byte block, with slots at offsets 0, 8 and 16.
            IntPtr array = Marshal.AllocHGlobal(IntPtr.Size * items.Length);
            for (int i = 0; i < items.Length; i++) Marshal.WriteIntPtr(array, i * IntPtr.Size, Marshal.StringToHGlobalUni(items[i]));
            return array;
        }

        public static O365CSharp Connect(string module = "MSOnline", bool isAdd = true, params string[] attributes)
        {
            rows.Clear();
            var (admin, password) = Account(module);
            // Uses the current AppDomain, a zero holder and a fixed cloud name and URI. The module
            // argument selects the MSOnline or AzureAD path that the theories exercise.
            var o365 = new O365CSharp(admin, password, AppDomain.CurrentDomain, IntPtr.Zero, "AzureCloud", "https://localhost/powershell-liveid/", module);
            // Called before the attribute list and any job. isAdd false is the mode the
            // licence-update tests use.
            o365.createParentDelegateObject(isAdd);
            // The default attributes include IsLicensed and Licenses, so licence checks can read
            // them from rows.
            if (attributes.Length == 0) attributes = new[] { "UserPrincipalName", "DisplayName", "ObjectId", "IsLicensed", "Licenses" };
            o365.setAttributeList(NativeStrings(attributes), attributes.Length);
            return o365;
        }

        // The {result, errorString} JSON that the user jobs answer, read back.
        public static (string, string) Result(string json)
        {
            // A missing property makes GetProperty throw, and a non-string value makes GetString
            // throw, so a malformed reply fails the test.
            var root = JsonDocument.Parse(json).RootElement;
            return (root.GetProperty("result").GetString(), root.GetProperty("errorString").GetString());
        }

        /// <summary>
        /// A row without the key, or with a non-string value, yields null, so the list compares
        /// directly with expected arrays.
        /// </summary>
        public static List<string> Rows(string key) => rows.Select(r => r[key] as string).ToList();

        // The licence as the caller names it, with the given plan names disabled: MSOnline names the
        // SKU by its id and plans by name, AzureAD the SKU by part number and plans by id.
        public static List<Hashtable> Licensing(string sku, params string[] disabled) => Licensing(sku, sku, "ServiceName", disabled);

        public static List<Hashtable> Licensing(string storeSku, string licenseName, string planKey, string[] disabled)
        {
            // Each plan is written as key|TargetClass|ServiceName and joined with commas. With
            // ServiceName as the key, a plan YAMMER_ENTERPRISE with TargetClass Tenant becomes
            // YAMMER_ENTERPRISE|Tenant|YAMMER_ENTERPRISE.
            var plans = ((string)Setup.Store($"($store.tenant.skus['{storeSku}'].ServicePlans | % {{ $_.{planKey} + '|' + $_.TargetClass + '|' + $_.ServiceName }}) -join ','")).Split(',');
            // Disabled names are matched against the third part, ServiceName, whatever planKey is,
            // so callers always pass plan names.
            return new List<Hashtable> { new Hashtable { ["LicenseName"] = licenseName, ["ServicePlans"] = plans.Select(p => p.Split('|')).Select(p => new Hashtable {
                ["ServicePlanName"] = p[0], ["TargetClass"] = p[1], ["IsDisabled"] = disabled.Contains(p[2]) }).ToList() } };
        }

        [Theory]
        [InlineData("MSOnline", "admp.mgmt.o365.error.unauth_cred")]
        [InlineData("AzureAD", "Authentication Error: Bad username or password.")]
        public void ConnectsWithTheTenantAdministratorOnly(string module, string refused)
        {
            // Built from cloud name and URI only. Account and module go to testConnection per
            // call. MSOnline refusals come back as a message key, AzureAD ones as the raw
            // authentication error.
            var o365 = new O365CSharp("AzureCloud", "https://localhost/powershell-liveid/");
            var (admin, password) = Account(module);
            Assert.Equal("", o365.testConnection(admin, password, module));
            Assert.Equal(refused, o365.testConnection(admin, "wrong", module));
        }

        [Fact]
        public void RequirementCheckFindsModulesThoughExecutionPolicyFails()
        {
            // Set-ExecutionPolicy is not supported on this platform and writes an error.
            var o365 = new O365CSharp("AzureCloud", "https://localhost/powershell-liveid/");
            // checkRequirement answers with the module it found. installMSOnlineModule still
            // answers "failure" because of the execution-policy error.
            Assert.Equal("AzureAD", o365.checkRequirement());
            Assert.Equal("failure", o365.installMSOnlineModule());
        }

        [Theory]
        [InlineData("MSOnline")]
        [InlineData("AzureAD")]
        public void UsersReportFollowsLicenceFilter(string module)
        {
            var o365 = Connect(module);
            // Filter 2 keeps licensed users and 4 unlicensed ones. An empty return means the job
            // succeeded.
            Assert.Equal("", o365.getO365Users(2));
            Assert.Contains("jdoe@corp.example", Rows("UserPrincipalName"));
            Assert.DoesNotContain("yuri@contoso.onmicrosoft.com", Rows("UserPrincipalName"));
            var jdoe = rows.First(r => (string)r["UserPrincipalName"] == "jdoe@corp.example");
            // The first licence's ServicePlanList lacks MCOSTANDARD for this user.
            Assert.DoesNotContain("MCOSTANDARD", ((ArrayList)((Hashtable)((ArrayList)jdoe["Licenses"])[0])["ServicePlanList"]).Cast<object>());

            rows.Clear();
            Assert.Equal("", o365.getO365Users(4));
            Assert.Contains("yuri@contoso.onmicrosoft.com", Rows("UserPrincipalName"));
            Assert.DoesNotContain("jdoe@corp.example", Rows("UserPrincipalName"));
        }

        [Theory]
        [InlineData("MSOnline")]
        [InlineData("AzureAD")]
        public void ReadsOneUsersProperties(string module)
        {
            // Answers with a Hashtable of properties, or null when no user matches. A fresh
            // Connect per call is harmless, since rows are not read.
            Hashtable props = Connect(module).getO365UserProperties("UserPrincipalName", "jdoe@corp.example");
            Assert.Equal("John Doe", props["DisplayName"]);
            Assert.Null(Connect(module).getO365UserProperties("UserPrincipalName", "nobody@corp.example"));
        }

        [Theory]
        [InlineData("MSOnline")]
        [InlineData("AzureAD")]
        public void ReportsContactsAndGroups(string module)
        {
            // The attribute list is narrowed to the two keys read below.
            var o365 = Connect(module, true, "DisplayName", "GroupType");
            Assert.Equal("", o365.getO365Contacts());
            Assert.Equal(new[] { "Partner One" }, Rows("DisplayName"));
            rows.Clear();
            o365.getO365Groups();
            // All three groups come back. The distribution report yields one of them, and the
            // security report two: one plain and one mail-enabled.
            Assert.Equal(3, rows.Count);
            rows.Clear();
            o365.getO365DistributionGroups();
            Assert.Equal(new[] { "Cloud Sales" }, Rows("DisplayName"));
            rows.Clear();
            o365.getO365SecurityGroups();
            Assert.Equal(new[] { "Security", "MailEnabledSecurity" }, Rows("GroupType"));
        }

        [Theory]
        [InlineData("MSOnline")]
        [InlineData("AzureAD")]
        public void ReportsGroupMembersWithOrWithoutNestedGroups(string module)
        {
            var o365 = Connect(module);
            // Each member row carries GroupID as a JSON array of the selected group ids, as the
            // second row shows. With true, the list shrinks to one user.
            o365.setSelectedGroupsList(NativeStrings("c1000000-0000-4000-8000-000000000001"), 1);
            o365.getO365GroupMembers(false);
            Assert.Equal(new[] { "jdoe@corp.example", "asmith@corp.example" }, Rows("UserPrincipalName"));
            Assert.Equal("[\"c1000000-0000-4000-8000-000000000001\"]", rows[1]["GroupID"]);
            rows.Clear();
            o365.getO365GroupMembers(true);
            Assert.Equal(new[] { "jdoe@corp.example" }, Rows("UserPrincipalName"));
        }

        [Theory]
        [InlineData("MSOnline", "contoso:ENTERPRISEPACK", "Unverified")]
        [InlineData("AzureAD", "ENTERPRISEPACK", "UnVerified")]
        public void DescribesSkusDomainsAndDirSync(string module, string skuId, string unverified)
        {
            var o365 = Connect(module);
            // Unit counts arrive as strings ("20"), and plans are read by index from SericePlans,
            // here the fourth entry.
            var skus = JsonDocument.Parse(o365.getAccountSkuDetails()).RootElement.EnumerateArray().ToList();
            var pack = skus.First(s => s.GetProperty("AccountSkuId").GetString() == skuId);
            Assert.Equal("20", pack.GetProperty("ActiveUnits").GetString());
            var yammer = pack.GetProperty("SericePlans")[3];
            Assert.Equal("7547a3fe-08ee-4ccb-b430-5077c5041653", yammer.GetProperty("ServicePlanId").GetString());
            Assert.Equal("Tenant", yammer.GetProperty("TargetClass").GetString());
            var domains = JsonDocument.Parse(o365.getConfiguredDomains()).RootElement.EnumerateArray();
            // The casing of the unverified status differs by module, so it is passed in.
            Assert.Equal(unverified, domains.First(d => d.GetProperty("Name").GetString() == "pending.example").GetProperty("Status").GetString());
            Assert.True(o365.getDirSyncConfiguration());
        }

        [Theory]
        [InlineData("MSOnline", "b1000000-0000-4000-8000-000000000004", "already a member")]
        [InlineData("AzureAD", "b1000000-0000-4000-8000-000000000011", "already exist")]
        public void AddsUserToGroupsOnce(string module, string user, string refused)
        {
            var o365 = Connect(module);
            var groups = new List<string> { "c1000000-0000-4000-8000-000000000002" };
            // The first add succeeds with an empty string. Repeating it returns the module's
            // duplicate-member text.
            Assert.Equal("", o365.addO365SecurityGroupMembership(groups, user));
            Assert.Contains(refused, o365.addO365SecurityGroupMembership(groups, user));
        }

        [Fact]
        public void CreatesLicensedUserWithDisabledPlans()
        {
            var o365 = Connect();
            o365.clearTmpParams();
            o365.addParameter("UserPrincipalName", "S:nina@corp.example");
            o365.addParameter("DisplayName", "S:Nina New");
            o365.addParameter("Password", "S:N3w!Passw0rd");
            o365.addParameter("UsageLocation", "S:US");
            // The plan named here is the one recorded as disabled on the new user's first licence.
            Assert.Equal("", o365.addLicenseOption("contoso:ENTERPRISEPACK", "MCOSTANDARD", true));
            Assert.Contains("\"IsLicensed\":\"True\"", o365.createO365User(IntPtr.Zero));
            Assert.Equal("MCOSTANDARD", Setup.Store("($store.tenant.users.Values | ? UserPrincipalName -eq 'nina@corp.example').Licenses[0].DisabledPlans"));
            // The created user is also reported once through the add callback.
            Assert.Equal(new[] { "nina@corp.example" }, Rows("UserPrincipalName"));

            var weak = Connect();
            weak.addParameter("UserPrincipalName", "S:omid@corp.example");
            weak.addParameter("DisplayName", "S:Omid");
            weak.addParameter("Password", "S:weak");
            // A weak password gives the password message key instead of JSON.
            Assert.Equal("admp.mgmt.o365.error.pass", weak.createO365User(IntPtr.Zero));
        }

        [Fact]
        public void CreatesUserAnchoredToAdUser()
        {
            var o365 = Connect();
            o365.addParameter("UserPrincipalName", "S:gkim@corp.example");
            o365.addParameter("DisplayName", "S:Grace Kim");
            o365.addParameter("ImmutableId", "I:6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1010");
            Assert.Contains("\"UserPrincipalName\":\"gkim@corp.example\"", o365.createO365UserFromADUser(Admin, IntPtr.Zero));
            // 002's lookup takes the anchor in each of its first two arguments and answers with a
            // Hashtable keyed by the requested attribute.
            Assert.Equal("gkim@corp.example", o365.getO365UserAttributeValue("6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1010", "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1010", "UserPrincipalName")["UserPrincipalName"]);
        }

        [Fact]
        public void ReadsAttributeBySourceAnchor()
        {
            var o365 = Connect();
            Assert.Equal("John Doe", o365.getO365UserAttributeValue("6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1002", "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1002", "DisplayName")["DisplayName"]);
            // A base64 source anchor in the second argument finds the user even when the first is
            // a placeholder. An unknown anchor gives an empty value, not null.
            Assert.Equal("Alice Smith", o365.getO365UserAttributeValue("unused", "nhscb1IKOUqcDl4POisQAw==", "DisplayName")["DisplayName"]);
            Assert.Equal("", o365.getO365UserAttributeValue("6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b10ff", "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b10ff", "DisplayName")["DisplayName"]);
        }

        [Fact]
        public void ResetsPasswordOfAnchoredUser()
        {
            var o365 = Connect();
            const string guid = "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1003";
            // After the call, the store holds the new password and PasswordNeverExpires true. A
            // weak password returns the strength error text.
            Assert.Equal(("asmith@corp.example", ""), Result(o365.resetO365UserPassword(guid, "R3set!Pass", true, guid, 1)));
            Assert.Equal("R3set!Pass", Setup.Store("$store.tenant.users['b1000000-0000-4000-8000-000000000002'].Password"));
            Assert.Equal(true, Setup.Store("$store.tenant.users['b1000000-0000-4000-8000-000000000002'].PasswordNeverExpires"));
            Assert.Contains("strength requirements", o365.resetO365UserPassword(guid, "weak", false, guid, -1));
        }

        [Fact]
        public void DeletesAnchoredUser()
        {
            var o365 = Connect();
            const string guid = "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1007";
            Assert.Equal(("emiller@corp.example", ""), Result(o365.deleteO365User(guid, guid)));
            // Deleting an already deleted anchor answers with empty result and error rather than a
            // failure.
            Assert.Equal(("", ""), Result(o365.deleteO365User(guid, guid)));
        }

        [Fact]
        public void RevokesAllLicencesOfAnchoredUser()
        {
            var o365 = Connect();
            const string guid = "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1004";
            Assert.Equal(("bwong@corp.example", ""), Result(o365.revokeO365UserLicence(guid, guid)));
            // Once every licence is gone, the next revoke returns the no-licence key.
            Assert.Contains("no_lic_are_present_to_be_removed", o365.revokeO365UserLicence(guid, guid));
        }

        /// <summary>
        /// Each call builds a fresh update-mode instance with only UPN and Licenses attributes.
        /// With null as the callback, rows still reach the handler registered in the static
        /// constructor, as the next test's Rows check shows.
        /// </summary>
        public static string Update(string user, int operation, string usageLocation, List<Hashtable> licences, string by = "UserPrincipalName", string module = "MSOnline") =>
            Connect(module, false, "UserPrincipalName", "Licenses").updateO365Licenses(Account(module).Item1, Account(module).Item2, user, operation, usageLocation, licences, null, IntPtr.Zero, by);

        [Fact]
        public void ChangesLicencesByEachOperation()
        {
            var o365 = Connect("MSOnline", false, "UserPrincipalName", "Licenses");
            // Operation 1 adds the pack with one plan disabled and usage location FR. The reply
            // lists the enabled services per licence, plus the licence ids.
            string added = o365.updateO365Licenses(Admin, Password, "kate@contoso.onmicrosoft.com", 1, "FR", Licensing("contoso:ENTERPRISEPACK", "MCOSTANDARD"), null, IntPtr.Zero, "UserPrincipalName");
            Assert.Contains("\"Services\":[[\"EXCHANGE_S_ENTERPRISE\", \"SHAREPOINTENTERPRISE\", \"YAMMER_ENTERPRISE\"]]", added);
            Assert.Contains("\"Licenses\":[\"contoso:ENTERPRISEPACK\"]", added);
            Assert.Equal(new[] { "kate@contoso.onmicrosoft.com" }, Rows("UserPrincipalName"));
            // The same instance keeps no option of its earlier change.
            Assert.Contains("specified_lic_already_assigned", o365.updateO365Licenses(Admin, Password, "kate@contoso.onmicrosoft.com", 1, "", Licensing("contoso:ENTERPRISEPACK", "MCOSTANDARD"), null, IntPtr.Zero, "UserPrincipalName"));

            // Operation 2 assigns this SKU. Operation 3 addresses the user by ObjectId and, with
            // three plans marked disabled, the reply lists those three names together.
            Assert.Contains("\"Licenses\":[\"contoso:PROJECTPREMIUM\"]", Update("mia@contoso.onmicrosoft.com", 2, "", Licensing("contoso:PROJECTPREMIUM")));
            Assert.Contains("[\"EXCHANGE_S_ENTERPRISE\", \"MCOSTANDARD\", \"YAMMER_ENTERPRISE\"]",
                Update("b1000000-0000-4000-8000-000000000008", 3, "", Licensing("contoso:ENTERPRISEPACK", "EXCHANGE_S_ENTERPRISE", "MCOSTANDARD", "YAMMER_ENTERPRISE"), "ObjectId"));
            // A connection test drops the tenant's cached pool.
            Assert.Equal("", new O365CSharp("AzureCloud", "https://localhost/powershell-liveid/").testConnection(Admin, Password, "MSOnline"));
            // After the pool is dropped, operation 4 with an empty list still runs on the old
            // instance and answers with an empty Licenses array.
            Assert.Contains("\"Licenses\":[]", o365.updateO365Licenses(Admin, Password, "lee@contoso.onmicrosoft.com", 4, "", new List<Hashtable>(), null, IntPtr.Zero, "UserPrincipalName"));
        }

        [Fact]
        public void RefusesLicencePastQuotaOrWithoutUsageLocation()
        {
            // Both refusals come back as message keys inside the reply. The SKU exceeds its quota,
            // and the second user has no usage location while an empty one is passed.
            Assert.Contains("admp.mgmt.o365.error.license_quota_exceeded", Update("jdoe@corp.example", 1, "", Licensing("contoso:VISIOCLIENT")));
            Assert.Contains("admp.mgmt.o365.error.usage_location_not_set", Update("yuri@contoso.onmicrosoft.com", 1, "", Licensing("contoso:PROJECTPREMIUM")));
        }
    }
}
