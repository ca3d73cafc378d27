/*
 * Finds each item type in the signs item type library that still has a property named
 * AlignmentName. ValidateAndGetResult fills a Result with the library and one item type and
 * property pair per match. UpdateRequired is true when there is at least one pair. If the library
 * cannot be found, the result comes back with no pairs, so no update follows.
 */
using Bentley.DgnPlatformNET;
using System;
using System.Collections.Generic;

namespace BraviLia.VersionTools.Validators
{
    public class AN2AValidator
    {
        private static string OldPropertyName = @"AlignmentName";

        public static Result ValidateAndGetResult()
        {
            Result result = new Result();
            if (!ItemTypeUtility.TryGetItemTypeLibrary(SignsItemTypeLibrary.LibraryName, out result.Library))
                return result;
            foreach (ItemType itemType in result.Library.ItemTypes)
            {
                CustomProperty property = itemType.GetPropertyByName(OldPropertyName);
                if (property != null)
                    result.ItemTypesWithAlignmentNameProperty.Add(new ItemTypeAndProperty(itemType, property));
            }
            return result;
        }

        public class ItemTypeAndProperty
        {
            public Bentley.DgnPlatformNET.ItemType ItemType;
            public Bentley.DgnPlatformNET.CustomProperty Property;

            public ItemTypeAndProperty(Bentley.DgnPlatformNET.ItemType itemType, Bentley.DgnPlatformNET.CustomProperty property)
            {
                this.ItemType = itemType;
                this.Property = property;
            }
        }

        public class Result : IDisposable
        {
            /// <summary>
            /// Callers dispose the Result to release Library; AN2APlan does this with using.
            /// </summary>
            public Bentley.DgnPlatformNET.ItemTypeLibrary Library;
            public List<ItemTypeAndProperty> ItemTypesWithAlignmentNameProperty = new List<ItemTypeAndProperty>();
            public bool UpdateRequired => this.ItemTypesWithAlignmentNameProperty.Count > 0;

            public void Dispose()
            {
                Common.ObjectUtility.DisposeIfValid(Library);
            }
        }
    }
}
