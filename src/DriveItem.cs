using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Reflection;

namespace Intel.Management.PSModule
{
    #region Items
    /// <summary>
    /// One item of a drive: a name, a value and the item that holds it. Operations an item does not
    /// support end in PowerShell's "not supported" error.
    /// </summary>
    public class DriveItem
    {
        protected string _name;
        protected object _value;
        protected DriveItem _parent;

        #region Constructors
        public DriveItem(string name, DriveItem parent)
        {
            _name = name;
            _parent = parent;
        }

        public DriveItem(string name, object value, DriveItem parent)
            : this(name, parent)
        {
            _value = value;
        }
        #endregion

        #region Properties
        public string Name
        {
            get { return _name; }
        }

        public virtual object Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Names of the item's own public properties that Get-ItemProperty reads.
        /// </summary>
        public virtual string[] Properties
        {
            get { return new string[0]; }
        }
        #endregion

        #region Methods
        public DriveItem GetRoot()
        {
            DriveItem item = this;
            while (item._parent != null)
            {
                item = item._parent;
            }
            return item;
        }

        public virtual object GetReturnObject()
        {
            return new NameValuePairItem(Name, Value);
        }

        public virtual void RemoveItem(DriveProvider provider)
        {
            throw new PSNotSupportedException();
        }

        public virtual void SetItem(object values, DriveProvider provider)
        {
            throw new PSNotSupportedException();
        }

        public virtual void Clear()
        {
            throw new PSNotSupportedException();
        }

        /// <summary>
        /// Reads the named properties, or all of Properties when none are named, into one object.
        /// </summary>
        public virtual object GetProperty(Collection<string> propList, DriveProvider provider)
        {
            PSObject result = new PSObject();
            IEnumerable<string> names = (propList == null || propList.Count == 0) ? Properties : propList;
            foreach (string name in names)
            {
                PropertyInfo info = FindProperty(name);
                result.Properties.Add(new PSNoteProperty(info.Name, info.GetValue(this)));
            }
            return result;
        }

        /// <summary>
        /// The public property of this item that Properties names, or an argument error.
        /// </summary>
        public PropertyInfo FindProperty(string name)
        {
            PropertyInfo info = null;
            if (Array.Exists(Properties, p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)))
            {
                info = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            }
            if (info == null)
            {
                throw new PSArgumentException(string.Format(Intel.Management.PSModule.Properties.Resources.PROPERTY_NOT_FOUND, name));
            }
            return info;
        }

        public virtual IContentReader GetContentReader(DriveProvider provider)
        {
            throw new PSNotSupportedException();
        }

        public virtual object GetContentReaderDynamicParameters()
        {
            return null;
        }

        public virtual IContentWriter GetContentWriter(DriveProvider provider)
        {
            throw new PSNotSupportedException();
        }

        public virtual object GetContentWriterDynamicParameters()
        {
            return null;
        }

        public virtual void ClearContent(DriveProvider provider)
        {
            throw new PSNotSupportedException();
        }

        /// <summary>
        /// An item that is no container holds no children to remove.
        /// </summary>
        public virtual void RemoveChildItem(DriveItem item)
        {
        }

        /// <summary>
        /// A name made safe to stand as one segment of a drive path.
        /// </summary>
        public static string EncodeName(string name)
        {
            return name.Replace("%", "%25").Replace("\\", "%5C").Replace("/", "%2F");
        }
        #endregion
    }

    /// <summary>
    /// An item that holds other items. It keeps the children of its last listing.
    /// </summary>
    public class DriveContainer : DriveItem
    {
        protected DriveItem[] _items;

        #region Constructor
        public DriveContainer(string name, DriveItem parent)
            : base(name, parent)
        {
            _items = new DriveItem[0];
        }
        #endregion

        #region Methods
        /// <summary>
        /// Writes the children; the base writes those kept from the last listing.
        /// </summary>
        public virtual void GetChildItems(ChildWriter writer)
        {
            foreach (DriveItem item in _items)
            {
                writer.Add(item);
            }
        }

        /// <summary>
        /// Lists the children and keeps them.
        /// </summary>
        public DriveItem[] GetChildren()
        {
            ChildWriter writer = new ChildWriter();
            GetChildItems(writer);
            _items = writer.Items;
            return _items;
        }

        public virtual DriveItem NewItem(string name, string type, object newItem, DriveProvider provider)
        {
            throw new PSNotSupportedException();
        }

        public virtual object NewItemDynamicParameters(string itemTypeName, object newItemValue)
        {
            return null;
        }

        public void AddChildItem(DriveItem item)
        {
            List<DriveItem> items = new List<DriveItem>(_items);
            items.Add(item);
            _items = items.ToArray();
        }

        public override void RemoveChildItem(DriveItem item)
        {
            RemoveChildItem(item, false);
        }

        /// <summary>
        /// Removes the child, or with matchName every child of its name; true when one was removed.
        /// </summary>
        public bool RemoveChildItem(DriveItem item, bool matchName)
        {
            List<DriveItem> items = new List<DriveItem>(_items);
            int removed = items.RemoveAll(i => i == item || (matchName && string.Equals(i.Name, item.Name, StringComparison.OrdinalIgnoreCase)));
            _items = items.ToArray();
            return removed > 0;
        }
        #endregion
    }

    /// <summary>
    /// A leaf that holds a value.
    /// </summary>
    public class DriveEntry : DriveItem
    {
        #region Constructor
        public DriveEntry(string name, object value, DriveItem parent)
            : base(name, value, parent)
        {
        }
        #endregion
    }

    /// <summary>
    /// Collects the children a container writes.
    /// </summary>
    public class ChildWriter
    {
        private List<DriveItem> _items = new List<DriveItem>();

        public void Add(DriveItem item)
        {
            _items.Add(item);
        }

        public DriveItem[] Items
        {
            get { return _items.ToArray(); }
        }
    }

    /// <summary>
    /// What Get-Item and Get-ChildItem show for an item: its name and value.
    /// </summary>
    public class NameValuePairItem
    {
        private string _name;
        private object _value;

        #region Constructor
        public NameValuePairItem(string name, object value)
        {
            _name = name;
            _value = value;
        }
        #endregion

        public string Name
        {
            get { return _name; }
        }

        public object Value
        {
            get { return _value; }
        }
    }

    /// <summary>
    /// The value of an item that holds content, read and written with Get-Content and Set-Content.
    /// </summary>
    public class Content
    {
    }

    public class DriveException : Exception
    {
        public DriveException(string message)
            : base(message)
        {
        }
    }
    #endregion
}
