// Stand-in for the local firmware interface (HECI), a device that is not rebuilt: it answers from
// the "heci" part of device.json, the same seed as the "localhost" device.
using System.Collections.Generic;
using System.Text.Json;
using Intel.Management.Wsman;

namespace Intel.Management.Mei
{
    public class HECIClass
    {
        #region Nested types
        /// <summary>
        /// A text field of a firmware answer.
        /// </summary>
        public class TextValue
        {
            public string Text;
        }

        /// <summary>
        /// One firmware component's version.
        /// </summary>
        public class AMT_VERSION_TYPE
        {
            public TextValue Description = new TextValue();
            public TextValue Version = new TextValue();
        }

        /// <summary>
        /// One root certificate hash.
        /// </summary>
        public class HashEntry
        {
            public string Thumbprint;
            public string Name;
        }
        #endregion

        private bool _open;

        public void Init()
        {
            _open = true;
        }

        public void DeInit()
        {
            _open = false;
        }

        public bool GetCodeVersions(out string biosVersion, out AMT_VERSION_TYPE[] versions)
        {
            biosVersion = null;
            versions = null;
            if (!_open) return false;
            JsonElement heci = Device.Seed.RootElement.GetProperty("heci");
            biosVersion = heci.GetProperty("BiosVersion").GetString();
            List<AMT_VERSION_TYPE> list = new List<AMT_VERSION_TYPE>();
            foreach (JsonElement v in heci.GetProperty("CodeVersions").EnumerateArray())
            {
                AMT_VERSION_TYPE version = new AMT_VERSION_TYPE();
                version.Description.Text = v.GetProperty("Description").GetString();
                version.Version.Text = v.GetProperty("Version").GetString();
                list.Add(version);
            }
            versions = list.ToArray();
            return true;
        }

        public bool GetCertHashes(out HashEntry[] hashes)
        {
            hashes = null;
            if (!_open) return false;
            List<HashEntry> list = new List<HashEntry>();
            foreach (JsonElement h in Device.Seed.RootElement.GetProperty("heci").GetProperty("CertHashes").EnumerateArray())
            {
                HashEntry entry = new HashEntry();
                entry.Thumbprint = h.GetProperty("Thumbprint").GetString();
                entry.Name = h.GetProperty("Name").GetString();
                list.Add(entry);
            }
            hashes = list.ToArray();
            return true;
        }
    }
}
