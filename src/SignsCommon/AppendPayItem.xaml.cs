// The dialog that asks for one more post pay item (number and description).
using System.Windows;

namespace SignsCommon
{
    /// <summary>
    /// OK closes with DialogResult true only when a pay item number is entered; the values are
    /// read back, trimmed, after ShowDialog.
    /// </summary>
    public partial class AppendPayItem : Window
    {
        public AppendPayItem()
        {
            InitializeComponent();
        }
        public string PayItemName => this.TextBoxPayItemName.Text.Trim();
        public string PayItemDescription => this.TextBoxPayItemDescription.Text.Trim();
        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            if (this.PayItemName.Length == 0)
            {
                this.TextBoxPayItemName.Focus();
                return;
            }
            this.DialogResult = true;
        }
    }
}
