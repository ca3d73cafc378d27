/*
 * Wraps a MicroStation element together with the item-type instance applied to it, where the
 * subclass supplies the library and type names used for the lookup. Both element constructors
 * resolve the element and immediately try to fetch an existing applied instance; IsValid reports
 * whether one was found, and Attach applies a new one. The typed and array property helpers read
 * and write that instance by access string and then write changes back. The scalar setters suspend
 * SignsApp.ReconnectAllAssemblyPostsEnabled while they write. The library and type creation
 * helpers may replace the stored names with the names the library actually used.
 */
using System;
using System.Collections.Generic;

using Common;

using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.GeometryNET;

using Bentley.ECObjects;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.UI;

namespace BraviLia
{
    /// <summary>
    /// The base constructors call GetAppliedItem, which reads the overridden LibraryName and
    /// TypeName before any subclass constructor body runs, so values set only in that body are not
    /// yet seen by the first lookup.
    /// </summary>
    public abstract class BaseItemType
    {
        //Abstract methods and properties
        public abstract string LibraryName { get; set; }
        public abstract string TypeName { get; set; }

        public abstract void SetPropertiesIsReadOnly(bool isReadOnly);
        public abstract void HideProperties();

        /// <summary>
        /// This is false when no instance was found, when the lookup threw, and after
        /// DeleteFromModel.
        /// </summary>
        public bool IsValid { get { return this.AppliedItem != null; } }

        //Constructors
        public BaseItemType() { }
        /// <summary>
        /// The element is taken from the interop object's 64-bit id and looked up again through
        /// ElementUtility, so the rest of the class works on the DgnPlatformNET element.
        /// </summary>
        public BaseItemType(Bentley.Interop.MicroStationDGN.Element e)
        {
            long id = e.ID64;
            ElementId eId = new ElementId(ref id);
            element = Common.ElementUtility.FindElementById((long)eId);
            this.AppliedItem = this.GetAppliedItem();
        }

        public BaseItemType(Element element)
        {
            this.element = element;
            this.AppliedItem = this.GetAppliedItem();
        }

        //Protected members
        protected Element element;
        /// <summary>
        /// ElementId dereferences this, so it throws when the element lookup in the constructor
        /// produced null.
        /// </summary>
        public Element Element { get { return this.element; } }
        public ElementId ElementId { get { return this.Element.ElementId; } }


        //Public members
        public void Attach()
        {
            // This replaces AppliedItem, so later property calls go to the newly applied instance
            // and IsValid turns true when the apply succeeds.
            this.AppliedItem = this.CreateAppliedItem();
        }

        /// <summary>
        /// The getters and array helpers dereference this without a null check, so they require
        /// IsValid.
        /// </summary>
        private IDgnECInstance AppliedItem { get; set; }

        /// <summary>
        /// This does a linear, case-sensitive search by exact name and returns null when no item
        /// type in the library matches TypeName.
        /// </summary>
        protected ItemType GetItemType()
        {
            ItemType itemType = null;
            foreach (ItemType it in this.GetItemTypeLibraryByName().ItemTypes)
            {
                if (it.Name == TypeName)
                { itemType = it; break; }
            }

            return itemType;
        }

        /// <summary>
        /// The definition is found by name in the library, then applied to the element through a
        /// CustomItemHost built on the same element.
        /// </summary>
        protected IDgnECInstance CreateAppliedItem()
        {
            ItemType itemType = this.GetItemType();

            CustomItemHost customItemHost = new CustomItemHost(this.element, false);
            return customItemHost.ApplyCustomItem(itemType);
        }

        protected IDgnECInstance GetAppliedItem()
        {
            try
            {
                // Any exception is swallowed and reported as null, so IsValid cannot tell a
                // missing item from a failed lookup.
                return new CustomItemHost(this.element, false).GetCustomItem(LibraryName, TypeName);
            }
            catch { }

            return null;
        }

        //Item Type Library Methods
        private ItemTypeLibrary GetItemTypeLibraryByName()
        {
            // The library is looked up in the active file on every call and is not cached, which
            // is why the note before CreateNewItemType applies.
            return ItemTypeLibrary.FindByName(LibraryName, SignsApp.GetActiveDgnFile());
            
        }

        /// <summary>
        /// This returns false when Create gives null and otherwise returns the result of Write.
        /// LibraryName takes the name the library was created with, so later lookups by name find
        /// it.
        /// </summary>
        protected bool CreateNewLibrary()
        {
            using (ItemTypeLibrary itl = ItemTypeLibrary.Create(this.LibraryName, SignsApp.GetActiveDgnFile()))
            {
                if (itl == null) return false;
                this.LibraryName = itl.Name;
                return itl.Write();
            }
        }

        //NOTE: if you create a new Item Type Library, 
        //GetItemTypeLibraryByName will now return the new library, so if you call CreateNewItemType twice,
        //the item type will instead be added to the new library.
        protected bool CreateNewItemType()
        {
            // This returns false when no library has LibraryName. TypeName is updated only when
            // AddItemType returns a type, but the library is written either way.
            using (ItemTypeLibrary library = this.GetItemTypeLibraryByName())
            {
                ItemType itemType = library?.AddItemType(this.TypeName);
                if (itemType != null) 
                    this.TypeName = itemType.Name;
                return library != null && library.Write();
            }
        }

        /// <summary>
        /// This returns null when the library is null, no item type has the id, or Write fails. The
        /// property is single-valued and takes the given type and default.
        /// </summary>
        protected static CustomProperty CreateNewItemTypePropertyDefinition(ItemTypeLibrary library, uint itemTypeId, string propertyName, CustomProperty.TypeKind type, object value)
        {
            ItemType itemType = library?.GetItemTypeById(itemTypeId);

            if (itemType != null)
            {
                CustomProperty customProperty = itemType.AddProperty(propertyName);
                if (customProperty != null)
                {
                    customProperty.Type = type;
                    customProperty.DefaultValue = value;
                    customProperty.IsArray = false;
                }
                if (library.Write())
                    return customProperty;
            }

            return null;
        }

        //Properties
        protected void SetPropertyValue(string name, string value)
        {
            // The flag is restored in finally, so it comes back on even when the write throws.
            // Errors are shown with InfoMessage and not rethrown.
            BraviLia.SignsApp.ReconnectAllAssemblyPostsEnabled = false;
            try
            {
                // When no property has this name, nothing is written.
                IECPropertyValue propertyValue = this.AppliedItem.GetPropertyValue(name);
                if (propertyValue != null)
                {
                    propertyValue.StringValue = value;
                    this.AppliedItem.WriteChanges();
                }
            }
            catch (Exception ex) { Active.InfoMessage("SetPropertyValue Exception: " + ex.Message); }
            finally { BraviLia.SignsApp.ReconnectAllAssemblyPostsEnabled = true; }
        }

        /// <summary>
        /// This mirrors SetPropertyValue for doubles, with the same flag handling and the same
        /// message text.
        /// </summary>
        protected void SetDoublePropertyValue(string name, double value)
        {
            BraviLia.SignsApp.ReconnectAllAssemblyPostsEnabled = false;
            try
            {
                IECPropertyValue propertyValue = this.AppliedItem.GetPropertyValue(name);
                if (propertyValue != null)
                {
                    propertyValue.DoubleValue = value;
                    this.AppliedItem.WriteChanges();
                }
            }
            catch (Exception ex) { Active.InfoMessage("SetPropertyValue Exception: " + ex.Message); }
            finally { BraviLia.SignsApp.ReconnectAllAssemblyPostsEnabled = true; }
        }
        protected string GetPropertyValue(string name)
        {
            string value = string.Empty;
            // This returns an empty string when the property is not found, and throws when
            // AppliedItem is null.
            IECPropertyValue propertyValue = this.AppliedItem.FindPropertyValue(name, false, false, false);
            if (propertyValue != null)
                value = propertyValue.StringValue;
            return value;
        }

        protected double GetDoublePropertyValue(string name)
        {
            double value = 0.0;
            // A missing property yields 0.0, which looks the same as a stored zero.
            IECPropertyValue propertyValue = this.AppliedItem.FindPropertyValue(name, false, false, false);
            if (propertyValue != null)
                value = propertyValue.DoubleValue;
            return value;
        }

        //Array Extensions

        public void SetArrayPropertyValue(string arrayName, int index, string name, string value)
        {
            // The access string for array "Signs", index 2 and member "Code" is "Signs[2].Code".
            string entry = string.Format("{0}[{1}].{2}", arrayName, index, name);
            this.AppliedItem.SetAsString(entry, value);

            // Each call writes at once, so setting several members costs one write each.
            this.AppliedItem.WriteChanges();
        }

        public string GetArrayPropertyValue(string arrayName, int index, string name)
        {
            string entry = string.Format("{0}[{1}].{2}", arrayName, index, name);
            return this.AppliedItem.GetAsString(entry);
        }


        public int GetArrayCount(string arrayName)
        {
            // A missing array counts as 0 entries.
            IECArrayValue array = this.AppliedItem.GetArray(arrayName);
            if (array == null) return 0;
            return array.Count;
        }

        public void RemoveArrayItem(string arrayName, int index)
        {
            IECArrayValue array = this.AppliedItem.GetArray(arrayName);
            if (array == null) return;
            // The entry is removed and the change is written straight away, so later indices shift
            // down by one.
            array.RemoveAt(index);
            this.AppliedItem.WriteChanges();
        }

        public int AppendArray(string arrayName)
        {
            // The struct array is created if it is absent, and one empty entry is appended. With 3
            // existing entries, Count becomes 4 and the method returns index 3.
            IECStructArrayValue array = this.AppliedItem.GetOrCreateStructArray(arrayName);
            array.Add();
            this.AppliedItem.WriteChanges();
            return array.Count - 1;
        }


        // ***************** Element and cell utils ***********************

        public DPoint3d CellSnapOrigin
        {
            get
            {
                DPoint3d snapOrigin = new DPoint3d();
                // A zero point is returned when there is no element or the element is not a cell
                // header.
                if (this.Element == null) return snapOrigin;
                CellHeaderElement cellHeaderElement = this.Element as CellHeaderElement;
                if (cellHeaderElement == null) return snapOrigin;
                cellHeaderElement.GetSnapOrigin(out snapOrigin);
                return snapOrigin;
            }
        }

        public string CellName
        {
            get
            {
                // This is empty for a missing element or a non-cell element.
                if (this.Element == null) return string.Empty;
                CellHeaderElement cellHeaderElement = this.Element as CellHeaderElement;
                if (cellHeaderElement == null) return string.Empty;
                return cellHeaderElement.CellName;
            }
        }



        /// <summary>
        /// This collects the text of every text part of each text node among the cell's children,
        /// in the order they are found. Other child element types are ignored.
        /// </summary>
        public List<string> CellPayItemNumbers
        {
            get
            {
                List<string> payItemNumbers = new List<string>();
                
                if (this.Element == null) return payItemNumbers;
                CellHeaderElement cellHeaderElement = this.Element as CellHeaderElement;
                if (cellHeaderElement == null) return payItemNumbers;

                foreach (Element subElement in cellHeaderElement.GetChildren())
                {
                    TextNodeElement textNodeElement = subElement as TextNodeElement;
                    if (textNodeElement != null)
                    {
                        foreach (TextPartId textPartID in textNodeElement.GetTextPartIds(new TextQueryOptions()))
                        {
                            TextBlock textBlock = textNodeElement.GetTextPart(textPartID);
                            payItemNumbers.Add(textBlock.ToString());
                        }
                    }
                }

                return payItemNumbers;
            }
        }

        //Debuging methods
        protected void LogPropertyNames(IDgnECInstance ecInstance)
        {
            // The access strings are written through LogError with indices starting at 0.
            IEnumerator<IECPropertyValue> list = ecInstance.GetEnumerator(true, true);

            int i = 0;
            while (list.MoveNext())
            {
                LogUtility.LogError(string.Format("property[{0}] = {1}", i, list.Current.AccessString));
                i++;
            }
        }



        public void DeleteFromModel()
        {
            // The element is deleted first, then AppliedItem is cleared so IsValid becomes false.
            // The element field still refers to the deleted element.
            Element.DeleteFromModel();
            this.AppliedItem = null;
        }

        public void SetPropertyIsReadOnly(string propertyName, bool isReadOnly)
        {
            // This changes the property on the item type's ECClass, the shared definition, and not
            // a per-instance value. It returns silently when the class or the property is missing.
            IECClass ecClass = GetItemType().ECClass;

            if (ecClass == null) return;

            IECProperty property = ecClass[propertyName];

            if (property == null) return;

            property.IsReadOnly = isReadOnly;
        }

        public void HideProperty(string propertyName)
        {
            IECClass ecClass = GetItemType().ECClass;

            if (ecClass == null) return;

            IECProperty property = ecClass[propertyName];

            if (property == null) return;


            // The property is found the same way as in SetPropertyIsReadOnly and is hidden through
            // ECPropertyPane.
            ECPropertyPane.HideProperty(property);
        }

    }
}
