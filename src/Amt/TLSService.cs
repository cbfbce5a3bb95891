/*
 * Exposes an AMT device's TLS configuration as a "TLS" container in a PowerShell drive, with
 * Certificates, Credentials, LocalSettings, RemoteSettings and RsaKeys children. Each container
 * queries the device over the WS-Management connection of the root AmtRootService whenever its
 * children are listed, so a listing always reflects the device. Certificates are uploaded through
 * Certificates.NewItem (private key first, then the certificate) and deleted through
 * CertificateDriveItem.RemoveItem. ServerCertificate.SetItem picks the certificate the device
 * serves for TLS by creating, updating or deleting the AMT_TLSCredentialContext that ties a stored
 * certificate to the TLS endpoint collection. Static helpers on Certificates locate stored
 * certificates by thumbprint and the current credential context, and other items share them.
 */
using Intel.Management.Mei;
using Intel.Management.Wsman;
using System;
using System.Collections.Generic;
using Intel.Management.PSModule;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using System.Management.Automation.Provider;

namespace Intel.Management.PSModule.Amt
{
    class TLSService : DriveContainer
    {
        public TLSService(DriveItem parent) : base("TLS", parent) { }

        public override void GetChildItems(ChildWriter writer)
        {
            // The connection is taken from the root item, so this container must sit below an
            // AmtRootService; every listing builds new child objects rather than caching them.
            IWsmanConnection conn = ((AmtRootService)GetRoot()).Connection;
            // Both references name the same AMT_TLSSettingData class and differ only in the
            // InstanceID selector: one selects the LMS settings shown as LocalSettings, the other
            // the 802.3 settings shown as RemoteSettings.
            IManagedReference local = conn.NewReference("AMT_TLSSettingData");
            local.AddSelector("InstanceID", "Intel(r) AMT LMS TLS Settings");

            IManagedReference remote = conn.NewReference("AMT_TLSSettingData");
            remote.AddSelector("InstanceID", "Intel(r) AMT 802.3 TLS Settings");

            writer.Add(new Certificates(this));
            writer.Add(new Credential(this));
            writer.Add(new TLSSettings("LocalSettings", local, this));
            writer.Add(new TLSSettings("RemoteSettings", remote, this));
            writer.Add(new RsaKeys(this));
        }

        public override Object GetReturnObject()
        {
            // Reports the container as a name and value pair for pipeline output.
            return new NameValuePairItem(Name, Value);
        }

        /// <summary>
        /// Settings view of one AMT_TLSSettingData instance, chosen by the reference passed to the
        /// constructor.
        /// </summary>
        class TLSSettings : SettingsContainer
        {
            public TLSSettings(string name, IManagedReference refToSettings, DriveItem parent) :
                base(name, parent)
            {
                _refToSettings = refToSettings;
            }

            public override void GetChildItems(ChildWriter writer)
            {
                // The base class adds its own children first; the TLS-specific settings follow.
                base.GetChildItems(writer);
                // AcceptNonSecureConnections is listed only when the settings contain it, while
                // Enabled, MutualAuthentication and TrustedCN are listed in every case.
                if (HasSetting("AcceptNonSecureConnections"))
                {
                    writer.Add(new BooleanSetting("AcceptNonSecureConnections", this));
                }

                writer.Add(new BooleanSetting("Enabled", this));
                writer.Add(new BooleanSetting("MutualAuthentication", this));
                writer.Add(new StringsSetting("TrustedCN", this));
            }
        }

        /// <summary>
        /// Lists every key pair stored on the device as one entry, named by its InstanceID.
        /// </summary>
        public class RsaKeys : DriveContainer
        {
            public RsaKeys(DriveItem parent) : base("RsaKeys", parent) { }

            public override void GetChildItems(ChildWriter writer)
            {
                IWsmanConnection conn = ((AmtRootService)GetRoot()).Connection;
                IEnumerable<IWsmanItem> e = conn.ExecQuery("SELECT * FROM AMT_PublicPrivateKeyPair");

                foreach (IWsmanItem entry in e)
                {
                    // DERKey arrives as base64 text; it is decoded to bytes and
                    // KeyFormatter.GetRSAKey turns them into the entry's value. Text that is not
                    // valid base64 makes Convert.FromBase64String throw, which ends the listing.
                    byte[] keyBlob = Convert.FromBase64String(entry.Object.GetProperty("DERKey").ToString());
                    string instanceId = entry.Object.GetProperty("InstanceID").ToString();
                    writer.Add(new DriveEntry(instanceId, KeyFormatter.GetRSAKey(keyBlob), this));
                }
            }

            public override Object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        class Credential : DriveContainer
        {
            /// <summary>
            /// Holds one ServerCertificate child showing the certificate that the TLS credential
            /// context points to.
            /// </summary>
            public Credential(DriveContainer parent) : base ("Credentials", parent) { }

            public override void GetChildItems(ChildWriter writer)
            {
                IWsmanConnection conn = ((AmtRootService)GetRoot()).Connection;
                DeviceCertificate cert = null;
                foreach (IWsmanItem item in conn.ExecQuery("SELECT * FROM AMT_TLSCredentialContext"))
                {
                    // The context's ElementInContext reference is followed to read the certificate
                    // itself; with several contexts the last one read is kept, and the
                    // trusted-root flag is always passed as false.
                    IManagedInstance certInstance = item.Object.GetProperty("ElementInContext").Ref.Get();
                    cert = new DeviceCertificate(
                        certInstance.GetProperty("X509Certificate").ToString(),
                        certInstance.GetProperty("InstanceID").ToString(),
                        false);
                }
                // With no context an empty DeviceCertificate stands in, so a ServerCertificate
                // child exists in every case and can still be set.
                if (cert == null)
                    cert = new DeviceCertificate();
                writer.Add(new ServerCertificate(cert, this));
            }

            public override Object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        class ServerCertificate : DriveEntry
        {
            public ServerCertificate(DeviceCertificate devCert, DriveItem parent) :
                base("ServerCertificate", devCert, parent)
            {
            }

            /// <summary>
            /// Setting this item changes which stored certificate the device presents for TLS.
            /// </summary>
            public override void SetItem(object values, DriveProvider provider)
            {
                IWsmanConnection conn = ((AmtRootService)GetRoot()).Connection;
                // The current context is looked up on the device at each call instead of being
                // taken from _value.
                IManagedReference credential = Certificates.FindTlsCredential(conn);
                // Null removes an existing context and resets the value to an empty certificate.
                // Null with no context falls to the final else, because null is not a
                // DeviceCertificate, and raises the argument exception.
                if (values == null && credential != null)
                {
                    credential.Delete();
                    _value = new DeviceCertificate();
                }
                else if (values is DeviceCertificate)
                {
                    // Only the InstanceID of the given certificate is used to build the reference,
                    // so the certificate must already be stored on the device.
                    IManagedReference cert = GetCertificateRef((DeviceCertificate)values, conn);

                    if (credential == null)
                    {
                        provider.WriteVerbose("No existing TLS Credential found so creating one.");
                        // The new context links the certificate to the endpoint collection, which
                        // is selected by its ElementName.
                        IManagedReference endPoints = conn.NewReference("AMT_TLSProtocolEndpointCollection");
                        endPoints.AddSelector("ElementName", "TLSProtocolEndpoint Instances Collection");
                        IManagedInstance credContext = conn.NewInstance("AMT_TLSCredentialContext");
                        credContext.SetProperty("ElementInContext", cert);
                        credContext.SetProperty("ElementProvidingContext", endPoints);
                        credContext.Create();
                        // _value changes only after Create returns; if the call throws, the item
                        // keeps its old certificate.
                        _value = (DeviceCertificate)values;
                    }
                    else
                    {
                        provider.WriteVerbose("Updating exisiting TLS Certificate");
                        // The existing context is read, its ElementInContext is replaced, and it
                        // is written back with Put; _value is updated after Put succeeds.
                        IManagedInstance credContext = credential.Get();
                        credContext.SetProperty("ElementInContext", cert);
                        credential.Put(credContext);
                        _value = (DeviceCertificate)values;
                    }
                }
                else
                {
                    throw new PSArgumentException("Value must be of type DeviceCertificate");
                }
            }
        }

        /// <summary>
        /// Builds the reference from the InstanceID alone, with no device query, so it does not
        /// check that such a certificate exists.
        /// </summary>
        public static IManagedReference GetCertificateRef(DeviceCertificate devCert, IWsmanConnection conn)
        {
            IManagedReference cert = conn.NewReference("AMT_PublicKeyCertificate");
            cert.AddSelector("InstanceID", devCert.InstanceID);
            return cert;
        }

        /// <summary>
        /// Returns null when no stored certificate has the given thumbprint.
        /// </summary>
        public static IManagedReference GetTlsCertificate(string thumbprint, IWsmanConnection conn)
        {
            return Certificates.FindCertificate(thumbprint, conn);
        }

        /// <summary>
        /// One stored certificate, named in the drive by its thumbprint.
        /// </summary>
        class CertificateDriveItem : DriveItem
        {
            private string[] _properties;
            public override string[] Properties
            {
                get
                {
                    return _properties;
                }
            }

            public CertificateDriveItem(DeviceCertificate cert, DriveItem parent) :
                base(cert.Thumbprint, cert, parent)
            {
                // These names match the two read-only properties declared below, which read their
                // values from the wrapped DeviceCertificate.
                _properties = new string[2];
                _properties[0] = "TrustedRootCertificate";
                _properties[1] = "InstanceID";
            }

            /// <summary>
            /// The certificate is deleted on the device first; if Delete throws, the item stays in
            /// its parent's child list.
            /// </summary>
            public override void RemoveItem(DriveProvider provider)
            {
                IWsmanConnection conn = ((AmtRootService)GetRoot()).Connection;
                IManagedReference cert = conn.NewReference("AMT_PublicKeyCertificate");
                cert.AddSelector("InstanceID", InstanceID);
                cert.Delete();
                _parent.RemoveChildItem(this);
            }

            public string InstanceID
            {
                get { return ((DeviceCertificate)_value).InstanceID; }
            }

            public bool TrustedRootCertificate
            {
                get { return ((DeviceCertificate)_value).IsTrustedRootCertificate; }
            }

            public override Object GetReturnObject()
            {
                // Wraps the stored DeviceCertificate for pipeline output.
                return new CertificateItem(_value as DeviceCertificate);
            }
        }

        /// <summary>
        /// Lists and adds the certificates stored on the device.
        /// </summary>
        class Certificates : DriveContainer
        {
            public Certificates(DriveItem parent) : base("Certificates", parent) { }
            
            public override void GetChildItems(ChildWriter writer)
            {
                IWsmanConnection conn = ((AmtRootService)GetRoot()).Connection;
                IEnumerable<IWsmanItem> certs = conn.ExecQuery("SELECT * FROM AMT_PublicKeyCertificate");

                foreach (IWsmanItem item in certs)
                {
                    // Boolean.Parse accepts "true" or "false" in any case; any other text throws
                    // FormatException and stops the listing.
                    DeviceCertificate entry = new DeviceCertificate(
                        item.Object.GetProperty("X509Certificate").ToString(),
                        item.Object.GetProperty("InstanceID").ToString(),
                        Boolean.Parse(item.Object.GetProperty("TrustedRootCertficate").ToString()));

                    writer.Add(new CertificateDriveItem(entry, this));
                }
            }

            public override DriveItem NewItem(string name, string type, Object newItem, DriveProvider provider)
            {
                IWsmanConnection conn = ((AmtRootService)GetRoot()).Connection;

                // Null and any unrecognized type both become "Certificate"; for example "Root" is
                // stored as a plain certificate. Matching ignores case, so
                // "trustedrootcertificate" is kept as given.
                if (type == null)
                    type = "Certificate";
                if (String.Compare(type, "Certificate", true) != 0 && String.Compare(type, "TrustedRootCertificate", true) != 0)
                    type = "Certificate";

                X509Certificate2 cert = null;
                // A PSObject is unwrapped; a base object that is not an X509Certificate2 throws
                // InvalidCastException, as does a plain X509Certificate at the next cast. Any
                // other value leaves cert null.
                if (newItem is PSObject)
                {
                    cert = (X509Certificate2)((PSObject)newItem).BaseObject;
                }
                else if (newItem is X509Certificate)
                {
                    cert = (X509Certificate2)newItem;
                }
                if (cert == null)
                    throw new PSArgumentException("Only X509 Certificates can be created in this container");

                IManagedReference tlsService = conn.NewReference("SELECT * FROM AMT_PublicKeyManagementService");
                // Trusted root certificates are added without a private key; every other type
                // first sends the certificate's private key, if one can be encoded, because the
                // device takes such a certificate only when its key pair is already stored.
                if (String.Compare(type, "TrustedRootCertificate", true) != 0)
                {
                    AddCertificateKey(cert, tlsService);
                }
                // allowDuplicate is false, so uploading a certificate already stored throws
                // "Duplicate Certificate"; a key sent just before is not removed here.
                IManagedReference certref = AddCertificate(cert, type, tlsService, false);
                // The added certificate is read back to get the InstanceID the device assigned and
                // the trusted-root flag the device reports.
                IManagedInstance addedCert = certref.Get();

                bool trusted = Boolean.Parse(addedCert.GetProperty("TrustedRootCertficate").ToString());
                string instanceId = addedCert.GetProperty("InstanceID").ToString();

                DeviceCertificate entry = new DeviceCertificate(cert, instanceId, trusted);

                CertificateDriveItem item = new CertificateDriveItem(entry, this);
                // Added to this container's children so the new item shows without listing again.
                AddChildItem(item);
                return item;
            }

            /// <summary>
            /// Decodes each stored certificate and compares thumbprints ignoring case, so "ab12"
            /// matches "AB12". Scanning continues after a match, so the last match is returned, and
            /// null when none matches.
            /// </summary>
            public static IManagedReference FindCertificate(string thumbprint, IWsmanConnection conn)
            {
                IManagedReference ret = null;
                var certs = conn.ExecQuery("SELECT * FROM AMT_PublicKeyCertificate");
                foreach (IWsmanItem item in certs)
                {
                    X509Certificate2 itemCert = new X509Certificate2(Convert.FromBase64String(item.Object.GetProperty("X509Certificate").ToString()));
                    if (String.Compare(itemCert.Thumbprint, thumbprint, true) == 0)
                    {
                        ret = conn.NewReference(item.Object.ResourceUri);
                        ret.AddSelector("InstanceID", item.Object.GetProperty("InstanceID").ToString());
                    }
                }
                return ret;
            }

            /// <summary>
            /// Builds a reference keyed by both context selectors. With several contexts the last
            /// one read wins; null means no context exists, which ServerCertificate.SetItem relies
            /// on.
            /// </summary>
            public static IManagedReference FindTlsCredential(IWsmanConnection conn)
            {
                IManagedReference cert = null;
                var creds = conn.ExecQuery("SELECT * FROM AMT_TLSCredentialContext");
                foreach (IWsmanItem item in creds)
                {
                    cert = conn.NewReference("AMT_TLSCredentialContext");
                    cert.AddSelector("ElementProvidingContext", item.Object.GetProperty("ElementProvidingContext").Ref);
                    cert.AddSelector("ElementInContext", item.Object.GetProperty("ElementInContext").Ref);
                }
                return cert;
            }

            /// <summary>
            /// Same search as the thumbprint overload, with the thumbprint taken from cert;
            /// AddCertificate calls it to resolve a duplicate.
            /// </summary>
            public static IManagedReference FindCertificate(X509Certificate2 cert, IWsmanConnection conn)
            {
                IManagedReference ret = null;
                var certs = conn.ExecQuery("SELECT * FROM AMT_PublicKeyCertificate");
                foreach (IWsmanItem item in certs)
                {
                    X509Certificate2 itemCert = new X509Certificate2(Convert.FromBase64String(item.Object.GetProperty("X509Certificate").ToString()));
                    if (String.Compare(itemCert.Thumbprint, cert.Thumbprint, true) == 0)
                    {
                        ret = conn.NewReference(item.Object.ResourceUri);
                        ret.AddSelector("InstanceID", item.Object.GetProperty("InstanceID").ToString());
                    }
                }
                return ret;
            }

            public static IManagedReference AddCertificate(X509Certificate2 cert, string type,
                IManagedReference refToService, bool allowDuplicate)
            {
                IManagedReference ret = null;
                IManagedInstance input = null;
                // The type is matched ignoring case: "TrustedRootCertificate" calls
                // AddTrustedRootCertificate, and every other type calls AddCertificate.
                if (String.Compare(type, "trustedrootcertificate", true) == 0)
                {
                    input = refToService.CreateMethodInput("AddTrustedRootCertificate");
                }
                else
                {
                    input = refToService.CreateMethodInput("AddCertificate");
                }
                // Only the certificate's raw DER bytes are sent, base64-encoded; no private key
                // goes with them.
                input.SetProperty("CertificateBlob", Convert.ToBase64String(cert.RawData));
                var output = refToService.InvokeMethod(input);
                // ReturnValue is compared as text. "0" yields the CreatedCertificate reference,
                // known codes throw through AmtException.ThrowInvokeError with their message, and
                // any other code throws WsmanInvokeException with the raw value, for example "AMT
                // error 5".
                switch (output.GetProperty("ReturnValue").ToString())
                {
                    case "0":
                        ret = output.GetProperty("CreatedCertificate").Ref;
                        break;
                    case "1":
                        AmtException.ThrowInvokeError(output, "Internal Error");
                        break;
                    case "16":
                        AmtException.ThrowInvokeError(output, "Not Permitted");
                        break;
                    case "23":
                        AmtException.ThrowInvokeError(output, "Certificate Max Limit Reached");
                        break;
                    case "38":
                        AmtException.ThrowInvokeError(output, "Flash write limit reached");
                        break;
                    case "2058":
                        // When duplicates are allowed, the existing certificate is looked up by
                        // thumbprint instead; that search can return null.
                        if (allowDuplicate)
                        {
                            ret = FindCertificate(cert, refToService.Connection);
                        }
                        else
                        {
                            AmtException.ThrowInvokeError(output, "Duplicate Certificate");
                        }
                        break;
                    case "2063":
                        AmtException.ThrowInvokeError(output, "Invalid Certificate");
                        break;
                    default:
                        throw new WsmanInvokeException("AMT error " + output.GetProperty("ReturnValue"));
                }
                return ret;
            }

            public static void AddCertificateKey(X509Certificate2 cert, IManagedReference refToService)
            {
                byte[] keyBlob = null;
                // Only RSA keys can be encoded here; a certificate with no private key, or with
                // another key type, adds no key and raises no error.
                if (cert.HasPrivateKey && (cert.GetRSAPrivateKey() != null))
                {
                    // The RSA private key is encoded into the blob format that AddKey receives.
                    keyBlob = KeyFormatter.EncodeKey(cert.GetRSAPrivateKey(), true);
                }
                if (keyBlob != null)
                {
                    IManagedInstance input = refToService.CreateMethodInput("AddKey");
                    input.SetProperty("KeyBlob", Convert.ToBase64String(keyBlob));
                    IManagedInstance output = refToService.InvokeMethod(input);
                    // "2058" returns like "0", so a key the device already holds does not stop
                    // NewItem from going on to add the certificate.
                    switch (output.GetProperty("ReturnValue").ToString())
                    {
                        case "0":
                            break;
                        case "2058":
                            break;
                        case "1":
                            AmtException.ThrowInvokeError(output, "Internal Error");
                            break;
                        case "23":
                            AmtException.ThrowInvokeError(output, "Key Max Limit Reached");
                            break;
                        case "38":
                            AmtException.ThrowInvokeError(output, "Flash write limit reached");
                            break;
                        case "2062":
                            AmtException.ThrowInvokeError(output, "Invalid Key");
                            break;
                        default:
                            throw new WsmanInvokeException("AMT error " + output.GetProperty("ReturnValue"));
                    }
                }
            }
            public override Object GetReturnObject()
            {
                // Reports the container as a name and value pair for pipeline output.
                return new NameValuePairItem(this.Name, this.Value);
            }

        }
    }
}
