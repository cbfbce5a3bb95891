/*
 * Drives the Amt provider's TLS folders through PowerShell scripts. Each test prepends a prelude
 * that mounts the drive for its own host name and builds a CA certificate, a leaf certificate
 * signed by it and the leaf's RSA key. It then compares the text of each output object with the
 * expected lines. Some tests also query the device connection directly, and error cases compare
 * the text that PowerShellHost.Error returns.
 */
using System.Linq;
using Xunit;

namespace Intel.Management.PSModule.Tests
{
    /// <summary>
    /// Jobs A7-A10: TLS certificates, RSA keys, the server certificate and the TLS settings.
    /// </summary>
    public class TlsTests
    {
        /// <summary>
        /// Turns each output object into its string, so assertions compare plain text such as
        /// "True".
        /// </summary>
        private static string[] Run(string host, string script)
        {
            return PowerShellHost.Run(Prelude(host) + script).Select(o => o.ToString()).ToArray();
        }

        /// <summary>
        /// Opens the drive of a host and makes $ca (self-signed CA with its key) and $leaf (signed
        /// by $ca, with its RSA key $key); $C is the certificates namespace.
        /// </summary>
        private static string Prelude(string host)
        {
            // $nb is one day in the past, so both certificates are already valid when added. The
            // CA carries a critical basic-constraints extension marking it as a CA. The leaf, with
            // serial number 1, is signed by $ca and joined to $key by CopyWithPrivateKey. $lr
            // stays in scope, so later scripts can issue more certificates for the same key.
            return "New-PSDrive -Name AMT -PSProvider Amt -Root " + host + " | Out-Null;" +
                "$C = 'System.Security.Cryptography.X509Certificates'; $nb = [DateTimeOffset]::Now.AddDays(-1); $na = $nb.AddYears(1);" +
                "$pad = [Security.Cryptography.RSASignaturePadding]::Pkcs1;" +
                "$r = New-Object \"$C.CertificateRequest\" 'CN=Test CA', ([Security.Cryptography.RSA]::Create(2048)), 'SHA256', $pad;" +
                "$r.CertificateExtensions.Add((New-Object \"$C.X509BasicConstraintsExtension\" $true, $false, 0, $true));" +
                "$ca = $r.CreateSelfSigned($nb, $na); $key = [Security.Cryptography.RSA]::Create(2048);" +
                "$lr = New-Object \"$C.CertificateRequest\" 'CN=leaf', $key, 'SHA256', $pad;" +
                "$leaf = [Security.Cryptography.X509Certificates.RSACertificateExtensions]::CopyWithPrivateKey($lr.Create($ca, $nb, $na, [byte[]](1)), $key);";
        }

        /// <summary>
        /// @() makes Count read 0 for an empty folder and 1 for a single key.
        /// </summary>
        private const string Keys = "@(Get-ChildItem AMT:\\TLS\\RsaKeys).Count;";

        [Fact]
        public void A7_CertificatesAreAddedListedAndRemoved()
        {
            // Entries are read back by thumbprint, not by the name given to New-Item. In the last
            // line -eq yields True only when exactly one thumbprint is listed, since against an
            // array it returns the matching items instead.
            string[] output = Run("a7-host",
                "New-Item AMT:\\TLS\\Certificates\\ca -ItemType TrustedRootCertificate -Value $ca | Out-Null;" +
                "New-Item AMT:\\TLS\\Certificates\\leaf -Value $leaf | Out-Null;" +
                "(Get-ChildItem AMT:\\TLS\\Certificates).Thumbprint -join ',' -eq (($ca.Thumbprint, $leaf.Thumbprint) -join ',');" +
                "foreach ($c in $ca, $leaf) { $p = Get-ItemProperty \"AMT:\\TLS\\Certificates\\$($c.Thumbprint)\" -Name InstanceID,TrustedRootCertificate; \"$($p.InstanceID)=$($p.TrustedRootCertificate)\" }" +
                "Remove-Item \"AMT:\\TLS\\Certificates\\$($ca.Thumbprint)\";" +
                "(Get-ChildItem AMT:\\TLS\\Certificates).Thumbprint -eq $leaf.Thumbprint");
            // The CA gets handle 0 and is trusted, while the leaf is listed with handle 2.
            Assert.Equal(new[] { "True", "Intel(r) AMT Certificate: Handle: 0=True", "Intel(r) AMT Certificate: Handle: 2=False", "True" }, output);
        }

        [Theory]
        [InlineData("$ca", "Duplicate Certificate (AMT error 2058)")]
        [InlineData("'text'", "Only X509 Certificates can be created in this container")]
        [InlineData("(New-Object \"$C.CertificateRequest\" 'CN=ec', ([Security.Cryptography.ECDsa]::Create()), 'SHA256').CreateSelfSigned($nb, $na)",
            "Invalid Certificate (AMT error 2063)")]
        public void A7_NewItemRejectsDuplicatesAndNonCertificates(string value, string message)
        {
            // Each host name carries the message length, giving a7-err-38, a7-err-55 and
            // a7-err-36.
            string host = "a7-err-" + message.Length;
            // $ca is added first, so adding it again under another name hits the duplicate error.
            Assert.Equal(message, PowerShellHost.Error(Prelude(host) +
                "New-Item AMT:\\TLS\\Certificates\\ca -Value $ca | Out-Null;" +
                "New-Item AMT:\\TLS\\Certificates\\x -Value " + value));
        }

        [Fact]
        public void A8_RsaKeysListTheLeafKey()
        {
            // Comparing Base64 exports of the public key proves that the single listed key is the
            // leaf's $key.
            string[] output = Run("a8-host",
                "New-Item AMT:\\TLS\\Certificates\\leaf -Value $leaf | Out-Null;" +
                "$k = Get-ChildItem AMT:\\TLS\\RsaKeys; $k.Name;" +
                "[Convert]::ToBase64String($k.Value.ExportRSAPublicKey()) -eq [Convert]::ToBase64String($key.ExportRSAPublicKey())");
            Assert.Equal(new[] { "Intel(r) AMT Key: Handle: 0", "True" }, output);
        }

        /// <summary>
        /// With no type or an unknown one such as Other, the leaf is stored untrusted together with
        /// its private key, giving one key. As TrustedRootCertificate it is trusted and no key is
        /// added.
        /// </summary>
        [Theory]
        [InlineData("", "False", "1")]
        [InlineData("-ItemType TrustedRootCertificate", "True", "0")]
        [InlineData("-ItemType Other", "False", "1")]
        public void NewItemTypeChoosesTrustedRootOrCertificateWithKey(string type, string trusted, string keys)
        {
            // The host name includes the type text's length, giving type-host0, type-host32 and
            // type-host15.
            string[] output = Run("type-host" + type.Length,
                "(New-Item AMT:\\TLS\\Certificates\\leaf " + type + " -Value $leaf).TrustedRootCertificate;" + Keys);
            Assert.Equal(new[] { trusted, keys }, output);
        }

        [Fact]
        public void AddCertificateKey_KeyAlreadyOnTheDeviceIsAccepted()
        {
            // $again reuses $key with serial number 2, so two certificates are stored but the key
            // only once.
            string[] output = Run("dupkey-host",
                "$again = [Security.Cryptography.X509Certificates.RSACertificateExtensions]::CopyWithPrivateKey($lr.Create($ca, $nb, $na, [byte[]](2)), $key);" +
                "New-Item AMT:\\TLS\\Certificates\\leaf -Value $leaf | Out-Null;" +
                "New-Item AMT:\\TLS\\Certificates\\again -Value $again | Out-Null;" +
                "@(Get-ChildItem AMT:\\TLS\\Certificates).Count;" + Keys);
            Assert.Equal(new[] { "2", "1" }, output);
        }

        [Fact]
        public void A9_ServerCertificateIsCreatedUpdatedAndRemoved()
        {
            // Show prints the server certificate's thumbprint in brackets and the count of
            // AMT_TLSCredentialContext instances on the device. Setting the leaf and then the CA
            // each leaves one context, so a new value replaces the old one. Setting $null removes
            // it and the count returns to 0.
            string[] output = Run("a9-host",
                "New-Item AMT:\\TLS\\Certificates\\ca -ItemType TrustedRootCertificate -Value $ca | Out-Null;" +
                "New-Item AMT:\\TLS\\Certificates\\leaf -Value $leaf | Out-Null;" +
                "$s = 'AMT:\\TLS\\Credentials\\ServerCertificate'; $dev = New-Object Intel.Management.Wsman.WsmanConnection 'a9-host', $null, $null;" +
                "function Show { \"[$((Get-Item $s).Value.Thumbprint)] $(@($dev.ExecQuery('AMT_TLSCredentialContext')).Count)\" }; Show;" +
                "Set-Item $s -Value (Get-Item \"AMT:\\TLS\\Certificates\\$($leaf.Thumbprint)\").Value; (Show) -eq \"[$($leaf.Thumbprint)] 1\";" +
                "Set-Item $s -Value (Get-Item \"AMT:\\TLS\\Certificates\\$($ca.Thumbprint)\").Value; (Show) -eq \"[$($ca.Thumbprint)] 1\";" +
                "Set-Item $s -Value $null; Show");
            Assert.Equal(new[] { "[] 0", "True", "True", "[] 0" }, output);
        }

        [Theory]
        [InlineData("$null")]
        [InlineData("'text'")]
        public void A9_ServerCertificateTakesOnlyADeviceCertificate(string value)
        {
            // Both $null and a plain string get the same message; no prelude is needed because no
            // certificate is involved.
            Assert.Equal("Value must be of type DeviceCertificate", PowerShellHost.Error(
                "New-PSDrive -Name AMT -PSProvider Amt -Root a9-err-host | Out-Null;" +
                "Set-Item AMT:\\TLS\\Credentials\\ServerCertificate -Value " + value));
        }

        [Fact]
        public void A10_TlsSettingsAreReadAndWrittenBack()
        {
            string[] output = PowerShellHost.Run(
                "New-PSDrive -Name AMT -PSProvider Amt -Root a10-host | Out-Null;" +
                "function Show($n) { (Get-ChildItem AMT:\\TLS\\$n | ForEach-Object { \"$($_.Name)=$($_.Value -join ',')\" }) -join ';' }" +
                "Show LocalSettings; Show RemoteSettings;" +
                "Set-Item AMT:\\TLS\\RemoteSettings\\Enabled -Value $true;" +
                "Set-Item AMT:\\TLS\\RemoteSettings\\TrustedCN -Value ([string[]]('a.example','b.example')); Show RemoteSettings;" +
                "Remove-Item AMT:\\TLS\\RemoteSettings\\TrustedCN; Show RemoteSettings;" +
                "Set-Item AMT:\\TLS\\RemoteSettings\\TrustedCN -Value 'c.example','d.example'; Show RemoteSettings").Select(o => o.ToString()).ToArray();
            // Only the local settings list AcceptNonSecureConnections. Remove-Item empties
            // TrustedCN while Enabled stays True, and a bare comma list sets TrustedCN just as an
            // explicit string array does.
            Assert.Equal(new[]
            {
                "AcceptNonSecureConnections=True;Enabled=False;MutualAuthentication=False;TrustedCN=",
                "Enabled=False;MutualAuthentication=False;TrustedCN=",
                "Enabled=True;MutualAuthentication=False;TrustedCN=a.example,b.example",
                "Enabled=True;MutualAuthentication=False;TrustedCN=",
                "Enabled=True;MutualAuthentication=False;TrustedCN=c.example,d.example"
            }, output);
        }
    }
}
