extern alias O365002;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Tests.O365Tests;

namespace Tests
{
    // 002's AzureAD paths where they differ from MSOnline's: users are created through a password
    // profile, and licences are named by SKU part number with service plans by id.
    public class AzureADTests
    {
        /// <summary>
        /// Finds the user by UserPrincipalName and reads a field path such as
        /// 'Licenses[0].DisabledPlans'; a deleted user gives null.
        /// </summary>
        static object Tenant(string upn, string field) => Setup.Store($"($store.tenant.users.Values | ? UserPrincipalName -eq '{upn}').{field}");

        /// <summary>
        /// Licensing("ENTERPRISEPACK", "MCOSTANDARD") asks for contoso:ENTERPRISEPACK with
        /// MCOSTANDARD disabled.
        /// </summary>
        static List<Hashtable> Licensing(string sku, params string[] disabled) => O365Tests.Licensing("contoso:" + sku, sku, "ServicePlanId", disabled);

        [Fact]
        public void CreatesUserFromPasswordProfileWithLicence()
        {
            var o365 = Connect("AzureAD");
            // An empty reply means the profile was accepted; the second argument is text, and
            // "false" shows up later as ForceChangePassword false.
            Assert.Equal("", o365.getNewPasswordProfile("P1a!Passw0rd", "false"));
            // Clears parameters left from earlier calls before this user's are added.
            o365.clearTmpParams();
            // Each value carries a type prefix, S: here and I: for the ImmutableId in the next
            // test.
            o365.addParameter("UserPrincipalName", "S:pia@corp.example");
            o365.addParameter("DisplayName", "S:Pia New");
            o365.addParameter("FirstName", "S:Pia");
            o365.addParameter("UsageLocation", "S:US");
            // The service plan id with true disables MCOSTANDARD, which the last assertion reads
            // back from the store.
            o365.addLicenseOption("ENTERPRISEPACK", "0feaeb32-d00e-4d66-bd5a-43b5b83db82c", true);
            Assert.Contains("\"IsLicensed\":\"true\"", o365.createO365User(IntPtr.Zero));
            Assert.Equal("Pia", Tenant("pia@corp.example", "FirstName"));
            Assert.Equal(false, Tenant("pia@corp.example", "ForceChangePassword"));
            Assert.Equal("MCOSTANDARD", Tenant("pia@corp.example", "Licenses[0].DisabledPlans"));
        }

        [Fact]
        public void CreatesUserAnchoredToAdUser()
        {
            var o365 = Connect("AzureAD");
            o365.addParameter("UserPrincipalName", "S:dlee@corp.example");
            o365.addParameter("DisplayName", "S:Dan Lee");
            o365.addParameter("Password", "S:D4n!Passw0rd");
            o365.addParameter("ImmutableId", "I:6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1006");
            // Creating from an AD user also takes AzureAdmin; the ImmutableId then finds the same
            // user as its anchor.
            Assert.Contains("\"DisplayName\":\"Dan Lee\"", o365.createO365UserFromADUser(AzureAdmin, IntPtr.Zero));
            Assert.Equal("Dan Lee", Tenant("dlee@corp.example", "MailNickName"));
            Assert.Equal(false, Tenant("dlee@corp.example", "ForceChangePassword"));
            Assert.Equal("dlee@corp.example", o365.getO365UserAttributeValue("6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1006", "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1006", "UserPrincipalName")["UserPrincipalName"]);
        }

        [Fact]
        public void ResetsPasswordOfAnchoredUser()
        {
            const string guid = "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1002";
            // Result splits the reply into UPN and error text, and an empty error means success;
            // true makes the user change the password, with PasswordPolicies set to None.
            Assert.Equal(("jdoe@corp.example", ""), Result(Connect("AzureAD").resetO365UserPassword(guid, "J0hn!Reset", true, guid, 0)));
            Assert.Equal("J0hn!Reset", Tenant("jdoe@corp.example", "Password"));
            Assert.Equal(true, Tenant("jdoe@corp.example", "ForceChangePassword"));
            Assert.Equal("None", Tenant("jdoe@corp.example", "PasswordPolicies"));
        }

        [Fact]
        public void DeletesAnchoredUserAndRevokesLicences()
        {
            const string hari = "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1009", frank = "6f1c1b9e-0a52-4a39-9c0e-5e0f3a2b1008";
            var o365 = Connect("AzureAD");
            Assert.Equal(("hpatel@corp.example", ""), Result(o365.deleteO365User(hari, hari)));
            Assert.Null(Tenant("hpatel@corp.example", "ObjectId"));
            Assert.Equal(("fgarcia@corp.example", ""), Result(o365.revokeO365UserLicence(frank, frank)));
            // A fresh connection sees the licence already gone, so a second revoke reports that
            // none are left to remove.
            Assert.Contains("no_lic_are_present_to_be_removed", Connect("AzureAD").revokeO365UserLicence(frank, frank));
        }

        [Fact]
        public void SkipsLicenceOfSkuMissingFromTheSkuTable()
        {
            var o365 = Connect("AzureAD");
            Assert.NotNull(o365.getO365UserProperties("UserPrincipalName", "jdoe@corp.example"));
            // A SKU subscribed after this instance read the tenant's SKU table.
            Setup.Store("$store.tenant.skus['contoso:TRIAL'] = @{ AccountSkuId = 'contoso:TRIAL'; SkuPartNumber = 'TRIAL'; SkuId = '0b5c2f3a-0000-4000-8000-0000000000aa'; ServicePlans = @() }; " +
                "$u = $store.tenant.users.Values | ? UserPrincipalName -eq 'jdoe@corp.example'; $u.Licenses = @($u.Licenses) + @{ AccountSkuId = 'contoso:TRIAL'; DisabledPlans = @() }");
            try
            {
                // Read again after the change: the TRIAL licence is left out of the list rather
                // than reported as an error.
                var licences = (ArrayList)o365.getO365UserProperties("UserPrincipalName", "jdoe@corp.example")["Licenses"];
                Assert.Equal("ENTERPRISEPACK", ((Hashtable)licences.Cast<object>().Single())["LicenseName"]);
            }
            finally
            {
                // Restores the store even when the assertions fail.
                Setup.Store("$store.tenant.skus.Remove('contoso:TRIAL'); $u = $store.tenant.users.Values | ? UserPrincipalName -eq 'jdoe@corp.example'; $u.Licenses = @($u.Licenses | ? AccountSkuId -ne 'contoso:TRIAL')");
            }
        }

        [Fact]
        public void ChangesLicencesByEachOperation()
        {
            // Each call uses a different operation number from 1 to 4; with MCOSTANDARD disabled,
            // the services left are the pack's other three plans.
            string added = Update("quinn@contoso.onmicrosoft.com", 1, "", Licensing("ENTERPRISEPACK", "MCOSTANDARD"), module: "AzureAD");
            Assert.Contains("\"Services\":[[\"EXCHANGE_S_ENTERPRISE\", \"SHAREPOINTENTERPRISE\", \"YAMMER_ENTERPRISE\"]]", added);
            Assert.Contains("\"Licenses\":[\"PROJECTPREMIUM\"]", Update("rita@contoso.onmicrosoft.com", 2, "", Licensing("PROJECTPREMIUM"), module: "AzureAD"));
            Assert.Contains("[\"EXCHANGE_S_ENTERPRISE\", \"MCOSTANDARD\", \"YAMMER_ENTERPRISE\"]",
                Update("sam@contoso.onmicrosoft.com", 3, "", Licensing("ENTERPRISEPACK", "EXCHANGE_S_ENTERPRISE", "MCOSTANDARD", "YAMMER_ENTERPRISE"), module: "AzureAD"));
            // An empty licence list leaves the user with no licences.
            Assert.Contains("\"Licenses\":[]", Update("tom@contoso.onmicrosoft.com", 4, "", new List<Hashtable>(), module: "AzureAD"));
            // Adding VISIOCLIENT fails with license_quota_exceeded instead of changing the user.
            Assert.Contains("license_quota_exceeded", Update("tom@contoso.onmicrosoft.com", 1, "", Licensing("VISIOCLIENT"), module: "AzureAD"));
        }
    }
}
