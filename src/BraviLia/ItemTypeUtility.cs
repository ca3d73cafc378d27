/*
 * Reads, lists and renames properties of item types kept in item type libraries of the active
 * design file. A lookup goes from element to custom item instance to property value;
 * GetElementsWithProperty repeats it over every model, and ChangePropertyName uses that scan to
 * carry stored values across a rename. The Try and Exists methods wrap lookups and renames, log
 * any exception and turn failure into false. Overloads taking names find the library themselves
 * and dispose it on the paths where nothing tied to it is handed back; overloads taking objects
 * leave the library to the caller.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.ECObjects.Instance;
using Bentley.MstnPlatformNET;
using Common;

namespace BraviLia
{
    public class ItemTypeUtility
    {
        #region Private Functions
        /// <summary>
        /// Throws a plain Exception whose message is the given method label, a colon and the
        /// message, e.g. "SetPropertyName: Unable to find ..."; a non-null object passes through
        /// with no effect.
        /// </summary>
        private static void ThrowIfNull(object o, string method, string msg)
        {
            if (o == null)
            {
                throw new Exception(method + ": " + msg);
            }
        }
        #endregion

        /// <summary>
        /// Returns the instance of the named item type attached to the element; a null result is
        /// how GetPropertyFromElement and the rename tell that an element has no such item.
        /// </summary>
        public static IDgnECInstance GetCustomItemFromElement(Element element, string libraryName, string itemTypeName)
        {
            return new CustomItemHost(element, false).GetCustomItem(libraryName, itemTypeName);
        }

        public static IECPropertyValue GetPropertyFromElement(Element element, string libraryName, string itemTypeName, string propertyName)
        {
            var instance = GetCustomItemFromElement(element, libraryName, itemTypeName);
            // Elements without the item type give null rather than throwing, which lets the model
            // scan skip them.
            if (instance == null) { return null; }
            return instance.GetPropertyValue(propertyName);
        }

        /// <summary>
        /// Scans the graphic elements of every model of the active design file, whose item type
        /// library this is; elements in attachments (other files) are not returned.
        /// </summary>
        public static List<Tuple<Element, IECPropertyValue>> GetElementsWithProperty(string libraryName, string itemTypeName, string propertyName)
        {
            var results = new List<Tuple<Element, IECPropertyValue>>();
            var file = Session.Instance.GetActiveDgnFile();
            foreach (ModelIndex modelIndex in file.GetModelIndexCollection())
            {
                // Models that fail to load come back null and are skipped; the status is not
                // inspected otherwise.
                var model = file.LoadRootModelById(out StatusInt status, modelIndex.Id, true, false, false);
                if (model == null) { continue; }
                foreach (var element in model.GetGraphicElements())
                {
                    var value = GetPropertyFromElement(element, libraryName, itemTypeName, propertyName);
                    // Only elements whose lookup gives a value are kept, so the list holds just
                    // elements carrying the item type.
                    if (value != null)
                    {
                        results.Add(Tuple.Create(element, value));
                    }
                }
            }
            return results;
        }

        public static List<Tuple<Element, IECPropertyValue>> GetElementsWithProperty(ItemTypeLibrary library, ItemType itemType, string propertyName)
        {
            return GetElementsWithProperty(library.Name, itemType.Name, propertyName);
        }

        public static void ChangePropertyName(ItemTypeLibrary library, ItemType itemType, CustomProperty property, string newPropertyName)
        {
            // Values are captured as strings before the schema changes: once the property is
            // removed, the old name is no longer part of the item type and could not be read from
            // the instances.
            var existingElementProperties = GetElementsWithProperty(library, itemType, property.Name).ConvertAll(elemWithProperty => Tuple.Create(elemWithProperty.Item1, elemWithProperty.Item2.StringValue));
            
            itemType.RemoveProperty(property);
            // The new property is always typed String, whatever the old type was, matching the
            // string values captured above; a numeric value comes back as the text of its
            // StringValue.
            itemType.AddProperty(newPropertyName).Type = CustomProperty.TypeKind.String;
            // The library is written before the instances are updated, so the new property exists
            // when SetAsString is called on them.
            library.Write();

            foreach (var elementProperty in existingElementProperties)
            {
                var itemTypeInstance = GetCustomItemFromElement(elementProperty.Item1, library.Name, itemType.Name);
                // Each captured value is written under the new name and saved at once, element by
                // element; an exception stops the loop with the earlier elements already updated.
                itemTypeInstance.SetAsString(newPropertyName, elementProperty.Item2);
                itemTypeInstance.WriteChanges();
            }            
        }

        /// <summary>
        /// Resolves library, item type and property by name, throwing with a descriptive message at
        /// the first one missing, then hands over to the object overload.
        /// </summary>
        public static void ChangePropertyName(string itemTypeLibraryName, string itemTypeName, string currentPropertyName, string newPropertyName)
        {
            // find library
            var library = ItemTypeLibrary.FindByName(itemTypeLibraryName, Session.Instance.GetActiveDgnFile());
            try
            {
                // error if we couldn't find it
                ThrowIfNull(library, "SetPropertyName", "Unable to find item type library \"" + itemTypeLibraryName + "\" in the provided design file.");
                // find item type
                var itemType = library.GetItemTypeByName(itemTypeName);
                ThrowIfNull(itemType, "SetPropertyName", "Unable to find item type \"" + itemTypeName + "\" in library \"" + itemTypeLibraryName + "\"");
                // find property
                var property = itemType.GetPropertyByName(currentPropertyName);
                ThrowIfNull(property, "SetPropertyName", "Unable to find property \"" + currentPropertyName + "\" of item type \"" + itemTypeName + "\" in library \"" + itemTypeLibraryName + "\"");

                ChangePropertyName(library, itemType, property, newPropertyName);
            }
            finally
            {
                // The library found here is disposed after the rename, or when it fails; the
                // overload taking objects leaves disposal to the caller.
                library.DisposeIfValid();
            }
        }

        /// <summary>
        /// Logs and returns false on any exception from the rename, including one raised after the
        /// schema was already changed, so false does not mean nothing was written.
        /// </summary>
        public static bool TryChangePropertyName(ItemTypeLibrary library, ItemType itemType, CustomProperty property, string newPropertyName)
        {
            try
            {
                ChangePropertyName(library, itemType, property, newPropertyName);
            }
            catch (Exception e)
            {
                LogUtility.LogEx(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing library, type or property reaches this catch as the exception thrown by
        /// ThrowIfNull and is logged like any other failure.
        /// </summary>
        public static bool TryChangePropertyName(string itemTypeLibraryName, string itemTypeName, string currentPropertyName, string newPropertyName)
        {
            try
            {
                ChangePropertyName(itemTypeLibraryName, itemTypeName, currentPropertyName, newPropertyName);
            }
            catch (Exception e)
            {
                LogUtility.LogEx(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A lookup that throws is logged and treated like a library not found: the out value is
        /// null and the result false.
        /// </summary>
        public static bool TryGetItemTypeLibrary(string libraryName, out ItemTypeLibrary libraryOut)
        {
            try
            {
                libraryOut = ItemTypeLibrary.FindByName(libraryName, Session.Instance.GetActiveDgnFile());
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
                libraryOut = null;
            }
            return libraryOut != null;
        }

        /// <summary>
        /// Same pattern for an item type inside the given library; the library is neither disposed
        /// nor changed here.
        /// </summary>
        public static bool TryGetItemType(ItemTypeLibrary library, string itemTypeName, out ItemType itemTypeOut)
        {
            try
            {
                itemTypeOut = library.GetItemTypeByName(itemTypeName);
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
                itemTypeOut = null;
            }
            return itemTypeOut != null;
        }

        /// <summary>
        /// Disposes the library only when no item type is returned: a returned item type belongs
        /// to the library, which must stay alive while the caller uses it.
        /// </summary>
        public static bool TryGetItemType(string libraryName, string itemTypeName, out ItemType itemTypeOut)
        {
            if (TryGetItemTypeLibrary(libraryName, out var library))
            {
                TryGetItemType(library, itemTypeName, out itemTypeOut);
            }
            else
            {
                itemTypeOut = null;
            }
            if (itemTypeOut == null) { library.DisposeIfValid(); }
            return itemTypeOut != null;
        }

        public static bool TryGetItemTypeProperty(ItemTypeLibrary library, ItemType itemType, string propertyName, out CustomProperty propertyOut)
        {
            propertyOut = itemType.GetPropertyByName(propertyName);
            return propertyOut != null;
        }

        /// <summary>
        /// Same disposal as above: the library is disposed only when no property is returned.
        /// </summary>
        public static bool TryGetItemTypeProperty(string libraryName, string itemTypeName, string propertyName, out CustomProperty propertyOut)
        {
            // The item type lookup runs only when the library was found, because &&
            // short-circuits.
            if (TryGetItemTypeLibrary(libraryName, out var library) &&
                TryGetItemType(library, itemTypeName, out var itemType))
            {
                propertyOut = itemType.GetPropertyByName(propertyName);
            }
            else
            {
                propertyOut = null;
            }
            if (propertyOut == null) { library.DisposeIfValid(); }
            return propertyOut != null;
        }

        /// <summary>
        /// Finds if an item type exists in a library.
        /// </summary>
        /// <param name="library"></param>
        /// <param name="itemTypeName"></param>
        /// <returns></returns>
        public static bool ItemTypeExists(ItemTypeLibrary library, string itemTypeName)
        {
            // True only when TryGetItemType finds the type; a lookup that throws is logged and
            // counts as not existing.
            if (!TryGetItemType(library, itemTypeName, out var itemType) || itemType == null) { return false; }
            return true;
        }

        /// <summary>
        /// Finds if an item type exists in a library.
        /// </summary>
        /// <param name="itemTypeLibraryName"></param>
        /// <param name="itemTypeName"></param>
        /// <returns></returns>
        public static bool ItemTypeExists(string itemTypeLibraryName, string itemTypeName)
        {
            // Goes through the name-based TryGetItemType, which searches the active design file
            // and disposes the library when the type is missing.
            if (!TryGetItemType(itemTypeLibraryName, itemTypeName, out var itemType) || itemType == null) { return false; }
            return true;
        }
    }
}
