/*
 * Walks a pay item category tree and adds the text "Id - Description" of each pay item containing
 * "panel only", in any case, to TalsaNex.PanelOnlyPayItems.
 */
namespace BraviLia
{
    using System.Collections.Generic;
    using System.Windows.Controls;

    public static class PanelOnlyInitialize
    {
        private static Common.PayitemDatabase pid { get; set; }

        #region Startup

        /// <summary>
        ///  Walk the Category list and its subcategories.
        /// </summary>
        private static void getCategories(List<Common.Category> cats)
        {
            foreach (Common.Category cat in cats)
            {
                // Subcategories are walked before the category's own pay items, so deeper items
                // are added first; items are appended with no check for duplicates.
                getCategories(cat.Categories);
                getPayItems(cat);
            }
        }

        /// <summary>
        ///  Get the PayItems list from the Category List.
        /// </summary>
        private static void getPayItems(Common.Category cat)
        {
            // A category with no pay item list adds nothing.
            if (cat.PayItems == null)
                return;

            foreach (Common.PayItem item in cat.PayItems)
            {
                string item_str = item.attributes.Id + " - " + item.attributes.Description;

                if (item_str.ToLower().Contains("panel only"))
                {
                    TalsaNex.PanelOnlyPayItems.Add(item_str);
                }
            }
        }

        #endregion
    }
}
