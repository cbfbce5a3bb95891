/*
 * Exposes one management instance's properties as drive items. The container caches the instance
 * that GetChildItems fetches through its reference. The setting items below read that cached copy
 * and write through the container, which changes the copy and sends the whole instance back with
 * Put. GetChildItems must run before any read or write, since the cache is null until then.
 */
using System;
using Intel.Management.Wsman;

namespace Intel.Management.PSModule
{
    #region Settings
    /// <summary>
    /// A container whose children are the properties of one settings instance on the device.
    /// Changed settings are written back with Put.
    /// </summary>
    public class SettingsContainer : DriveContainer
    {
        /// <summary>
        /// Must be assigned before GetChildItems runs; this class never sets it.
        /// </summary>
        protected IManagedReference _refToSettings;
        protected IManagedInstance _settingsObj;

        #region Constructor
        public SettingsContainer(string name, DriveItem parent)
            : base(name, parent)
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Loads the settings instance; derived containers write the settings as children.
        /// </summary>
        public override void GetChildItems(ChildWriter writer)
        {
            // Replaces the cached instance with a fresh copy from the device, discarding the
            // earlier copy.
            _settingsObj = _refToSettings.Get();
        }

        public bool HasSetting(string name)
        {
            return !_settingsObj.GetProperty(name).IsNull;
        }

        public string GetSetting(string name)
        {
            return _settingsObj.GetProperty(name).ToString();
        }

        public IWsmanItem GetSettingItem(string name)
        {
            return _settingsObj.GetProperty(name);
        }

        public void SetSetting(string name, string value)
        {
            _settingsObj.SetProperty(name, value);
            // The whole cached instance is written back, not just this one property.
            _refToSettings.Put(_settingsObj);
        }

        public void SetSetting(string name, object[] values)
        {
            // Clearing first leaves exactly the given values. A null or empty array leaves the
            // property cleared, and an array [1, 2] becomes the two values "1" and "2".
            _settingsObj.SetProperty(name, (string)null);
            if (values != null)
            {
                foreach (object value in values)
                {
                    _settingsObj.AddProperty(name, value.ToString());
                }
            }
            _refToSettings.Put(_settingsObj);
        }

        public void RemoveSetting(string name)
        {
            SetSetting(name, (string)null);
        }
        #endregion
    }

    /// <summary>
    /// One setting of a SettingsContainer, named as the property it stands for.
    /// </summary>
    public class SettingsItem : DriveItem
    {
        #region Constructor
        public SettingsItem(string name, SettingsContainer container)
            : base(name, container)
        {
        }
        #endregion
    }

    /// <summary>
    /// Text setting.
    /// </summary>
    internal class StringSetting : SettingsItem
    {
        #region Constructor
        public StringSetting(string name, SettingsContainer container)
            : base(name, container)
        {
        }
        #endregion

        public override object Value
        {
            // Reads the cache, so changes made on the device since the last GetChildItems are not
            // seen.
            get { return (_parent as SettingsContainer).GetSetting(_name); }
        }

        public override void RemoveItem(DriveProvider provider)
        {
            (_parent as SettingsContainer).RemoveSetting(_name);
        }

        public override void SetItem(object values, DriveProvider provider)
        {
            (_parent as SettingsContainer).SetSetting(_name, values.ToString());
        }
    }

    /// <summary>
    /// Boolean setting, stored as "true" or "false".
    /// </summary>
    internal class BooleanSetting : SettingsItem
    {
        #region Constructor
        public BooleanSetting(string name, SettingsContainer container)
            : base(name, container)
        {
        }
        #endregion

        public override object Value
        {
            // Boolean.Parse takes "true" or "false" in any letter case and throws FormatException
            // on any other text.
            get { return Boolean.Parse((_parent as SettingsContainer).GetSetting(_name)); }
        }

        public override void RemoveItem(DriveProvider provider)
        {
            (_parent as SettingsContainer).RemoveSetting(_name);
        }

        /// <summary>
        /// The input is parsed and stored in lower case, so "TRUE" is stored as "true". Text that
        /// is not a boolean throws before anything is written.
        /// </summary>
        public override void SetItem(object values, DriveProvider provider)
        {
            (_parent as SettingsContainer).SetSetting(_name, Boolean.Parse(values.ToString()).ToString().ToLower());
        }
    }
    #endregion
}
