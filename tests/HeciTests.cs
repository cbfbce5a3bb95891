using System.Linq;
using System.Management.Automation;
using Xunit;

namespace Intel.Management.PSModule.Tests
{
    public class HeciTests
    {
        [Fact]
        public void H1_HeciDriveListsSetupAndItsChildren()
        {
            Assert.Equal("HECI", PowerShellHost.Run("(Get-PSDrive HECI).Name")[0].ToString());
            Assert.Equal(new[] { "Setup" }, PowerShellHost.Run("Get-ChildItem HECI:\\ | ForEach-Object Name").Select(o => o.ToString()));
            Assert.Equal(new[] { "Etc", "Log", "Parameters" }, PowerShellHost.Run("Get-ChildItem HECI:\\Setup | ForEach-Object Name").Select(o => o.ToString()));
        }
    }
}
