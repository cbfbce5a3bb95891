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

    /// <summary>
    /// What Get-Item and Get-ChildItem show for a certificate entry; Value is the DeviceCertificate.
    /// </summary>
    public class CertificateItem
    {
        private DeviceCertificate _cert;

        #region Constructor
        public CertificateItem(DeviceCertificate cert)
        {
            _cert = cert;
        }
        #endregion

        public string Thumbprint
        {
            get { return _cert.Thumbprint; }
        }

        public string Subject
        {
            get { return _cert.ToString(); }
        }

        public string InstanceID
        {
            get { return _cert.InstanceID; }
        }

        public bool TrustedRootCertificate
        {
            get { return _cert.IsTrustedRootCertificate; }
        }

        public DeviceCertificate Value
        {
            get { return _cert; }
        }
    }

    /// <summary>
    /// Converts RSA keys to and from the DER (PKCS#1) form the device takes and gives.
    /// </summary>
    public static class KeyFormatter
    {
        /// <summary>
        /// The public key a DER RSAPublicKey blob holds.
        /// </summary>
        public static RSA GetRSAKey(byte[] der)
        {
            RSA key = RSA.Create();
            key.ImportRSAPublicKey(der, out int read);
            return key;
        }

        /// <summary>
        /// The DER of a key: RSAPrivateKey when includePrivate is set, else RSAPublicKey.
        /// </summary>
        public static byte[] EncodeKey(RSA key, bool includePrivate)
        {
            return includePrivate ? key.ExportRSAPrivateKey() : key.ExportRSAPublicKey();
        }
    }
}
