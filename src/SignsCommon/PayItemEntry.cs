using System;
using System.Xml.Serialization;
using BraviLia;
using BraviLia.Forms;
using System.Windows;

namespace SignsCommon
{
    #region Class PayItemEntry
    /// <summary>
    /// Serialized as PayItemNumber and PayItemDescription elements; the public parameterless
    /// constructor is required by XmlSerializer.
    /// </summary>
    public class PayItemEntry
    {
        #region constructor
        public PayItemEntry() { }
        #endregion

        [XmlElement("PayItemNumber")]
        public string PayItemNumber { get; set; }
        [XmlElement("PayItemDescription")]
        public string PayItemDescription { get; set; }
        /// <summary>The row text of the post's pay-item list: "number - description".</summary>
        public override string ToString() => PayItemNumber + " - " + PayItemDescription;
    }
    #endregion

    internal class PayItemSelectionEvents
    {
        #region methods
        public static void RemovePayItem(int index)
        {
            // -1 (nothing selected in the list) removes nothing.
            if (index < 0 || index >= TalsaNex.CurAssembly.Post.PayItems.Count) return;
            TalsaNex.CurAssembly.Post.PayItems.RemoveAt(index);
        }

        /// <summary>
        /// Exact, case-sensitive comparison against both the post's own pay name and its existing
        /// pay items.
        /// </summary>
        private static bool IsDuplicatePayItemNumber(string payItemNumber)
        {
            // check our new pay item number against the post (top) level pay item and any sub pay items
            if (string.Equals(payItemNumber, TalsaNex.CurAssembly.Post.PayName)) return true; // duplicate
            foreach (var item in TalsaNex.CurAssembly.Post.PayItems)
            {
                if (string.Equals(item.PayItemNumber, payItemNumber)) return true; // duplicate
            }
            return false; // not a duplicate
        }

        public static void AppendPayItem()
        {
            AppendPayItem payItemWindow = new AppendPayItem();
            payItemWindow.ShowDialog();
            // DialogResult is a nullable bool, so closing the window without a choice is treated
            // like cancel.
            if (payItemWindow.DialogResult is true)
            {
                // check to ensure we don't have a pay item number duplicate in our collection
                if (IsDuplicatePayItemNumber(payItemWindow.PayItemName))
                {
                    // Duplicates are allowed if the user confirms; only "No" aborts the append.
                    if (System.Windows.Forms.DialogResult.No == System.Windows.Forms.MessageBox.Show($"PayItem Number {payItemWindow.PayItemName} already exists for this post.  Continue?",
                        "Append Pay Item", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question))
                        return;
                }
                PayItemEntry item = new PayItemEntry { PayItemNumber = payItemWindow.PayItemName, PayItemDescription = payItemWindow.PayItemDescription };
                TalsaNex.CurAssembly.Post.PayItems.Add(item);
            }
        }
        #endregion
    }
}
