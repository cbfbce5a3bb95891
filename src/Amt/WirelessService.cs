/*
 * Presents the AMT wireless configuration as a drive tree: a fixed "Wireless" node holds
 * Endpoints, Ports and Settings. The Settings and WifiPort nodes read WS-Management instances
 * through the root AmtRootService connection and turn numeric codes into display names using the
 * ValueList and WirelessProfile tables. Endpoint passes a reference to the WiFi endpoint down to
 * Profiles, which lists saved profiles by pairing endpoint settings with 802.1x settings that
 * share an InstanceID. Creating or setting a profile goes through Profiles.SaveProfile, which
 * calls AddWiFiSettings or UpdateWiFiSettings on the port configuration service. Removing a
 * profile deletes its settings instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Management.Wsman;
using System.Management.Automation;

namespace Intel.Management.PSModule.Amt
{
    /// <summary>
    /// Root of the wireless subtree, named "Wireless". It makes no remote calls itself; its
    /// children are built again on each listing.
    /// </summary>
    class WirelessService : DriveContainer
    {

        public WirelessService(DriveItem parent)
            : base("Wireless", parent)
        {
        }        

        public override void GetChildItems(ChildWriter writer)
        {
            // Children are added in a fixed order: Endpoints, then Ports, then Settings.
            writer.Add(new Endpoints(this));
            writer.Add(new Ports(this));
            writer.Add(new Settings(this));
        }

        public override object GetReturnObject()
        {
            return new NameValuePairItem(Name, Value);
        }

        /// <summary>
        /// Shows settings of the single WiFi port configuration service instance, fetched anew on
        /// each listing.
        /// </summary>
        private class Settings : SettingsContainer
        {
            public Settings(DriveItem parent)
                : base("Settings", parent)
            {
            }
            public override void GetChildItems(ChildWriter writer)
            {
                // The cast throws InvalidCastException if the tree's root is not an
                // AmtRootService; every node in this file gets its connection this way.
                AmtRootService root = (AmtRootService)GetRoot();
                IWsmanConnection connection = root.Connection;



                // The fields assigned here are inherited from SettingsContainer, and each listing
                // overwrites them with the newly fetched service instance.
                _refToSettings = connection.NewReference("AMT_WiFiPortConfigurationService");
                _refToSettings.AddSelector("Name", "Intel(r) AMT WiFi Port Configuration Service");

                _settingsObj = _refToSettings.Get();
                
                // Each entry is added only when the instance has the property, so a device lacking
                // a setting simply shows fewer children.
                if (HasSetting("localProfileSynchronizationEnabled"))
                {
                    writer.Add(new ValueMapSetting("localProfileSynchronizationEnabled",
                        ValueList.LocalProfileSynchronizationEnabled, this));
                }

                if (HasSetting("LastConnectedSsidUnderMeControl"))
                {
                    // The raw property text is shown as is, with no value-map lookup.
                    writer.Add(new DriveEntry("LastConnectedSsidUnderMeControl", 
                        _settingsObj.GetProperty("LastConnectedSsidUnderMeControl").ToString(), this));
                }
                
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }

        }

        /// <summary>
        /// Holds one fixed endpoint child and makes no remote query to list it.
        /// </summary>
        private class Endpoints : DriveContainer
        {
            public Endpoints(DriveItem parent)
                : base("Endpoints", parent)
            {
            }
            public override void GetChildItems(ChildWriter writer)
            {
                // This name is only used for display: Endpoint always selects the device instance
                // by the literal "WiFi Endpoint 0", whatever name it is given.
                writer.Add(new Endpoint("WiFi Endpoint 0",this));
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        private class Endpoint : DriveContainer
        {
            /// <summary>
            /// This object handles the pass through to the Profiles container for the selected WiFi endpoint.
            /// </summary>
            /// <param name="name">Name of the endpoint object.</param>
            /// <param name="parent">Parent of this object.</param>
            public Endpoint(string name, DriveItem parent)
                : base(name, parent)
            {
            }
            public override void GetChildItems(ChildWriter writer)
            {
                AmtRootService root = (AmtRootService)GetRoot();
                // The reference is built but not fetched. Profiles keeps it and sends it as the
                // WiFiEndpoint argument when it creates a new profile.
                IManagedReference endpointRef = root.Connection.NewReference("CIM_WiFiEndpoint");
                endpointRef.AddSelector("Name", "WiFi Endpoint 0");

                // Profiles is the only child of an endpoint.
                writer.Add(new Profiles(endpointRef, this));
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        /// <summary>
        /// Holds one fixed port child.
        /// </summary>
        private class Ports : DriveContainer
        {
            public Ports(DriveItem parent)
                : base("Ports", parent)
            {
            }
            public override void GetChildItems(ChildWriter writer)
            {
                // This name becomes the DeviceID selector in WifiPort.GetChildItems, so it must
                // match the port's DeviceID on the device.
                writer.Add(new WifiPort("WiFi Port 0", this));
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        private class WifiPort : SettingsContainer
        {
            /// <summary>
            /// The port object for Wifi on AMT
            /// </summary>
            /// <param name="name">Name of the port</param>
            /// <param name="parent">Parent of this object</param>
            public WifiPort(string name, DriveItem parent)
                : base(name, parent)
            {
            }
            /// <summary>
            /// Reads four instances one after another: the port, the port capabilities, the
            /// endpoint capabilities and the 802.1x capabilities. They all share the inherited
            /// reference and instance fields, so each Get replaces the previous instance, and each
            /// property read uses only the most recent one.
            /// </summary>
            public override void GetChildItems(ChildWriter writer)
            {
                AmtRootService root = (AmtRootService)GetRoot();
                IWsmanConnection wsmanConnection = root.Connection;

                _refToSettings = wsmanConnection.NewReference("CIM_WiFiPort");
                _refToSettings.AddSelector("DeviceID", _name);
                _settingsObj = _refToSettings.Get();

                if (HasSetting("LinkTechnology"))
                {
                    // ValueMap.Create pairs the raw code with its table, so the entry shows the
                    // mapped form and not the bare number.
                    writer.Add(new DriveEntry("LinkTechnology",
                        ValueMap.Create(_settingsObj.GetProperty("LinkTechnology").ToString(), ValueList.LinkTechnology), this));
                }

                if (HasSetting("PortType"))
                {
                    writer.Add(new DriveEntry("PortType",
                        ValueMap.Create(_settingsObj.GetProperty("PortType").ToString(), ValueList.PortType), this));
                }

                if (HasSetting("PermanentAddress"))
                {
                    writer.Add(new DriveEntry("PermanentAddress",
                        _settingsObj.GetProperty("PermanentAddress").ToString(), this));
                }

                // From here on, port properties can no longer be read, because _settingsObj now
                // holds the capabilities instance.
                _refToSettings = wsmanConnection.NewReference("CIM_WiFiPortCapabilities");
                _refToSettings.AddSelector("InstanceID", "Intel(r) AMT:WiFi Port 0 Capabilities");
                _settingsObj = _refToSettings.Get();

                // One list is reused for all four multi-valued entries. It is cleared before each
                // reuse so that names do not carry over into the next entry.
                List<string> strValues = new List<string>();

                IDictionary<string, string> valueList = ValueList.PortType;
                foreach (IWsmanItem item in _settingsObj.GetProperty("SupportedPortTypes"))
                {
                    string displayName;
                    // Codes with no entry in the table are dropped without notice. For example, if
                    // the device reports three codes and one is not in the table, the entry shows
                    // two names.
                    if (valueList.TryGetValue(item.ToString(), out displayName))
                    {
                        strValues.Add(displayName);
                    }
                }

                // Unlike the single-valued entries, this one is added even when nothing matched,
                // and then shows an empty array.
                writer.Add(new DriveEntry("SupportedPortTypes", strValues.ToArray(), this));

                _refToSettings = wsmanConnection.NewReference("CIM_WiFiEndpointCapabilities");
                _refToSettings.AddSelector("InstanceID", "Intel(r) AMT:WiFi Endpoint Capabilities");
                _settingsObj = _refToSettings.Get();

                if (HasSetting("ElementNameEditSupported"))
                {
                    // Boolean.Parse accepts only "True" or "False", in any letter case, and throws
                    // FormatException on any other text.
                    writer.Add(new DriveEntry("ElementNameEditSupported",
                        Boolean.Parse(_settingsObj.GetProperty("ElementNameEditSupported").ToString()), this));
                }

                strValues.Clear();
                // The authentication and encryption method tables come from WirelessProfile, the
                // same tables SaveProfile and LoadProfile use to convert profile strings.
                valueList = WirelessProfile.SupportedAuthenticationMethods;

                foreach (IWsmanItem item in _settingsObj.GetProperty("SupportedAuthenticationMethods"))
                {
                    string displayName;
                    if (valueList.TryGetValue(item.ToString(), out displayName))
                    {
                        strValues.Add(displayName);
                    }
                }
                writer.Add(new DriveEntry("SupportedAuthenticationMethods",
                    strValues.ToArray(), this));

                strValues.Clear();
                valueList = WirelessProfile.SupportedEncryptionMethods;
                foreach (IWsmanItem item in _settingsObj.GetProperty("SupportedEncryptionMethods"))
                {
                    string displayName;
                    if (valueList.TryGetValue(item.ToString(), out displayName))
                    {
                        strValues.Add(displayName);
                    }
                }
                writer.Add(new DriveEntry("SupportedEncryptionMethods",
                    strValues.ToArray(), this));

                // This fourth Get replaces the endpoint capabilities, so the remaining reads use
                // the 802.1x capabilities instance.
                _refToSettings = wsmanConnection.NewReference("CIM_IEEE8021xCapabilities");
                _refToSettings.AddSelector("InstanceID", "Intel(r) AMT:IEEE 802.1x Capabilities");
                _settingsObj = _refToSettings.Get();
                if (HasSetting("FastRoamingSupported"))
                {
                    writer.Add(new DriveEntry("FastRoamingSupported",
                        Boolean.Parse(_settingsObj.GetProperty("FastRoamingSupported").ToString()), this));

                }

                strValues.Clear();
                // Protocol names come from the nested IEEESettings table, the same one used when
                // saving and loading a profile's AuthenticationProtocol.
                valueList = WirelessProfile.IEEESettings.SupportedAuthenticationProtocols;
                foreach (IWsmanItem item in _settingsObj.GetProperty("SupportedAuthenticationProtocols"))
                {
                    string displayName;
                    if (valueList.TryGetValue(item.ToString(), out displayName))
                    {
                        strValues.Add(displayName);
                    }
                }
                writer.Add(new DriveEntry("SupportedAuthenticationProtocols",
                    strValues.ToArray(), this));

            }
        }

        /// <summary>
        /// Lists, creates and updates WiFi profiles for one endpoint.
        /// </summary>
        private class Profiles : DriveContainer
        {
            /// <summary>
            /// Reference to the WiFi endpoint given by Endpoint. It is used only when a new profile
            /// is created.
            /// </summary>
            private IManagedReference _endPointRef;

            /// <summary>
            /// The profiles container object that handles the WiFi profiles (write,delete,edit)
            /// </summary>
            /// <param name="endpointRef">This is a reference to the wifi endpoint on AMT</param>
            /// <param name="parent">the parent object</param>
            public Profiles(IManagedReference endpointRef, DriveItem parent)
                : base("Profiles", parent)
            {
                _endPointRef = endpointRef;
            }
            /// <summary>
            /// Builds profiles by pairing each endpoint settings instance with the 802.1x instance
            /// that has the same InstanceID. SaveProfile gives both instances the profile name as
            /// their InstanceID, so profiles created here pair up. An 802.1x instance with no
            /// matching endpoint settings is never shown.
            /// </summary>
            public override void GetChildItems(ChildWriter writer)
            {
                AmtRootService root = (AmtRootService)GetRoot();
                IWsmanConnection connection = root.Connection;

                Dictionary<string, IManagedInstance> settingInstances = new Dictionary<string, IManagedInstance>();
                Dictionary<string, IManagedInstance> ieeeInstances = new Dictionary<string, IManagedInstance>();

                foreach (IWsmanItem obj in connection.ExecQuery("SELECT * FROM CIM_WiFiEndpointSettings"))
                {
                    // Dictionary.Add throws ArgumentException if two instances report the same
                    // InstanceID, which aborts the whole listing.
                    settingInstances.Add(obj.Object.GetProperty("InstanceID").ToString(), obj.Object);
                }
                foreach (IWsmanItem obj in connection.ExecQuery("SELECT * FROM CIM_IEEE8021xSettings"))
                {
                    ieeeInstances.Add(obj.Object.GetProperty("InstanceID").ToString(), obj.Object);
                }

                foreach (KeyValuePair<string, IManagedInstance> entry in settingInstances)
                {
                    IManagedInstance settingsObject = entry.Value;
                    IManagedInstance ieeeObj = null;
                    // A profile with no matching 802.1x instance gets null here, and LoadProfile
                    // then leaves its IEEE fields unset.
                    if (ieeeInstances.ContainsKey(entry.Key))
                    {
                        ieeeObj = ieeeInstances[entry.Key];
                    }

                    WirelessProfile profile = LoadProfile(settingsObject, ieeeObj);
                    writer.Add(new Profile(profile, this));
                }
            }

            /// <summary>
            /// The name and type arguments are ignored: the child's name is the profile's Name.
            /// Input that is not a WirelessProfile is rejected before any remote call. Because
            /// SaveProfile runs before AddChildItem, a failed save does not add a child. A
            /// successful save also writes the device-assigned InstanceID into the profile object.
            /// </summary>
            public override DriveItem NewItem(string name, string type, object newItem, DriveProvider provider)
            {
                Profile newProfile = null;
                object obj = AmtDriveInfo.GetBaseObject(newItem);
                if (obj is WirelessProfile)
                {
                    WirelessProfile baseObj = (WirelessProfile)obj;
                    SaveProfile(baseObj, true);
                    newProfile = new Profile(baseObj, this);
                }
                else
                {
                    throw new PSArgumentException();
                }
                AddChildItem(newProfile);
                return newProfile;
            }

            /// <summary>
            /// With createNew true, this calls AddWiFiSettings on the endpoint reference. With
            /// createNew false, it calls UpdateWiFiSettings on the settings instance whose
            /// InstanceID is profile.InstanceID, so an update needs that ID to be set. It builds
            /// the endpoint settings, adds 802.1x settings and credential references for some
            /// authentication codes, then checks ReturnValue.
            /// </summary>
            public void SaveProfile(WirelessProfile profile, bool createNew)
            {
                AmtRootService root = (AmtRootService)GetRoot();
                IWsmanConnection connection = root.Connection;

                IManagedReference refToSettings = connection.NewReference("AMT_WiFiPortConfigurationService");
                refToSettings.AddSelector("Name", "Intel(r) AMT WiFi Port Configuration Service");

                IManagedInstance settings = null;
                if (createNew)
                {
                    settings = refToSettings.CreateMethodInput("AddWiFiSettings");
                    settings.SetProperty("WiFiEndpoint", _endPointRef);
                }
                else
                {
                    IManagedReference profileRef = connection.NewReference("CIM_WiFiEndpointSettings");
                    profileRef.AddSelector("InstanceID", profile.InstanceID);

                    settings = refToSettings.CreateMethodInput("UpdateWiFiSettings");
                    settings.SetProperty("WiFiEndpointSettings", profileRef);
                }

                IManagedInstance ieeeSettings = null;
                IManagedInstance baseSetting = connection.NewInstance("CIM_WiFiEndpointSettings");
                IManagedReference clientCredentialRef = null;
                IManagedReference caCredentialRef = null;
                

                // ElementName and InstanceID both take the profile name, and LoadProfile reads the
                // name back from ElementName.
                baseSetting.SetProperty("ElementName", profile.Name);
                baseSetting.SetProperty("InstanceID", profile.Name);
                // Priority is sent as decimal text, and BssType as the integer code of its enum
                // value.
                baseSetting.SetProperty("Priority", profile.Priority.ToString());
                baseSetting.SetProperty("SSID", profile.SSID);
                baseSetting.SetProperty("BSSType", ((int)profile.BssType).ToString());

                // The codes passed to Create only seed the maps. The values sent are those looked
                // up from the profile's strings on the next two lines.
                ValueMap encryptionValue = ValueMap.Create("5", WirelessProfile.SupportedEncryptionMethods);
                ValueMap authValue = ValueMap.Create("1", WirelessProfile.SupportedAuthenticationMethods);

                encryptionValue.Value = encryptionValue.GetValueFromString(profile.EncryptionMethod);
                authValue.Value = authValue.GetValueFromString(profile.AuthenticationMethod);

                baseSetting.SetProperty("EncryptionMethod", encryptionValue.Value);
                baseSetting.SetProperty("AuthenticationMethod", authValue.Value);

                // Codes 4 and 6 are the authentication codes for which the profile's WPA key and
                // passphrase are sent. Both can be sent in the same call.
                if (authValue.Value.Equals("4") || authValue.Value.Equals("6"))
                {
                    // An empty key array is skipped just like a null one. Otherwise the bytes go
                    // out as Base64 text.
                    if (profile.WPA.PSK != null && profile.WPA.PSK.Length != 0)
                    {
                        baseSetting.SetProperty("PSKValue", Convert.ToBase64String(profile.WPA.PSK));
                    }
                    if (!String.IsNullOrEmpty(profile.WPA.PassPhrase))
                    {
                        baseSetting.SetProperty("PSKPassPhrase", profile.WPA.PassPhrase);
                    }
                }

                // Codes 5 and 7 are the ones that cause an 802.1x settings instance and credential
                // references to be sent.
                if (authValue.Value.Equals("5") || authValue.Value.Equals("7"))
                {
                    ieeeSettings = connection.NewInstance("CIM_IEEE8021xSettings");
                    // The 802.1x InstanceID also takes the profile name, so Profiles.GetChildItems
                    // can pair it with the endpoint settings.
                    ieeeSettings.SetProperty("InstanceID", profile.Name);
                    ieeeSettings.SetProperty("ElementName", profile.Name);

                    ValueMap authProtocolValue = ValueMap.Create("1",WirelessProfile.IEEESettings.SupportedAuthenticationProtocols);
                    authProtocolValue.Value = authProtocolValue.GetValueFromString(profile.IEEE.AuthenticationProtocol);
                    ieeeSettings.SetProperty("AuthenticationProtocol",
                       authProtocolValue.Value);

                    if (profile.IEEE.ClientCredential != null)
                    {
                        // These references are collected now but attached to the method input only
                        // later, and only together with the 802.1x settings.
                        clientCredentialRef = TLSService.GetCertificateRef(profile.IEEE.ClientCredential, connection);
                    }
                    if (profile.IEEE.CACredential != null)
                    {
                        caCredentialRef = TLSService.GetCertificateRef(profile.IEEE.CACredential, connection);
                    }

                    // From here on, each optional 802.1x field is sent only when it is not null.
                    // Unlike the WPA branch, an empty but non-null value is still sent.
                    if (profile.IEEE.ServerCertificateName != null)
                    {
                        ieeeSettings.SetProperty("ServerCertificateName",
                            profile.IEEE.ServerCertificateName);
                    }
                    if (profile.IEEE.ServerCertificateNameComparison != null)
                    {
                        // Loading maps this field back through
                        // ValueList.CertificateNameComparison, so a value can only round-trip if
                        // that table and SupportedCertificateComparisonMethods agree on the code.
                        ValueMap serverCertValue = ValueMap.Create("1", WirelessProfile.IEEESettings.SupportedCertificateComparisonMethods);
                        serverCertValue.Value = serverCertValue.GetValueFromString(profile.IEEE.ServerCertificateNameComparison);

                        ieeeSettings.SetProperty("ServerCertificateNameComparison",
                            serverCertValue.Value);
                    }
                    if (profile.IEEE.Username != null)
                    {
                        ieeeSettings.SetProperty("Username", profile.IEEE.Username);
                    }
                    if (profile.IEEE.Password != null)
                    {
                        ieeeSettings.SetProperty("Password", profile.IEEE.Password);
                    }
                    if (profile.IEEE.Domain != null)
                    {
                        ieeeSettings.SetProperty("Domain", profile.IEEE.Domain);
                    }
                    if (profile.IEEE.RoamingIdentity != null)
                    {
                        ieeeSettings.SetProperty("RoamingIdentity", profile.IEEE.RoamingIdentity);
                    }
                    if (profile.IEEE.ProtectedAccessCredential != null)
                    {
                        // Byte arrays are sent as Base64 text, as the WPA key is.
                        ieeeSettings.SetProperty("ProtectedAccessCredential",
                            Convert.ToBase64String(profile.IEEE.ProtectedAccessCredential));
                    }
                    if (profile.IEEE.PACPassword != null)
                    {
                        ieeeSettings.SetProperty("PACPassword", profile.IEEE.PACPassword);
                    }
                    if (profile.IEEE.PSK != null)
                    {
                        ieeeSettings.SetProperty("PSK", Convert.ToBase64String(profile.IEEE.PSK));
                    }

                }

                //set additions to upcoming method call
                settings.SetProperty("WiFiEndpointSettingsInput", baseSetting);

                // ieeeSettings is non-null only for authentication codes 5 and 7, so credentials
                // are never attached to other profiles.
                if (ieeeSettings != null)
                {
                    settings.SetProperty("IEEE8021xSettingsInput", ieeeSettings);
                    if (clientCredentialRef != null)
                    {
                        settings.SetProperty("ClientCredential", clientCredentialRef);
                    }
                    if (caCredentialRef != null)
                    {
                        settings.SetProperty("CACredential", caCredentialRef);
                    }
                }

                IManagedInstance endpointSettings = null;
                // The service reports its outcome in ReturnValue, which the switch below reads.
                IManagedInstance response = refToSettings.InvokeMethod(settings);

                switch (response.GetProperty("ReturnValue").ToString())
                {
                    case "0": //Success
                        // On success, the returned reference is fetched to learn the InstanceID
                        // the device assigned, and that ID is stored in the profile. Later Set and
                        // Remove calls select the instance by this ID.
                        endpointSettings = response.GetProperty("WiFiEndpointSettings").Ref.Get();
                        profile.InstanceID = endpointSettings.GetProperty("InstanceID").ToString();
                        break;
                    case "1":
                        // Codes 1 to 4 are passed to AmtException.ThrowInvokeError with a label
                        // each. Any other code is passed without a label.
                        AmtException.ThrowInvokeError(response, "Not Supported");
                        break;
                    case "2":
                        AmtException.ThrowInvokeError(response, "Failed");
                        break;
                    case "3":
                        AmtException.ThrowInvokeError(response, "Invalid Parameter");
                        break;
                    case "4":
                        AmtException.ThrowInvokeError(response, "Invalid Reference");
                        break;
                    default:
                        AmtException.ThrowInvokeError(response);
                        break;
                }
            }

            /// <summary>
            /// Builds a WirelessProfile from the fetched instances. Only ID, SSID, name, priority,
            /// authentication and encryption methods, and some 802.1x fields are read back.
            /// BssType, keys and passwords stay at the defaults of a new WirelessProfile.
            /// </summary>
            private WirelessProfile LoadProfile(IManagedInstance settingsObj, IManagedInstance ieeeSettings)
            {
                WirelessProfile profile = new WirelessProfile();

                profile.InstanceID = settingsObj.GetProperty("InstanceID").ToString();
                profile.SSID = settingsObj.GetProperty("SSID").ToString();
                profile.Name = settingsObj.GetProperty("ElementName").ToString();
                // Int32.Parse throws if Priority is missing or not a decimal integer.
                profile.Priority = Int32.Parse(settingsObj.GetProperty("Priority").ToString());

                ValueMap encryptionValue = ValueMap.Create("5", WirelessProfile.SupportedEncryptionMethods);
                ValueMap authValue = ValueMap.Create("1", WirelessProfile.SupportedAuthenticationMethods);

                profile.AuthenticationMethod =
                    authValue.GetStringFromValue(settingsObj.GetProperty("AuthenticationMethod").ToString());
                profile.EncryptionMethod =
                    encryptionValue.GetStringFromValue(settingsObj.GetProperty("EncryptionMethod").ToString());
                if (ieeeSettings != null)
                {
                    ValueMap authProtocolValue = ValueMap.Create("1", WirelessProfile.IEEESettings.SupportedAuthenticationProtocols);
                    profile.IEEE.AuthenticationProtocol =
                        authProtocolValue.GetStringFromValue(ieeeSettings.GetProperty("AuthenticationProtocol").ToString());

                    // The comparison method is read only when a server certificate name is
                    // present.
                    if (HasSetting(ieeeSettings, "ServerCertificateName"))
                    {
                        profile.IEEE.ServerCertificateName = ieeeSettings.GetProperty("ServerCertificateName").ToString();
                        ValueMap serverCertValue = ValueMap.Create("1", ValueList.CertificateNameComparison);
                        profile.IEEE.ServerCertificateNameComparison = serverCertValue.GetStringFromValue(
                            ieeeSettings.GetProperty("ServerCertificateNameComparison").ToString());
                    }
                    if (HasSetting(ieeeSettings, "RoamingIdentity"))
                    {
                        profile.IEEE.RoamingIdentity = ieeeSettings.GetProperty("RoamingIdentity").ToString();
                    }
                    if (HasSetting(ieeeSettings, "Username"))
                    {
                        profile.IEEE.Username = ieeeSettings.GetProperty("Username").ToString();
                    }
                    if (HasSetting(ieeeSettings, "Domain"))
                    {
                        profile.IEEE.Domain = ieeeSettings.GetProperty("Domain").ToString();
                    }
                }

                return profile;
            }

            /// <summary>
            /// Checks a given instance, unlike the inherited HasSetting that the settings
            /// containers call with a name only. It returns true when the property's value is not
            /// marked IsNull.
            /// </summary>
            private bool HasSetting(IManagedInstance inst, string name)
            {
                return !inst.GetProperty(name).IsNull;
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        /// <summary>
        /// Leaf node for one profile, named by the profile's Name, with the WirelessProfile held as
        /// its value.
        /// </summary>
        private class Profile : DriveItem 
        {
            /// <summary>
            /// This object handles the object items such as get, and save properties for one WiFi profile.
            /// </summary>
            /// <param name="profile">the profile object to work with (values)</param>
            /// <param name="parent">the parent object that this object belongs to</param>
            public Profile(WirelessProfile profile, Profiles parent)
                : base(profile.Name, parent)
            {
                _value = profile;
            }


            /// <param name="provider">The provider for this object</param>
            public override void RemoveItem(DriveProvider provider)
            {
                AmtRootService root = (AmtRootService)GetRoot();

                IWsmanConnection connection = root.Connection;
                WirelessProfile profile = _value as WirelessProfile;

                IManagedReference profileRef = connection.NewReference("CIM_WiFiEndpointSettings");
                // The 802.1x instance with the same InstanceID is not deleted here.
                profileRef.AddSelector("InstanceID", profile.InstanceID);

                profileRef.Delete();

                _parent.RemoveChildItem(this);
            }

            /// <summary>
            /// Updates through the parent's SaveProfile with createNew false. The instance that
            /// gets changed is chosen by the InstanceID of the object passed in, not by this node's
            /// stored profile. The stored profile is not replaced. Input that is not a
            /// WirelessProfile raises PSArgumentException.
            /// </summary>
            public override void SetItem(object values, DriveProvider provider)
            {
                object valueObj = AmtDriveInfo.GetBaseObject(values);
                if (valueObj is WirelessProfile)
                {
                    // The cast assumes the parent is a Profiles container, which the constructor's
                    // parameter type guarantees.
                    Profiles parent = _parent as Profiles;
                    parent.SaveProfile(valueObj as WirelessProfile, false);
                    return;
                }
                throw new PSArgumentException();
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }
    }
}
