using System;
using System.Collections.Generic;

namespace Intel.Management.PSModule.Amt
{
    // PLACEHOLDER: to be written by the wireless work.
    public class WirelessProfile
    {
        public class WPASettings { public byte[] PSK { get; set; } public string PassPhrase { get; set; } }
        public class IEEESettings
        {
            public static IDictionary<string, string> SupportedAuthenticationProtocols = new Dictionary<string, string>();
            public static IDictionary<string, string> SupportedCertificateComparisonMethods = new Dictionary<string, string>();
            public string AuthenticationProtocol { get; set; }
            public string ServerCertificateName { get; set; }
            public string ServerCertificateNameComparison { get; set; }
            public string Username { get; set; }
            public string Domain { get; set; }
            public string RoamingIdentity { get; set; }
            public string Password { get; set; }
            public string PACPassword { get; set; }
            public DeviceCertificate ClientCredential { get; set; }
            public DeviceCertificate CACredential { get; set; }
            public byte[] ProtectedAccessCredential { get; set; }
            public byte[] PSK { get; set; }
        }
        public static IDictionary<string, string> SupportedAuthenticationMethods = new Dictionary<string, string>();
        public static IDictionary<string, string> SupportedEncryptionMethods = new Dictionary<string, string>();
        public string InstanceID { get; set; }
        public string Name { get; set; }
        public string SSID { get; set; }
        public string AuthenticationMethod { get; set; }
        public string EncryptionMethod { get; set; }
        public int Priority { get; set; }
        public int BssType { get { return 0; } }
        public WPASettings WPA { get; } = new WPASettings();
        public IEEESettings IEEE { get; } = new IEEESettings();
    }

    public static class ValueList
    {
        public static IDictionary<string, string> LocalProfileSynchronizationEnabled = new Dictionary<string, string>();
        public static IDictionary<string, string> LinkTechnology = new Dictionary<string, string>();
        public static IDictionary<string, string> PortType = new Dictionary<string, string>();
        public static IDictionary<string, string> CertificateNameComparison = new Dictionary<string, string>();
    }
}
