/*
 * For each item type that AN2AValidator recorded, renames the old property to Alignment,
 * addressing the library, item type and property by name.
 */
using BraviLia.VersionTools.Validators;

namespace BraviLia.VersionTools.Updaters
{
    public class AN2AUpdater
    {
        private static string NewPropertyName = @"Alignment";

        public static void UpdateLibraryProperty(AN2AValidator.Result result)
        {
            foreach (AN2AValidator.ItemTypeAndProperty toUpdate in result.ItemTypesWithAlignmentNameProperty)
            {
                ItemTypeUtility.TryChangePropertyName(result.Library.Name, toUpdate.ItemType.Name, toUpdate.Property.Name, NewPropertyName);
            }
        }
    }
}
