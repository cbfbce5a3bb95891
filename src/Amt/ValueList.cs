using System.Collections.Generic;

namespace Intel.Management.PSModule.Amt
{
    /// <summary>
    /// Code tables of the wireless port and settings: device codes to display names.
    /// </summary>
    public static class ValueList
    {
        /// <summary>
        /// AMT_WiFiPortConfigurationService localProfileSynchronizationEnabled codes.
        /// </summary>
        public static IDictionary<string, string> LocalProfileSynchronizationEnabled = new Dictionary<string, string>
        {
            { "0", "Local synchronization disabled" }, { "1", "Local user profile synchronization enabled" },
            { "3", "Unrestricted synchronization" }
        };

        /// <summary>
        /// CIM_NetworkPort LinkTechnology codes.
        /// </summary>
        public static IDictionary<string, string> LinkTechnology = new Dictionary<string, string>
        {
            { "0", "Unknown" }, { "1", "Other" }, { "2", "Ethernet" }, { "3", "IB" }, { "4", "FC" }, { "5", "FDDI" },
            { "6", "ATM" }, { "7", "Token Ring" }, { "8", "Frame Relay" }, { "9", "Infrared" }, { "10", "BlueTooth" },
            { "11", "Wireless LAN" }
        };

        /// <summary>
        /// CIM_WiFiPort PortType codes.
        /// </summary>
        public static IDictionary<string, string> PortType = new Dictionary<string, string>
        {
            { "0", "Unknown" }, { "1", "Other" }, { "70", "802.11a" }, { "71", "802.11b" }, { "72", "802.11g" },
            { "73", "802.11n" }
        };

        /// <summary>
        /// CIM_IEEE8021xSettings ServerCertificateNameComparison codes.
        /// </summary>
        public static IDictionary<string, string> CertificateNameComparison =
            WirelessProfile.IEEESettings.SupportedCertificateComparisonMethods;
    }
}
