/*
 * Lists the Setup folder of the HECI drive and rebuilds its children at every listing: two fixed
 * services and a Parameters entry. The entry's value depends on the device's certificate chain
 * status, read through the shared local WS-Management session.
 */
using System;
using Intel.Management.PSModule.Amt;
using Intel.Management.Wsman;

namespace Intel.Management.PSModule.Heci
{
    /// <summary>
    /// The "Setup" folder of the HECI drive: Etc, Log and the host-based setup parameters.
    /// </summary>
    internal class SetupService : DriveContainer
    {
        #region Constructor
        public SetupService(DriveItem parent) : base("Setup", parent) { }
        #endregion

        public override void GetChildItems(ChildWriter writer)
        {
            writer.Add(new EtcService(this));
            writer.Add(new LogService(this));

            IWsmanConnection conn = ConnectionManager.LocalSession;
            IManagedReference setupRef = conn.NewReference("IPS_HostBasedSetupService");
            setupRef.AddSelector("Name", "Intel(r) AMT Host Based Setup Service");
            // The status is read from the device at each listing, and Int32.Parse throws when the
            // value is not a number.
            CertChainStatus status = (CertChainStatus)Int32.Parse(setupRef.Get().GetProperty("CertChainStatus").ToString());
            writer.Add(new DriveEntry("Parameters", new AmtSetupParameters(conn, status), this));
        }
    }
}
