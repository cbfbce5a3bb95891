// Stand-in device: the methods of AMT_ThirdPartyDataStorageService, written from the module's
// calls. Applications, sessions, blocks and locks live in this object, one per device.
using System;
using System.Collections.Generic;

namespace Intel.Management.Wsman
{
    /// <summary>
    /// Third-party data storage: applications register and get sessions, allocate blocks out of
    /// the service's Capacity, write and read their bytes, and lock them for one session.
    /// </summary>
    internal class ThirdPartyDataStorageService : DeviceService
    {
        #region Return values
        private const string Success = "0";
        private const string UnknownSession = "15";
        private const string UnknownApplication = "16";
        private const string UnknownBlock = "17";
        private const string LockedByAnotherSession = "18";
        private const string NotEnoughStorage = "19";
        private const string NotOwner = "20";

        private static readonly string[] Methods =
        {
            "GetMTU", "GetWriteEraseLimit", "GetTimeoutValues", "RegisterApplication", "UnregisterApplication",
            "RemoveApplication", "GetCurrentApplicationHandle", "GetRegisteredApplications", "GetApplicationAttributes",
            "GetBytesAvailable", "AllocateBlock", "DeallocateBlock", "GetAllocatedBlocks", "GetBlockAttributes",
            "WriteBlock", "ReadBlock", "LockBlock", "UnlockBlock"
        };
        #endregion

        #region State
        /// <summary>
        /// A registered application: its handle and names.
        /// </summary>
        private class Application
        {
            public uint Handle;
            public string Enterprise;
            public string Vendor;
            public string Name;
        }

        /// <summary>
        /// An allocated block: its owner, attributes, bytes and the session that holds its lock.
        /// </summary>
        private class Block
        {
            public uint Handle;
            public Application Owner;
            public string Name;
            public bool Hidden;
            public byte[] Data;
            public string LockedBy;
        }

        private List<Application> _apps = new List<Application>();
        private Dictionary<string, Application> _sessions = new Dictionary<string, Application>();
        private List<Block> _blocks = new List<Block>();
        private uint _nextHandle = 1;
        #endregion

        public ThirdPartyDataStorageService(Device device) : base(device) { }

        public override string ClassName
        {
            get { return "AMT_ThirdPartyDataStorageService"; }
        }

        public override string Invoke(string method, CimInstance target, CimInstance input, CimInstance output)
        {
            if (Array.IndexOf(Methods, method) < 0)
            {
                throw new WsmanInvokeException(method + " is not supported");
            }
            switch (method)
            {
                case "GetMTU":
                    output.Set("Mtu", target.Text("Mtu"));
                    return Success;
                case "GetWriteEraseLimit":
                    output.Set("WriteEraseLimit", target.Text("WriteEraseLimit"));
                    return Success;
                case "GetTimeoutValues":
                    output.Set("RegistrationTimeout", target.Text("RegistrationTimeout"));
                    output.Set("LockTimeout", target.Text("LockTimeout"));
                    return Success;
                case "RegisterApplication":
                    return Register(input, output);
            }

            string session = input.Text("SessionHandle") ?? string.Empty;
            Application app;
            if (!_sessions.TryGetValue(session, out app))
            {
                return UnknownSession;
            }
            switch (method)
            {
                case "UnregisterApplication":
                    _sessions.Remove(session);
                    foreach (Block b in _blocks)
                    {
                        if (b.LockedBy == session)
                        {
                            b.LockedBy = null;
                        }
                    }
                    return Success;
                case "RemoveApplication":
                    _apps.Remove(app);
                    _blocks.RemoveAll(b => b.Owner == app);
                    foreach (string key in new List<string>(_sessions.Keys))
                    {
                        if (_sessions[key] == app)
                        {
                            _sessions.Remove(key);
                        }
                    }
                    return Success;
                case "GetCurrentApplicationHandle":
                    output.Set("ApplicationHandle", app.Handle.ToString());
                    return Success;
                case "GetRegisteredApplications":
                    List<object> appHandles = new List<object>();
                    foreach (Application a in _apps)
                    {
                        appHandles.Add(a.Handle.ToString());
                    }
                    output.Set("AppHandles", appHandles);
                    return Success;
                case "GetApplicationAttributes":
                    Application other = _apps.Find(a => a.Handle.ToString() == input.Text("ApplicationBeingRequested"));
                    if (other == null)
                    {
                        return UnknownApplication;
                    }
                    output.Set("EnterpriseName", other.Enterprise);
                    output.Set("VendorName", other.Vendor);
                    output.Set("ApplicationName", other.Name);
                    return Success;
                case "GetBytesAvailable":
                    output.Set("BytesAvailable", BytesAvailable(target).ToString());
                    return Success;
                case "AllocateBlock":
                    return Allocate(target, app, input, output);
                case "GetAllocatedBlocks":
                    Application owner = _apps.Find(a => a.Handle.ToString() == input.Text("BlockOwnerApplication"));
                    if (owner == null)
                    {
                        return UnknownApplication;
                    }
                    List<object> handles = new List<object>();
                    foreach (Block b in _blocks)
                    {
                        if (b.Owner == owner && (!b.Hidden || owner == app))
                        {
                            handles.Add(b.Handle.ToString());
                        }
                    }
                    output.Set("BlockHandles", handles);
                    return Success;
            }
            return InvokeOnBlock(method, session, app, int.Parse(target.Text("Mtu")), input, output);
        }

        /// <summary>
        /// An application already registered under the same names gets a new session of its own
        /// handle.
        /// </summary>
        private string Register(CimInstance input, CimInstance output)
        {
            Application app = _apps.Find(a => a.Enterprise == input.Text("EnterpriseName") && a.Vendor == input.Text("VendorName") && a.Name == input.Text("ApplicationName"));
            if (app == null)
            {
                app = new Application();
                app.Handle = _nextHandle++;
                app.Enterprise = input.Text("EnterpriseName");
                app.Vendor = input.Text("VendorName");
                app.Name = input.Text("ApplicationName");
                _apps.Add(app);
            }
            string session = (_nextHandle++).ToString();
            _sessions[session] = app;
            output.Set("SessionHandle", session);
            return Success;
        }

        private uint BytesAvailable(CimInstance target)
        {
            uint used = 0;
            foreach (Block b in _blocks)
            {
                used += (uint)b.Data.Length;
            }
            return uint.Parse(target.Text("Capacity")) - used;
        }

        private string Allocate(CimInstance target, Application app, CimInstance input, CimInstance output)
        {
            uint size = uint.Parse(input.Text("BytesRequested"));
            if (size > BytesAvailable(target))
            {
                return NotEnoughStorage;
            }
            Block block = new Block();
            block.Handle = _nextHandle++;
            block.Owner = app;
            block.Name = input.Text("BlockName");
            block.Hidden = input.Text("BlockHidden") == "true";
            block.Data = new byte[size];
            _blocks.Add(block);
            output.Set("BlockHandle", block.Handle.ToString());
            return Success;
        }

        /// <summary>
        /// The methods on one block. A read or write moves at most Mtu bytes and stops at the block's
        /// end. Writing and freeing need the block unlocked or locked by this session; only the
        /// owner frees a block.
        /// </summary>
        private string InvokeOnBlock(string method, string session, Application app, int mtu, CimInstance input, CimInstance output)
        {
            Block block = _blocks.Find(b => b.Handle.ToString() == input.Text("BlockHandle"));
            if (block == null)
            {
                return UnknownBlock;
            }
            bool lockedByOther = block.LockedBy != null && block.LockedBy != session;
            switch (method)
            {
                case "GetBlockAttributes":
                    output.Set("BlockSize", block.Data.Length.ToString());
                    output.Set("BlockHidden", block.Hidden ? "true" : "false");
                    output.Set("BlockName", block.Name);
                    return Success;
                case "LockBlock":
                    if (lockedByOther)
                    {
                        return LockedByAnotherSession;
                    }
                    block.LockedBy = session;
                    return Success;
                case "UnlockBlock":
                    if (lockedByOther)
                    {
                        return LockedByAnotherSession;
                    }
                    block.LockedBy = null;
                    return Success;
                case "ReadBlock":
                    int offset = Math.Min(int.Parse(input.Text("ByteOffset")), block.Data.Length);
                    int count = Math.Min(Math.Min(int.Parse(input.Text("ByteCount")), mtu), block.Data.Length - offset);
                    output.Set("Data", Convert.ToBase64String(block.Data, offset, count));
                    return Success;
                case "WriteBlock":
                    if (lockedByOther)
                    {
                        return LockedByAnotherSession;
                    }
                    byte[] data = Convert.FromBase64String(input.Text("Data"));
                    int start = Math.Min(int.Parse(input.Text("ByteOffset")), block.Data.Length);
                    int written = Math.Min(Math.Min(data.Length, mtu), block.Data.Length - start);
                    Array.Copy(data, 0, block.Data, start, written);
                    output.Set("BytesWritten", written.ToString());
                    return Success;
            }
            // DeallocateBlock
            if (block.Owner != app)
            {
                return NotOwner;
            }
            if (lockedByOther)
            {
                return LockedByAnotherSession;
            }
            _blocks.Remove(block);
            return Success;
        }
    }
}
