using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Management.PSModule.Amt
{
    // PLACEHOLDER: to be written by the TLS work.
    public class DeviceCertificate
    {
        public DeviceCertificate() { }
        public DeviceCertificate(string base64Der, string instanceId, bool trustedRoot) { }
        public DeviceCertificate(X509Certificate2 cert, string instanceId, bool trustedRoot) { }
        public string InstanceID { get { return null; } }
        public bool IsTrustedRootCertificate { get { return false; } }
        public string Thumbprint { get { return null; } }
    }

    public class CertificateItem
    {
        public CertificateItem(DeviceCertificate cert) { }
    }

    public static class KeyFormatter
    {
        public static object GetRSAKey(byte[] der) { return null; }
        public static byte[] EncodeKey(RSA key, bool includePrivate) { return null; }
    }
}
