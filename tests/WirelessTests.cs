/*
 * Drives the Amt provider's wireless folders through PowerShell. A prelude mounts the drive for a
 * host, opens a WS-Man connection $dev to the same host and defines helpers that build profiles
 * and add certificates. Tests create, update and remove profiles through the drive, then read the
 * resulting CIM instances through $dev to check what was sent. Error cases compare the message
 * text of failing scripts.
 */
using System.Linq;
using Xunit;

namespace Intel.Management.PSModule.Tests
{
    public class WirelessTests
    {
        /// <summary>
        /// Runs a script on the AMT drive of a host, with $P the profiles folder, $dev a connection
        /// to the host's device, Profile (name, authentication method) and Cert (a certificate added
        /// to the device's TLS store, as the DeviceCertificate its entry gives).
        /// </summary>
        private static string Start(string host)
        {
            // The first statements are separated by \n rather than semicolons. Profile always sets
            // the SSID to the name plus -net, with CCMP encryption. Cert adds a one-day
            // self-signed certificate under the name $id but fetches it back by thumbprint, the
            // key the TLS store lists entries under.
            return "New-PSDrive -Name AMT -PSProvider Amt -Root " + host + " | Out-Null\n" +
                "$P = 'AMT:\\Wireless\\Endpoints\\WiFi Endpoint 0\\Profiles'\n" +
                "$dev = New-Object Intel.Management.Wsman.WsmanConnection('" + host + "', '', '')\n" + @"
function Profile($n, $a) { $w = New-Object Intel.Management.PSModule.Amt.WirelessProfile
  $w.Name = $n; $w.SSID = $n + '-net'; $w.AuthenticationMethod = $a; $w.EncryptionMethod = 'CCMP'; $w }
function Cert($id) { $k = [Security.Cryptography.RSA]::Create(2048)
  $r = [Security.Cryptography.X509Certificates.CertificateRequest]::new('CN=' + $id, $k, 'SHA256', [Security.Cryptography.RSASignaturePadding]::Pkcs1)
  $c = $r.CreateSelfSigned([DateTimeOffset]::Now, [DateTimeOffset]::Now.AddDays(1))
  New-Item ""AMT:\TLS\Certificates\$id"" -Value $c | Out-Null; (Get-Item ""AMT:\TLS\Certificates\$($c.Thumbprint)"").Value }
";
        }

        private static string[] Run(string host, string script)
        {
            return PowerShellHost.Run(Start(host) + script).Select(o => o.ToString()).ToArray();
        }

        [Fact]
        public void A11_ProfilesAreAddedListedUpdatedAndRemoved()
        {
            // The home profile sets no 802.1x fields, so its line ends in four empty fields. The
            // changed priority and username are read back after Set-Item. Once corp is removed
            // only home is listed, and the device reports no CIM_IEEE8021xSettings instances left.
            string[] lines = Run("a11-host", @"
$w = Profile 'home' 'WPA2 PSK'; $w.Priority = 1; $w.WPA.PassPhrase = 'home-secret'
New-Item ""$P\home"" -Value $w | Out-Null
$e = Profile 'corp' 'WPA2 IEEE 802.1x'; $e.Priority = 2; $e.IEEE.AuthenticationProtocol = 'TLS'
$e.IEEE.Username = 'alice'; $e.IEEE.ServerCertificateName = 'radius.corp'; $e.IEEE.ServerCertificateNameComparison = 'FullName'
$e.IEEE.ClientCredential = Cert 'client-cert'
New-Item ""$P\corp"" -Value $e | Out-Null
Get-ChildItem $P | ForEach-Object { $v = $_.Value; $i = $v.IEEE
  ($_.Name, $v.SSID, $v.Priority, $v.AuthenticationMethod, $v.EncryptionMethod, $i.AuthenticationProtocol,
   $i.Username, $i.ServerCertificateName, $i.ServerCertificateNameComparison) -join '|' }
$c = (Get-Item ""$P\corp"").Value; $c.Priority = 5; $c.IEEE.Username = 'bob'
Set-Item ""$P\corp"" -Value $c
(Get-Item ""$P\corp"").Value | ForEach-Object { $_.Priority, $_.IEEE.Username -join '|' }
Remove-Item ""$P\corp""
(Get-ChildItem $P).Name
$dev.ExecQuery('SELECT * FROM CIM_IEEE8021xSettings').Count");
            Assert.Equal(new[]
            {
                "home|home-net|1|WPA2 PSK|CCMP||||",
                "corp|corp-net|2|WPA2 IEEE 802.1x|CCMP|TLS|alice|radius.corp|FullName",
                "5|bob", "home", "0"
            }, lines);
        }

        [Fact]
        public void A12_PortShowsItsTypesAndCapabilities()
        {
            // Array values, such as the supported port types, are joined by commas.
            string[] lines = Run("a12-host",
                "Get-ChildItem 'AMT:\\Wireless\\Ports\\WiFi Port 0' | ForEach-Object { $_.Name + '=' + ($_.Value -join ',') }");
            Assert.Equal(new[]
            {
                "LinkTechnology=Wireless LAN", "PortType=802.11n", "PermanentAddress=00A0C9123456",
                "SupportedPortTypes=802.11b,802.11g,802.11n", "ElementNameEditSupported=False",
                "SupportedAuthenticationMethods=Open System,WPA PSK,WPA IEEE 802.1x,WPA2 PSK,WPA2 IEEE 802.1x",
                "SupportedEncryptionMethods=TKIP,CCMP,None", "FastRoamingSupported=False",
                "SupportedAuthenticationProtocols=TLS,TTLS_MSCHAPv2,PEAP_MSCHAPv2,EAP_GTC,EAPFAST_MSCHAPv2,EAPFAST_GTC,EAPFAST_TLS"
            }, lines);
        }

        [Fact]
        public void A13_SettingsAreListedAndSyncIsStoredAsItsCode()
        {
            // The sync setting is written and listed as text, but the property read straight from
            // AMT_WiFiPortConfigurationService is expected to be 3, the code the drive stores for
            // that text.
            string[] lines = Run("a13-host", @"
$S = 'AMT:\Wireless\Settings'
Set-Item ""$S\localProfileSynchronizationEnabled"" -Value 'Unrestricted synchronization'
Get-ChildItem $S | ForEach-Object { $_.Name + '=' + $_.Value }
$dev.NewReference('AMT_WiFiPortConfigurationService').Get().GetProperty('localProfileSynchronizationEnabled').ToString()");
            Assert.Equal(new[]
            {
                "localProfileSynchronizationEnabled=Unrestricted synchronization",
                "LastConnectedSsidUnderMeControl=corp-net", "3"
            }, lines);
        }

        /// <summary>
        /// Empty values are not sent: the first row sends only the passphrase, and the second sends
        /// only PSKValue, whose bytes 1,2,3 print as the Base64 text AQID. The final 0 shows that
        /// no 802.1x settings are created for a PSK method, even though an IEEE protocol is set.
        /// </summary>
        [Theory]
        [InlineData("psk-phrase", "[byte[]]@()", "'pp'", "-|pp|0")]
        [InlineData("psk-value", "[byte[]](1,2,3)", "''", "AQID|-|0")]
        public void SaveProfile_SendsPskValueAndPassPhraseOnlyWhenSet(string host, string psk, string phrase, string sent)
        {
            // '-' marks a property the device holds as null.
            string[] lines = Run(host, @"
$w = Profile 'home' 'WPA PSK'; $w.WPA.PSK = " + psk + "; $w.WPA.PassPhrase = " + phrase + @"; $w.IEEE.AuthenticationProtocol = 'TLS'
New-Item ""$P\home"" -Value $w | Out-Null
$s = $dev.NewReference('CIM_WiFiEndpointSettings').Get()
$sent = foreach ($n in 'PSKValue', 'PSKPassPhrase') { if ($s.GetProperty($n).IsNull) { '-' } else { $s.GetProperty($n).ToString() } }
($sent + $dev.ExecQuery('SELECT * FROM CIM_IEEE8021xSettings').Count) -join '|'");
            Assert.Equal(new[] { sent }, lines);
        }

        [Fact]
        public void SaveProfile_Sends8021xSettingsWithTheCredentials()
        {
            // The protocol is expected back as 4, and the byte credential as its Base64 text. The
            // client and CA credentials are references whose targets have the InstanceIDs of the
            // certificates Cert returned. The listed profile shares its InstanceID with the 802.1x
            // settings, and an unset name comparison reads back empty.
            string[] lines = Run("ieee-host", @"
$e = Profile 'corp' 'WPA IEEE 802.1x'; $i = $e.IEEE; $i.AuthenticationProtocol = 'EAPFAST_MSCHAPv2'; $i.Password = 'pw'
$i.PACPassword = 'pac'; $i.ProtectedAccessCredential = [byte[]](1,2,3); $i.ClientCredential = Cert 'client-cert'; $i.CACredential = Cert 'ca-cert'
New-Item ""$P\corp"" -Value $e | Out-Null
$s = $dev.NewReference('CIM_IEEE8021xSettings').Get()
'AuthenticationProtocol', 'Password', 'PACPassword', 'ProtectedAccessCredential' | ForEach-Object { $s.GetProperty($_).ToString() }
'ClientCredential', 'CACredential' | ForEach-Object { $s.GetProperty($_).Ref.Get().GetProperty('InstanceID').ToString() -eq $i.$_.InstanceID }
$v = (Get-ChildItem $P).Value
($s.GetProperty('InstanceID').ToString() -eq $v.InstanceID), $v.IEEE.AuthenticationProtocol, $v.IEEE.ServerCertificateNameComparison -join '|'");
            Assert.Equal(new[] { "4", "pw", "pac", "AQID", "True", "True", "True|EAPFAST_MSCHAPv2|" }, lines);
        }

        /// <summary>
        /// Rows without an AMT error code cover values that are not profiles, an unknown
        /// authentication method and unknown sync text. err-1 uses Shared Key, and err-3 is a WPA2
        /// PSK profile with no key or passphrase set.
        /// </summary>
        [Theory]
        [InlineData("err-1", "New-Item \"$P\\x\" -Value (Profile 'x' 'Shared Key')", "Not Supported (AMT error 1)")]
        [InlineData("err-3", "New-Item \"$P\\x\" -Value (Profile 'x' 'WPA2 PSK')", "Invalid Parameter (AMT error 3)")]
        [InlineData("err-4", "$w.InstanceID = 'gone'; Set-Item \"$P\\x\" -Value $w", "Invalid Reference (AMT error 4)")]
        [InlineData("err-2058", "New-Item \"$P\\y\" -Value $w", "AMT error 2058")]
        [InlineData("err-new", "New-Item \"$P\\y\" -Value 'text'", "Value does not fall within the expected range.")]
        [InlineData("err-set", "Set-Item \"$P\\x\" -Value 'text'", "Value does not fall within the expected range.")]
        [InlineData("err-auth", "New-Item \"$P\\y\" -Value (Profile 'y' 'WPA4')", "Value does not fall within the expected range.")]
        [InlineData("err-sync", "Set-Item AMT:\\Wireless\\Settings\\localProfileSynchronizationEnabled -Value 'bogus'", "Value does not fall within the expected range.")]
        public void Mistakes_AnswerTheirErrors(string host, string script, string error)
        {
            // For err-4, err-2058 and err-set, profile x is created first, so the script has an
            // existing profile to update, to add again under y, or to overwrite with text.
            string message = PowerShellHost.Error(Start(host) +
                "$w = Profile 'x' 'Open System'; if ('" + host + "' -in 'err-4', 'err-2058', 'err-set') { New-Item \"$P\\x\" -Value $w | Out-Null }\n" + script);
            Assert.Equal(error, message);
        }
    }
}
