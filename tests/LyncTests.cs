using LyncManagement;
using Xunit;

namespace Tests
{
    public class LyncTests
    {
        // The remote session cannot open here (no WSMan client), so each instance falls back to
        // the local Lync module.
        static LyncCSharp Lync() => new LyncCSharp("CORP", "administrator", "Adm1n!Pass", "lync1", "https://localhost/ocspowershell", false);

        [Fact]
        public void ListsPools()
        {
            var lync = Lync();
            Assert.Equal("Success", lync.updatePoolsName());
            // getListSize returns text, not a number.
            Assert.Equal("2", lync.getListSize());
            Assert.Equal("pool1.corp.example", lync.getValueFromList("Fqdn", 0));
            Assert.Equal("Site:HQ", lync.getValueFromList("Site", 0));
        }

        [Fact]
        public void ListsTaggedPoliciesOfEachQueuedType()
        {
            var lync = Lync();
            lync.setPolicyDetails("Voice", "Get-CsVoicePolicy", "");
            lync.setPolicyDetails("Conferencing", "Get-CsConferencingPolicy", "");
            Assert.Equal("Success", lync.updatePolicyName());
            // Two queued types with two tagged policies each give four rows, in queue order, so
            // row 0 is Voice and row 3 the last Conferencing policy.
            Assert.Equal("4", lync.getListSize());
            Assert.Equal("Voice", lync.getValueFromList("POLICY_TYPE", 0));
            Assert.Equal("Tag:InternationalCalls", lync.getValueFromList("POLICY_NAME", 0));
            Assert.Equal("Tag:LargeMeetings", lync.getValueFromList("POLICY_NAME", 3));

            // A cmdlet the module lacks makes the whole update return Invalid.
            lync.setPolicyDetails("Voice", "Get-CsNoSuchPolicy", "");
            Assert.Equal("Invalid", lync.updatePolicyName());
        }

        [Fact]
        public void GrantsQueuedPoliciesAndReportsAnUnknownOne()
        {
            var lync = Lync();
            lync.setPolicyDetails("Voice", "Grant-CsVoicePolicy", "LocalCalls");
            lync.setPolicyDetails("Conferencing", "Grant-CsConferencingPolicy", "Unheard");
            // The grant reports Success for the batch even when one policy fails; each row's
            // IsSuccess holds "true" or the error text.
            Assert.Equal("Success", lync.grantPolicyforUser("bwong", "dc1.corp.example"));
            Assert.Equal("true", lync.getValueFromList("IsSuccess", 0));
            Assert.Contains("Cannot find policy \"Unheard\"", lync.getValueFromList("IsSuccess", 1));
            Assert.Equal("LocalCalls", Setup.Store("$store.users.bwong.Lync.VoicePolicy"));

            // An unknown grant cmdlet still gives Success overall, with the cmdlet's name in its
            // row; an empty domain controller is accepted.
            lync.setPolicyDetails("Client", "Grant-CsNoSuchPolicy", "Basic");
            Assert.Equal("Success", lync.grantPolicyforUser("bwong", ""));
            Assert.Contains("Grant-CsNoSuchPolicy", lync.getValueFromList("IsSuccess", 0));

            // Across forests there is no local fallback, so nothing is granted.
            var unreached = new LyncCSharp("CORP", "administrator", "Adm1n!Pass", "lync-forest", "https://localhost/ocspowershell", true);
            unreached.setPolicyDetails("Voice", "Grant-CsVoicePolicy", "LocalCalls");
            Assert.Equal("Success", unreached.grantPolicyforUser("bwong", ""));
            // The connection failure shows up in the row rather than in the call's reply.
            Assert.Equal("Unable to connect", unreached.getValueFromList("IsSuccess", 0));
        }

        [Fact]
        public void RunspaceCachedWithoutUserIsRebuiltForOne()
        {
            // This instance, with null user and password, caches a runspace for lync-anon; the
            // next instance for the same server has credentials and must still work.
            new LyncCSharp("CORP", null, null, "lync-anon", "https://localhost/ocspowershell", false);
            var lync = new LyncCSharp("CORP", "administrator", "Adm1n!Pass", "lync-anon", "https://localhost/ocspowershell", false);
            Assert.Equal("Success", lync.updatePoolsName());
        }

        [Fact]
        public void EnablesUserOnce()
        {
            var lync = Lync();
            // An empty reply means enabled; a second enable and an unknown user both return error
            // text.
            Assert.Equal("", lync.enableUserForLync("jdoe", "pool2.corp.example", "sip:jdoe@corp.example", ""));
            Assert.Contains("already enabled", lync.enableUserForLync("jdoe", "pool2.corp.example", "sip:jdoe@corp.example", ""));
            Assert.Contains("not found", lync.enableUserForLync("nobody", "pool2.corp.example", "sip:nobody@corp.example", ""));
            Assert.Equal("pool2.corp.example", Setup.Store("$store.users.jdoe.Lync.RegistrarPool"));
        }

        [Fact]
        public void ModifiesUserThroughEachOperation()
        {
            var lync = Lync();
            // modifyLyncUser takes the operation and the user's current state, and each step
            // passes the state the previous step left.
            Assert.Equal("", lync.modifyLyncUser("asmith", "pool1.corp.example", "sip:asmith@corp.example", "", "Enable", ""));
            Assert.Equal("", lync.modifyLyncUser("asmith", "", "", "dc1.corp.example", "Disable", "Enabled"));
            Assert.Equal(false, Setup.Store("$store.users.asmith.Lync.Enabled"));
            Assert.Equal("", lync.modifyLyncUser("asmith", "", "sip:alice@corp.example", "", "Enable", "Disabled"));
            Assert.Equal("sip:alice@corp.example", Setup.Store("$store.users.asmith.Lync.SipAddress"));
            Assert.Equal("", lync.modifyLyncUser("asmith", "", "", "", "Delete", "Enabled"));
            Assert.Contains("not enabled", lync.modifyLyncUser("asmith", "", "", "", "Delete", "Enabled"));
            // An operation other than Enable, Disable or Delete gives Invalid.
            Assert.Equal("Invalid", lync.modifyLyncUser("asmith", "", "", "", "Suspend", "Enabled"));
        }

        [Fact]
        public void SetsTelephonyOptions()
        {
            var lync = Lync();
            // Telephony options reuse the policy queue: the type is the option name and the cmdlet
            // slot carries its value, here $true as PowerShell text.
            lync.setPolicyDetails("EnterpriseVoiceEnabled", "$true", "");
            lync.setPolicyDetails("LineURI", "tel:+15550100", "");
            Assert.Equal("", lync.enableTelephonyOptions("bwong", ""));
            Assert.Equal(true, Setup.Store("$store.users.bwong.Lync.EnterpriseVoiceEnabled"));
            Assert.Equal("tel:+15550100", Setup.Store("$store.users.bwong.Lync.LineURI"));
        }
    }
}
