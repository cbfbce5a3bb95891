using System.Collections.Generic;

namespace Intel.Management.PSModule.Amt
{
    /// <summary>
    /// CIM_WiFiEndpointSettings BSSType codes.
    /// </summary>
    public enum BssType : int { Unknown = 0, Independent = 2, Infrastructure = 3 };

    /// <summary>
    /// A WiFi profile as a user builds it: the endpoint settings, the WPA key and the 802.1x
    /// settings. Methods and protocols are display names from the tables below.
    /// </summary>
    public class WirelessProfile
    {
        #region Code tables
        /// <summary>
        /// CIM_WiFiEndpointSettings AuthenticationMethod codes.
        /// </summary>
        public static IDictionary<string, string> SupportedAuthenticationMethods = new Dictionary<string, string>
        {
            { "1", "Other" }, { "2", "Open System" }, { "3", "Shared Key" }, { "4", "WPA PSK" },
            { "5", "WPA IEEE 802.1x" }, { "6", "WPA2 PSK" }, { "7", "WPA2 IEEE 802.1x" }
        };

        /// <summary>
        /// CIM_WiFiEndpointSettings EncryptionMethod codes.
        /// </summary>
        public static IDictionary<string, string> SupportedEncryptionMethods = new Dictionary<string, string>
        {
            { "1", "Other" }, { "2", "WEP" }, { "3", "TKIP" }, { "4", "CCMP" }, { "5", "None" }
        };
        #endregion

        private WPASettings _wpa = new WPASettings();
        private IEEESettings _ieee = new IEEESettings();

        public string InstanceID { get; set; }
        public string Name { get; set; }
        public string SSID { get; set; }
        public string AuthenticationMethod { get; set; }
        public string EncryptionMethod { get; set; }
        public int Priority { get; set; }

        /// <summary>
        /// Profiles are always sent as infrastructure networks.
        /// </summary>
        public BssType BssType
        {
            get { return BssType.Infrastructure; }
        }

        public WPASettings WPA
        {
            get { return _wpa; }
        }

        public IEEESettings IEEE
        {
            get { return _ieee; }
        }

        /// <summary>
        /// The pre-shared key of a WPA PSK method: the raw key or a passphrase.
        /// </summary>
        public class WPASettings
        {
            public byte[] PSK { get; set; }
            public string PassPhrase { get; set; }
        }

        /// <summary>
        /// The 802.1x settings of a WPA IEEE 802.1x method.
        /// </summary>
        public class IEEESettings
        {
            #region Code tables
            /// <summary>
            /// CIM_IEEE8021xSettings AuthenticationProtocol codes, named after the
            /// AuthenticationProtocol enum.
            /// </summary>
            public static IDictionary<string, string> SupportedAuthenticationProtocols = new Dictionary<string, string>
            {
                { "0", "TLS" }, { "1", "TTLS_MSCHAPv2" }, { "2", "PEAP_MSCHAPv2" }, { "3", "EAP_GTC" },
                { "4", "EAPFAST_MSCHAPv2" }, { "5", "EAPFAST_GTC" }, { "6", "EAPFAST_TLS" }
            };

            /// <summary>
            /// CIM_IEEE8021xSettings ServerCertificateNameComparison codes.
            /// </summary>
            public static IDictionary<string, string> SupportedCertificateComparisonMethods = new Dictionary<string, string>
            {
                { "1", "Other" }, { "2", "FullName" }, { "3", "DomainSuffix" }
            };
            #endregion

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
    }
}
