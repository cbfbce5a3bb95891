/*
 * Defines drive items that each map one named setting of a parent SettingsContainer to a typed
 * value: unsigned integers, time spans, value-mapped enumerations (single or list), string lists
 * and optional strings. Every item reads through GetSetting, GetSettingItem or HasSetting on the
 * container it was built with, and writes through SetSetting on that same container. Its
 * RemoveItem calls RemoveSetting for the same name. ValueMap pairs a raw stored value with a
 * dictionary from raw values to display strings. Items can therefore accept a display string on
 * write and show it on read, while the container keeps only the raw key.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Intel.Management.Wsman;
using System.Dynamic;
using System.Linq;

namespace Intel.Management.PSModule
{
    /// <summary>
    /// Reads the stored string as a UInt32 on every access of Value; nothing is cached in _value.
    /// </summary>
    internal class UIntSetting : SettingsItem
    {
        #region Constructor
        public UIntSetting(string name, SettingsContainer container)
            : base(name, container)
        {
        }
        #endregion
        public override void RemoveItem(DriveProvider provider)
        {
            (_parent as SettingsContainer).RemoveSetting(_name);
        }

        public override object Value
        {
            get
            {
                // A stored "42" gives 42u; text that is not an unsigned 32-bit number makes
                // UInt32.Parse throw here rather than at write time.
                return UInt32.Parse((_parent as SettingsContainer).GetSetting(_name));
            }
        }

        public override void SetItem(object values, DriveProvider provider)
        {
            (_parent as SettingsContainer).SetSetting(_name, values.ToString().ToLower());
        }

        public override object GetReturnObject()
        {
            return new NameValuePairItem(Name, Value);
        }
    }

    /// <summary>
    /// Stores a whole number of seconds or minutes, chosen by _units, and presents it as a TimeSpan
    /// cached in _value.
    /// </summary>
    internal class TimespanSetting : SettingsItem
    {
        TimespanUnits _units;

        #region Constructor
        public TimespanSetting(string name, TimespanUnits units, SettingsContainer container)
            : base(name, container)
        {
            _units = units;
            // Null marks the cache as empty, so the first Value read goes to the container and
            // parses the stored number.
            _value = null;
        }
        #endregion

        public override void RemoveItem(DriveProvider provider)
        {
            (_parent as SettingsContainer).RemoveSetting(_name);
        }

        public override object Value
        {
            get
            {
                SettingsContainer c = _parent as SettingsContainer;
                // The container is read only while the cache is empty; after SetItem the cache
                // already holds the assigned TimeSpan.
                if (_value == null)
                {
                    int time = Int32.Parse(c.GetSetting(_name));
                    // Any unit other than Seconds is read as minutes. A stored "90" gives 00:01:30
                    // for Seconds and 01:30:00 otherwise.
                    if (_units == TimespanUnits.Seconds)
                        _value = new TimeSpan(0, 0, time);
                    else
                        _value = new TimeSpan(0, time, 0);
                }
                return _value;
            }
        }

        public override void SetItem(object values, DriveProvider provider)
        {
            SettingsContainer c = _parent as SettingsContainer;
            // Input goes through TimeSpan.Parse, so "01:30:00" is stored as "5400" for Seconds and
            // as "90" for Minutes. Only whole units are stored, as Value reads them back.
            TimeSpan newTimeSpan = TimeSpan.Parse(values.ToString());

            // The int casts drop fractions: "00:02:59" is stored as "179" for Seconds but as "2"
            // for Minutes.
            if (_units == TimespanUnits.Seconds)
                c.SetSetting(_name, ((int)newTimeSpan.TotalSeconds).ToString());
            else
                c.SetSetting(_name, ((int)newTimeSpan.TotalMinutes).ToString());

            // Caching the parsed TimeSpan lets the next Value read skip the container.
            _value = newTimeSpan;
        }

        public override object GetReturnObject()
        {
            return new NameValuePairItem(Name, Value);
        }
    }

    /// <summary>
    /// Keeps a ValueMap in _value whose raw value mirrors the container's stored setting.
    /// </summary>
    internal class ValueMapSetting : SettingsItem
    {
        #region constructor
        /// <summary>
        /// Builds the map from the container's current raw value; the second constructor takes an
        /// already built map and does not read the container.
        /// </summary>
        public ValueMapSetting(string name, IDictionary<string, string> valuemap, SettingsContainer container)
            : base(name, container)
        {
            string realValue = container.GetSetting(_name);
            _value = ValueMap.Create(realValue, valuemap);
        }

        public ValueMapSetting(string name, ValueMap value, SettingsContainer container)
            : base(name, container)
        {
            _value = value;
        }
        #endregion

        public override void RemoveItem(DriveProvider provider)
        {
            (_parent as SettingsContainer).RemoveSetting(_name);
        }

        public override void SetItem(object values, DriveProvider provider)
        {
            SettingsContainer c = _parent as SettingsContainer;
            ValueMap vm = _value as ValueMap;
            // A string is taken as a display string and mapped back to its raw key, e.g. "Enabled"
            // with {"1":"Enabled"} stores "1". Unknown text makes GetValueFromString throw
            // PSArgumentException before anything is written.
            if (values is string)
            {
                string val = vm.GetValueFromString(values.ToString());
                if (val.Equals(string.Empty)) throw new PSArgumentException();
                c.SetSetting(_name, val);
                vm.Value = val;
            }
            else if (values is ValueMap)
            {
                // A ValueMap argument replaces the held map entirely, dictionary included, after
                // its raw Value is stored.
                c.SetSetting(_name, (values as ValueMap).Value.ToString());
                _value = values as ValueMap;
            }
            else
            {
                // Any other input, such as a number, is stored as raw text without checking it
                // against the map.
                c.SetSetting(_name, values.ToString());
                vm.Value = values.ToString();
            }
        }

        public override object GetReturnObject()
        {
            return new NameValuePairItem(Name, Value);
        }
    }

    /// <summary>
    /// Multi-valued form: one ValueMap per stored item, all sharing the dictionary kept in
    /// _valuemap for later writes.
    /// </summary>
    internal class ValueMapsSetting : SettingsItem
    {
        IDictionary<string, string> _valuemap;

        #region Constructor
        public ValueMapsSetting(string name, IDictionary<string, string> valuemap, SettingsContainer container)
            : base(name, container)
        {
            SettingsContainer c = _parent as SettingsContainer;
            List<ValueMap> maps = new List<ValueMap>();
            // Each stored list item becomes a map from its text; an empty list gives an empty
            // array.
            foreach (IWsmanItem i in c.GetSettingItem(_name))
            {
                maps.Add(ValueMap.Create(i.ToString(), valuemap));
            }
            _value = maps.ToArray();
            _valuemap = valuemap;
        }
        #endregion

        public override void RemoveItem(DriveProvider provider)
        {
            (_parent as SettingsContainer).RemoveSetting(_name);
        }

        public override void SetItem(object values, DriveProvider provider)
        {
            SettingsContainer c = _parent as SettingsContainer;
            List<ValueMap> maps = new List<ValueMap>();
            object[] vals = new object[] { };
            // Every input string is matched case-insensitively against display values. One unknown
            // string throws PSArgumentException before SetSetting runs, so the container is left
            // unchanged. Input that is neither a string nor object[] leaves vals and maps empty,
            // so an empty list is written.
            if (values is string)
            {
                vals = new string[] { values as string };
                ValueMap map = ValueMap.CreateFromStringValue(values.ToString(), _valuemap);
                if (map == null) throw new PSArgumentException();
                maps.Add(map);
                vals[0] = map.Value;
            }
            else if (values is object[])
            {
                vals = new string[(values as object[]).Length];
                for (int i = 0; i < vals.Length; ++i)
                {
                    ValueMap map = ValueMap.CreateFromStringValue((values as object[])[i].ToString(), _valuemap);
                    if (map == null) throw new PSArgumentException();
                    maps.Add(map);
                    vals[i] = map.Value;
                }
            }
            // The raw keys are written as one list, replacing the whole setting, and the cache is
            // then rebuilt from the same maps.
            c.SetSetting(_name, vals);
            _value = maps.ToArray();
        }

        public override object GetReturnObject()
        {
            return new NameValuePairItem(Name, Value);
        }
    }

    /// <summary>
    /// List-valued setting; Value rebuilds the string array from the container on every read.
    /// </summary>
    internal class StringsSetting : DriveItem
    {
        #region Constructor
        public StringsSetting(string name, SettingsContainer container)
            : base(name, container)
        {
        }
        #endregion

        public override object Value
        {
            get
            {
                SettingsContainer c = _parent as SettingsContainer;
                List<string> lstSettings = new List<string>();
                foreach (IWsmanItem setting in c.GetSettingItem(_name))
                {
                    lstSettings.Add(setting.ToString());
                }
                return lstSettings.ToArray();
            }
        }

        public override void RemoveItem(DriveProvider provider)
        {
            (_parent as SettingsContainer).RemoveSetting(_name);
        }

        public override void SetItem(object values, DriveProvider provider)
        {
            SettingsContainer c = _parent as SettingsContainer;

            object[] vals = null;
            // A single string becomes a one-element array. Any type other than string or object[]
            // leaves vals null, and that null is passed on to SetSetting as is.
            if (values is string)
            {
                vals = new string[] { values as string };
            }
            else if (values is object[])
            {
                vals = values as object[];
            }
            c.SetSetting(_name, vals);
        }

        public override object GetReturnObject()
        {
            return new NameValuePairItem(Name, Value);
        }
    }

    /// <summary>
    /// A string setting that may be absent: Value returns an empty string when the container has no
    /// entry of this name.
    /// </summary>
    internal class OptionalStringSetting : StringSetting
    {
        #region Constructor
        public OptionalStringSetting(string name, SettingsContainer container)
            : base(name, container)
        {
        }
        #endregion

        public override object Value
        {
            get
            {
                SettingsContainer c = _parent as SettingsContainer;
                if (c.HasSetting(_name)) return c.GetSetting(_name);
                else return string.Empty;
            }
        }

        public override void SetItem(object values, DriveProvider provider)
        {
            SettingsContainer c = _parent as SettingsContainer;
            string val = null;
            if (values != null)
                val = values.ToString();

            // Null and "" are both passed to SetSetting as null; any other value is written as its
            // ToString text.
            if (string.IsNullOrEmpty(val))
            {
                val = null;
                c.SetSetting(_name, val);
            }
            else
                c.SetSetting(_name, values.ToString());
        }
    }

    /// <summary>
    /// Holds a raw value (_intValue) plus a dictionary from raw values to display strings. The
    /// Value setter changes only the raw value; the dictionary is fixed at construction.
    /// </summary>
    public class ValueMap
    {
        private String _intValue;
        private IDictionary<string, string> _mappedValues;

        #region Constructor
        private ValueMap(string intValue, IDictionary<string, string> mappedValues)
        {
            _intValue = intValue;
            _mappedValues = mappedValues;
        }
        #endregion
        public string Value
        {
            get
            {
                return _intValue;
            }
            set
            {
                _intValue = value;
            }
        }

        /// <summary>
        /// Shows the display string and falls back to the raw value: with {"0":"Disabled"}, raw "0"
        /// gives "Disabled" and raw "7" gives "7".
        /// </summary>
        public override string ToString()
        {
            string retval;
            if (_mappedValues.TryGetValue(_intValue, out retval))
            {
                return retval;
            }
            else
            {
                return this._intValue;
            }
        }

        /// <summary>
        /// Forward lookup for any raw value, not just the held one; a value missing from the map
        /// gives an empty string.
        /// </summary>
        public string GetStringFromValue(string value)
        {
            string retval;
            if (!_mappedValues.TryGetValue(value, out retval))
            {
                retval = string.Empty;
            }
            return retval;
        }

        /// <summary>
        /// Reverse lookup: the first entry, in dictionary enumeration order, whose display string
        /// matches ignoring case supplies the key, so "enabled" gives "1" for {"1":"Enabled"}. No
        /// match throws PSArgumentException instead of returning null.
        /// </summary>
        public string GetValueFromString(string stringValue)
        {
            String retval = null;
            foreach(KeyValuePair<string,string> item in _mappedValues)
            {
                if (String.Compare(item.Value, stringValue, true) == 0)
                {
                    retval = item.Key;
                    break;
                }
            }
            if (retval == null) throw new PSArgumentException();
            return retval;
        }

        public string[] Keys
        {
            get
            {
                return _mappedValues.Keys.ToArray();
            }
        }

        public string[] Values
        {
            get
            {
                return _mappedValues.Values.ToArray();
            }
        }

        /// <summary>
        /// Same case-insensitive match as GetValueFromString, but no match returns null for the
        /// caller to test; a match yields a new map holding the matched key.
        /// </summary>
        public static ValueMap CreateFromStringValue(string stringValue, IDictionary<string, string> mappedValues)
        {
            ValueMap retval = null;
            foreach (KeyValuePair<string, string> pair in mappedValues)
            {
                if (String.Compare(pair.Value, stringValue, true) == 0)
                {
                    retval = ValueMap.Create(pair.Key, mappedValues);
                    break;
                }
            }
            return retval;
        }

        /// <summary>
        /// Wraps the value without checking that it is a key of the dictionary.
        /// </summary>
        public static ValueMap Create(string value, IDictionary<string, string> mappedValues)
        {
            return new ValueMap(value, mappedValues);
        }
    }
}
