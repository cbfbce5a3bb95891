/*
 * Mounts the Amt provider on a1-host with a PowerShell credential, then checks by Name that the
 * drive root lists exactly 3PDStorage, TLS and Wireless, in that order.
 */
using System.Linq;
using Xunit;

namespace Intel.Management.PSModule.Tests
{
    public class AmtDriveTests
    {
        [Fact]
        public void A1_AmtDriveListsTheDeviceServices()
        {
            string[] names = PowerShellHost.Run(
                "$cred = New-Object PSCredential('admin', (ConvertTo-SecureString 'P@ssw0rd' -AsPlainText -Force));" +
                "New-PSDrive -Name AMT -PSProvider Amt -Root a1-host -Credential $cred | Out-Null;" +
                "Get-ChildItem AMT:\\ | ForEach-Object Name").Select(o => o.ToString()).ToArray();
            Assert.Equal(new[] { "3PDStorage", "TLS", "Wireless" }, names);
        }
    }
}
