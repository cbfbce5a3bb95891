using System;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Provider;
using Intel.Management.Mei;
using Intel.Management.Wsman;

namespace Intel.Management.PSModule.Amt
{
    #region DriveProvider
    /// <summary>
    /// Provider of AMT drives, one for each device named by New-PSDrive's root (its host name).
    /// </summary>
    [CmdletProvider("Amt", ProviderCapabilities.Credentials)]
    public class AmtDriveProvider : DriveProvider
    {
        #region Methods
        protected override PSDriveInfo NewDrive(PSDriveInfo drive)
        {
            return new AmtDriveInfo(drive);
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// An AMT drive: its root holds the connection to the drive's host.
    /// </summary>
    public class AmtDriveInfo : DriveInfo
    {
        #region Constructor
        public AmtDriveInfo(PSDriveInfo driveInfo)
            : base(driveInfo)
        {
            _root = new AmtRootService(driveInfo.Root, driveInfo.Credential);
        }
        #endregion

        #region Methods
        /// <summary>
        /// The object a PSObject wraps, or the object itself.
        /// </summary>
        public static object GetBaseObject(object obj)
        {
            PSObject psObj = obj as PSObject;
            if (psObj != null)
                return psObj.BaseObject;
            return obj;
        }

        /// <summary>
        /// Reads a CIM date-time ("yyyyMMddHHmmss.ffffff" and the offset from UTC in minutes) as
        /// a UTC DateTime.
        /// </summary>
        public static DateTime FormatDate(IWsmanItem item)
        {
            string text = item.ToString();
            DateTime date = DateTime.ParseExact(text.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (text.Length >= 25)
            {
                date = date.AddMinutes(-Int32.Parse(text.Substring(21, 4), CultureInfo.InvariantCulture));
            }
            return DateTime.SpecifyKind(date, DateTimeKind.Utc);
        }
        #endregion
    }

    /// <summary>
    /// Root of an AMT drive: the connection to the device and its services.
    /// </summary>
    public class AmtRootService : DriveContainer
    {
        private IWsmanConnection _conn;
        private DriveItem[] _services;

        #region Constructor
        public AmtRootService(string host, PSCredential credential)
            : base(string.Empty, null)
        {
            string username = null;
            string password = null;
            if (credential != null && credential != PSCredential.Empty)
            {
                username = credential.UserName;
                password = credential.GetNetworkCredential().Password;
            }
            _conn = new WsmanConnection(host, username, password);
        }
        #endregion

        public IWsmanConnection Connection
        {
            get { return _conn; }
        }

        /// <summary>
        /// The services are created once and kept, so the sessions the storage service holds stay.
        /// </summary>
        public override void GetChildItems(ChildWriter writer)
        {
            if (_services == null)
            {
                _services = new DriveItem[] { new StorageManager(this), new TLSService(this), new WirelessService(this) };
            }
            foreach (DriveItem service in _services)
            {
                writer.Add(service);
            }
        }
    }

    /// <summary>
    /// A device call that answered an error.
    /// </summary>
    public class AmtException : Exception
    {
        public AmtException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Throws unless the method's ReturnValue is "0".
        /// </summary>
        public static void CheckResult(IManagedInstance result)
        {
            if (result.GetProperty("ReturnValue").ToString() != "0")
                ThrowInvokeError(result);
        }

        public static void ThrowInvokeError(IManagedInstance result, string message)
        {
            throw new AmtException(message + " (AMT error " + result.GetProperty("ReturnValue").ToString() + ")");
        }

        public static void ThrowInvokeError(IManagedInstance result)
        {
            throw new AmtException("AMT error " + result.GetProperty("ReturnValue").ToString());
        }
    }

    /// <summary>
    /// The local machine's firmware interface and WS-Management session, each created once.
    /// </summary>
    public static class ConnectionManager
    {
        private static HECIClass _heci;
        private static IWsmanConnection _localSession;

        public static HECIClass Heci
        {
            get
            {
                if (_heci == null)
                    _heci = new HECIClass();
                return _heci;
            }
        }

        public static IWsmanConnection LocalSession
        {
            get
            {
                if (_localSession == null)
                    _localSession = new WsmanConnection("localhost", null, null);
                return _localSession;
            }
        }
    }
}
