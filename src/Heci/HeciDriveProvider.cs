/*
 * Registers the Heci PowerShell provider, whose one default drive, HECI, is rooted at a HeciRoot
 * that lists the setup service. Items below cast GetRoot() to HeciRoot to reach the HECI channel
 * and the local WS-Man session held by ConnectionManager. LogService lists provisioning audit
 * records from that session as LogEntry items.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Provider;
using Intel.Management.Mei;
using Intel.Management.Wsman;
using Intel.Management.PSModule.Amt;

namespace Intel.Management.PSModule.Heci
{
    #region DriveProvider
    /// <summary>
    /// Provides access to AMT settings like a file system.
    /// </summary>
    [CmdletProvider("Heci", ProviderCapabilities.Credentials)]
    public class HeciDriveProvider : DriveProvider
    {
        /// <summary>
        /// Filled once by InitializeDefaultDrives and returned to PowerShell as the provider's
        /// drive set.
        /// </summary>
        private Collection<PSDriveInfo> _drives;
        #region Constructor
        public HeciDriveProvider()
        {
            _drives = new Collection<PSDriveInfo>();
        }
        #endregion
        #region Methods
        /// <summary>
        /// Creates the single default drive, HECI, with an empty root (a root of "\" becomes "/",
        /// which PowerShell on Linux takes as a file-system path) and the session's credential.
        /// </summary>
        protected override Collection<PSDriveInfo> InitializeDefaultDrives()
        {
            PSDriveInfo drive = new HeciInfo(new PSDriveInfo("HECI", ProviderInfo, string.Empty, "Host Embedded Controller Interface", Credential));
            _drives.Add(drive);
            return _drives;
        }
        #endregion
    }
    #endregion

    internal class HeciInfo : DriveInfo
    {
        #region Constructor
        internal HeciInfo(PSDriveInfo driveInfo)
            : base(driveInfo)
        {
            // Each drive gets its own root container.
            _root = new HeciRoot();
        }
        #endregion
    }

    internal class HeciRoot : DriveContainer
    {
        #region Constructor
        /// <summary>
        /// Empty name and null parent make this the top of the tree.
        /// </summary>
        internal HeciRoot() : base(string.Empty, null) { }
        #endregion

        public override void GetChildItems(ChildWriter writer)
        {
            writer.Add(new SetupService(this));
        }

        #region Methods

        public override object GetReturnObject()
        {
            return new NameValuePairItem(Name, Value);
        }

        /// <summary>
        /// Keeps no state of its own; each read returns whatever ConnectionManager holds at that
        /// moment.
        /// </summary>
        public HECIClass Heci
        {
            get
            {
                return ConnectionManager.Heci;
            }
        }

        public IWsmanConnection Connection
        {
            get
            {
                return ConnectionManager.LocalSession;
            }
        }

        /// <summary>
        /// Overridden to do nothing.
        /// </summary>
        public override void Clear()
        {

        }

        #endregion
    }

    internal class LogService : DriveContainer
{
    #region Constructor
    public LogService(DriveItem parent) : base("Log", parent) { }
    #endregion
    public override void GetChildItems(ChildWriter writer)
    {
        HeciRoot root = GetRoot() as HeciRoot;

        // Issues one WS-Man query per listing; each record becomes a LogEntry named by its
        // RecordID.
        foreach (IWsmanItem recObj in root.Connection.ExecQuery("SELECT * FROM IPS_ProvisioningAuditRecord"))
        {
            writer.Add(new LogEntry(recObj.Object, this));
        }
    }

    public class LogEntry : DriveItem
    {
        #region Constructor
        public LogEntry(IManagedInstance recObj, DriveItem parent) 
            : base(recObj.GetProperty("RecordID").ToString(), new AmtSetupRecord(recObj), parent)
        {
        }
        #endregion
        /// <summary>
        /// Returns the AmtSetupRecord itself, so its typed properties are what the caller sees.
        /// </summary>
        public override object GetReturnObject()
        {
            return _value;
        }
    }
}
}
