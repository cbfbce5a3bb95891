// Stand-in device: the methods of AMT_WiFiPortConfigurationService. A profile is stored as a
// CIM_WiFiEndpointSettings and, for 802.1x, a CIM_IEEE8021xSettings of the same InstanceID.
using System.Collections.Generic;

namespace Intel.Management.Wsman
{
    /// <summary>
    /// AddWiFiSettings and UpdateWiFiSettings. Answers 1 for an authentication method the
    /// endpoint capabilities don't list, 3 for a PSK method with neither PSKValue nor
    /// PSKPassPhrase, 4 for an endpoint or settings reference that finds nothing, 2058 for a
    /// profile name another profile has.
    /// </summary>
    internal class WiFiPortConfigurationService : DeviceService
    {
        private const string SettingsClass = "CIM_WiFiEndpointSettings";

        public WiFiPortConfigurationService(Device device) : base(device) { }

        public override string ClassName
        {
            get { return "AMT_WiFiPortConfigurationService"; }
        }

        public override string Invoke(string method, CimInstance target, CimInstance input, CimInstance output)
        {
            bool add = method == "AddWiFiSettings";
            if (!add && method != "UpdateWiFiSettings")
                throw new WsmanInvokeException(method + " is not supported");
            ManagedReference reference = (ManagedReference)input.Get(add ? "WiFiEndpoint" : "WiFiEndpointSettings");
            CimInstance existing = reference.Resolve();
            CimInstance settings = ((CimInstance)input.Get("WiFiEndpointSettingsInput")).Copy();
            string auth = settings.Text("AuthenticationMethod");
            CimInstance caps = _device.Find("CIM_WiFiEndpointCapabilities", "InstanceID", "Intel(r) AMT:WiFi Endpoint Capabilities");
            CimInstance named = _device.Find(SettingsClass, "ElementName", settings.Text("ElementName"));
            if (existing == null) return "4";
            if (!((List<object>)caps.Get("SupportedAuthenticationMethods")).Contains(auth)) return "1";
            if ((auth == "4" || auth == "6") && settings.Get("PSKValue") == null && settings.Get("PSKPassPhrase") == null) return "3";
            if (named != null && named != existing) return "2058";

            string id = add ? "Intel(r) AMT:WiFi Endpoint Settings " + settings.Text("ElementName") : existing.Text("InstanceID");
            settings.Set("InstanceID", id);
            if (add)
            {
                _device.Create(settings);
                reference = NewReference(SettingsClass, "InstanceID", id);
            }
            else
            {
                // The old 802.1x settings go; the input's, if any, take their place below.
                existing.Replace(settings);
                Deleted(existing);
            }
            CimInstance ieee = input.Get("IEEE8021xSettingsInput") as CimInstance;
            if (ieee != null)
            {
                ieee = ieee.Copy();
                ieee.Set("InstanceID", id);
                ieee.Set("ClientCredential", input.Get("ClientCredential"));
                ieee.Set("CACredential", input.Get("CACredential"));
                _device.Create(ieee);
            }
            output.Set("WiFiEndpointSettings", reference);
            return "0";
        }

        /// <summary>
        /// Deleting a profile's settings deletes its 802.1x settings.
        /// </summary>
        public override void Deleted(CimInstance instance)
        {
            CimInstance ieee = _device.Find("CIM_IEEE8021xSettings", "InstanceID", instance.Text("InstanceID"));
            if (instance.ClassName == SettingsClass && ieee != null) _device.Delete(ieee);
        }
    }
}
