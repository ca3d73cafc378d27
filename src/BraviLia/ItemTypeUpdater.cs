/*
 * Upgrades the sign item-type library and then the sign elements in the active model.
 * UpdatePanelAndPostAttributes is the only public entry point and fixes the order of the steps.
 * Each library step opens the library itself, edits one item type, writes the library and disposes
 * it, so no library handle is shared between steps. The element pass then fills in values that are
 * still null and sets a display order taken from the two name arrays. Each element's failure is
 * logged, so one bad element does not stop the rest.
 */
using System;
using System.IO;
using Microsoft.Win32;
using MSXML;
using MDL = Bentley.MicroStation.Addin;
using DgnFile = Bentley.Interop.MicroStationDGN.File;
using Common;
using System.Resources;
using Bentley.DgnPlatformNET.Elements;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Instance;
using Bentley.Windowing.Attributes;
using Bentley.Windowing.Keyins;
using Bentley.Windowing.Controls.Primitives;
using Bentley.Windowing.Controls;
using Bentley.GeometryNET;
using Bentley.Windowing;
using Interop = Bentley.Interop.MicroStationDGN;
using BWC = Bentley.Windowing.Controls;
using Bentley.CifNET.LinearGeometry;
using Bentley.DgnPlatformNET.Geometry;

namespace BraviLia
{
    /// <summary>
    /// Upgrades the sign item-type library in place: adds new attributes to the panel, post and
    /// connector item types, drops retired post attributes, then sets the values they lack and the
    /// display order on every post and panel in the active model.
    /// </summary>
    public class ItemTypeUpdater
    {
        /// <summary>
        /// Order in which panel attributes are shown on an element, from first to last. The attach
        /// methods give index i the priority Length - (i + 1); with 18 names, PayItemNumber gets 17
        /// and PanelRotation gets 0.
        /// </summary>
        private static readonly string[] OrderedPanelAttributeNames = {
            "PayItemNumber",
            "PayItemDescription",
            "UnitOfMeasure",

            "DesignNotes",
            "ConstructionRemarks",

            "AssemblyName",

            "panelApplication",
            "PanelClass",
            "PanelName",
            "PanelDescription",
            "PanelSize",
            "State",
            "Front",
            "Row",
            "Column",
            "PanelArea",
            "Location",
            "PanelRotation",
        };

        /// <summary>
        /// Display order for post attributes on an element, read the same way as the panel list.
        /// With 15 names, ConstructionRemarks gets 14 and Alignment gets 0.
        /// </summary>
        private static readonly string[] OrderedPostAttributeNames = {
            "ConstructionRemarks",
            "DesignNotes",
            "PayItemNumber",
            "PayItemDescription",
            "PayItems",
            "UnitOfMeasure",

            "AssemblyName",

            "Installation",
            "Mounting",
            "State",
            "SignType",
            "Option",
            "BlockName",
            "Station",
            "Alignment",
        };

        public ItemTypeUpdater() { }

        /// <summary>
        /// The library name used to read item instances off elements in the attach methods, whereas
        /// the type-level steps look the library up through SignsItemTypeLibrary.LibraryName.
        /// </summary>
        private string LibraryName
        { get { return "SignITL"; } }

        private void OnProperty(ItemType itemType, string propertyName, Action<CustomProperty> action)
        {
            // The action runs only through OnValidObject, so a property this item type lacks is
            // skipped rather than dereferenced.
            CustomProperty property = itemType.GetPropertyByName(propertyName);
            property.OnValidObject(() => { action(property); });
        }

        private bool IsItemTypeCreated(string name)
        {
            bool retVal = false;
            ItemTypeLibrary itemTypeLibrary;
            // The lookup is an exact, case-sensitive match. The loop keeps scanning after a hit,
            // which does not change the result.
            if (ItemTypeUtility.TryGetItemTypeLibrary(SignsItemTypeLibrary.LibraryName, out itemTypeLibrary))
            {
                foreach (ItemType itemType in itemTypeLibrary.ItemTypes)
                {
                    if (itemType.Name.Equals(name))
                    {
                        retVal = true;
                    }
                }
            }

            // The library is released on both paths, including when TryGetItemTypeLibrary failed.
            itemTypeLibrary.DisposeIfValid();
            return retVal;
        }

        private void AddPayItemsAttributeToItemType(ItemTypeLibrary library, ItemType itemType, int priority)
        {
            CustomProperty payItemsProp = itemType.GetPropertyByName("PayItems");
            // The struct and the array are built only when PayItems is absent, so running the
            // upgrade again does not add a second definition. The priority is set every time.
            if (payItemsProp == null)
            {
                // Create the custom struct
                CustomPropertyType payItemStruct = library.AddCustomType("PayItemStruct");
                // Each array entry is a PayItemStruct holding a number and a description, both
                // strings.
                var payItemNumberProp = payItemStruct.AddProperty("PayItemNumber");
                payItemNumberProp.Type = CustomProperty.TypeKind.String;
                var payItemDescProp = payItemStruct.AddProperty("PayItemDescription");
                payItemDescProp.Type = CustomProperty.TypeKind.String;

                // Now add the PayItems array to the ItemType
                payItemsProp = itemType.AddProperty("PayItems");
                payItemsProp.Type = CustomProperty.TypeKind.Custom;
                payItemsProp.CustomType = payItemStruct;
                payItemsProp.IsArray = true;
            }
            payItemsProp.Priority = priority;
        }

        private void AddStringAttributeToItemType(ItemType itemtype, string name, int priority, string defaultValue = "")
        {
            CustomProperty stringProp = itemtype.GetPropertyByName(name);
            // An existing property keeps its type. Priority and default are overwritten on every
            // call, so repeated runs converge to the same definition.
            if (stringProp == null)
            {
                stringProp = itemtype.AddProperty(name);
                stringProp.Type = CustomProperty.TypeKind.String;
            }

            stringProp.Priority = priority;
            stringProp.DefaultValue = defaultValue;
        }

        private void AddDoubleAttributeToItemType(ItemType itemtype, string name, int priority, double defaultValue = 0.0)
        {
            // Same rule as the string helper: create the property only when it is missing, then
            // always reset its priority and default.
            CustomProperty doubleProp = itemtype.GetPropertyByName(name);
            if (doubleProp == null)
            {
                doubleProp = itemtype.AddProperty(name);
                doubleProp.Type = CustomProperty.TypeKind.Double;
            }

            doubleProp.Priority = priority;
            doubleProp.DefaultValue = defaultValue;
        }

        private void AppendNewAttributesToPanelItemType()
        {
            ItemTypeLibrary itemtypelibrary;
            ItemType itemtype;
            // Nothing is written when either the library or SignPanelIT is missing. The library is
            // still disposed below.
            if (ItemTypeUtility.TryGetItemTypeLibrary(SignsItemTypeLibrary.LibraryName, out itemtypelibrary) &&
                ItemTypeUtility.TryGetItemType(itemtypelibrary, "SignPanelIT", out itemtype))
            {
                // Type-level priorities count down from 18 to 0, so the pay fields sort first and
                // PanelRotation sorts last. Station takes slot 8, between PanelDescription at 9
                // and PanelSize at 7.
                AddStringAttributeToItemType(itemtype, "PayItemNumber", 18, "");
                AddStringAttributeToItemType(itemtype, "PayItemDescription", 17, "");
                AddStringAttributeToItemType(itemtype, "UnitOfMeasure", 16, "EA");

                AddStringAttributeToItemType(itemtype, "DesignNotes", 15, "");
                AddStringAttributeToItemType(itemtype, "ConstructionRemarks", 14, "");

                AddDoubleAttributeToItemType(itemtype, "PanelRotation", 0, 0.0);

                AddStringAttributeToItemType(itemtype, "Station", 8, "");
                // These attributes already exist on the type and only get a new priority. Any that
                // are absent are skipped through OnProperty.
                OnProperty(itemtype, "AssemblyName", (prop) => { prop.Priority = 13; });
                OnProperty(itemtype, "panelApplication", (prop) => { prop.Priority = 12; });
                OnProperty(itemtype, "PanelClass", (prop) => { prop.Priority = 11; });
                OnProperty(itemtype, "PanelName", (prop) => { prop.Priority = 10; });
                OnProperty(itemtype, "PanelDescription", (prop) => { prop.Priority = 9; });
                OnProperty(itemtype, "PanelSize", (prop) => { prop.Priority = 7; });
                OnProperty(itemtype, "State", (prop) => { prop.Priority = 6; });
                OnProperty(itemtype, "Front", (prop) => { prop.Priority = 5; });
                OnProperty(itemtype, "Row", (prop) => { prop.Priority = 4; });
                OnProperty(itemtype, "Column", (prop) => { prop.Priority = 3; });
                OnProperty(itemtype, "PanelArea", (prop) => { prop.Priority = 2; });
                OnProperty(itemtype, "Location", (prop) => { prop.Priority = 1; });

                // One Write persists all of the additions and priority changes above together.
                itemtypelibrary.Write();

            }
            itemtypelibrary.DisposeIfValid();
        }

        private void AppendNewAttributesToPostItemType()
        {
            ItemTypeLibrary itemtypelibrary;
            ItemType itemtype;
            if (ItemTypeUtility.TryGetItemTypeLibrary(SignsItemTypeLibrary.LibraryName, out itemtypelibrary) &&
                ItemTypeUtility.TryGetItemType(itemtypelibrary, "SignPostIT", out itemtype))
            {
                // Post priorities run from 14 down to 0. PayItems, the struct array, sits at 12
                // between the description and UnitOfMeasure.
                AddStringAttributeToItemType(itemtype, "PayItemNumber", 14, "");
                AddStringAttributeToItemType(itemtype, "PayItemDescription", 13, "");
                AddPayItemsAttributeToItemType(itemtypelibrary, itemtype, 12);
                AddStringAttributeToItemType(itemtype, "UnitOfMeasure", 11, "EA");

                AddStringAttributeToItemType(itemtype, "DesignNotes", 10, "");
                AddStringAttributeToItemType(itemtype, "ConstructionRemarks", 9, "");

                OnProperty(itemtype, "AssemblyName", (prop) => { prop.Priority = 8; });

                OnProperty(itemtype, "Installation", (prop) => { prop.Priority = 7; });
                OnProperty(itemtype, "Mounting", (prop) => { prop.Priority = 6; });
                OnProperty(itemtype, "State", (prop) => { prop.Priority = 5; });
                OnProperty(itemtype, "SignType", (prop) => { prop.Priority = 4; });
                OnProperty(itemtype, "Option", (prop) => { prop.Priority = 3; });
                OnProperty(itemtype, "BlockName", (prop) => { prop.Priority = 2; });
                OnProperty(itemtype, "Station", (prop) => { prop.Priority = 1; });
                OnProperty(itemtype, "Alignment", (prop) => { prop.Priority = 0; });

                itemtypelibrary.Write();
            }
            itemtypelibrary.DisposeIfValid();
        }

        private void AppendNewAttributesToConnectorItemType()
        {
            ItemTypeLibrary itemtypelibrary;
            ItemType itemtype;
            if (ItemTypeUtility.TryGetItemTypeLibrary(SignsItemTypeLibrary.LibraryName, out itemtypelibrary) &&
                ItemTypeUtility.TryGetItemType(itemtypelibrary, "SignConnectorIT", out itemtype))
            {
                // Adds the two id attributes to the connector type and moves AssemblyName to
                // priority 2, above them.
                AddStringAttributeToItemType(itemtype, "SourceItemId", 1, "");
                AddStringAttributeToItemType(itemtype, "TargetItemId", 0, "");
                OnProperty(itemtype, "AssemblyName", (prop) => { prop.Priority = 2; });
                itemtypelibrary.Write();
            }
            itemtypelibrary.DisposeIfValid();
        }

        private void RemoveProperty(ItemType itemType, string name)
        {
            CustomProperty property = itemType.GetPropertyByName(name);
            // Removing a property that is already gone is a no-op, so this step can run again
            // safely.
            property.OnValidObject(() => { itemType.RemoveProperty(property); });
        }

        /// <summary>
        /// Runs after the renames in UpdatePostPropertyNames, so any PayName or PayItem left at
        /// this point is removed together with its data.
        /// </summary>
        private void RemoveOldAttributesFromPostItemType()
        {
            ItemTypeLibrary itemtypelibrary;
            ItemType itemtype;
            if (ItemTypeUtility.TryGetItemTypeLibrary(SignsItemTypeLibrary.LibraryName, out itemtypelibrary) &&
                ItemTypeUtility.TryGetItemType(itemtypelibrary, "SignPostIT", out itemtype))
            {
                RemoveProperty(itemtype, "PayName");
                RemoveProperty(itemtype, "PayItem");
                itemtypelibrary.Write();
            }
            itemtypelibrary.DisposeIfValid();
        }

        private void SetAttributePriority(IDgnECInstance appliedItem, string name, int priority)
        {
            IECPropertyValue property = appliedItem.GetPropertyValue(name);
            // Hands the priority to SetArrayIndex and writes the instance once per attribute, so
            // an element gets one write for each name in the ordered list.
            property.OnValidObject(() => { property.SetArrayIndex(priority); appliedItem.WriteChanges(); });
        }

        /// <summary>
        /// Does nothing when the instance has no property with that name, so a value for a missing
        /// attribute is skipped. Only an attribute the element holds no value for yet is set, so
        /// running the update again keeps the values elements hold.
        /// </summary>
        private void SetAttributeValue(IDgnECInstance appliedItem, string name, string value = "")
        {
            IECPropertyValue property = appliedItem.GetPropertyValue(name);
            property.OnValidObject(() => { if (property.IsNull) { property.StringValue = value; appliedItem.WriteChanges(); } });
        }

        private void RemoveAttribute(IDgnECInstance appliedItem, string name)
        {
            IECPropertyValue property = appliedItem.GetPropertyValue(name);
            // Drops the stored value and writes the instance straight away.
            property.OnValidObject(() => { appliedItem.RemoveValue(property); appliedItem.WriteChanges(); });
        }

        private void AttachNewAttributesToPanelElement(Element element)
        {
            try
            {
                // GetCustomItem yields null for an element without a SignPanelIT instance, and
                // that element is left untouched.
                var host = new CustomItemHost(element, false);
                var instance = host.GetCustomItem(LibraryName, "SignPanelIT");
                if (instance != null)
                {
                    IECPropertyValue prop = null;
                    string payItemNumber = string.Empty;

                    // The old PayItem value seeds both the new number and the new description.
                    // When it is missing, both become empty; a panel that holds them keeps them.
                    prop = instance.GetPropertyValue("PayItem");
                    if (prop != null)
                    {
                        payItemNumber = prop.StringValue;
                    }
                    this.SetAttributeValue(instance, "PayItemNumber", payItemNumber);
                    this.SetAttributeValue(instance, "PayItemDescription", payItemNumber);
                    this.SetAttributeValue(instance, "UnitOfMeasure", "EA");

                    this.SetAttributeValue(instance, "DesignNotes", "");
                    this.SetAttributeValue(instance, "ConstructionRemarks", "");
                    // Like the other defaults, this is written only while the panel still holds no
                    // value for PanelRotation.
                    this.SetAttributeValue(instance, "PanelRotation", "");

                    // Priorities follow the array from the top: i = 0 gives 18 - 1 = 17 and the
                    // last index gives 0.
                    for (int i = 0; i < OrderedPanelAttributeNames.Length; i++)
                    {
                        var priority = OrderedPanelAttributeNames.Length - (i + 1);
                        this.SetAttributePriority(instance, OrderedPanelAttributeNames[i], priority);
                    }
                }
            }
            catch (Exception e) { LogUtility.LogEx(e); }
        }

        private void AttachNewAttributesToPostElement(Element element)
        {
            try
            {
                var host = new CustomItemHost(element, false);
                var instance = host.GetCustomItem(LibraryName, "SignPostIT");
                if (instance != null)
                {
                    // Posts get no pay-item seeding here: the earlier rename already carries
                    // PayName and PayItem values over to the new names.
                    this.SetAttributeValue(instance, "ConstructionRemarks", "");
                    this.SetAttributeValue(instance, "DesignNotes", "");
                    this.SetAttributeValue(instance, "UnitOfMeasure", "EA");

                    for (int i = 0; i < OrderedPostAttributeNames.Length; i++)
                    {
                        int priority = OrderedPostAttributeNames.Length - (i + 1);
                        this.SetAttributePriority(instance, OrderedPostAttributeNames[i], priority);
                    }
                }
            }
            catch (Exception e) { LogUtility.LogEx(e); }
        }

        private void UpdatePostPropertyNames()
        {
            ItemTypeLibrary lib;
            // Returns before anything is opened, so there is nothing to dispose on this path.
            if (!ItemTypeUtility.TryGetItemTypeLibrary(SignsItemTypeLibrary.LibraryName, out lib))
            { return; }

            ItemType itemType;
            if (ItemTypeUtility.TryGetItemType(lib, "SignPostIT", out itemType))
            {
                CustomProperty payNameProperty;
                // Each rename happens only when the old name is still present, which makes a
                // second run a no-op. The rename's result is not checked.
                if (ItemTypeUtility.TryGetItemTypeProperty(lib, itemType, "PayName", out payNameProperty))
                {
                    ItemTypeUtility.TryChangePropertyName(lib, itemType, payNameProperty, "PayItemNumber");
                }
                CustomProperty payItemProperty;
                if (ItemTypeUtility.TryGetItemTypeProperty(lib, itemType, "PayItem", out payItemProperty))
                {
                    ItemTypeUtility.TryChangePropertyName(lib, itemType, payItemProperty, "PayItemDescription");
                }
            }

            lib.Dispose();
        }

        private void AttachNewAttributesToElements()
        {
            ModelElementsCollection elements = SignsApp.GetActiveDgnModel().GetGraphicElements();

            foreach (var element in elements)
            {
                // An element that passes as a post is handled as a post only, and the panel check
                // is skipped for it.
                var postItemType = new PostItemType(element);
                if (postItemType.IsValid)
                {
                    AttachNewAttributesToPostElement(element);
                    continue;
                }

                var panelItemType = new PanelItemType(element);
                if (panelItemType.IsValid)
                {
                    AttachNewAttributesToPanelElement(element);
                }
            }
        }

        /// <summary>
        /// Quits without changes when the library or the SignPostIT item type does not exist. The
        /// steps run in order: rename the old pay attributes, define attributes, remove retired
        /// ones, then update the elements.
        /// </summary>
        public void UpdatePanelAndPostAttributes()
        {
            if (!SignsItemTypeLibrary.IsLibraryCreated()) { return; }
            if (!IsItemTypeCreated("SignPostIT")) { return; }

            // The renames run first, before PayItemNumber and PayItemDescription are added and
            // before RemoveOldAttributesFromPostItemType deletes whatever still carries the old
            // names, so the values on existing posts are kept.
            this.UpdatePostPropertyNames();
            AppendNewAttributesToPanelItemType();
            AppendNewAttributesToPostItemType();
            AppendNewAttributesToConnectorItemType();
            RemoveOldAttributesFromPostItemType();
            AttachNewAttributesToElements();
        }
    }
}
