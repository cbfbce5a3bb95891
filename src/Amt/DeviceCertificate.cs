using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Management.PSModule.Amt
{
    /// <summary>
    /// A certificate the device holds: the certificate, its InstanceID on the device and whether
    /// it is a trusted root. The empty one stands for "no certificate".
    /// </summary>
    public class DeviceCertificate
    {
        private X509Certificate2 _cert;
        private string _instanceId;
        private bool _trustedRoot;

        #region Constructors
        public DeviceCertificate()
        {
            _instanceId = string.Empty;
        }

        public DeviceCertificate(string base64Der, string instanceId, bool trustedRoot)
            : this(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64Der)), instanceId, trustedRoot)
        {
        }

        public DeviceCertificate(X509Certificate2 cert, string instanceId, bool trustedRoot)
        {
            _cert = cert;
            _instanceId = instanceId;
            _trustedRoot = trustedRoot;
        }
        #endregion

        public X509Certificate2 Certificate
        {
            get { return _cert; }
        }

        public string InstanceID
        {
            get { return _instanceId; }
        }

        public bool IsTrustedRootCertificate
        {
            get { return _trustedRoot; }
        }

        public string Thumbprint
        {
            get { return _cert == null ? string.Empty : _cert.Thumbprint; }
        }

        public override string ToString()
        {
            return _cert == null ? string.Empty : _cert.Subject;
        }
    }

    // PLACEHOLDER: to be written by the TLS work.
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
