/*
 * Supports host-based AMT setup over WS-Man. AmtSetupRecord exposes the fields of one provisioning
 * audit record instance, and AmtSetupParameters gathers what setup needs. It holds an X.509 chain
 * loaded with Import or ImportKey, a configuration nonce, a locally generated 20-byte McNonce and
 * an admin digest password hash. SaveChain sends the chain leaf first to
 * IPS_HostBasedSetupService, one certificate per call, and reads back CertChainStatus after each.
 * SignData signs the concatenated nonces with the chain's private key. SetPassword(string) and
 * SaveChain need the connection given to the two-argument constructor, and SignData() needs
 * ConfiguationNonce set first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Intel.Management.Wsman;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.XPath;
using System.Linq;
using Intel.Management.PSModule.Amt;

namespace Intel.Management.PSModule.Heci
{
    /// <summary>
    /// Every property reads the wrapped instance on access; nothing is cached.
    /// </summary>
    public class AmtSetupRecord
    {
        IManagedInstance _recordObj;
        public AmtSetupRecord(IManagedInstance recordObj)
        {
            _recordObj = recordObj;
        }
        #region Properties
        public DateTime Timestamp
        {
            get
            {
                return AmtDriveInfo.FormatDate(_recordObj.GetProperty("CreationTimeStamp"));
            }
        }

        public string LogName
        {
            get
            {
                return _recordObj.GetProperty("LogName").ToString();
            }
        }

        public string RecordID
        {
            get
            {
                return _recordObj.GetProperty("RecordID").ToString();
            }
        }

        public bool SecureDNS
        {
            get
            {
                // A null SecureDNS reads as false; otherwise Boolean.Parse accepts "true" or
                // "false" in any letter case and throws on other text.
                if (_recordObj.GetProperty("SecureDNS").IsNull)
                    return false;
                else
                    return Boolean.Parse(_recordObj.GetProperty("SecureDNS").ToString());
            }
        }

        public string CertificateCN
        {
            get
            {
                if (_recordObj.GetProperty("CertificateCN").IsNull)
                    return string.Empty;
                return _recordObj.GetProperty("CertificateCN").ToString();
            }
        }

        /// <summary>
        /// Prefers HashAlgorithm, falls back to SelectedHashType, then Unknown. The number is cast
        /// straight to the enum, so a value with no named member passes through unchanged.
        /// </summary>
        public HashAlgorithmType HashAlgorithm
        {
            get
            {
                if (!_recordObj.GetProperty("HashAlgorithm").IsNull)
                {
                    return (HashAlgorithmType)Int32.Parse(_recordObj.GetProperty("HashAlgorithm").ToString());
                }
                else if (!_recordObj.GetProperty("SelectedHashType").IsNull)
                {
                    return (HashAlgorithmType)Int32.Parse(_recordObj.GetProperty("SelectedHashType").ToString());
                }
                else return HashAlgorithmType.Unknown;
            }
        }

        /// <summary>
        /// Uses the same fallback order: ProvCertificateHash, then SelectedHashData, then an empty
        /// string.
        /// </summary>
        public string CertificateHash
        {
            get
            {
                if (!_recordObj.GetProperty("ProvCertificateHash").IsNull)
                {
                    return _recordObj.GetProperty("ProvCertificateHash").ToString();
                }
                else if (!_recordObj.GetProperty("SelectedHashData").IsNull)
                {
                    return _recordObj.GetProperty("SelectedHashData").ToString();
                }
                else return string.Empty;
            }
        }

        public string[] CaCertificateSerials
        {
            get
            {
                List<string> caSerialsStrings = new List<string>();
                // Yields one string per item of the property, in the order the instance returns
                // them.
                foreach (IWsmanItem item in _recordObj.GetProperty("CaCertificateSerials"))
                    caSerialsStrings.Add(item.ToString());
                return caSerialsStrings.ToArray();
            }
        }

        public bool AdditionalCaSerialNums
        {
            get
            {
                if (_recordObj.GetProperty("AdditionalCaSerialNums").IsNull)
                    return false;
                else
                    return Boolean.Parse(_recordObj.GetProperty("AdditionalCaSerialNums").ToString());
            }
        }

        public bool HashIsOemDefault
        {
            get
            {
                if (_recordObj.GetProperty("HashIsOemDefault").IsNull)
                    return false;
                else
                    return Boolean.Parse(_recordObj.GetProperty("HashIsOemDefault").ToString());
            }
        }

        #endregion
    }

    public class AmtSetupParameters
    {
        /// <summary>
        /// Starts as NotStarted (parameterless constructor) or as the caller's status, and
        /// SaveChain updates it from the device.
        /// </summary>
        private CertChainStatus _status;
        X509Certificate2Collection _chain;
        byte[] _mcNonce = null;
        byte[] _configNonce = null;
        byte[] _signature = null;
        string _passwordHash = null;

        /// <summary>
        /// Null after the parameterless constructor, in which case SetPassword(string) and
        /// SaveChain throw InvalidOperationException.
        /// </summary>
        private IWsmanConnection _conn;

        #region Constructors
        public AmtSetupParameters()
        {
            _status = CertChainStatus.NotStarted;
            _chain = new X509Certificate2Collection();
        }

        public AmtSetupParameters(IWsmanConnection conn, CertChainStatus status)
        {
            _status = status;
            _conn = conn;
            _chain = new X509Certificate2Collection();
        }

        #endregion

        public override string ToString()
        {
            return string.Empty;
        }

        #region Members

        /// <summary>
        /// Clears only per-attempt values. The configuration nonce, chain and status stay, so a
        /// fresh McNonce can be generated and the data signed again.
        /// </summary>
        public void Reset()
        {
            _mcNonce = null;
            _signature = null;
            _passwordHash = null;
        }

        #region Properties
        public CertChainStatus CertChainStatus
        {
            get { return _status; }
        }

        public string PasswordHash
        {
            get { return _passwordHash; }
            set { _passwordHash = value; }
        }

        public void SetPassword(string password)
        {
            if (_conn == null)
                throw new InvalidOperationException("Connection object not set");

            // The realm comes from the device so the hash matches the realm AMT uses; the user
            // name is fixed to "admin".
            IManagedInstance genInst = _conn.NewReference("SELECT * FROM AMT_GeneralSettings").Get();
            string realm = genInst.GetProperty("DigestRealm").ToString();
            SetPassword("admin", password, realm);
        }

        /// <summary>
        /// Hashes the ASCII bytes of "admin:realm:password" (the HTTP digest HA1 form) with MD5.
        /// BitConverter output with dashes removed gives 32 uppercase hex characters.
        /// </summary>
        public void SetPassword(string admin, string password, string realm)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            md5.Initialize();
            StringBuilder sb = new StringBuilder();
            sb.Append(admin);
            sb.Append(':');
            sb.Append(realm);
            sb.Append(':');
            sb.Append(password);
            _passwordHash = BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(sb.ToString())));
            _passwordHash = _passwordHash.Replace("-", string.Empty);
        }

        #endregion

        /// <summary>
        /// Returns null for a self-signed certificate and for one whose issuer is not in the chain;
        /// matching is an exact string compare of distinguished names.
        /// </summary>
        private X509Certificate2 FindIssuer(X509Certificate2 childCert)
        {
            if (childCert.Subject.Equals(childCert.Issuer))
            { // is root, return null
                return null;
            }
            X509Certificate2Enumerator e = _chain.GetEnumerator();
            while (e.MoveNext())
            {
                if (e.Current.Subject.Equals(childCert.Issuer))
                    return e.Current;
            }
            return null;
        }

        public void SaveChain()
        {
            if (_conn == null)
                throw new InvalidOperationException("Connection object not set");

            IManagedReference provServ = _conn.NewReference("IPS_HostBasedSetupService");
            provServ.AddSelector("Name", "Intel(r) AMT Host Based Setup Service");

            IManagedInstance setup = null;
            // find leaf cert
            List<string> chainCertIssuers = new List<string>();
            // A leaf is a certificate whose subject is no certificate's issuer; if several
            // qualify, the last one in chain order is taken.
            foreach (X509Certificate2 c in _chain)
                chainCertIssuers.Add(c.Issuer);
            List<X509Certificate2> orderedCerts = new List<X509Certificate2>();
            X509Certificate2 current = null;
            foreach (X509Certificate2 c in _chain)
            {
                if (chainCertIssuers.IndexOf(c.Subject) < 0)
                    current = c;
            }
            // Walks upward from the leaf until a root or a missing issuer. A chain of root,
            // intermediate and leaf in any order yields leaf, intermediate, root. With no leaf
            // found, including an empty chain, the list stays empty and nothing is sent.
            while (current != null)
            {          
                orderedCerts.Add(current);
                current = FindIssuer(current);
            }
            foreach (X509Certificate2 cert in orderedCerts)
            {
                // Once the device reports Complete, the remaining certificates are skipped.
                if (_status != CertChainStatus.Complete)
                {
                    // A list of one certificate sends it flagged as both leaf and root.
                    bool isLeaf = cert.Equals(orderedCerts.First<X509Certificate2>());
                    bool isRoot = cert.Equals(orderedCerts.Last<X509Certificate2>());
                    IManagedInstance parameters = provServ.CreateMethodInput("AddNextCertInChain");
                    parameters.SetProperty("NextCertificate", Convert.ToBase64String(cert.RawData));
                    parameters.SetProperty("IsLeafCertificate", isLeaf.ToString().ToLower());
                    parameters.SetProperty("IsRootCertificate", isRoot.ToString().ToLower());
                    IManagedInstance result = provServ.InvokeMethod(parameters);
                    // Codes 1 to 5 throw ApplicationException and stop the upload partway; 0 and
                    // any unlisted code continue to the next certificate.
                    switch (result.GetProperty("ReturnValue").ToString())
                    {
                        case "1":
                            throw new ApplicationException("Invalid Parameter");
                        case "2":
                            throw new ApplicationException("Internal Error");
                        case "3":
                            throw new ApplicationException("Invalid State");
                        case "4":
                            throw new ApplicationException("Invalid certificate");
                        case "5":
                            throw new ApplicationException("chain length exceeded");
                        case "0":
                            break;
                    }
                    // The service instance is read again after each certificate so _status
                    // reflects the device.
                    setup = provServ.Get();
                    _status = (CertChainStatus)Int32.Parse(setup.GetProperty("CertChainStatus").ToString());
                }
            }
        }

        public byte[] ConfiguationNonce
        {
            get { return _configNonce; }
            set { _configNonce = value; }
        }

        public byte[] McNonce
        {
            get { return _mcNonce; }
            set { _mcNonce = value; }
        }

        public byte[] Signature
        {
            get { return _signature; }
        }

        public string SignatureDescription
        {
            get { return "SHA256"; }
        }

        /// <summary>
        /// Config nonce first, McNonce second: a 20-byte config nonce and a 20-byte McNonce give 40
        /// bytes with McNonce at offset 20. A new array is built on each read.
        /// </summary>
        public byte[] Data
        {
            get
            {
                if (_configNonce == null)
                    throw new InvalidOperationException("No Configuration Nonce has been set");
                if (_mcNonce == null)
                    throw new InvalidOperationException("No Mc Nonce has been set");

                byte[] newData = new byte[_configNonce.Length + _mcNonce.Length];
                Array.Copy(_configNonce, 0, newData, 0, _configNonce.Length);
                Array.Copy(_mcNonce, 0, newData, _configNonce.Length, _mcNonce.Length);
                return newData;
            }
        }

        public void Import(string path)
        {
            _chain.Import(path);
        }

        /// <summary>
        /// The Exportable flag lets SignData's ExportParameters(true) read the private key;
        /// certificates loaded through Import lack this flag.
        /// </summary>
        public void ImportKey(string path, string password)
        {
            _chain.Import(path, password, X509KeyStorageFlags.Exportable);
        }

        private string ToXmlString()
        {
            // Generates an McNonce if missing, so the XML always carries one.
            if (_mcNonce == null)
                GenerateMcNonce();

            StringBuilder sbuilder = new StringBuilder();
            sbuilder.Append("<AmtSetupParameters>");
            sbuilder.Append("<McNonce>");
            sbuilder.Append(Convert.ToBase64String(_mcNonce));
            sbuilder.Append("</McNonce>");
            sbuilder.Append("<ConfigNonce>");
            sbuilder.Append(Convert.ToBase64String(_configNonce));
            sbuilder.Append("</ConfigNonce>");
            sbuilder.Append("</AmtSetupParameters>");
            return sbuilder.ToString();
        }

        /// <summary>
        /// Overwrites both nonces from /AmtSetupParameters/McNonce and
        /// /AmtSetupParameters/ConfigNonce, the layout ToXmlString produces.
        /// </summary>
        public void FromXmlString(string xmlString)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlString);
            _mcNonce = Convert.FromBase64String(doc.SelectSingleNode("/AmtSetupParameters/McNonce").InnerText);
            _configNonce = Convert.FromBase64String(doc.SelectSingleNode("/AmtSetupParameters/ConfigNonce").InnerText);
        }

        public void GenerateMcNonce()
        {
            // Allocates 20 bytes only when no nonce exists. An existing array, e.g. one set
            // through McNonce or FromXmlString, is refilled in place and keeps its length.
            if (_mcNonce == null)
                _mcNonce = new byte[20];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(_mcNonce);
        }

        public void SignData()
        {
            // Fills McNonce if needed; Data still throws InvalidOperationException when
            // ConfiguationNonce is unset.
            if (_mcNonce == null)
                GenerateMcNonce();
            SignData(Data);
        }

        public void SignData(byte[] data)
        {
            RSA key = null;
            X509Certificate2Enumerator enumerator = _chain.GetEnumerator();
            // If several certificates carry a private key, the last one enumerated supplies the
            // key.
            while (enumerator.MoveNext())
            {
                X509Certificate2 cert = enumerator.Current;
                if (cert.HasPrivateKey)
                {
                    key = cert.GetRSAPrivateKey();
                }
            }
            if (key == null)
                throw new DriveException("Private key not found in certifcate chain");
            // The private parameters are copied into an RSACryptoServiceProvider, whose SignData
            // hashes with SHA-256 and uses PKCS#1 v1.5 padding.
            RSAParameters parameters = key.ExportParameters(true);
            RSACryptoServiceProvider privKey = new RSACryptoServiceProvider();
            privKey.ImportParameters(parameters);

            _signature = privKey.SignData(data, SignatureDescription);
            // Checks the signature right away with the same key; a mismatch throws DriveException.
            if (!privKey.VerifyData(data, SignatureDescription, _signature))
                throw new DriveException("RSA Signature not valid");
        }

        public X509Certificate2Collection Chain
        {
            get { return _chain; }
            set { _chain = value; }
        }
        #endregion
    }
}
