using System.Collections;
using Migration;
using Xunit;

namespace Tests
{
    public class MigrationTests
    {
        [Fact]
        public void ScriptStatusFollowsOutputAndAdmt()
        {
            var migrate = new MigrateCSharp("CORP", "admin", "secret");
            Hashtable quiet = migrate.executePowershellCMD("$null = 1", false);
            Assert.Equal("1", quiet["STATUS"]);
            Assert.False(quiet.ContainsKey("statusDescription"));

            Hashtable talk = migrate.executePowershellCMD("'user=' + $args[0].UserName", false);
            Assert.Equal("2", talk["STATUS"]);
            Assert.Equal("user=CORP\\admin", talk["statusDescription"]);

            Hashtable admt = migrate.executePowershellCMD("$null = 1", true);
            Assert.Equal("0", admt["STATUS"]);
            Assert.Equal("", admt["statusDescription"]);
        }
    }
}
