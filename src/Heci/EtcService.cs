/*
 * Builds the Etc branch of the HECI drive: Etc lists CodeVersions and Protocols, Protocols lists
 * Digest and TLS, and TLS lists Hashes. CodeVersions and Hashes query the local management engine
 * through the HECIClass from HeciRoot. They open it with Init and close it with DeInit in a
 * finally block on each listing. Digest reads the realm over the local WS-Man session. Child items
 * are created anew on each listing rather than kept.
 */
using System;
using Intel.Management.PSModule;
using Intel.Management.PSModule.Amt;
using Intel.Management.Wsman;
using Intel.Management.Mei;

namespace Intel.Management.PSModule.Heci
{
    #region Classes

    internal class EtcService : DriveContainer
    {
        #region Constructor
        public EtcService(DriveItem parent) : base("Etc", parent) { }
        #endregion

        public override void GetChildItems(ChildWriter writer)
        {
            writer.Add(new CodeVersions(this));
            writer.Add(new Protocols(this));
        }

        public override object GetReturnObject()
        {
            return new NameValuePairItem(Name, Value);
        }

        #region Subclasses
        private class CodeVersions : DriveContainer
        {
            #region Constructor
            public CodeVersions(DriveItem parent) : base("CodeVersions", parent) { }
            #endregion
            public override void GetChildItems(ChildWriter writer)
            {
                // Init and DeInit bracket each listing; the finally block closes the channel even
                // when the query or the writer throws.
                HECIClass heci = (GetRoot() as HeciRoot).Heci;
                heci.Init();
                try
                {
                    string biosVer;
                    HECIClass.AMT_VERSION_TYPE[] versions;
                    // A false result adds nothing, not even BIOSVersion.
                    if (heci.GetCodeVersions(out biosVer, out versions))
                    {
                        writer.Add(new DriveEntry("BIOSVersion", biosVer, this));
                        foreach (HECIClass.AMT_VERSION_TYPE version in versions)
                        {
                            // These five components get a MeVersionInfo parsed from the version
                            // text; all others keep the raw text.
                            if (version.Description.Text == "AMT" ||
                                version.Description.Text == "AMTApps" ||
                                version.Description.Text == "Netstack" ||
                                version.Description.Text == "Recovery Version" ||
                                version.Description.Text == "Flash")
                            {
                                writer.Add(new DriveEntry(version.Description.Text, new MeVersionInfo(version.Version.Text), this));
                            }
                            else
                            {
                                writer.Add(new DriveEntry(version.Description.Text, version.Version.Text, this));
                            }
                        }
                    }
                }
                finally
                {
                    heci.DeInit();
                }
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        /// <summary>
        /// Returns a HashItem built from the entry's name and value instead of a name/value pair.
        /// </summary>
        private class RootHashItem : DriveEntry
        {
            #region Constructor
            public RootHashItem(string name, string value, DriveItem parent) : base(name,value,parent) { }
            #endregion
            public override object GetReturnObject()
            {
                return new HashItem(_name, _value.ToString());
            }
        }

        private class RootHashes : DriveContainer
        {
            #region Constructor
            public RootHashes(DriveItem parent) : base("Hashes", parent) { }
            #endregion
            public override void GetChildItems(ChildWriter writer)
            {
                HECIClass heci = (GetRoot() as HeciRoot).Heci;
                heci.Init();
                try
                {
                    HECIClass.HashEntry[] hashes;
                    if (heci.GetCertHashes(out hashes))
                    {
                        foreach (HECIClass.HashEntry hash in hashes)
                        {
                            // Each entry is named by its thumbprint and carries the hash name as
                            // its value.
                            writer.Add(new RootHashItem(hash.Thumbprint, hash.Name, this));
                        }
                    }
                }
                finally
                {
                    heci.DeInit();
                }
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        private class DigestFolder : DriveContainer
        {
            #region Constructor
            public DigestFolder(DriveItem parent) : base("Digest", parent) { }
            #endregion
            public override void GetChildItems(ChildWriter writer)
            {
                HeciRoot root = GetRoot() as HeciRoot;
                // Performs one WS-Man Get of AMT_GeneralSettings per listing; the realm is not
                // cached.
                IManagedInstance general = root.Connection.NewReference("SELECT * FROM AMT_GeneralSettings").Get();
                writer.Add(new DriveEntry("Realm", general.GetProperty("DigestRealm").ToString(), this));
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        private class TlsFolder : DriveContainer
        {
            #region Constructor
            public TlsFolder(DriveItem parent) : base("TLS", parent) { }
            #endregion

            public override void GetChildItems(ChildWriter writer)
            {
                writer.Add(new RootHashes(this));
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }

        private class Protocols : DriveContainer
        {
            #region Constructor
            public Protocols(DriveItem parent) : base("Protocols", parent) { }
            #endregion
            public override void GetChildItems(ChildWriter writer)
            {
                writer.Add(new DigestFolder(this));
                writer.Add(new TlsFolder(this));
            }

            public override object GetReturnObject()
            {
                return new NameValuePairItem(Name, Value);
            }
        }
        #endregion
    }
    #endregion
}
