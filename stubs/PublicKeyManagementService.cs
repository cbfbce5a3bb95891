// Stand-in device: the methods of AMT_PublicKeyManagementService.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Intel.Management.Wsman
{
    /// <summary>
    /// Stores certificates as AMT_PublicKeyCertificate and RSA keys as AMT_PublicPrivateKeyPair.
    /// Answers 2058 to a duplicate, 2063 to a blob that is no RSA certificate or to AddCertificate
    /// of one whose key pair is not stored, 2062 to a blob that is no RSA private key.
    /// </summary>
    internal class PublicKeyManagementService : DeviceService
    {
        private int _handle;

        public PublicKeyManagementService(Device device) : base(device) { }

        public override string ClassName
        {
            get { return "AMT_PublicKeyManagementService"; }
        }

        public override string Invoke(string method, CimInstance target, CimInstance input, CimInstance output)
        {
            if (method == "AddCertificate" || method == "AddTrustedRootCertificate")
                return AddCertificate(input.Text("CertificateBlob"), method == "AddTrustedRootCertificate", output);
            if (method == "AddKey")
                return AddKey(input.Text("KeyBlob"));
            throw new WsmanInvokeException(method + " is not supported");
        }

        private string AddCertificate(string blob, bool trustedRoot, CimInstance output)
        {
            try
            {
                using (X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(blob)))
                using (RSA key = cert.GetRSAPublicKey())
                {
                    if (key == null) return "2063";
                    if (!trustedRoot && _device.Find("AMT_PublicPrivateKeyPair", "DERKey", Convert.ToBase64String(key.ExportRSAPublicKey())) == null)
                        return "2063";
                }
            }
            catch (Exception)
            {
                return "2063";
            }
            if (_device.Find("AMT_PublicKeyCertificate", "X509Certificate", blob) != null)
                return "2058";
            CimInstance created = new CimInstance("AMT_PublicKeyCertificate");
            created.Set("InstanceID", "Intel(r) AMT Certificate: Handle: " + _handle++);
            created.Set("X509Certificate", blob);
            created.Set("TrustedRootCertficate", trustedRoot ? "true" : "false");
            _device.Create(created);
            output.Set("CreatedCertificate", NewReference(created.ClassName, "InstanceID", created.Text("InstanceID")));
            return "0";
        }

        private string AddKey(string blob)
        {
            string publicDer;
            try
            {
                using (RSA key = RSA.Create())
                {
                    key.ImportRSAPrivateKey(Convert.FromBase64String(blob), out int read);
                    publicDer = Convert.ToBase64String(key.ExportRSAPublicKey());
                }
            }
            catch (Exception)
            {
                return "2062";
            }
            if (_device.Find("AMT_PublicPrivateKeyPair", "DERKey", publicDer) != null)
                return "2058";
            CimInstance created = new CimInstance("AMT_PublicPrivateKeyPair");
            created.Set("InstanceID", "Intel(r) AMT Key: Handle: " + _handle++);
            created.Set("DERKey", publicDer);
            _device.Create(created);
            return "0";
        }
    }
}
