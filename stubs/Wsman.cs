// Stand-in for the WS-Management client library the module talks through. The management
// controller behind it is not rebuilt: WsmanConnection talks to an in-memory stand-in device
// (see Device.cs), one per address, seeded from device.json.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Intel.Management.Wsman
{
    #region Interfaces
    /// <summary>
    /// A session with one device.
    /// </summary>
    public interface IWsmanConnection
    {
        /// <summary>
        /// Runs "SELECT * FROM class" and returns one item per instance.
        /// </summary>
        IEnumerable<IWsmanItem> ExecQuery(string query);

        /// <summary>
        /// A reference from a class name, a resource URI or "SELECT * FROM class".
        /// </summary>
        IManagedReference NewReference(string resourceUri);

        /// <summary>
        /// A new, empty instance of a class.
        /// </summary>
        IManagedInstance NewInstance(string resourceUri);
    }

    /// <summary>
    /// A class and the selectors that pick one of its instances.
    /// </summary>
    public interface IManagedReference
    {
        IWsmanConnection Connection { get; }
        void AddSelector(string name, string value);
        void AddSelector(string name, IManagedReference value);
        IManagedInstance Get();
        void Put(IManagedInstance instance);
        void Delete();
        IManagedInstance CreateMethodInput(string methodName);
        IManagedInstance InvokeMethod(IManagedInstance input);
    }

    /// <summary>
    /// An instance: class name and properties.
    /// </summary>
    public interface IManagedInstance
    {
        string ResourceUri { get; }
        IWsmanItem GetProperty(string name);

        /// <summary>
        /// Sets a text property; null removes it.
        /// </summary>
        void SetProperty(string name, string value);
        void SetProperty(string name, IManagedReference value);
        void SetProperty(string name, IManagedInstance value);

        /// <summary>
        /// Adds one more value to a property, making it an array.
        /// </summary>
        void AddProperty(string name, string value);
        IManagedReference Create();
    }

    /// <summary>
    /// A property value: text, an array of items, a reference or an embedded instance.
    /// </summary>
    public interface IWsmanItem : IEnumerable
    {
        bool IsNull { get; }
        IManagedReference Ref { get; }
        IManagedInstance Object { get; }
    }

    /// <summary>
    /// A device call that failed.
    /// </summary>
    public class WsmanInvokeException : Exception
    {
        public WsmanInvokeException(string message) : base(message) { }
    }
    #endregion

    #region Connection
    /// <summary>
    /// Connection to the stand-in device of an address.
    /// </summary>
    public class WsmanConnection : IWsmanConnection
    {
        private Device _device;
        private string _address;
        private string _username;
        private string _password;

        public WsmanConnection(string address, string username, string password)
        {
            _address = address;
            _username = username;
            _password = password;
            _device = Device.Get(address);
        }

        public string Address
        {
            get { return _address; }
        }

        public string Username
        {
            get { return _username; }
        }

        internal Device Device
        {
            get { return _device; }
        }

        public IEnumerable<IWsmanItem> ExecQuery(string query)
        {
            List<IWsmanItem> items = new List<IWsmanItem>();
            foreach (CimInstance inst in _device.FindAll(Device.ClassOf(query)))
            {
                items.Add(new WsmanItem(inst.Copy(), this));
            }
            return items;
        }

        public IManagedReference NewReference(string resourceUri)
        {
            return new ManagedReference(Device.ClassOf(resourceUri), this);
        }

        public IManagedInstance NewInstance(string resourceUri)
        {
            return new ManagedInstance(new CimInstance(Device.ClassOf(resourceUri)), this);
        }
    }
    #endregion

    #region Reference, instance and item
    internal class ManagedReference : IManagedReference
    {
        private WsmanConnection _conn;
        private string _className;
        private Dictionary<string, object> _selectors;

        public ManagedReference(string className, WsmanConnection conn)
        {
            _className = className;
            _conn = conn;
            _selectors = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public IWsmanConnection Connection
        {
            get { return _conn; }
        }

        public string ClassName
        {
            get { return _className; }
        }

        public void AddSelector(string name, string value)
        {
            _selectors[name] = value;
        }

        public void AddSelector(string name, IManagedReference value)
        {
            _selectors[name] = value;
        }

        /// <summary>
        /// The stored instance this reference picks, or null.
        /// </summary>
        public CimInstance Resolve()
        {
            foreach (CimInstance inst in _conn.Device.FindAll(_className))
            {
                bool match = true;
                foreach (KeyValuePair<string, object> sel in _selectors)
                {
                    object prop = inst.Get(sel.Key);
                    ManagedReference selRef = sel.Value as ManagedReference;
                    if (selRef != null)
                    {
                        ManagedReference propRef = prop as ManagedReference;
                        match = propRef != null && propRef.Resolve() != null && propRef.Resolve() == selRef.Resolve();
                    }
                    else
                    {
                        match = prop is string && string.Equals((string)prop, (string)sel.Value);
                    }
                    if (!match) break;
                }
                if (match) return inst;
            }
            return null;
        }

        private CimInstance Found()
        {
            CimInstance inst = Resolve();
            if (inst == null)
                throw new WsmanInvokeException("No instance of " + _className + " matches the selectors");
            return inst;
        }

        public IManagedInstance Get()
        {
            return new ManagedInstance(Found().Copy(), _conn);
        }

        public void Put(IManagedInstance instance)
        {
            lock (_conn.Device)
            {
                Found().Replace(((ManagedInstance)instance).Instance);
            }
        }

        public void Delete()
        {
            _conn.Device.Delete(Found());
        }

        public IManagedInstance CreateMethodInput(string methodName)
        {
            ManagedInstance input = new ManagedInstance(new CimInstance(_className), _conn);
            input.MethodName = methodName;
            return input;
        }

        public IManagedInstance InvokeMethod(IManagedInstance input)
        {
            ManagedInstance args = (ManagedInstance)input;
            CimInstance output = new CimInstance(_className);
            _conn.Device.Invoke(Found(), args.MethodName, args.Instance, output);
            return new ManagedInstance(output, _conn);
        }

        public override string ToString()
        {
            return _className;
        }
    }

    internal class ManagedInstance : IManagedInstance
    {
        private CimInstance _inst;
        private WsmanConnection _conn;

        public ManagedInstance(CimInstance inst, WsmanConnection conn)
        {
            _inst = inst;
            _conn = conn;
        }

        public CimInstance Instance
        {
            get { return _inst; }
        }

        public string MethodName { get; set; }

        public string ResourceUri
        {
            get { return Device.ResourceUriOf(_inst.ClassName); }
        }

        public IWsmanItem GetProperty(string name)
        {
            return new WsmanItem(_inst.Get(name), _conn);
        }

        public void SetProperty(string name, string value)
        {
            _inst.Set(name, value);
        }

        public void SetProperty(string name, IManagedReference value)
        {
            _inst.Set(name, value);
        }

        public void SetProperty(string name, IManagedInstance value)
        {
            _inst.Set(name, value == null ? null : ((ManagedInstance)value).Instance);
        }

        public void AddProperty(string name, string value)
        {
            _inst.Add(name, value);
        }

        public IManagedReference Create()
        {
            CimInstance stored = _conn.Device.Create(_inst.Copy());
            ManagedReference created = new ManagedReference(stored.ClassName, _conn);
            foreach (KeyValuePair<string, object> prop in stored.Properties)
            {
                if (prop.Value is string) created.AddSelector(prop.Key, (string)prop.Value);
                else if (prop.Value is ManagedReference) created.AddSelector(prop.Key, (ManagedReference)prop.Value);
            }
            return created;
        }
    }

    internal class WsmanItem : IWsmanItem
    {
        private object _value;
        private WsmanConnection _conn;

        public WsmanItem(object value, WsmanConnection conn)
        {
            _value = value;
            _conn = conn;
        }

        public bool IsNull
        {
            get { return _value == null; }
        }

        public IManagedReference Ref
        {
            get { return _value as ManagedReference; }
        }

        public IManagedInstance Object
        {
            get
            {
                CimInstance inst = _value as CimInstance;
                return inst == null ? null : new ManagedInstance(inst, _conn);
            }
        }

        public IEnumerator GetEnumerator()
        {
            List<IWsmanItem> items = new List<IWsmanItem>();
            if (_value is List<object>)
            {
                foreach (object v in (List<object>)_value) items.Add(new WsmanItem(v, _conn));
            }
            else if (_value != null)
            {
                items.Add(this);
            }
            return items.GetEnumerator();
        }

        public override string ToString()
        {
            List<object> list = _value as List<object>;
            if (list != null) return list.Count == 0 ? string.Empty : new WsmanItem(list[0], _conn).ToString();
            return _value == null ? string.Empty : _value.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj is string) return string.Equals(ToString(), (string)obj);
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
    #endregion
}
