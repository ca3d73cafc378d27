// The dialog that picks an assembly XML file to open.
using System.Windows;

namespace BraviLia.Forms
{
    /// <summary>
    /// path stays empty unless OK is pressed with a file named; chkSettings says whether the
    /// file's structure, justification and post are taken (SignAssembly.XMLOpen).
    /// </summary>
    public partial class OpenAssembly : Window
    {
        public string path = string.Empty;
        public OpenAssembly()
        {
            InitializeComponent();
        }
        private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
        {
            string start = string.IsNullOrWhiteSpace(this.TextBoxPath.Text) ? BraviLia.Properties.Settings.Default.userBrowse : this.TextBoxPath.Text;
            string file = GUIUtility.OpenFile("Open Assembly", start, "XML |*.xml");
            if (!string.IsNullOrEmpty(file))
            {
                this.TextBoxPath.Text = file;
            }
        }
        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(this.TextBoxPath.Text))
            {
                return;
            }
            this.path = this.TextBoxPath.Text.Trim();
            this.DialogResult = true;
        }
    }
}
