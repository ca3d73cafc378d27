// Stand-in for the CAD host's API (DgnPlatformNET item types): item-type libraries kept in the design file and item instances kept on elements.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.HostStandIn;
namespace Bentley.DgnPlatformNET
{
    public class CustomProperty : IECProperty
    {
        public enum TypeKind { String, Double, Custom }
        internal CustomProperty(string name) { Name = name; }
        public string Name { get; internal set; }
        public TypeKind Type { get; set; }
        public object DefaultValue { get; set; }
        public bool IsArray { get; set; }
        public int Priority { get; set; }
        public CustomPropertyType CustomType { get; set; }
        public bool IsReadOnly { get; set; }
        internal bool HostHidden;
    }
    public class CustomPropertyContainer
    {
        internal readonly List<CustomProperty> HostProperties = new List<CustomProperty>();
        internal CustomPropertyContainer(string name) { Name = name; }
        public string Name { get; internal set; }
        public bool IsPropertyNameUsed(string name) => HostProperties.Any(p => p.Name == name);
        public CustomProperty GetPropertyByName(string name) => HostProperties.FirstOrDefault(p => p.Name == name);
        public CustomProperty AddProperty(string name)
        {
            if (string.IsNullOrEmpty(name) || IsPropertyNameUsed(name)) return null;
            CustomProperty p = new CustomProperty(name);
            HostProperties.Add(p);
            return p;
        }
        public bool RemoveProperty(CustomProperty property) => HostProperties.Remove(property);
        internal void HostCopyPropertiesTo(CustomPropertyContainer target, Dictionary<string, CustomPropertyType> types)
        {
            foreach (CustomProperty p in HostProperties)
                target.HostProperties.Add(new CustomProperty(p.Name)
                {
                    Type = p.Type, DefaultValue = p.DefaultValue, IsArray = p.IsArray, Priority = p.Priority, IsReadOnly = p.IsReadOnly, HostHidden = p.HostHidden,
                    CustomType = p.CustomType != null && types.TryGetValue(p.CustomType.Name, out var t) ? t : p.CustomType
                });
        }
    }
    public class CustomPropertyType : CustomPropertyContainer
    {
        internal CustomPropertyType(string name) : base(name) { }
    }
    public class ItemType : CustomPropertyContainer, IECClass
    {
        internal ItemType(string name, uint id, string library) : base(name) { Id = id; HostLibrary = library; }
        internal readonly string HostLibrary;
        public uint Id { get; }
        public IECClass ECClass => this;
        IECProperty IECClass.this[string name] => GetPropertyByName(name);
    }
    public class ItemTypeLibrary : IDisposable
    {
        private readonly DgnFile file;
        private readonly List<ItemType> itemTypes = new List<ItemType>();
        private readonly List<CustomPropertyType> customTypes = new List<CustomPropertyType>();
        private uint nextId;
        private ItemTypeLibrary(string name, DgnFile file) { Name = name; this.file = file; }
        public string Name { get; }
        public IEnumerable<ItemType> ItemTypes => itemTypes.ToList();
        private ItemTypeLibrary Copy()
        {
            ItemTypeLibrary c = new ItemTypeLibrary(Name, file) { nextId = nextId };
            var types = new Dictionary<string, CustomPropertyType>();
            foreach (CustomPropertyType t in customTypes)
            {
                CustomPropertyType ct = new CustomPropertyType(t.Name);
                types[t.Name] = ct;
                c.customTypes.Add(ct);
            }
            foreach (CustomPropertyType t in customTypes) t.HostCopyPropertiesTo(types[t.Name], types);
            foreach (ItemType t in itemTypes)
            {
                ItemType it = new ItemType(t.Name, t.Id, Name);
                t.HostCopyPropertiesTo(it, types);
                c.itemTypes.Add(it);
            }
            return c;
        }
        internal static ItemType HostFindItemType(DgnFile file, string library, string itemType) =>
            file?.HostItemLibraries.FirstOrDefault(l => l.Name == library)?.itemTypes.FirstOrDefault(t => t.Name == itemType);
        public static ItemTypeLibrary FindByName(string name, DgnFile file) => file?.HostItemLibraries.FirstOrDefault(l => l.Name == name)?.Copy();
        public static ItemTypeLibrary Create(string name, DgnFile file)
        {
            if (file == null || string.IsNullOrEmpty(name)) return null;
            string unique = name;
            for (int i = 1; file.HostItemLibraries.Any(l => l.Name == unique); i++) unique = name + "_" + i;
            return new ItemTypeLibrary(unique, file);
        }
        public bool Write()
        {
            if (file == null) return false;
            int index = file.HostItemLibraries.FindIndex(l => l.Name == Name);
            if (index >= 0) file.HostItemLibraries[index] = Copy();
            else file.HostItemLibraries.Add(Copy());
            return true;
        }
        public ItemType GetItemTypeByName(string name) => itemTypes.FirstOrDefault(t => t.Name == name);
        public ItemType GetItemTypeById(uint id) => itemTypes.FirstOrDefault(t => t.Id == id);
        public ItemType AddItemType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string unique = name;
            for (int i = 1; itemTypes.Any(t => t.Name == unique); i++) unique = name + i;
            ItemType t = new ItemType(unique, ++nextId, Name);
            itemTypes.Add(t);
            return t;
        }
        public CustomPropertyType AddCustomType(string name)
        {
            if (string.IsNullOrEmpty(name) || customTypes.Any(t => t.Name == name)) return null;
            CustomPropertyType t = new CustomPropertyType(name);
            customTypes.Add(t);
            return t;
        }
        /// <summary>
        /// Dispose does nothing in this stub, whereas the host's ItemTypeLibrary is a wrapper that
        /// releases its native library when disposed.
        /// </summary>
        public void Dispose() { }
    }
    internal class ItemData
    {
        public string Library, Type;
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public ItemData Clone() => new ItemData
        {
            Library = Library, Type = Type,
            Values = Values.ToDictionary(kv => kv.Key, kv => kv.Value is List<Dictionary<string, object>> list ? list.Select(d => new Dictionary<string, object>(d)).ToList() : kv.Value)
        };
    }
    public class CustomItemHost
    {
        private readonly Element element;
        public CustomItemHost(Element element, bool scheduleChanges) { this.element = element ?? throw new ArgumentNullException(nameof(element)); }
        // An element that is in a model gives its item data as stored there, even if the object was read before.
        private List<ItemData> Items
        {
            get
            {
                Element stored = element.HostModel?.HostFind(element.HostId);
                if (stored != null && stored != element) element.HostItems = stored.HostItems.Select(d => d.Clone()).ToList();
                return element.HostItems;
            }
        }
        public IDgnECInstance GetCustomItem(string libraryName, string itemTypeName)
        {
            ItemData data = Items.FirstOrDefault(d => d.Library == libraryName && d.Type == itemTypeName);
            return data == null ? null : new ItemInstance(element, data);
        }
        public IDgnECInstance ApplyCustomItem(ItemType itemType)
        {
            if (itemType == null) throw new ArgumentNullException(nameof(itemType));
            ItemData data = Items.FirstOrDefault(d => d.Library == itemType.HostLibrary && d.Type == itemType.Name);
            if (data != null) return new ItemInstance(element, data);
            data = new ItemData { Library = itemType.HostLibrary, Type = itemType.Name };
            foreach (CustomProperty p in itemType.HostProperties.Where(p => p.DefaultValue != null && !p.IsArray)) data.Values[p.Name] = p.DefaultValue;
            element.HostItems.Add(data);
            ItemInstance instance = new ItemInstance(element, data);
            instance.WriteChanges();
            return instance;
        }
    }
    internal class ItemInstance : IDgnECInstance
    {
        private readonly Element element;
        private readonly ItemData data;
        public ItemInstance(Element element, ItemData data) { this.element = element; this.data = data; }
        private ItemType Definition => ItemTypeLibrary.HostFindItemType(element.HostModel?.GetDgnFile() ?? Host.ActiveFile, data.Library, data.Type);
        internal CustomProperty HostDefinitionOf(string name) => Definition?.GetPropertyByName(name);
        private IEnumerable<string> PropertyNames => Definition?.HostProperties.Select(p => p.Name) ?? data.Values.Keys.ToList();
        public IECPropertyValue GetPropertyValue(string name) => PropertyNames.Contains(name) ? new PropertyValue(this, name) : null;
        public IECPropertyValue FindPropertyValue(string name, bool includeStructs, bool includeArrays, bool includeNull) => GetPropertyValue(name);
        public IEnumerator<IECPropertyValue> GetEnumerator(bool includeNull, bool includeStructs) =>
            PropertyNames.Where(n => includeNull || data.Values.ContainsKey(n)).Select(n => (IECPropertyValue)new PropertyValue(this, n)).ToList().GetEnumerator();
        public void WriteChanges()
        {
            Element stored = element.HostModel?.HostFind(element.HostId);
            if (stored == null || stored == element) return;
            Element old = stored.HostSnapshot();
            stored.HostItems.RemoveAll(d => d.Library == data.Library && d.Type == data.Type);
            stored.HostItems.Add(data.Clone());
            Host.ElementChanged?.Invoke(ChangeTrackKind.CHANGETRACK_MODIFY, stored.HostSnapshot(), old);
        }
        private object Get(string access, out Dictionary<string, object> holder, out string key)
        {
            holder = data.Values; key = access;
            int open = access.IndexOf('[');
            if (open >= 0)
            {
                int close = access.IndexOf(']', open);
                List<Dictionary<string, object>> list = GetList(access.Substring(0, open), false);
                int index = int.Parse(access.Substring(open + 1, close - open - 1), CultureInfo.InvariantCulture);
                if (list == null || index < 0 || index >= list.Count) throw new ArgumentOutOfRangeException(nameof(access), access);
                holder = list[index];
                key = access.Substring(close + 1).TrimStart('.');
            }
            return holder.TryGetValue(key, out object v) ? v : null;
        }
        internal object HostGet(string access) => Get(access, out _, out _);
        internal void HostSet(string access, object value)
        {
            Get(access, out var holder, out var key);
            holder[key] = value;
        }
        internal List<Dictionary<string, object>> GetList(string name, bool create)
        {
            if (data.Values.TryGetValue(name, out object v) && v is List<Dictionary<string, object>> list) return list;
            if (!create) return null;
            list = new List<Dictionary<string, object>>();
            data.Values[name] = list;
            return list;
        }
        public void SetAsString(string access, string value) { HostSet(access, value); }
        public string GetAsString(string access) => PropertyValue.AsString(HostGet(access));
        public IECArrayValue GetArray(string name) => GetList(name, false) is List<Dictionary<string, object>> list ? new ArrayValue(list) : null;
        public IECStructArrayValue GetOrCreateStructArray(string name) => new ArrayValue(GetList(name, true));
        public void RemoveValue(IECPropertyValue value) { data.Values.Remove(value.AccessString); }
    }
    internal class PropertyValue : IECPropertyValue
    {
        private readonly ItemInstance instance;
        public PropertyValue(ItemInstance instance, string access) { this.instance = instance; AccessString = access; }
        public string AccessString { get; }
        public int ArrayIndex { get; private set; }
        internal static string AsString(object v) => v is double d ? d.ToString(CultureInfo.InvariantCulture) : v is List<Dictionary<string, object>> ? null : v?.ToString();
        public string StringValue
        {
            get => AsString(instance.HostGet(AccessString));
            set
            {
                if (instance.HostDefinitionOf(AccessString)?.Type != CustomProperty.TypeKind.Double) instance.HostSet(AccessString, value);
                else instance.HostSet(AccessString, double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (object)null);
            }
        }
        public double DoubleValue
        {
            get
            {
                object v = instance.HostGet(AccessString);
                return v == null ? 0 : v is double d ? d : double.Parse(v.ToString(), CultureInfo.InvariantCulture);
            }
            set => instance.HostSet(AccessString, value);
        }
        public bool IsNull => instance.HostGet(AccessString) == null;
        public void SetArrayIndex(int index) { ArrayIndex = index; }
    }
    internal class ArrayValue : IECArrayValue, IECStructArrayValue
    {
        private readonly List<Dictionary<string, object>> list;
        public ArrayValue(List<Dictionary<string, object>> list) { this.list = list; }
        public int Count => list.Count;
        public void RemoveAt(int index) { list.RemoveAt(index); }
        public void Add() { list.Add(new Dictionary<string, object>()); }
    }
}
namespace Bentley.DgnPlatformNET.DgnEC
{
    public interface IDgnECInstance
    {
        IECPropertyValue GetPropertyValue(string name);
        IECPropertyValue FindPropertyValue(string name, bool includeStructs, bool includeArrays, bool includeNull);
        IEnumerator<IECPropertyValue> GetEnumerator(bool includeNull, bool includeStructs);
        void WriteChanges();
        void SetAsString(string accessString, string value);
        string GetAsString(string accessString);
        IECArrayValue GetArray(string name);
        IECStructArrayValue GetOrCreateStructArray(string name);
        void RemoveValue(IECPropertyValue value);
    }
}
