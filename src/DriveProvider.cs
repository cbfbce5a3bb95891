/*
 * Maps PowerShell's navigation, content and property cmdlets onto a tree of DriveItems. FindItem
 * resolves each path by walking from the drive's root item, relisting each container on the way,
 * and the cmdlet is then handed to the item it finds; items throw PSNotSupportedException for
 * operations they do not support. Lookups that only test (ItemExists, the dynamic parameter
 * methods) accept null as an answer, while cmdlets that act go through GetItemAt and end in
 * ItemNotFoundException. No state is kept here beyond the children that containers keep from their
 * last listing.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Provider;
using System.Reflection;

namespace Intel.Management.PSModule
{
    #region DriveProvider
    /// <summary>
    /// Provider of a drive of DriveItems: finds the item for a path by walking from the drive's
    /// root item through container children by name, and hands each cmdlet to that item.
    /// </summary>
    public abstract class DriveProvider : NavigationCmdletProvider, IContentCmdletProvider, IPropertyCmdletProvider
    {
        #region Methods
        /// <summary>
        /// The dynamic parameters object of the current cmdlet.
        /// </summary>
        public object GetDynamicParameters()
        {
            // DynamicParameters holds the bound dynamic parameters of the current cmdlet; items
            // reach them through the provider they are handed.
            return DynamicParameters;
        }

        /// <summary>
        /// The item a path names, or null.
        /// </summary>
        protected DriveItem FindItem(string path)
        {
            // Only drives built on DriveInfo have a root item; any other drive finds nothing.
            DriveInfo drive = PSDriveInfo as DriveInfo;
            if (drive == null)
                return null;
            // The drive root is stripped first, so root\a\b and \a\b both walk to a and then to b;
            // a path that is empty after this resolves to the root item itself.
            if (path.StartsWith(drive.Root, StringComparison.OrdinalIgnoreCase))
                path = path.Substring(drive.Root.Length);
            DriveItem item = drive.RootItem;
            foreach (string part in path.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DriveContainer container = item as DriveContainer;
                if (container == null)
                    return null;
                // Each step calls GetChildren, which relists the container and replaces the
                // children it keeps, so one lookup may query the device once per segment. Names
                // compare case-insensitively, and the first match wins.
                item = Array.Find(container.GetChildren(), i => string.Equals(i.Name, part, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                    return null;
            }
            return item;
        }

        private DriveItem GetItemAt(string path)
        {
            // Cmdlets that act on an item use this, so a missing item becomes
            // ItemNotFoundException rather than null.
            DriveItem item = FindItem(path);
            if (item == null)
                throw new ItemNotFoundException(path);
            return item;
        }

        private DriveContainer GetParentContainer(string path)
        {
            // The parent must be a container; a missing parent and a leaf parent both report the
            // parent path as not found.
            DriveContainer parent = FindItem(GetParentPath(path, PSDriveInfo.Root)) as DriveContainer;
            if (parent == null)
                throw new ItemNotFoundException(GetParentPath(path, PSDriveInfo.Root));
            return parent;
        }

        protected override bool IsValidPath(string path)
        {
            // Every path is accepted; a path that names nothing fails later, at lookup.
            return true;
        }

        protected override bool ItemExists(string path)
        {
            return FindItem(path) != null;
        }

        protected override bool IsItemContainer(string path)
        {
            return FindItem(path) is DriveContainer;
        }

        protected override bool HasChildItems(string path)
        {
            DriveContainer container = FindItem(path) as DriveContainer;
            // The children are listed to answer this, so it can cost as much as Get-ChildItem.
            return container != null && container.GetChildren().Length > 0;
        }

        protected override void GetItem(string path)
        {
            DriveItem item = GetItemAt(path);
            WriteItemObject(item.GetReturnObject(), path, item is DriveContainer);
        }

        protected override void GetChildItems(string path, bool recurse)
        {
            DriveItem item = GetItemAt(path);
            DriveContainer container = item as DriveContainer;
            if (container == null)
            {
                // A leaf asked for its children writes itself as a single item.
                WriteItemObject(item.GetReturnObject(), path, false);
                return;
            }
            foreach (DriveItem child in container.GetChildren())
            {
                string childPath = MakePath(path, child.Name);
                WriteItemObject(child.GetReturnObject(), childPath, child is DriveContainer);
                // The recursion resolves childPath again from the root, relisting each container
                // above it.
                if (recurse && child is DriveContainer)
                    GetChildItems(childPath, true);
            }
        }

        protected override void GetChildNames(string path, ReturnContainers returnContainers)
        {
            DriveContainer container = GetItemAt(path) as DriveContainer;
            // A leaf has no child names, so nothing is written.
            if (container == null)
                return;
            foreach (DriveItem child in container.GetChildren())
            {
                WriteItemObject(child.Name, MakePath(path, child.Name), child is DriveContainer);
            }
        }

        protected override void NewItem(string path, string itemTypeName, object newItemValue)
        {
            // The last path segment becomes the new item's name, and the parent container decides
            // what to create; a null result writes nothing.
            DriveItem item = GetParentContainer(path).NewItem(GetChildName(path), itemTypeName, newItemValue, this);
            if (item != null)
                WriteItemObject(item.GetReturnObject(), path, item is DriveContainer);
        }

        protected override object NewItemDynamicParameters(string path, string itemTypeName, object newItemValue)
        {
            // FindItem is used rather than GetParentContainer, so a missing parent gives no
            // dynamic parameters instead of an error.
            DriveContainer parent = FindItem(GetParentPath(path, PSDriveInfo.Root)) as DriveContainer;
            return parent == null ? null : parent.NewItemDynamicParameters(itemTypeName, newItemValue);
        }

        protected override void RemoveItem(string path, bool recurse)
        {
            // The item decides how it is removed; the recurse flag is not passed on.
            GetItemAt(path).RemoveItem(this);
        }

        protected override void SetItem(string path, object value)
        {
            GetItemAt(path).SetItem(value, this);
        }

        protected override void ClearItem(string path)
        {
            GetItemAt(path).Clear();
        }
        #endregion

        #region IContentCmdletProvider
        public IContentReader GetContentReader(string path)
        {
            return GetItemAt(path).GetContentReader(this);
        }

        public object GetContentReaderDynamicParameters(string path)
        {
            // Get-Content hands over the path as the user wrote it (drive-qualified or relative),
            // not as a provider path, so it is resolved here when it names no item as it stands.
            DriveItem item = FindItem(path) ?? FindItem(SessionState.Path.GetUnresolvedProviderPathFromPSPath(path));
            return item == null ? null : item.GetContentReaderDynamicParameters();
        }

        public IContentWriter GetContentWriter(string path)
        {
            return GetItemAt(path).GetContentWriter(this);
        }

        public object GetContentWriterDynamicParameters(string path)
        {
            // Unlike the reader, this looks up the path only as given.
            DriveItem item = FindItem(path);
            return item == null ? null : item.GetContentWriterDynamicParameters();
        }

        public void ClearContent(string path)
        {
            GetItemAt(path).ClearContent(this);
        }

        public object ClearContentDynamicParameters(string path)
        {
            return null;
        }
        #endregion

        #region IPropertyCmdletProvider
        public void GetProperty(string path, Collection<string> providerSpecificPickList)
        {
            // A null or empty pick list reads every property the item names in Properties.
            WritePropertyObject(GetItemAt(path).GetProperty(providerSpecificPickList, this), path);
        }

        public object GetPropertyDynamicParameters(string path, Collection<string> providerSpecificPickList)
        {
            return null;
        }

        /// <summary>
        /// Sets the named writable properties of the item.
        /// </summary>
        public void SetProperty(string path, PSObject propertyValue)
        {
            DriveItem item = GetItemAt(path);
            Collection<string> names = new Collection<string>();
            foreach (PSPropertyInfo prop in propertyValue.Properties)
            {
                // Each name must be one that the item lists in Properties and must name a writable
                // property, and its value is converted to that property's type. Properties are set
                // one at a time, so an error on a later one leaves the earlier ones already set.
                PropertyInfo info = item.FindProperty(prop.Name);
                if (!info.CanWrite)
                    throw new PSNotSupportedException();
                info.SetValue(item, LanguagePrimitives.ConvertTo(prop.Value, info.PropertyType));
                names.Add(info.Name);
            }
            // Only the properties just set are read back and written out.
            WritePropertyObject(item.GetProperty(names, this), path);
        }

        public object SetPropertyDynamicParameters(string path, PSObject propertyValue)
        {
            return null;
        }

        public void ClearProperty(string path, Collection<string> propertyToClear)
        {
            throw new PSNotSupportedException();
        }

        public object ClearPropertyDynamicParameters(string path, Collection<string> propertyToClear)
        {
            return null;
        }
        #endregion
    }
    #endregion

    #region DriveInfo
    /// <summary>
    /// A drive and the item at its root.
    /// </summary>
    public class DriveInfo : PSDriveInfo
    {
        /// <summary>
        /// Set by the derived drive's constructor; AmtDriveInfo sets it to an AmtRootService.
        /// </summary>
        protected DriveItem _root;

        #region Constructor
        protected DriveInfo(PSDriveInfo driveInfo)
            : base(driveInfo)
        {
        }
        #endregion

        public DriveItem RootItem
        {
            get { return _root; }
        }
    }
    #endregion
}
