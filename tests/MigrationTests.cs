/*
 * Tests the migration and credential helpers. executePowershellCMD runs a script with the
 * credential as its first argument and reports a STATUS string, getRIDMaster looks up a domain's
 * RID master, and ValidateADUserCredentials checks a password and answers as text.
 */
using System.Collections;
using Migration;
using ValidateUserCredentials;
using Xunit;

namespace Tests
{
    public class MigrationTests
    {
        [Fact]
        public void ScriptStatusFollowsOutputAndAdmt()
        {
            var migrate = new MigrateCSharp("CORP", "admin", "secret");
            // A script that writes nothing yields STATUS "1" and no statusDescription. Output
            // yields "2", with the output as the description. With the second argument true, a
            // silent script yields "0" and an empty description.
            Hashtable quiet = migrate.executePowershellCMD("$null = 1", false);
            Assert.Equal("1", quiet["STATUS"]);
            Assert.False(quiet.ContainsKey("statusDescription"));

            Hashtable talk = migrate.executePowershellCMD("'user=' + $args[0].UserName", false);
            Assert.Equal("2", talk["STATUS"]);
            Assert.Equal("user=CORP\\admin", talk["statusDescription"]);

            Hashtable admt = migrate.executePowershellCMD("$null = 1", true);
            Assert.Equal("0", admt["STATUS"]);
            Assert.Equal("", admt["statusDescription"]);

            // Each run releases the runspaces it opened.
            object last = Setup.Store("(Get-Runspace | Measure-Object Id -Maximum).Maximum");
            migrate.executePowershellCMD("$null = 1", false);
            // Ids above the recorded maximum belong to this run, and the default runspace is
            // excluded from the count.
            Assert.Equal(0, Setup.Store($"@(Get-Runspace | ? {{ $_.Id -gt {last} -and $_ -ne [runspace]::DefaultRunspace }}).Count"));
        }

        [Fact]
        public void FindsRidMasterOfKnownDomainOnly()
        {
            var migrate = new MigrateCSharp("CORP", "admin", "secret");
            // A domain it does not know gives an empty string rather than an error.
            Assert.Equal("dc1.corp.example", migrate.getRIDMaster("corp.example"));
            Assert.Equal("", migrate.getRIDMaster("elsewhere.example"));
        }

        [Fact]
        public void ValidatesDomainPassword()
        {
            var validate = new ValidateADUserCredentials();
            // The answer is "True", "False", or "unknown" for an unknown domain. The user name may
            // be qualified with the domain.
            Assert.Equal("True", validate.Validate("corp.example", "jdoe", "Jd0e!Pass"));
            Assert.Equal("False", validate.Validate("CORP", "CORP\\jdoe", "wrong"));
            Assert.Equal("unknown", validate.Validate("elsewhere.example", "jdoe", "Jd0e!Pass"));
        }
    }
}
