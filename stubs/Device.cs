// Stand-in for a management controller: a plain in-memory store of CIM instances, one device per
// address, seeded from device.json, with the methods the module invokes doing their work on it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Intel.Management.Wsman
{
    /// <summary>
    /// One stored CIM instance: its class and properties. A value is a string, a List of values,
    /// a ManagedReference or an embedded CimInstance.
    /// </summary>
    internal class CimInstance
    {
        private string _className;
        private Dictionary<string, object> _properties;

        public CimInstance(string className)
        {
            _className = className;
            _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public string ClassName
        {
            get { return _className; }
        }

        public Dictionary<string, object> Properties
        {
            get { return _properties; }
        }

        public object Get(string name)
        {
            object value;
            _properties.TryGetValue(name, out value);
            return value;
        }

        /// <summary>
        /// The text of a property, or null when it is missing.
        /// </summary>
        public string Text(string name)
        {
            object value = Get(name);
            return value == null ? null : value.ToString();
        }

        public void Set(string name, object value)
        {
            if (value == null) _properties.Remove(name);
            else _properties[name] = value;
        }

        public void Add(string name, object value)
        {
            List<object> list = Get(name) as List<object>;
            if (list == null)
            {
                list = new List<object>();
                if (Get(name) != null) list.Add(Get(name));
                _properties[name] = list;
            }
            list.Add(value);
        }

        public void Replace(CimInstance other)
        {
            _properties = other.Copy()._properties;
        }

        public CimInstance Copy()
        {
            CimInstance copy = new CimInstance(_className);
            foreach (KeyValuePair<string, object> prop in _properties)
            {
                copy._properties[prop.Key] = CopyValue(prop.Value);
            }
            return copy;
        }

        private static object CopyValue(object value)
        {
            if (value is CimInstance) return ((CimInstance)value).Copy();
            if (value is List<object>) return ((List<object>)value).ConvertAll(CopyValue);
            return value;
        }
    }

    /// <summary>
    /// A service class of the device whose methods can be invoked.
    /// </summary>
    internal abstract class DeviceService
    {
        protected Device _device;

        protected DeviceService(Device device)
        {
            _device = device;
        }

        public abstract string ClassName { get; }

        /// <summary>
        /// Runs a method, filling output, and returns its ReturnValue.
        /// </summary>
        public abstract string Invoke(string method, CimInstance target, CimInstance input, CimInstance output);

        /// <summary>
        /// Told when an instance is deleted from the store.
        /// </summary>
        public virtual void Deleted(CimInstance instance)
        {
        }

        /// <summary>
        /// A reference to a stored instance, as a method's answer hands it out.
        /// </summary>
        protected ManagedReference NewReference(string className, string key, string value)
        {
            ManagedReference reference = new ManagedReference(className, new WsmanConnection(_device.Address, null, null));
            reference.AddSelector(key, value);
            return reference;
        }
    }

    internal class Device
    {
        private static Dictionary<string, Device> _devices = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        private static JsonDocument _seed;

        private string _address;
        private List<CimInstance> _instances;
        private List<DeviceService> _services;

        private Device()
        {
            _instances = new List<CimInstance>();
            foreach (JsonElement inst in Seed.RootElement.GetProperty("instances").EnumerateArray())
            {
                CimInstance cim = new CimInstance(inst.GetProperty("class").GetString());
                foreach (JsonProperty prop in inst.GetProperty("properties").EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        List<object> list = new List<object>();
                        foreach (JsonElement item in prop.Value.EnumerateArray()) list.Add(item.ToString());
                        cim.Set(prop.Name, list);
                    }
                    else
                    {
                        cim.Set(prop.Name, prop.Value.ToString());
                    }
                }
                _instances.Add(cim);
            }
            _services = new List<DeviceService>();
            _services.Add(new ThirdPartyDataStorageService(this));
            _services.Add(new PublicKeyManagementService(this));
            _services.Add(new WiFiPortConfigurationService(this));
            _services.Add(new HostBasedSetupService(this));
        }

        /// <summary>
        /// The seed data file, embedded in this assembly.
        /// </summary>
        public static JsonDocument Seed
        {
            get
            {
                if (_seed == null)
                {
                    using (Stream s = typeof(Device).Assembly.GetManifestResourceStream("device.json"))
                    {
                        _seed = JsonDocument.Parse(s);
                    }
                }
                return _seed;
            }
        }

        /// <summary>
        /// The device of an address, made on first use.
        /// </summary>
        public static Device Get(string address)
        {
            lock (_devices)
            {
                Device device;
                if (!_devices.TryGetValue(address ?? string.Empty, out device))
                {
                    device = new Device();
                    device._address = address;
                    _devices[address ?? string.Empty] = device;
                }
                return device;
            }
        }

        /// <summary>
        /// The class named by a class name, a resource URI or "SELECT * FROM class".
        /// </summary>
        public static string ClassOf(string text)
        {
            const string select = "SELECT * FROM ";
            if (text.StartsWith(select, StringComparison.OrdinalIgnoreCase))
                text = text.Substring(select.Length);
            return text.Substring(text.LastIndexOf('/') + 1).Trim();
        }

        public static string ResourceUriOf(string className)
        {
            if (className.StartsWith("AMT_")) return "http://intel.com/wbem/wscim/1/amt-schema/1/" + className;
            if (className.StartsWith("IPS_")) return "http://intel.com/wbem/wscim/1/ips-schema/1/" + className;
            return "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/" + className;
        }

        /// <summary>
        /// The address the device answers at; a service's output references connect to it.
        /// </summary>
        public string Address
        {
            get { return _address; }
        }

        public List<CimInstance> FindAll(string className)
        {
            lock (this)
            {
                return _instances.FindAll(i => string.Equals(i.ClassName, className, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The first stored instance of a class whose property has the given text, or null.
        /// </summary>
        public CimInstance Find(string className, string property, string value)
        {
            return FindAll(className).Find(i => string.Equals(i.Text(property), value));
        }

        public CimInstance Create(CimInstance instance)
        {
            lock (this)
            {
                _instances.Add(instance);
            }
            return instance;
        }

        public void Delete(CimInstance instance)
        {
            lock (this)
            {
                _instances.Remove(instance);
            }
            foreach (DeviceService service in _services) service.Deleted(instance);
        }

        public void Invoke(CimInstance target, string method, CimInstance input, CimInstance output)
        {
            DeviceService service = _services.Find(s => string.Equals(s.ClassName, target.ClassName, StringComparison.OrdinalIgnoreCase));
            if (service == null)
                throw new WsmanInvokeException(target.ClassName + " has no methods");
            string result;
            lock (this)
            {
                result = service.Invoke(method, target, input, output);
            }
            output.Set("ReturnValue", result);
        }
    }
}
