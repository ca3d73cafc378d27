/*
 * Keeps a MicroStation item type library named SignITL in the active design file, and uses its
 * types to classify and tag sign elements. Create builds the library with six item types: Post,
 * Panel, Assembly, Label, Connector and Shapes, each holding string properties. On an existing
 * library it adds only the missing types and missing Label properties, writing the library after
 * each change. The Is... methods wrap an element in the matching item type class and return its
 * IsValid. The Attach... methods pass their values to that class. SuspendElementEventHandler sets
 * TalsaNex.IsPlacementCmd for the span of a using block.
 */
using System;
using System.IO;
using APP.TalsaNex;
using Common;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;

namespace BraviLia
{
    public static class SignsItemTypeLibrary
    {
        /// <summary>
        /// The same fixed name is used for both lookup and creation. Renaming it would make
        /// existing files look as if they had no library.
        /// </summary>
        public static string LibraryName
        {
            get { return "SignITL"; }
        }

        /// <summary>
        /// Reports only whether the name is found in the active design file. The found library is
        /// disposed at once and its types are not checked.
        /// </summary>
        public static bool IsLibraryCreated()
        {
            using (ItemTypeLibrary library = ItemTypeLibrary.FindByName(LibraryName, SignsApp.GetActiveDgnFile())) {
                return library == null ? false : true;
            }
        }

        /// <summary>
        /// Main create
        /// </summary>
        public static void Create()
        {
            // A new library gets all six types; an existing one gets only the types it lacks.
            try {
                ItemTypeLibrary library = null;
                // The using disposes the library found; one created inside the block is
                // disposed there.
                using (library = ItemTypeLibrary.FindByName(LibraryName, SignsApp.GetActiveDgnFile())) {
                    // No library of that name exists, so one is created and every type is filled
                    // at once.
                    if (library == null) {
                        // Create may return null. In that case nothing is added and no error is
                        // logged.
                        library = ItemTypeLibrary.Create(LibraryName, SignsApp.GetActiveDgnFile());
                        if (library != null) {
                            CreateTypesAndProperties(library);
                            library.Dispose();
                        }
                    } else {
                        // Each type is looked up by name and added only when absent. On a complete
                        // library nothing is added, and only the Label branch still writes.
                        var itemType = library?.GetItemTypeByName("SignPostIT");
                        if (itemType == null) {
                            // The new type is written before its properties are added, so it stays
                            // in the file even if the property step fails. The property methods
                            // write again after adding.
                            itemType = library?.AddItemType("SignPostIT");
                            library.Write();
                            if (itemType != null) {
                                CreatePostProperties(library, itemType);
                            }
                        }
                        itemType = library?.GetItemTypeByName("SignPanelIT");
                        if (itemType == null) {
                            itemType = library?.AddItemType("SignPanelIT");
                            library.Write();
                            if (itemType != null) {
                                CreatePanelProperties(library, itemType);
                            }
                        }
                        itemType = library?.GetItemTypeByName("SignAssemblyIT");
                        if (itemType == null) {
                            itemType = library?.AddItemType("SignAssemblyIT");
                            library.Write();
                            if (itemType != null) {
                                CreateAssemblyProperties(library, itemType);
                            }
                        }
                        itemType = library?.GetItemTypeByName("SignLabelIT");
                        if (itemType == null) {
                            itemType = library?.AddItemType("SignLabelIT");
                            library.Write();
                            if (itemType != null) {                                
                                CreateLabelProperties(library, itemType);
                            }
                        } else {
                            // Label is the only existing type whose properties are checked. Id,
                            // Type and HasShape are each added if absent, matching
                            // CreateLabelProperties. Existing Post, Panel, Assembly, Connector and
                            // Shapes types keep whatever properties they already have.
                            if (!itemType.IsPropertyNameUsed("Id")) { 
                                AddProperty(itemType, "Id");
                            }
                            if (!itemType.IsPropertyNameUsed("Type")) {
                                AddProperty(itemType, "Type");
                            }
                            if (!itemType.IsPropertyNameUsed("HasShape")) {
                                AddProperty(itemType, "HasShape");
                            }
                            // This write runs even when all three properties were already present.
                            library.Write();
                        }
                        itemType = null;
                        itemType = library?.GetItemTypeByName("SignConnectorIT");
                        if (itemType == null) {
                            itemType = library?.AddItemType("SignConnectorIT");
                            library.Write();
                            if (itemType != null) {
                                CreateConnectorProperties(library, itemType);
                            }
                        }
                        itemType = null;
                        itemType = library?.GetItemTypeByName("SignShapesIT");
                        if (itemType == null) {
                            itemType = library?.AddItemType("SignShapesIT");
                            library.Write();
                            if (itemType != null) {
                                CreateShapesProperties(library, itemType);
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // Errors from the lookup, creation or writes are logged and not rethrown. Callers
                // can use IsLibraryCreated afterwards to see whether a library exists.
                LogUtility.LogEx(ex);
            }
        }

        #region Private Methods

        /// <summary>
        /// Fills a new, empty library. Types are added in the order Panel, Post, Assembly, Label,
        /// Connector, Shapes, and each is written both before and after its properties are set.
        /// </summary>
        private static void CreateTypesAndProperties(ItemTypeLibrary library)
        {
            try {
                if (library == null) {
                    return;
                }

                ItemType itemType = library?.AddItemType("SignPanelIT");
                if (library != null) {
                    library.Write();
                    if (itemType != null) {
                        CreatePanelProperties(library, itemType);
                    }
                    itemType = library?.AddItemType("SignPostIT");
                    library.Write();
                    if (itemType != null) {
                        CreatePostProperties(library, itemType);
                    }
                    itemType = library?.AddItemType("SignAssemblyIT");
                    library.Write();
                    if (itemType != null) {
                        CreateAssemblyProperties(library, itemType);
                    }
                    itemType = library?.AddItemType("SignLabelIT");
                    library.Write();
                    if (itemType != null) {
                        CreateLabelProperties(library, itemType);
                    }
                    itemType = library?.AddItemType("SignConnectorIT");
                    library.Write();
                    if (itemType != null) {
                        CreateConnectorProperties(library, itemType);
                    }
                    itemType = library?.AddItemType("SignShapesIT");
                    library.Write();
                    if (itemType != null) {
                        CreateShapesProperties(library, itemType);
                    }
                }
            } catch (Exception ex) {
                LogUtility.LogEx(ex);
            }
        }



        /// <summary>
        /// Every property is a string whose default is the given value. That default is an empty
        /// string unless the caller passes one, such as EA for UnitOfMeasure. Nothing here tests
        /// whether the name is already used, so code that extends an existing type tests
        /// IsPropertyNameUsed first, as the Label branch of Create does.
        /// </summary>
        private static void AddProperty(ItemType itemType, string name, string value = "")
        {
            var property = itemType.AddProperty(name);
            property.Type = CustomProperty.TypeKind.String;
            property.DefaultValue = value;
        }

        /// <summary>
        /// Each Create...Properties method adds its properties and then writes once. If one
        /// property throws, the exception is logged and the earlier properties stay added to the
        /// item type but are not written by that method. Shapes gets a single property, LabelId.
        /// </summary>
        private static void CreateShapesProperties(ItemTypeLibrary library, ItemType itemType)
        {
            try {
                AddProperty(itemType, "LabelId");
                library.Write();
            } catch (Exception ex) {
                LogUtility.LogEx(ex);
            }
        }
        /// <summary>
        /// Three properties, all empty by default.
        /// </summary>
        private static void CreateConnectorProperties(ItemTypeLibrary library, ItemType itemType)
        {
            try {
                AddProperty(itemType, "AssemblyName");
                AddProperty(itemType, "SourceItemId");
                AddProperty(itemType, "TargetItemId");
                library.Write();
            } catch (Exception ex) {
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// These are the same three names the Label branch of Create checks for, so a change here
        /// must be repeated there.
        /// </summary>
        private static void CreateLabelProperties(ItemTypeLibrary library, ItemType itemType)
        {
            try {
                AddProperty(itemType, "Id");
                AddProperty(itemType, "Type");
                AddProperty(itemType, "HasShape");
                library.Write();
            } catch (Exception ex) {
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Five properties, all empty by default.
        /// </summary>
        private static void CreateAssemblyProperties(ItemTypeLibrary library, ItemType itemType)
        {
            try {
                AddProperty(itemType, "Name");
                AddProperty(itemType, "Justify");
                AddProperty(itemType, "Structure");
                AddProperty(itemType, "AssemblyArea");
                AddProperty(itemType, "Alignment");
                library.Write();
            } catch (Exception ex) {
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Fourteen properties, seven of which also appear by name on the panel type. Only
        /// UnitOfMeasure has a non-empty default, EA.
        /// </summary>
        private static void CreatePostProperties(ItemTypeLibrary library, ItemType itemType)
        {
            try {
                AddProperty(itemType, "PayItemNumber");
                AddProperty(itemType, "PayItemDescription");
                AddProperty(itemType, "UnitOfMeasure", "EA");
                AddProperty(itemType, "DesignNotes");
                AddProperty(itemType, "ConstructionRemarks");
                AddProperty(itemType, "AssemblyName");
                AddProperty(itemType, "Installation");
                AddProperty(itemType, "Mounting");
                AddProperty(itemType, "State");
                AddProperty(itemType, "SignType");
                AddProperty(itemType, "Option");
                AddProperty(itemType, "BlockName");
                AddProperty(itemType, "Station");
                AddProperty(itemType, "Alignment");
                library.Write();
            } catch (Exception ex) {
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Eighteen properties, the first six matching the post type in both name and order.
        /// UnitOfMeasure defaults to EA and all others are empty.
        /// </summary>
        private static void CreatePanelProperties(ItemTypeLibrary library, ItemType itemType)
        {
            try {
                AddProperty(itemType, "PayItemNumber");
                AddProperty(itemType, "PayItemDescription");
                AddProperty(itemType, "UnitOfMeasure", "EA");
                AddProperty(itemType, "DesignNotes");
                AddProperty(itemType, "ConstructionRemarks");
                AddProperty(itemType, "AssemblyName");
                AddProperty(itemType, "panelApplication");
                AddProperty(itemType, "PanelClass");
                AddProperty(itemType, "PanelName");
                AddProperty(itemType, "PanelDescription");
                AddProperty(itemType, "PanelSize");
                AddProperty(itemType, "State");
                AddProperty(itemType, "Front");
                AddProperty(itemType, "Row");
                AddProperty(itemType, "Column");
                AddProperty(itemType, "PanelArea");
                AddProperty(itemType, "Location");
                AddProperty(itemType, "PanelRotation");
                library.Write();
            } catch (Exception ex) {
                LogUtility.LogEx(ex);
            }
        }

        #region signs element type itemType checks using library


        /// <summary>
        /// The following use itemType da
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static bool IsAssemblyComponent(Bentley.DgnPlatformNET.Elements.Element element) {
            // The checks short-circuit in the order shown. An element is wrapped at most six
            // times, and the checks stop at the first type that reports valid.
            return (IsAssemblyElement(element) ||
                IsConnectorElement(element) ||
                IsLabelElement(element) ||
                IsPanelElement(element) ||
                IsPostElement(element) ||
                IsShapeElement(element));
        }

        /// <summary>
        /// The following use itemType da
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static bool IsAssemblyElement(Bentley.DgnPlatformNET.Elements.Element element) {
            // These six overloads take a DgnPlatformNET element. Each call builds a fresh wrapper
            // and keeps nothing between calls.
            var itemType = new AssemblyItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsConnectorElement(Bentley.DgnPlatformNET.Elements.Element element) {
            var itemType = new ConnectorItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsLabelElement(Bentley.DgnPlatformNET.Elements.Element element) {
            var itemType = new LabelItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsPanelElement(Bentley.DgnPlatformNET.Elements.Element element) {
            var itemType = new PanelItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsPostElement(Bentley.DgnPlatformNET.Elements.Element element) {
            var itemType = new PostItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsShapeElement(Bentley.DgnPlatformNET.Elements.Element element) {
            var itemType = new ShapeItemType(element);
            return (itemType.IsValid);
        }

        /// <summary>
        /// These six overloads take a Bentley.Interop.MicroStationDGN.Element and use the same
        /// wrapper classes as the overloads above.
        /// </summary>
        public static bool IsAssemblyElement(Bentley.Interop.MicroStationDGN.Element element) {
            var itemType = new AssemblyItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsConnectorElement(Bentley.Interop.MicroStationDGN.Element element) {
            var itemType = new ConnectorItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsLabelElement(Bentley.Interop.MicroStationDGN.Element element) {
            var itemType = new LabelItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsPanelElement(Bentley.Interop.MicroStationDGN.Element element) {
            var itemType = new PanelItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsPostElement(Bentley.Interop.MicroStationDGN.Element element) {
            var itemType = new PostItemType(element);
            return (itemType.IsValid);
        }
        public static bool IsShapeElement(Bentley.Interop.MicroStationDGN.Element element) {
            var itemType = new ShapeItemType(element);
            return (itemType.IsValid);
        }

        /// <summary>
        /// The Attach methods only pass their arguments to the wrapper's Attach, which decides what
        /// is stored.
        /// </summary>
        public static void AttachAssemblyItemType(Bentley.Interop.MicroStationDGN.Element element, string alignmentName) {
            var itemType = new AssemblyItemType(element);
            itemType.Attach(alignmentName);
        }
        public static void AttachShapeItemType(Bentley.Interop.MicroStationDGN.Element element, string eId) {
            var itemType = new ShapeItemType(element);
            itemType.Attach(eId);
        }
        public static void AttachLabelItemType(Bentley.Interop.MicroStationDGN.Element element, string panelEltId, string hasshape, string type) {
            var itemType = new LabelItemType(element);
            itemType.Attach(panelEltId, hasshape, type);
        }
        public static void AttachConnectorItemType(Bentley.Interop.MicroStationDGN.Element element, string assemblyName, string sourceItemId, string targetItemId) {
            var itemType = new ConnectorItemType(element);
            itemType.Attach(assemblyName, sourceItemId, targetItemId);
        }
        public static void AttachPostItemType(Bentley.Interop.MicroStationDGN.Element element, string stationLabel, string alignmentName) {
            // The assembly name comes from the current assembly, or is empty when none is current.
            // It is passed between the station label and the alignment name.
            string assemblyName = TalsaNex.CurAssembly != null ? TalsaNex.CurAssembly.Name : "";
            var itemType = new PostItemType(element);
            itemType.Attach(stationLabel, assemblyName, alignmentName);
        }

        #endregion signs element type itemType changes using library  

        #endregion
    }

    /// <summary>
    /// Marks a placement command as running while an instance is alive: construction sets
    /// TalsaNex.IsPlacementCmd and Dispose clears it. The flag is one shared bool, not a count, so
    /// disposing any instance clears it even if another is still open. There is no finalizer, so
    /// the flag is cleared only through Dispose, normally at the end of a using block.
    /// </summary>
    internal class SuspendElementEventHandler : IDisposable {
        private bool disposedValue;
        public SuspendElementEventHandler() {
            TalsaNex.IsPlacementCmd = true;
        }

        /// <summary>
        /// disposedValue makes a second Dispose do nothing. Only Dispose() calls this method, and
        /// it always passes true.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    TalsaNex.IsPlacementCmd = false;
                }
                disposedValue = true;
            }
        }
        public void Dispose() {
            Dispose(true);
        }
    }
}
