/*
 * WPF dialog that loads a pay-item database from XML and shows it as a tree of categories and pay
 * items. Only categories whose description contains the selection type are shown, and the items
 * can be narrowed with search text. During initialization it restores the saved window size,
 * deserializes the database and remembers where the file was found. LoadTreeView rebuilds the tree
 * from the loaded data every time the filter changes. OK or a double-click sets SelectedPayItem,
 * SelectedPayItemData and DialogResult = true, and closing the window saves its size. The theme
 * dictionary follows the host's dark-theme preference.
 */
using Bentley.DgnPlatformNET;
using Common;
using BraviLia.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;

namespace BraviLia
{
    /// <summary>
    /// Interaction logic for PayItemDatabaseWindow.xaml
    /// </summary>
    public partial class PayItemDatabaseWindow : Window
    {

        /// <summary>
        /// Holds the deserialized database. It stays null if no file is found or loading fails, and
        /// LoadTreeView then leaves the tree empty.
        /// </summary>
        private PayitemDatabase pid;
        private string SelectionType { get; set; }
        private bool DontShow { get { return Settings.Default.DontShowPayItemDb; } }
        public string SelectedPayItem { get; set; }
        public PayItem SelectedPayItemData { get; set; }

        /// <summary>
        /// An empty or whitespace filter shows every pay item. Otherwise matching is a
        /// case-insensitive substring test.
        /// </summary>
        private string FilterString = string.Empty;
        public PayItemDatabaseWindow(string selectionType)
        {
            // Lowercased so the category match in LoadTreeView ignores case. It is set before
            // InitializeComponent because the Initialized event, whose handler builds the tree, is
            // raised during that call.
            SelectionType = selectionType.ToLower(); 
            InitializeComponent();
            setFormTheme();
        }

        public void setFormTheme()
        {
            try
            {
                // The host's dark-theme flag is read here. 0 selects the light dictionary, and any
                // other value selects the dark one.
                var useDarkMode = SignsApp.microstation.GetCExpressionValue("userPrefsP->flags.useDarkTheme");
                string themeFile = (int)useDarkMode == 0
                    ? "pack://application:,,,/BraviLia;component/Forms/ThemeLightMS.xaml" :
                    "pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml" ;
                var res = new ResourceDictionary { Source = new Uri(themeFile, UriKind.Absolute) };
                // The merged dictionaries are cleared first, so calling this again leaves only one
                // theme dictionary in place.
                Resources.MergedDictionaries.Clear();
                Resources.MergedDictionaries.Add(res);
                if ((int)useDarkMode != 0)
                {
                    // In dark mode the PayItemDB element also gets a fixed grey background of RGB
                    // 68, 68, 68.
                    PayItemDB.Background = new SolidColorBrush(Color.FromRgb(68, 68, 68));
                }

            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }

        }

        private void PIDWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.Activate();
        }

        private void PIDWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                // Saves the current size so that PIDWindow_Initialized can restore it the next
                // time the dialog opens.
                Settings.Default.PayItemDialogWidth = this.Width;
                Settings.Default.PayItemDialogHeight = this.Height;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }

        private void PIDWindow_Initialized(object sender, EventArgs e)
        {
            try
            {
                // If the default location has no file, the user is asked to pick one. Cancelling
                // returns early with pid still null.
                string fileName = PayItemDBUtility.GetDatabaseLocation("payitemdb.xml");

                if (Settings.Default != null)
                {
                    Width = Settings.Default.PayItemDialogWidth;
                    Height = Settings.Default.PayItemDialogHeight;
                }

                if (!File.Exists(fileName))
                {
                    fileName = GUIUtility.OpenFile("Select PayItem Database", "",
                        "Xml file (*.xml)|*.xml|All files (*.*)|*.*", false);
                    if (!File.Exists(fileName) || string.IsNullOrEmpty(fileName))
                    {
                        return;
                    }
                }

                // If deserialization throws, the catch below logs it, and neither the tree nor the
                // saved location is updated.
                using (TextReader textReader = new StreamReader(fileName))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(PayitemDatabase));
                    pid = (PayitemDatabase)xmlSerializer.Deserialize(textReader);
                }

                LoadTreeView();

                // The location is remembered only after the file has loaded and the tree has been
                // built.
                Settings.Default.userPayItemDatabaseLocation = fileName;
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }

        private void LoadTreeView()
        {
            //Loop through the Payitem database and add items to the
            //tree view control
            TreeViewPayItem.Items.Clear();

            if (pid == null) //File does not exist or cannot be loaded
            {
                return;
            }

            foreach (var category in pid.Categories)
            {
                // The test is a substring match, so "signs" matches a description "Overhead
                // Signs", and an empty SelectionType matches every category.
                if (category.Description.ToLower().Contains(SelectionType))
                {
                    TreeViewItem rootNode = new TreeViewItem();
                    rootNode.Header = category.Title;
                    TreeViewPayItem.Items.Add(rootNode);
                    // Top-level categories are added even when they end up empty; only nested
                    // categories are pruned.
                    getCategories(rootNode, category.Categories);
                    getPayItems(rootNode, category);
                }
            }

            ExpandFirstLevel();
        }

        /// <summary>
        /// Works depth-first. Each child node is filled with its own subcategories and pay items
        /// before the test, so empty branches are removed from the bottom up. For example, a
        /// subcategory whose items are all filtered out disappears, and so does a parent left with
        /// no children.
        /// </summary>
        private void getCategories(TreeViewItem parent, List<Category> cats)
        {
            //Iterate through the categories and assign accordingly
            //We need to determine here if there are items associated with this category
            //Currently, we need to add the category to the list only if there
            //are items associated

            foreach (var cat in cats)
            {
                TreeViewItem item = new TreeViewItem();
                item.Header = cat.Title;
                getCategories(item, cat.Categories);

                //Add Pay items to item
                getPayItems(item, cat);

                if (item.Items.Count > 0)
                {
                    parent.Items.Add(item);
                }
            }
        }

        private void getPayItems(TreeViewItem parent, Category cat)
        {
            //Iterate through the categories and assign accordingly
            if (cat.PayItems == null)
            {
                return;
            }

            foreach (var payItem in cat.PayItems)
            {
                //quick payitem filter
                string payName = payItem.attributes.Id + " - " + payItem.attributes.Description + " - " + payItem.attributes.Layer;
                bool valid = false;
                if (string.IsNullOrWhiteSpace(FilterString))
                {
                    valid = true;
                }
                else if (payName.ToLower().Contains(FilterString.ToLower()))
                {
                    valid = true;
                }
                if (valid)
                {
                    TreeViewItem item = new TreeViewItem();
                    item.Header = payName;
                    // The PayItem is kept in Tag so SelectPayItem can return the item's data as
                    // well as its text.
                    item.Tag = payItem;
                    parent.Items.Add(item);
                }
            }
        }

        private void ButtonSearch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FilterString = TextBoxSearch.Text.Trim();
                LoadTreeView();
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SelectPayItem()
        {
            try
            {
                // Category nodes can be selected too, so SelectedPayItemData can come back null
                // even when DialogResult is true.
                TreeViewItem item = (TreeViewItem)TreeViewPayItem.SelectedItem;
                if (item == null)
                {
                    return;
                }

                // Category nodes can be selected too. In that case the header is a category title
                // and Tag is null, so SelectedPayItemData becomes null.
                SelectedPayItem = item.Header.ToString();
                SelectedPayItemData = (PayItem)item.Tag;

                DialogResult = true;

                Close();
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            SelectPayItem();
        }

        //Tree View functions
        private void ExpandAllNodes(TreeViewItem rootitem)
        {
            // Recurses before expanding each node, so every descendant of rootitem ends up
            // expanded.
            foreach (TreeViewItem item in rootitem.Items)
            {
                if (item != null)
                {
                    ExpandAllNodes(item);
                    item.IsExpanded = true;
                }
            }
        }

        private void CollapseAllNodes(TreeViewItem rootitem)
        {
            foreach (TreeViewItem item in rootitem.Items)
            {
                if (item != null)
                {
                    CollapseAllNodes(item);
                    item.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// Called after every rebuild, so only the top-level categories open and the nested ones
        /// stay closed.
        /// </summary>
        private void ExpandFirstLevel()
        {
            foreach (TreeViewItem rootitem in TreeViewPayItem.Items)
            {
                if (rootitem != null)
                {
                    rootitem.IsExpanded = true;
                }
            }
        }


        /// <summary>
        /// Expands every descendant and also each root, which ExpandAllNodes leaves alone because
        /// it only walks children.
        /// </summary>
        private void InitializeExpander()
        {
            foreach (TreeViewItem rootitem in TreeViewPayItem.Items)
            {
                if (rootitem != null)
                {
                    ExpandAllNodes(rootitem);
                    rootitem.IsExpanded = true;
                }
            }
        }

        private void ButtonExpand_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                InitializeExpander();
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }

        private void ButtonCollapse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Mirrors InitializeExpander: it collapses all descendants, then each root.
                foreach (TreeViewItem rootitem in TreeViewPayItem.Items)
                {
                    if (rootitem != null)
                    {
                        CollapseAllNodes(rootitem);
                        rootitem.IsExpanded = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }

        private void TextBoxSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies the filter the same way the Search button does.
            if (e.Key == Key.Return)
            {
                FilterString = TextBoxSearch.Text.Trim();
                LoadTreeView();
            }
        }

        /// <summary>
        /// A double-click selects any node, including a category node.
        /// </summary>
        private void TreeViewPayItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectPayItem();
        }
    }
}
