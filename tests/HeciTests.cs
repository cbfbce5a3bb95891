/*
 * Drives the module's HECI drive through PowerShell scripts: its folder tree, the code versions,
 * digest realm and TLS root hashes under Etc, the provisioning log records, and the host-based
 * setup parameters object. WriteChain builds throwaway certificate chains as PFX files, which the
 * H6 tests import, sign with and save. The SaveChain theory builds its parameters object on a new
 * host per case, so every save starts from NotStarted. Each script runs in its own PowerShell
 * through PowerShellHost, so only state the module or the devices keep carries from one script to
 * the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Intel.Management.PSModule.Tests
{
    public class HeciTests
    {
        [Fact]
        public void H1_HeciDriveListsSetupAndItsChildren()
        {
            // The HECI drive is queried right after Import-Module with no New-PSDrive, so
            // importing the module must create it.
            Assert.Equal("HECI", PowerShellHost.Run("(Get-PSDrive HECI).Name")[0].ToString());
            Assert.Equal(new[] { "Setup" }, PowerShellHost.Run("Get-ChildItem HECI:\\ | ForEach-Object PSChildName").Select(o => o.ToString()));
            Assert.Equal(new[] { "Etc", "Log", "Parameters" }, PowerShellHost.Run("Get-ChildItem HECI:\\Setup | ForEach-Object Name").Select(o => o.ToString()));
            // One script moves with relative Set-Location, including ..\Log from Etc, and its
            // outputs run together: Setup's three children, then Etc's two, then the log records 1
            // to 3 by PSChildName.
            Assert.Equal(new[] { "Etc", "Log", "Parameters", "CodeVersions", "Protocols", "1", "2", "3" }, PowerShellHost.Run(
                "Set-Location HECI:\\Setup; Get-ChildItem | ForEach-Object Name; Set-Location Etc; Get-ChildItem | ForEach-Object Name; " +
                "Set-Location ..\\Log; Get-ChildItem | ForEach-Object PSChildName").Select(o => o.ToString()));
        }

        [Fact]
        public void H2_CodeVersionsWrapTheNamedComponentsAsMeVersionInfo()
        {
            PSObject[] items = PowerShellHost.Run("Get-ChildItem HECI:\\Setup\\Etc\\CodeVersions").ToArray();
            Assert.Equal("BIOSVersion", items[0].Properties["Name"].Value);
            Assert.Equal("STANDIN.86A.0042.2026.1101", items[0].Properties["Value"].Value);
            // BIOSVersion comes first; each of the other seven entries must hold MeVersionInfo if
            // its name is in the list below and a plain String otherwise.
            Assert.Equal(8, items.Length);
            foreach (PSObject item in items.Skip(1))
            {
                string name = (string)item.Properties["Name"].Value;
                object value = item.Properties["Value"].Value;
                bool wrapped = new[] { "AMT", "AMTApps", "Netstack", "Recovery Version", "Flash" }.Contains(name);
                Assert.Equal(wrapped ? "MeVersionInfo" : "String", value.GetType().Name);
            }
            // Interpolating the Flash value gives its dotted text, and Build is the fourth number
            // of it (2049), not the third (25).
            Assert.Equal("16.1.25.2049 16 2049", PowerShellHost.Run(
                "$f = (Get-Item 'HECI:\\Setup\\Etc\\CodeVersions\\Flash').Value; \"$f $($f.Major) $($f.Build)\"")[0].ToString());
        }

        [Fact]
        public void H3_DigestRealmIsTheDevicesRealm()
        {
            // H6 hashes the password against this same realm text.
            PSObject realm = PowerShellHost.Run("Get-ChildItem HECI:\\Setup\\Etc\\Protocols\\Digest")[0];
            Assert.Equal("Realm", realm.Properties["Name"].Value);
            Assert.Equal("Digest:4A0B0000000000000000000000000000", realm.Properties["Value"].Value);
        }

        [Fact]
        public void H4_RootCertificateHashesAreListedAsHashItems()
        {
            string[] hashes = PowerShellHost.Run("Get-ChildItem HECI:\\Setup\\Etc\\Protocols\\TLS\\Hashes | ForEach-Object { $_.Thumbprint + '=' + $_.Name }")
                .Select(o => o.ToString()).ToArray();
            // Exactly two hashes; only the first thumbprint and name pair is checked.
            Assert.Equal(2, hashes.Length);
            Assert.Equal("3E9099B5015E8F486C00BCEA9D111EE721FABA355A89BCF1DF69561E3DC6325C=Stand-in Root CA 1", hashes[0]);
        }

        [Fact]
        public void H5_ProvisioningLogRecordsAndTheirFallBacks()
        {
            PSObject[] records = PowerShellHost.Run("Get-ChildItem HECI:\\Setup\\Log").ToArray();
            Assert.Equal(new[] { "1", "2", "3" }, records.Select(r => r.Properties["PSChildName"].Value));
            // dynamic lets each record's PowerShell properties be read as members, each cast to
            // the type the record must carry.
            dynamic first = records[0];
            Assert.Equal(new DateTime(2026, 11, 1, 8, 30, 0, DateTimeKind.Utc), (DateTime)first.Timestamp);
            Assert.Equal("Sha256", first.HashAlgorithm.ToString());
            // The hash text's length follows the algorithm: 64 hex digits for Sha256 here, 40 for
            // Sha1 in the second record.
            Assert.Equal("5E3F1C2D0A9B8C7D6E5F40312233445566778899AABBCCDDEEFF001122334455", (string)first.CertificateHash);
            Assert.Equal(new[] { "0A1B2C", "3D4E5F" }, (string[])first.CaCertificateSerials);
            Assert.True((bool)first.SecureDNS);
            Assert.True((bool)first.HashIsOemDefault);
            dynamic second = records[1];
            Assert.Equal("Sha1", second.HashAlgorithm.ToString());
            Assert.Equal("A1B2C3D4E5F60718293A4B5C6D7E8F9012345678", (string)second.CertificateHash);
            dynamic third = records[2];
            // The third record falls back: its algorithm prints as Unknown, its hash is the empty
            // string rather than null, and SecureDNS, AdditionalCaSerialNums and HashIsOemDefault
            // are all false.
            Assert.Equal("Unknown", third.HashAlgorithm.ToString());
            Assert.Equal(string.Empty, (string)third.CertificateHash);
            Assert.False((bool)third.SecureDNS || (bool)third.AdditionalCaSerialNums || (bool)third.HashIsOemDefault);
        }

        /// <summary>
        /// Writes a PFX of a chain: a self-signed root, CAs each signed by the one before, and a
        /// leaf with its private key, in the order given by the indexes (0 = root).
        /// </summary>
        private static string WriteChain(int length, params int[] order)
        {
            X509Certificate2[] certs = new X509Certificate2[length];
            for (int i = 0; i < length; i++)
            {
                // Each certificate gets its own 2048-bit key; a CA signs its child with the key
                // kept on certs[i - 1].
                RSA key = RSA.Create(2048);
                CertificateRequest req = new CertificateRequest("CN=Chain " + i, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Basic constraints mark every certificate but the last as a CA, critical and with
                // no path length limit, so the last one is the leaf.
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(i < length - 1, false, 0, true));
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Certificate 0 is self-signed; each later one is issued by the one before, gets
                // serial number i and has its key attached with CopyWithPrivateKey. Its NotAfter
                // is a day earlier than its issuer's (root 30 days, next 29, and so on), since
                // Create refuses a NotAfter later than the issuer's.
                certs[i] = i == 0
                    ? req.CreateSelfSigned(now.AddDays(-1), now.AddDays(30))
                    : req.Create(certs[i - 1], now.AddDays(-1), now.AddDays(30 - i), new byte[] { (byte)i }).CopyWithPrivateKey(key);
            }
            X509Certificate2Collection collection = new X509Certificate2Collection();
            foreach (int i in order)
            {
                // Only the leaf goes in with its private key; the others are reloaded from their
                // raw bytes, which drops the key, so a script can find the leaf by HasPrivateKey.
                // An index missing from order leaves that certificate out of the file, which is
                // how the broken-chain case is made.
                collection.Add(i == length - 1 ? certs[i] : X509CertificateLoader.LoadCertificate(certs[i].RawData));
            }
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pfx");
            // Written under a fresh GUID name in the temp folder, protected with the password pw
            // that every ImportKey call passes.
            File.WriteAllBytes(path, collection.Export(X509ContentType.Pfx, "pw"));
            return path;
        }

        [Fact]
        public void H6_HostBasedSetupParametersSignHashAndSaveTheChain()
        {
            // A two-certificate chain in the file, root first, then the leaf.
            string pfx = WriteChain(2, 0, 1);
            // Seven outputs, in order: the status before anything, the verify result, the hand-set
            // PasswordHash, the hash SetPassword computes, the status after SaveChain on $p and on
            // a freshly read Parameters item, and the nonces read back from XML. ImportKey,
            // SignData, SetPassword and SaveChain must write nothing, or the values would shift.
            // VerifyData is true only if SignData signed $p.Data with the imported leaf key using
            // SHA256 and PKCS#1 padding.
            PSObject[] r = PowerShellHost.Run(
                "$p = (Get-Item HECI:\\Setup\\Parameters).Value; $p.CertChainStatus.ToString();" +
                "$p.ImportKey('" + pfx + "', 'pw'); $p.ConfiguationNonce = [byte[]](1..20); $p.SignData();" +
                "$leaf = $p.Chain | Where-Object HasPrivateKey;" +
                "[Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPublicKey($leaf).VerifyData($p.Data, $p.Signature, 'SHA256', [Security.Cryptography.RSASignaturePadding]::Pkcs1);" +
                "$p.PasswordHash = 'ABC'; $p.PasswordHash; $p.SetPassword('P@ssw0rd'); $p.PasswordHash;" +
                "$p.SaveChain(); $p.CertChainStatus.ToString(); (Get-Item HECI:\\Setup\\Parameters).Value.CertChainStatus.ToString();" +
                "$p.FromXmlString('<AmtSetupParameters><McNonce>AQID</McNonce><ConfigNonce>BAUG</ConfigNonce></AmtSetupParameters>');" +
                "($p.McNonce -join ',') + ';' + ($p.ConfiguationNonce -join ',')").ToArray();
            // SetPassword must yield the uppercase hex MD5 of user, realm and password joined by
            // colons, with the user admin and the realm from H3; Convert.ToHexString gives
            // uppercase, so the case must match.
            string hash = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes("admin:Digest:4A0B0000000000000000000000000000:P@ssw0rd")));
            // Comparing BaseObject requires the verify result to be a real bool and the rest
            // strings; the last entry is the two nonces decoded from the base64 in the XML.
            Assert.Equal(new object[] { "NotStarted", true, "ABC", hash, "Complete", "Complete", "1,2,3;4,5,6" }, r.Select(o => o.BaseObject));
        }

        /// <summary>
        /// Order lists the certificate indexes as they sit in the PFX (0 = root). A chain stored
        /// leaf first still saves; a chain with its middle CA dropped and a five-certificate chain
        /// must end in errors whose messages contain the given text.
        /// </summary>
        [Theory]
        [InlineData(new[] { 2, 0, 1 }, 3, "Complete")]
        [InlineData(new[] { 0, 2 }, 3, "Invalid certificate")]
        [InlineData(new[] { 0, 1, 2, 3, 4 }, 5, "chain length exceeded")]
        public void H6_SaveChainSendsLeafToRootAndTurnsCodesIntoErrors(int[] order, int length, string expected)
        {
            // Each case builds AmtSetupParameters directly on a new hbs- host with no credentials,
            // starting from NotStarted, so no save on another device shows through.
            string script = "$c = New-Object Intel.Management.Wsman.WsmanConnection('hbs-" + Guid.NewGuid() + "', $null, $null);" +
                "$p = New-Object Intel.Management.PSModule.Heci.AmtSetupParameters($c, 'NotStarted');" +
                "$p.ImportKey('" + WriteChain(length, order) + "', 'pw'); $p.SaveChain(); $p.CertChainStatus.ToString()";
            // Complete is read from the status output; the other cases expect the script to fail,
            // and Error returns that failure's message.
            string result = expected == "Complete" ? PowerShellHost.Run(script)[0].ToString() : PowerShellHost.Error(script);
            Assert.Contains(expected, result);
        }

        [Theory]
        [InlineData("$p = (Get-Item HECI:\\Setup\\Parameters).Value; $p.SignData()", "No Configuration Nonce has been set")]
        [InlineData("(New-Object Intel.Management.PSModule.Heci.AmtSetupParameters).SaveChain()", "Connection object not set")]
        public void H6_MissingNonceOrConnectionIsAnError(string script, string message)
        {
            // The first case calls SignData before any nonce is set; the second builds
            // AmtSetupParameters with no connection and calls SaveChain.
            Assert.Contains(message, PowerShellHost.Error(script));
        }
    }
}
