/*
 * Code-behind for the sign assembly panel. It lets a user browse the assemblies already in the
 * drawing, or create, open, copy and edit an assembly made of panels and a post, and then start
 * the MicroStation commands that place it. All handlers share static state on TalsaNex: Mode,
 * CurAssembly, CurPanel and Assemblies. The mode text reaching tbMode_TextChanged picks the layout
 * through SetModeView, SetModeCreate or SetModeEdit. A new assembly moves through
 * buttonAssembly_Click, buttonAddPanel_Click for each panel, buttonPanel_Click, the cascading post
 * combos and buttonPost_Click, then placement, and btnFinish_Click ends it through
 * ConfirmAssembly. The post choices come from postDefFilter, narrowed by InRange on the assembly's
 * area and width.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.ECObjects;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.XML;
using Bentley.MstnPlatformNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.Internal.MicroStation.Elements;
using View = Bentley.Interop.MicroStationDGN.View;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.GeometryModel.SDK.Edit;
using BraviLia.ProjectWise;
using System.Windows.Input;
using SignsCommon;

namespace BraviLia
{
    using Common.Post;
    using Common.Post.MicroStationModel;
    using BraviLia.VersionTools;
    using BraviLia.VersionTools.TransitionHelpers;
    using BraviLia.VersionTools.TransitionPlans;
    using Forms.AddUtilityOwner;
    using Forms.Markups;
    using Forms.Relocation;
    using FoundationOps = MicroStationLibrary.Foundation.Operations;
    using RelativePositionOps = MicroStationLibrary.RelativePositioning.Operations;

    #region Assembly Panel (Xaml Code Behind) class

    /// <summary>
    /// Interaction logic for MainAssembly.xaml
    /// </summary>
    public partial class MainAssembly : System.Windows.Controls.UserControl
    {
        #region Private Data Fields

        /// <summary>
        /// The panel location buttons, in the order ButtonLocations.SetPanelLocationButtons returns
        /// them. A button's border colour is its state: green for a location that holds a panel,
        /// yellow for the current or relocating location, and cleared for a free one.
        /// GetFreePosition treats green and red buttons as taken and walks this list in order.
        /// </summary>
        private List<Button> btnLocations = null;
        /// <summary>
        /// Post definitions narrowed by the current assembly's area and width. They feed the
        /// installation, mounting, sign type and option combos and the post search list.
        /// SetAssemblyFromSelected resets this to the full list from xmlPosts.
        /// </summary>
        private List<PostDef> postDefFilter = null;
        private string highlightedAssembly = String.Empty;
        /// <summary>
        /// Step text saved by miRelocate_Click. It is put back when the location popup closes or a
        /// relocation target is picked, and SetMode clears it.
        /// </summary>
        private string lastStep = String.Empty;
        /// <summary>
        /// The assembly name taken when SetModeEdit runs. buttonCancel_Click renames the assembly
        /// back to it.
        /// </summary>
        private string oldAssemblyName = string.Empty;
        /// <summary>
        /// Holds "Relocate" while a relocation target is awaited and "Normal" after the location
        /// popup closes. It decides what a location button click means in
        /// buttonLocationSelect_Click and SetLocationButtons.
        /// </summary>
        private string panelMode = string.Empty;
        /// <summary>
        /// Location label of the panel being relocated, taken from the button whose context menu
        /// started the relocation.
        /// </summary>
        private string relocateLocation = string.Empty;

        /// <summary>
        /// Reader over the post definitions document held in the app settings.
        /// SetAssemblyFromSelected asks it again for a full definition list.
        /// </summary>
        private TalsaNexXmlPosts xmlPosts = null;
        /// <summary>
        /// Every post definition, with no area or width filter. buttonPanel_Click and
        /// buttonOpen_Click filter this list into postDefFilter.
        /// </summary>
        private List<PostDef> xmlPostDefs = null;
        /// <summary>
        /// Copy of the assembly made when editing begins, passed by ref to TalsaNex.RenameAssembly
        /// on a rename or cancel. InitializeState and buttonNew_Click set it back to null.
        /// </summary>
        private SignAssembly EditAssembly = null;
        /// <summary>
        /// False only while buttonPanel_Click runs, and its finally block sets it back. While it is
        /// false, the installation, mounting, state, sign type and option handlers force the
        /// defaults for the first panel's state instead of keeping the user's picks.
        /// </summary>
        private bool IsAssemblyConfirmed = true;

        #endregion // Private Data Fields

        #region Constructor(s)

        public MainAssembly()
        {
            // The theme dictionaries are merged into this control's resources before the XAML is
            // loaded.
            setFormTheme();

            this.InitializeComponent();

            #region Load defaultsetting

            // SettingsDefault.xml is read from the executable folder into
            // SignsApp.defaultsettings. This step sits outside the try below, so an exception from
            // a missing or unreadable file leaves the constructor.
            string defaultSettingsFile = string.Format(@"{0}\{1}", ApplicationFolders.AppExecutable, "SettingsDefault.xml");
             XmlSerializer reader = new XmlSerializer(typeof(GeneralSettings));

             using (System.IO.FileStream file = new System.IO.FileStream(defaultSettingsFile, System.IO.FileMode.Open))
             {
                 SignsApp.defaultsettings = (GeneralSettings)reader.Deserialize(file);
             }
            #endregion
            this.ImageAngleByTwoPoints.Visibility = Visibility.Visible;

            this.expPostPayItems.Visibility = Visibility.Visible;

            AlignmentUtility.SetAlignmentNames(this);

            // cbSize is made editable so a size not in the list can be typed. The TextChanged
            // event bubbles up from the combo's inner text box, so it is hooked with AddHandler,
            // and cbSize_TextChanged copies the text into CurPanel.PanelSize.
            this.cbSize.IsEditable = true;
            this.cbSize.IsReadOnly = false;

            this.cbSize.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                                   new System.Windows.Controls.TextChangedEventHandler(cbSize_TextChanged));

            var utility = new SettingsUtility(false);
            // The folder and default toolbox settings are loaded only when FolderSettingsWasLoaded
            // reports they are not yet loaded. The flag is added after both loads.
            if (!SettingsUtility.FolderSettingsWasLoaded())
            {
                SettingsUtility.LoadFolderSettings();
                SettingsUtility.LoadDefaultToolboxSettings();
                SettingsUtility.AddDefaultsLoadedFlag();
            }

            // Add these panel location buttons to a common list to make enabling/disabling easier.
            try
            {
                this.btnLocations = ButtonLocations.SetPanelLocationButtons(this);

                // DisableProcessing holds off dispatcher processing while items are added one by
                // one. Disposing it at the end of the using block lets processing resume.
                using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                {
                    foreach (var stringApp in SignsApp.appSettings.GetApplications())
                    {
                        this.cbApp.Items.Add(stringApp);
                    }
                    
                }

                // The post definitions document is wrapped once. Both the full list and the
                // starting filter list come from separate GetPostDefs calls.
                this.xmlPosts = new TalsaNexXmlPosts(SignsApp.appSettings.peltelinXmlDoc);
                this.xmlPostDefs = this.xmlPosts.GetPostDefs();
                this.postDefFilter = this.xmlPosts.GetPostDefs();

                // The panel search list starts with the first ten panel definitions, the same view
                // tbPanelFilter_TextChanged shows for a blank filter.
                this.lvPanels.ItemsSource = SignsApp.appSettings.panelDefs.Take(10);
                this.cbPanelState.ItemsSource = SignsApp.appSettings.GetStateNames();
                this.cbPostState.ItemsSource = SignsApp.appSettings.GetStateNames();

                // Bindings in the XAML resolve against the shared TalsaNex object.
                this.DataContext = SignsApp.talsaNex;
      

                // The panel starts in the no-mode layout, with every input expander collapsed.
                SetModeNull();

                // The assemblies in the active DGN are loaded before the item type library is
                // created and the update plans run. Each step runs only after the previous one
                // returns without an exception.
                TalsaNex.ImportAssembliesFromDrawing(); // load assemblies from dgn

                SignsItemTypeLibrary.Create();  // create panel itemtype

                new AN2APlan(false).ExecutePlan();
                // The item type update has its own try, so a failure there is logged and the
                // connector update plan still runs.
                try
                {
                    ItemTypeUpdater itemTypeUpdater = new ItemTypeUpdater();
                    itemTypeUpdater.UpdatePanelAndPostAttributes();
                }
                catch (Exception oException)
                {
                    this.LogMainAssemblyCtorException(oException);
                }

                new ConnectorUpdaterPlan().ExecutePlan();

                // This is set only when every step above completed. An exception anywhere in the
                // outer try skips it.
                SignsApp.ModifyEventEnabled = true;
            }
            catch (Exception exc)
            {
                this.LogMainAssemblyCtorException(exc);
            }
        }
       

        /// <summary>
        /// Reads MicroStation's dark theme preference through a C expression. A value of 0 selects
        /// the light dictionary and any other value selects the dark one. The dictionary replaces
        /// this control's merged dictionaries and is also merged into the application resources.
        /// </summary>
        public void setFormTheme()
        {
            try
            {

                string themeURI = string.Empty;
                // The result is cast to int. If the cast or the lookup throws, the catch logs it
                // and no theme dictionary is merged.
                if ((int)SignsApp.microstation.GetCExpressionValue("userPrefsP->flags.useDarkTheme", null) == 0)
                {
                    themeURI = "pack://application:,,,/BraviLia;component/Forms/ThemeLightMS.xaml";
                }
                else
                {
                    themeURI = "pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml";
                }

                var themeDictionary = new ResourceDictionary { Source = new Uri(themeURI, UriKind.Absolute) };

                // Remove Old MergedDictionary and Add New One
                this.Resources.MergedDictionaries.Clear();
                this.Resources.MergedDictionaries.Add(themeDictionary);

                // Set Alt+Tab Dropdown Panel Color
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(themeDictionary);
            }
                
            catch (Exception oException)
            {
                Common.LogUtility.LogEx(oException);
            }
        }
       
       /// <summary>
       /// When Windows itself is in dark mode, the dark dictionary is added after whatever
       /// setFormTheme merged. In WPF a dictionary merged later wins for keys found in both.
       /// </summary>
       private void Form_Loaded(object sender, RoutedEventArgs e)
{
            try
            {
                if (Common.ThemeUtility.IsWindowsInDarkMode())
                {
                    
                    var themeDictionary = new System.Windows.ResourceDictionary
                    {
                        Source = new Uri("pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml", UriKind.Absolute)
                    };

                    this.Resources.MergedDictionaries.Add(themeDictionary);
                }
             }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
}
        /// <summary>
        /// Writes the message and the stack trace as two separate error log entries.
        /// </summary>
        private void LogMainAssemblyCtorException(System.Exception exc)
        {
            Common.LogUtility.LogError("MainAssembly constructor exception: " + exc.Message);
            Common.LogUtility.LogError("MainAssembly constructor exception stacktrace: " + exc.StackTrace);
        }
        #endregion //  Calculations and Support Operations

        /// <summary>
        /// New assembly button.  Reset form.
        /// </summary>
        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
            // Support for Edit Assembly.  No error handling.
            TalsaNex.Mode = "Create";
            // Clearing the edit copy and the connect cell keeps state from an earlier edit or copy
            // out of the new assembly.
            this.EditAssembly = null;
            SignsApp.Assembly2ConnectCell = null;

            this.expAssembly.Visibility = Visibility.Visible;
            this.expAssembly.IsExpanded = true;
            this.tbStep.Text = "Set assembly settings.";
            ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", true);
            // A fresh assembly and panel replace the current ones. The name comes from
            // GetAssemblyNameAuto and the structure defaults to "Panel and Post".
            TalsaNex.CurAssembly = new SignAssembly();
            TalsaNex.CurPanel = new SignPanel();
            TalsaNex.CurAssembly.Name = TalsaNex.GetAssemblyNameAuto();
            TalsaNex.CurAssembly.Structure = "Panel and Post";
            TalsaNex.CurAssembly.CreatedTime = DateTime.Now;

            TalsaNex.Mode = "Create";
        }

        /// <summary>
        /// Selects entry in comboBox, adding it first when it is missing. A blank or whitespace
        /// entry clears the selection instead. For example, "X" missing from a two-item list is
        /// added at index 2, and index 2 is selected. Items.Contains uses string equality, so the
        /// match is case sensitive. The target combo must not use an ItemsSource, because Items.Add
        /// needs the Items collection to be free for adding.
        /// </summary>
        private void AddAndSetToComboBox(string entry, System.Windows.Controls.ComboBox comboBox)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                comboBox.SelectedItem = null;
                return;
            }

            // If item not present in combobox, add it
            if (!comboBox.Items.Contains(entry))
            {
                var i = comboBox.Items.Add(entry);
                comboBox.SelectedIndex = i;
            }
            else
            {
                comboBox.SelectedIndex = comboBox.Items.IndexOf(entry);
            }
        }

        /// <summary>
        ///  Open assembly button. Find assembly in file and open it
        /// </summary>
        private void buttonOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TalsaNex.Mode = "Create";
                // Set again, as buttonNew does: the first setting clears the browsed selection,
                // whose handler ends in View mode.
                TalsaNex.Mode = "Create";
                this.tbStep.Text = string.Empty;

                string openFileName = string.Empty;
                bool openAsCopy = false;

                // ShowOpenAssembly fills the file name and the open-as-copy flag through ref. A
                // blank name ends the handler with nothing changed.
                TalsaNex.ShowOpenAssembly(ref openFileName, ref openAsCopy);
                if (string.IsNullOrWhiteSpace(openFileName))
                {
                    return;
                }

                // A null result from XMLOpen also ends the handler, so the current assembly is
                // kept.
                SignAssembly sa = SignAssembly.XMLOpen(openFileName, openAsCopy);
                if (sa == null)
                {
                    return;
                }

                // Whitespace is stripped first, which matches buttonAssembly_Click's rule that
                // names contain no spaces. For example, "Sign A1" becomes "SignA1" before it goes
                // through GetNextAssemblyName.
                sa.Name = System.Text.RegularExpressions.Regex.Replace(sa.Name, @"\s+", "");
                sa.Name = TalsaNex.GetNextAssemblyName(sa.Name);
                sa.CreatedTime = DateTime.Now;  // set "RFS Date" to now

                TalsaNex.SetCurAssembly(sa);

                // The first panel becomes the one shown in the panel form. An assembly with no
                // panels gets an empty one.
                if (TalsaNex.CurAssembly.Panels.Count != 0)
                {
                    TalsaNex.CurPanel = TalsaNex.CurAssembly.Panels[0];
                }
                else
                {
                    TalsaNex.CurPanel = new SignPanel();
                }

                // The same area and width filter as buttonPanel_Click. It narrows the installation
                // choices to posts that fit this assembly.
                this.postDefFilter = this.xmlPostDefs.Where(a => this.InRange(TalsaNex.CurAssembly.Area, a.AreaMin, a.AreaMax, a.AreaMinType, a.AreaMaxType) &&
                                                                 this.InRange(TalsaNex.CurAssembly.Width, a.WidthMin, a.WidthMax, a.WidthMinType, a.WidthMaxType)).ToList();

                using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                {
                    // The post values are read into locals before any combo is changed. The combo
                    // handlers run while the lists are cleared and refilled, and some of them
                    // write back into CurAssembly.Post.
                    string name = TalsaNex.CurAssembly.Name;
                    string structure = TalsaNex.CurAssembly.Structure;
                    string installation = TalsaNex.CurAssembly.Post.Installation;
                    string mounting = TalsaNex.CurAssembly.Post.Mounting;
                    string state = TalsaNex.CurAssembly.Post.State;
                    string signType = TalsaNex.CurAssembly.Post.SignType;
                    string option = TalsaNex.CurAssembly.Post.Option;
                    string blockName = TalsaNex.CurAssembly.Post.BlockName;

                    // set installation combobox, post.installation combobox
                    this.cbInstallation.Items.Clear();
                    // Installation choices are the distinct installations among the filtered
                    // definitions. The assembly's own installation is added afterwards if it is
                    // missing.
                    foreach (string instl in this.postDefFilter.Select(a => a.Installation).Distinct().ToList())
                    {
                        this.cbInstallation.Items.Add(instl);
                    }

                    this.AddAndSetToComboBox(installation, this.cbInstallation);
                    this.AddAndSetToComboBox(mounting, this.cbMounting);
                    // cbPostState has an ItemsSource (the state names), so it takes no added items.
                    this.cbPostState.SelectedItem = state;
                    this.AddAndSetToComboBox(signType, this.cbSignType);
                    this.AddAndSetToComboBox(option, this.cbOption);
                    this.AddAndSetToComboBox(blockName, this.cbPostCellName);

                    this.tbAssemblyName.Text = name;
                    this.cbStructure.Text = structure;
                }

                // Always enable edit mode so user can correct issues.
                // Since this is an opening of a file, we should have permission to edit it.
                this.expAssembly.IsEnabled = true;
                // An opened assembly goes straight to the edit layout, with every section open for
                // correction.
                this.SetPanelModeEdit(true);
                this.SetPostModeEdit(true);

                this.expAssembly.IsExpanded = true;
                this.expAssembly.Visibility = Visibility.Visible;

                if (TalsaNex.CurAssembly.IsPostOnly)
                {
                    this.expPanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.expPanel.IsEnabled = true;
                    this.expPanel.IsExpanded = true;
                    this.expPanel.Visibility = Visibility.Visible;
                }

                this.expPost.IsEnabled = true;
                this.expPost.IsExpanded = true;
                this.expPost.Visibility = Visibility.Visible;

                this.expPostPayItems.IsEnabled = true;
                this.expPostPayItems.IsExpanded = true;
                this.expPostPayItems.Visibility = Visibility.Visible;

                this.payItemsListView.ItemsSource = TalsaNex.CurAssembly.Post.PayItems;

                this.expPlacement.IsEnabled = true;
                this.expPlacement.IsExpanded = true;
                this.expPlacement.Visibility = Visibility.Visible;

                // Placement buttons by structure: a post-only assembly shows only the post button,
                // a panel-and-post assembly shows both, and any other structure shows only the
                // sign button.
                this.buttonSignPlacement.Visibility = Visibility.Visible;

                if (TalsaNex.CurAssembly.IsPostOnly)
                {
                    this.buttonSignPlacement.Visibility = Visibility.Collapsed;
                    this.buttonPostPlacement.Visibility = Visibility.Visible;
                }
                else if (TalsaNex.CurAssembly.IsPanelAndPost)
                {
                    this.buttonPostPlacement.Visibility = Visibility.Visible;
                }
                else
                {
                    this.buttonPostPlacement.Visibility = Visibility.Collapsed;
                }

                this.RefreshPreviewAssembly();
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogError("ToolboxAssembly - buttonOpen_Click: " + exc.Message);
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        ///  Save assembly button. Save assembly to file
        /// </summary>
        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // A throwaway SignAssembly is used only to call XMLSave on the current assembly. A
            // null document ends the save with no dialog.
            SignAssembly sa = new SignAssembly();

            XDocument savedoc = sa.XMLSave(TalsaNex.CurAssembly);

            if (savedoc == null)
            {
                return;
            }

            #region PW_WORKAROUND

            // The ProjectWise path is taken only when PW data is in use and the browse setting is
            // a PW path. A project id of -1 from the URN path ends the save silently.
            if (ProjectWiseManagement.UseDataFromPW() && ProjectMode.IsPWMode(BraviLia.Properties.Settings.Default.userBrowse))
            {
                int iProjectID = -1;
                int iProjectObjID = -1;

                iProjectID = PWUtility.GetProjectIdFromURNPath(BraviLia.Properties.Settings.Default.userBrowse);

                if (iProjectID == -1)
                {
                    return;
                }

                string sSaveFileName = TalsaNex.CurAssembly.Name + ".xml";
                // GetTempPath returns a path ending in a separator, so joining gives e.g.
                // "<temp>\A12.xml" for an assembly named A12. The file is written there before
                // PwBridge's dialog receives the path and ids by ref.
                sSaveFileName = System.IO.Path.GetTempPath() + sSaveFileName;
                // save before process
                savedoc.Save(sSaveFileName);

                // save
                pwbridge.net.PwBridge.SaveAsDocumentWithDialog(ref sSaveFileName, ref iProjectID, ref iProjectObjID);
            }
            else
            {
                // The local save dialog starts in the browse folder. An empty result ends the save
                // without writing.
                string sSaveFile = GUIUtility.SaveFile("Save Assembly", Properties.Settings.Default.userBrowse, "XML |*.xml", ".xml");

                if (string.IsNullOrEmpty(sSaveFile))
                {
                    return;
                }

                savedoc.Save(sSaveFile);
            }

            #endregion
        }


        /// <summary>
        /// Copy assembly button.  Copy selected values into form for quick editing.
        /// </summary>
        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The copy gets a name through GetNextAssemblyName, and its display name matches
                // that name. The connect cell is cleared so the copy is not tied to the source
                // assembly's cell.
                SignAssembly sa = TalsaNex.CurAssembly.Copy();
                sa.Name = TalsaNex.GetNextAssemblyName(sa.Name);
                sa.DisplayName = sa.Name;
                SignsApp.Assembly2ConnectCell = null;
                TalsaNex.Mode = "Create";
                // Set again, as buttonNew does: the first setting clears the browsed selection,
                // whose handler ends in View mode.
                TalsaNex.Mode = "Create";
                // The assembly, panel and post sections switch to edit before the copy becomes
                // current. The placement buttons then follow the copy's structure.
                this.SetAssemblyModeEdit();
                this.SetPanelModeEdit(true);
                this.SetPostModeEdit(true);

                this.expPlacement.IsEnabled = true;
                this.expPlacement.IsExpanded = true;
                this.expPlacement.Visibility = Visibility.Visible;

                this.buttonSignPlacement.Visibility = Visibility.Visible;

                if (sa.IsPostOnly)
                {
                    this.buttonSignPlacement.Visibility = Visibility.Collapsed;
                    this.buttonPostPlacement.Visibility = Visibility.Visible;
                }
                else if (sa.IsPanelAndPost)
                {
                    this.buttonPostPlacement.Visibility = Visibility.Visible;
                }
                else
                {
                    this.buttonPostPlacement.Visibility = Visibility.Collapsed;
                }

                // The copy replaces the current assembly only after the layout is set. Its first
                // panel, or a new empty one, goes into the panel form.
                TalsaNex.CurAssembly = sa;

                if (TalsaNex.CurAssembly.Panels.Count != 0)
                {
                    TalsaNex.CurPanel = TalsaNex.CurAssembly.Panels[0];
                }
                else
                {
                    TalsaNex.CurPanel = new SignPanel();
                }

                // The option logic is run directly to match a post definition against the current
                // combo selections. Because Mode is Create, a match overwrites the copy's
                // BlockName and pay fields.
                this.cbOption_SelectionChanged();
                this.RefreshPreviewAssembly();
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogError("ToolboxAssembly - buttonCopy_Click: " + exc.Message);
            }
        }

        /// <summary>
        /// Edit assembly button.  Open form for editing an existing assembly
        /// </summary>
        private void buttonEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Editing needs a current assembly and is refused when Edit mode is already
                // active, each with a warning box.
                if (TalsaNex.CurAssembly == null)
                {
                    // No sign assembly to edit.
                    System.Windows.MessageBox.Show("No assembly selected.", "Edit Assembly", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (TalsaNex.Mode == "Edit")
                {
                    System.Windows.MessageBox.Show("Assembly is already in edit mode.", "Edit Assembly", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Support for Edit Assembly.  No error handling.
                TalsaNex.Mode = "Edit";
                // The copy is taken after the mode switch. SetModeEdit records oldAssemblyName,
                // and tbAssemblyName_LostFocus renames this copy.
                this.EditAssembly = TalsaNex.CurAssembly.Copy();
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogError("ToolboxAssembly - buttonEdit_Click: " + exc.Message);
            }
        }

        /// <summary>
        /// Cancel editing or viewing current assembly.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // A rename made in this edit is taken back in the drawing before it is reloaded.
            if (TalsaNex.Mode == "Edit" && this.EditAssembly != null)
            {
                TalsaNex.RenameAssembly(ref this.EditAssembly, this.oldAssemblyName);
                TalsaNex.CurAssembly.Name = this.oldAssemblyName;
            }
            // ConfirmAssembly reloads the drawing and reselects by name. InitializeState and
            // SetModeNull then drop the current assembly and collapse every input section.
            // ClearAllPositions resets the location button colours.
            this.ConfirmAssembly();
            this.InitializeState();
            this.SetModeNull();
            this.ClearAllPositions();
        }

        #region Panel Definition Select Controls

        /// <summary>
        /// Change location of panel
        /// </summary>
        private void buttonLocationSelect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The location popup closes first, whatever the mode.
                this.popupLocation.IsOpen = false;

                Button btn = (Button)sender;

                string location = btn.Content.ToString();

                // In relocation, the panel at relocateLocation moves to the clicked location. Any
                // panel already there takes the old spot, so a panel at F(0,0) relocated onto an
                // occupied F(0,1) swaps with it. If no panel sits at relocateLocation, only the
                // step text is put back.
                if (panelMode == "Relocate")
                {
                    this.tbStep.Text = lastStep;

                    // See if the two panels are in the same assembly.
                    if (TalsaNex.CurAssembly.Panels.Any(a => a.Location == relocateLocation))
                    {
                        SignPanel sp1 = TalsaNex.CurAssembly.Panels.First(a => a.Location == relocateLocation);
                        SignPanel sp2 = null;

                        if (TalsaNex.CurAssembly.Panels.Any(a => a.Location == location))
                        {
                            sp2 = TalsaNex.CurAssembly.Panels.First(a => a.Location == location);
                        }

                        sp1.Location = location;

                        if (sp2 != null)
                        {
                            sp2.Location = relocateLocation;
                        }

                        TalsaNex.CurPanel = sp1;
                        RefreshPreviewPanel();
                        RefreshPreviewAssembly();
                    }
                }
                else if (TalsaNex.Mode == "View")
                {
                    // Assembly is already in view mode.  Get selected panel
                    TalsaNex.CurPanel = TalsaNex.CurAssembly.Panels.First(a => a.Location == location);

                    RefreshPreviewPanel();
                }
                else if (TalsaNex.Mode == "Create" || TalsaNex.Mode == "Edit")
                {
                    // In Create or Edit, a panel already at the location becomes the one being
                    // edited. Otherwise the unsaved current panel is moved there, and it joins the
                    // assembly only through buttonAddPanel_Click.
                    if (TalsaNex.CurAssembly.Panels.Any(a => a.Location == location))
                    {
                        TalsaNex.CurPanel = TalsaNex.CurAssembly.Panels.First(a => a.Location == location);
                    }
                    else
                    {
                        TalsaNex.CurPanel.Location = location;
                        this.tbLocation.Text = location;
                    }

                    RefreshPreviewPanel();
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Populate the class choices for the selected application.
        /// </summary>
        private void cbApp_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection handlers can fire while InitializeComponent sets up the combos. This guard
            // keeps them from using controls and state that are not ready yet.
            if (!this.IsInitialized)
            {
                return;
            }

            try
            {
                // The class picked before the refill is remembered and selected again when the new
                // application still offers it.
                string selectedClass = this.cbClass.SelectedItem == null ? string.Empty : this.cbClass.SelectedItem.ToString();
                this.cbClass.Items.Clear();

                if (this.cbApp.SelectedItem == null)
                {
                    return;
                }

                using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                {
                    foreach (var classString in SignsApp.appSettings.GetClasses(this.cbApp.SelectedItem.ToString()))
                    {
                        this.cbClass.Items.Add(classString);
                    }

                    // Retain the previous class selection if it is still available.
                    if (!string.IsNullOrEmpty(selectedClass) && cbClass.Items.Contains(selectedClass))
                    {
                        cbClass.Text = selectedClass;
                    }
                }

                // Size and state are reset only when the user changed the combo, that is when it
                // has focus or its drop-down is open. Changes made from code keep the panel's size
                // and state.
                if (this.cbApp.IsFocused || this.cbApp.IsDropDownOpen)
                {
                    TalsaNex.CurPanel.PanelSize = String.Empty;
                    this.cbPanelState.SelectedItem = null;
                }
            }
            catch (Exception oException)
            {
                Common.LogUtility.LogEx(oException);
            }
        }

        /// <summary>
        /// Populate the panel name choices for the selected application and class.
        /// </summary>
        private void cbClass_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            try
            {
                this.cbName.Items.Clear();

                if (this.cbClass.SelectedItem == null)
                {
                    return;
                }

                using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                {
                    List<string> lstnamedesc = new List<string>();

                    // Each entry is built as "name [description]", and cbName_SelectionChanged and
                    // lvPanels_MouseClick both depend on that form. The list is sorted with
                    // NaturalStringComparer before it is shown.
                    string cbApptext = this.cbApp.SelectedItem.ToString();
                    string cbClstext = this.cbClass.SelectedItem.ToString();

                    IEnumerable<PanelDef> panelDefs;
                    panelDefs = SignsApp.appSettings.GetPanelNameDefs(cbApptext, cbClstext);


                    foreach (PanelDef panelDef in panelDefs)
                    {
                        string combinestring = panelDef.PanelName + " [" + panelDef.PanelDesc + "]";

                        lstnamedesc.Add(combinestring);
                    }

                    lstnamedesc = lstnamedesc.OrderBy(x => x, new Common.Forms.NaturalStringComparer()).ToList();

                    foreach (var nameDesc in lstnamedesc)
                    {
                        this.cbName.Items.Add(nameDesc);
                    }
                }

                if (this.cbClass.IsFocused || this.cbClass.IsDropDownOpen)
                {
                    TalsaNex.CurPanel.PanelSize = String.Empty;
                    this.cbPanelState.SelectedItem = null;
                }
            }
            catch (Exception oException)
            {
                Common.LogUtility.LogEx(oException);
            }
        }

        /// <summary>
        /// Populate the size choices for the selected panel name and refresh the panel preview.
        /// </summary>
        private void cbName_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string cbNameText = String.Empty;

            if (!this.IsInitialized)
            {
                return;
            }

            try
            {
                this.cbSize.Items.Clear();

                // With no panel name picked, the preview image is cleared and its group box
                // hidden.
                if (this.cbName.SelectedItem == null)
                {
                    this.imgPanel.Source = null;
                    this.gbPanel.Visibility = Visibility.Collapsed;
                    return;
                }

                cbNameText = this.cbName.SelectedItem.ToString();

                string cbDesc = String.Empty;
                // The entry is split at '['. For "R1-1 [Stop]" the parts are "R1-1 " and "Stop]",
                // which gives the name "R1-1" and the description "[Stop]". An entry without '['
                // keeps its whole text as the name.
                string[] cbnameparts = this.cbName.SelectedItem.ToString().Split('[');

                if (cbnameparts.Length > 1)
                {
                    cbNameText = cbnameparts[0].Trim();
                    cbDesc = "[" + cbnameparts[1].Trim();
                }

                // The definition is matched on trimmed app, class and name. When none matches,
                // Find returns null and no sizes are listed.
                PanelDef panelDef = SignsApp.appSettings.panelDefs.Find(a =>
                     (a.App.Trim() == this.cbApp.SelectedItem.ToString().Trim()) &&
                     (a.ClassName.Trim() == this.cbClass.SelectedItem.ToString().Trim()) &&
                     (a.PanelName.Trim() == cbNameText.Trim()));

                TalsaNex.CurPanel.PanelNameDesc = this.cbName.SelectedItem.ToString();
                TalsaNex.CurPanel.PanelName = cbNameText;

                if (cbnameparts.Length > 1)
                {
                    TalsaNex.CurPanel.PanelDescription = cbDesc;
                }

                if (panelDef != null)
                {
                    using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                    {
                        foreach (var size in panelDef.Sizes)
                        {
                            this.cbSize.Items.Add(size);
                        }

                        // "N/A" keeps the list from being empty when the definition has no sizes.
                        // Since cbSize is editable, a size can still be typed.
                        if (this.cbSize.Items.Count == 0)
                        {
                            // No sizes are available/selectable.  Allow the user to type one.
                            this.cbSize.Items.Add("N/A");
                        }
                    }
                }

                // Only a pick made by the user resets the size and state and runs
                // FieldSetters.SetFields on the current panel.
                if (this.cbName.IsFocused || this.cbName.IsDropDownOpen)
                {
                    TalsaNex.CurPanel.PanelSize = String.Empty;
                    this.cbPanelState.SelectedItem = null;

                    FieldSetters fieldSetters = new FieldSetters();
                    fieldSetters.SetFields(TalsaNex.CurPanel);
                }

                RefreshPreviewPanel();
            }
            catch (ArgumentNullException exnull)
            {
                Console.WriteLine("Arg Null Exception: " + exnull.Message);
            }
            catch (Exception exc1)
            {
                Console.WriteLine("System Exception: " + exc1.Message);
                Common.LogUtility.LogEx(exc1);
            }

        }

        #endregion // Panel Definition Select Controls

        private void btnMirror_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The panels are copied to a separate list first. The loop adds mirrors to Panels,
                // and adding to a List while enumerating it would throw.
                List<SignPanel> lsp = new List<SignPanel>();

                foreach (SignPanel sp in TalsaNex.CurAssembly.Panels)
                {
                    lsp.Add(sp);
                }

                foreach (SignPanel sp in lsp)
                {
                    // Each front panel that has no back panel at the same row and column gets a
                    // copy. The copy's location swaps the leading letter for "B", so F(1,2) gives
                    // B(1,2).
                    if (sp.Front && TalsaNex.CurAssembly.Panels.Any(a => a.Front == false && a.Column == sp.Column && a.Row == sp.Row) == false)
                    {
                        SignPanel spmirror = sp.Copy();
                        spmirror.Location = "B" + sp.Location.Substring(1);
                        TalsaNex.CurAssembly.Panels.Add(spmirror);

                        // Find corresponding location button and highlight so it isn't selected.
                        btnLocations.Find(a => a.Content.ToString() == spmirror.Location).BorderBrush = Brushes.Green;
                    }
                }


                RefreshPreviewAssembly();
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }

        }

        /// <summary>
        /// Refresh preview when one of the panel entry fields has changed.
        /// </summary>
        private void tbField_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.RefreshPreviewPanel();
        }

        /// <summary>
        /// Setup assembly fields to support view mode.  Lock properties.
        /// </summary>
        private void SetAssemblyModeView()
        {
            try
            {
                // The expander stays enabled so the details can be read. Only the name and
                // structure inputs are locked, and the confirm button is hidden.
                this.expAssembly.IsEnabled = true;
                this.expAssembly.IsExpanded = true;
                this.expAssembly.Visibility = Visibility.Visible;
                this.tbAssemblyName.IsEnabled = false;
                this.gridAssembly.RowDefinitions[1].Height = new System.Windows.GridLength(0);   // Turn off Justification input row.
                this.cbStructure.IsEnabled = false;
                this.buttonAssembly.Visibility = Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Setup assembly fields to support edit mode.  Unlock properties.
        /// </summary>
        private void SetAssemblyModeEdit()
        {
            try
            {
                this.expAssembly.IsEnabled = true;
                this.expAssembly.IsExpanded = true;
                this.expAssembly.Visibility = Visibility.Visible;
                this.tbAssemblyName.IsEnabled = true;
                this.gridAssembly.RowDefinitions[1].Height = new System.Windows.GridLength(0);   // Turn off Justification input row.
                this.cbStructure.IsEnabled = true;
                this.buttonAssembly.Visibility = Visibility.Visible;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Setup panel entry fields for view mode.  Can display panel information but no editing.
        /// </summary>
        private void SetPanelModeView(bool expanded)
        {
            try
            {

                // In view mode the panel section shows values only. The combos, fields and
                // location button are disabled, and the add, confirm, mirror and state-all
                // controls are hidden.
                this.expPanel.IsEnabled = true;
                this.expPanel.IsExpanded = expanded;
                this.expPanel.Visibility = Visibility.Visible;
                this.btnMirror.Visibility = Visibility.Collapsed;
                this.gridPanel.RowDefinitions[1].Height = new System.Windows.GridLength(0);// Turn off Attributes row.
                this.cbApp.IsEnabled = false;
                this.cbClass.IsEnabled = false;
                this.cbName.IsEnabled = false;
                this.cbSize.IsEnabled = false;
                this.cbPanelState.IsEnabled = false;
                this.cbPanelRotation.IsEnabled = false;
                this.btnStateAll.Visibility = Visibility.Collapsed;
                this.tbField1.IsEnabled = false;
                this.tbField2.IsEnabled = false;
                this.tbField3.IsEnabled = false;
                this.tbField4.IsEnabled = false;
                this.tbField5.IsEnabled = false;
                this.tbField6.IsEnabled = false;
                this.buttonAddPanel.Visibility = Visibility.Collapsed;
                this.buttonPanel.Visibility = Visibility.Collapsed;
                this.buttonLocation.IsEnabled = false;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Setup panel entry fields for edit mode.  Enable editing on most fields.
        /// </summary>
        private void SetPanelModeEdit(bool expanded)
        {
            // The opposite of SetPanelModeView: the attributes row gets star height and every
            // panel input and action is enabled. Unlike the view setup, this runs with no try, so
            // a failure reaches the caller.
            this.expPanel.IsEnabled = true;
            this.expPanel.IsExpanded = expanded;
            this.expPanel.Visibility = Visibility.Visible;
            this.btnMirror.Visibility = Visibility.Visible;
            this.gridPanel.RowDefinitions[1].Height = new System.Windows.GridLength(1, GridUnitType.Star);    // Turn on row "expandable" row.
            this.cbApp.IsEnabled = true;
            this.cbClass.IsEnabled = true;
            this.cbName.IsEnabled = true;
            this.cbSize.IsEnabled = true;
            this.cbPanelState.IsEnabled = true;
            this.cbPanelRotation.IsEnabled = true;
            this.btnStateAll.Visibility = Visibility.Visible;

            this.tbField1.IsEnabled = true;
            this.tbField2.IsEnabled = true;
            this.tbField3.IsEnabled = true;
            this.tbField4.IsEnabled = true;
            this.tbField5.IsEnabled = true;
            this.tbField6.IsEnabled = true;
            this.buttonAddPanel.Visibility = Visibility.Visible;
            this.buttonPanel.Visibility = Visibility.Visible;
            this.buttonLocation.IsEnabled = true;
        }

        /// <summary>
        /// Setup post entry fields for view mode.  Can display post information, but no editing.
        /// </summary>
        private void SetPostModeView(bool expanded)
        {
            try
            {
                // A post-only assembly has no panels, so the panel expander is collapsed. Nothing
                // here shows it again for other structures.
                if (TalsaNex.CurAssembly.IsPostOnly)
                {
                    this.expPanel.Visibility = Visibility.Collapsed;
                }

                this.expPost.IsEnabled = true;
                this.expPost.IsExpanded = expanded;
                this.expPost.Visibility = Visibility.Visible;

                this.expPostPayItems.IsEnabled = true;
                this.expPostPayItems.IsExpanded = expanded;
                this.expPostPayItems.Visibility = Visibility.Visible;

                // The post inputs and the pay item controls are disabled and the confirm button is
                // hidden. The expanders stay enabled so the post values remain readable.
                this.gridPost.RowDefinitions[0].Height = new System.Windows.GridLength(0);               // Turn off top row.
                this.cbInstallation.IsEnabled = false;
                this.cbMounting.IsEnabled = false;
                this.cbPostState.IsEnabled = false;
                this.cbSignType.IsEnabled = false;
                this.cbOption.IsEnabled = false;
                this.cbPostCellName.IsEnabled = false;
                this.buttonPayItem.IsEnabled = false;
                this.tbPayItemName.IsEnabled = false;
                this.tbPayItem.IsEnabled = false;

                this.buttonPost.Visibility = Visibility.Collapsed;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Setup post entry fields for edit mode.  Enable editing on most fields.
        /// </summary>
        /// <param name="expanded"></param>
        private void SetPostModeEdit(bool expanded)
        {
            try
            {
                // Same post-only rule as SetPostModeView. Here the top row is restored and every
                // post input is enabled.
                if (TalsaNex.CurAssembly.IsPostOnly)
                {
                    this.expPanel.Visibility = Visibility.Collapsed;
                }

                this.expPost.IsEnabled = true;
                this.expPost.IsExpanded = expanded;
                this.expPost.Visibility = Visibility.Visible;

                this.expPostPayItems.IsEnabled = true;
                this.expPostPayItems.IsExpanded = expanded;
                this.expPostPayItems.Visibility = Visibility.Visible;

                this.gridPost.RowDefinitions[0].Height = new System.Windows.GridLength(1, GridUnitType.Star);// Turn on top row.
                this.cbInstallation.IsEnabled = true;
                this.cbMounting.IsEnabled = true;
                this.cbPostState.IsEnabled = true;
                this.cbSignType.IsEnabled = true;
                this.cbOption.IsEnabled = true;
                this.cbPostCellName.IsEnabled = true;
                this.buttonPayItem.IsEnabled = true;
                this.tbPayItemName.IsEnabled = true;
                this.tbPayItem.IsEnabled = true;

                this.buttonPost.Visibility = Visibility.Visible;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        private void SetModeNull()
        {
            // Mode is cleared directly. Save is hidden only when there is no named current
            // assembly, and this method never shows it again.
            TalsaNex.Mode = null;

            this.tbAssemblies.Visibility = Visibility.Visible;
            this.cbAssemblies.Visibility = Visibility.Visible;
            this.buttonNew.Visibility = Visibility.Visible;
            this.buttonOpen.Visibility = Visibility.Visible;

            if (TalsaNex.CurAssembly == null || string.IsNullOrEmpty(TalsaNex.CurAssembly.Name))
            {
                this.buttonSave.Visibility = Visibility.Collapsed;
            }

            this.buttonCopy.Visibility = Visibility.Visible;
            this.buttonEdit.Visibility = Visibility.Visible;
            this.buttonCancel.Visibility = Visibility.Visible;
            this.expAssembly.IsExpanded = false;
            this.expAssembly.Visibility = Visibility.Collapsed;

            this.expPanel.Visibility = Visibility.Collapsed;

            this.expPost.Visibility = Visibility.Collapsed;

            this.expPostPayItems.Visibility = Visibility.Collapsed;

            this.expPlacement.Visibility = Visibility.Collapsed;
        }

        private void SetModeView()
        {
            try
            {
                // A blank name means no assembly is browsed. Only the browse list, New, Open and
                // Cancel are shown, and every section is collapsed.
                if (string.IsNullOrWhiteSpace(TalsaNex.CurAssembly.Name))
                {
                    // Nothing is selected, so don't show any input forms.
                    this.tbAssemblies.Visibility = Visibility.Visible;
                    this.cbAssemblies.Visibility = Visibility.Visible;
                    this.buttonNew.Visibility = Visibility.Visible;
                    this.buttonOpen.Visibility = Visibility.Visible;

                    if (TalsaNex.CurAssembly == null || string.IsNullOrEmpty(TalsaNex.CurAssembly.Name))
                    {
                        this.buttonSave.Visibility = Visibility.Collapsed;
                    }

                    this.buttonCopy.Visibility = Visibility.Collapsed;
                    this.buttonEdit.Visibility = Visibility.Collapsed;
                    this.buttonCancel.Visibility = Visibility.Visible;

                    this.expAssembly.Visibility = Visibility.Collapsed;
                    this.expPanel.Visibility = Visibility.Collapsed;
                    this.expPost.Visibility = Visibility.Collapsed;
                    this.expPostPayItems.Visibility = Visibility.Collapsed;
                    this.expPlacement.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.tbAssemblies.Visibility = Visibility.Visible;
                    this.cbAssemblies.Visibility = Visibility.Visible;
                    this.buttonNew.Visibility = Visibility.Visible;
                    this.buttonOpen.Visibility = Visibility.Visible;
                    this.buttonSave.Visibility = Visibility.Visible;
                    this.buttonCopy.Visibility = Visibility.Visible;
                    this.buttonEdit.Visibility = Visibility.Visible;
                    this.buttonCancel.Visibility = Visibility.Visible;

                    // With a named assembly, every action is shown, the three sections are locked
                    // for viewing, and placement is hidden.
                    this.SetAssemblyModeView();
                    this.SetPanelModeView(true);
                    this.SetPostModeView(true);
                    this.expPlacement.Visibility = Visibility.Collapsed;
                }

                // The pay item expander is disabled in both branches of view mode.
                this.expPostPayItems.IsEnabled = false;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        private void SetModeCreate()
        {
            try
            {
                // The browse list and the New and Open buttons are hidden so the selection cannot
                // change while the assembly is being created.
                this.tbAssemblies.Visibility = Visibility.Collapsed;
                this.cbAssemblies.Visibility = Visibility.Collapsed;
                this.buttonNew.Visibility = Visibility.Collapsed;
                this.buttonOpen.Visibility = Visibility.Collapsed;

                if (TalsaNex.CurAssembly == null || string.IsNullOrEmpty(TalsaNex.CurAssembly.Name))
                {
                    this.buttonSave.Visibility = Visibility.Collapsed;
                }

                this.buttonCopy.Visibility = Visibility.Collapsed;
                this.buttonEdit.Visibility = Visibility.Collapsed;
                this.buttonCancel.Visibility = Visibility.Visible;
                this.expAssembly.IsEnabled = true;
                this.expAssembly.IsExpanded = true;
                this.expAssembly.Visibility = Visibility.Visible;
                this.tbAssemblyName.IsEnabled = true;
                this.cbJustification.IsEnabled = true;
                this.gridAssembly.RowDefinitions[1].Height = new System.Windows.GridLength(1, GridUnitType.Star);   // Turn on Justification input row.
                this.cbStructure.IsEnabled = true;
                this.buttonAssembly.Visibility = Visibility.Visible;

                this.expPanel.Visibility = Visibility.Collapsed;
                this.expPost.Visibility = Visibility.Collapsed;
                this.expPostPayItems.Visibility = Visibility.Collapsed;
                this.expPlacement.Visibility = Visibility.Collapsed;
                this.expPostPayItems.IsEnabled = true;

                // If an assembly was selected, this raises cbAssemblies_SelectionChanged. Its
                // SetAssemblyFromSelected puts in an empty assembly and calls SetMode("View"),
                // which is why the callers set Create a second time.
                this.cbAssemblies.SelectedItem = null;    // clear the selected assembly
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        private void SetModeEdit()
        {
            try
            {
                // This name is taken before any edit, so buttonCancel_Click can rename the
                // assembly back to it.
                this.oldAssemblyName = TalsaNex.CurAssembly.Name;

                this.tbAssemblies.Visibility = Visibility.Collapsed;
                this.cbAssemblies.Visibility = Visibility.Collapsed;
                this.buttonNew.Visibility = Visibility.Collapsed;
                this.buttonOpen.Visibility = Visibility.Collapsed;

                if (TalsaNex.CurAssembly == null || string.IsNullOrEmpty(TalsaNex.CurAssembly.Name))
                {
                    this.buttonSave.Visibility = Visibility.Collapsed;
                }

                this.buttonCopy.Visibility = Visibility.Collapsed;
                this.buttonEdit.Visibility = Visibility.Collapsed;
                this.buttonAssembly.Visibility = Visibility.Collapsed;

                this.buttonCancel.Visibility = Visibility.Visible;
                this.expAssembly.IsEnabled = true;
                this.expAssembly.IsExpanded = true;
                this.expAssembly.Visibility = Visibility.Visible;
                this.tbAssemblyName.IsEnabled = true;
                this.gridAssembly.RowDefinitions[1].Height = new System.Windows.GridLength(1, GridUnitType.Star);   // Turn on Justification input row.
                this.cbStructure.IsEnabled = true;
                this.buttonAssembly.Visibility = Visibility.Visible;

                this.SetPanelModeEdit(true);
                this.SetPostModeEdit(true);

                this.expPlacement.IsEnabled = true;
                this.expPlacement.IsExpanded = true;
                this.expPlacement.Visibility = Visibility.Visible;

                // The placement buttons follow the same structure rule as buttonOpen_Click and
                // buttonPost_Click.
                this.buttonSignPlacement.Visibility = Visibility.Visible;

                if (TalsaNex.CurAssembly.IsPostOnly)
                {
                    this.buttonSignPlacement.Visibility = Visibility.Collapsed;
                    this.buttonPostPlacement.Visibility = Visibility.Visible;
                }
                else if (TalsaNex.CurAssembly.IsPanelAndPost)
                {
                    this.buttonPostPlacement.Visibility = Visibility.Visible;
                }
                else
                {
                    this.buttonPostPlacement.Visibility = Visibility.Collapsed;
                }

                // btnFinish is made visible only in this method, so finishing is offered only in
                // the edit layout.
                this.btnFinish.Visibility = Visibility.Visible;

                this.expPostPayItems.IsEnabled = false;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }
        #region Post Edit Controls

        /// <summary>
        /// Choose installation.  Restrict choice for mounting.
        /// </summary>
        private void cbInstallation_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            try
            {
                if (this.cbInstallation.SelectedItem == null)
                {
                    Common.LogUtility.Log("cbInstallation is Null");
                    return;
                }

                // Configure cbMounting choices.
                List<string> mounting = this.postDefFilter.Where(a => a.Installation == this.cbInstallation.SelectedItem.ToString()).Select(b => b.Mounting).Distinct().ToList();

                using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                {
                    this.cbMounting.Items.Clear();
                    foreach (string x in mounting)
                    {
                        this.cbMounting.Items.Add(x);
                    }

                    // A default mounting is forced while the post is being set up in
                    // buttonPanel_Click or when no mounting fits. It is looked up by the first
                    // panel's exact state and added if it is missing. If no default matches, the
                    // lookup throws and the catch logs it.
                    if (!this.IsAssemblyConfirmed || this.cbMounting.Items.Count == 0)
                    {
                        // If the item wasn't found in post def filter, add it back in case someone
                        // made a bad selection.
                        TalsaNexXmlPosts xmlPosts = new TalsaNexXmlPosts();
                        string mount = xmlPosts.GetPostDefaults.FirstOrDefault(x => x.state == TalsaNex.CurAssembly.Panels[0].State).mounting;
                        if (!this.cbMounting.Items.Contains(mount))
                        {
                            this.cbMounting.Items.Add(mount);
                        }

                        this.cbMounting.SelectedItem = mount;
                    }
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.Log("MainAssembly - cbInstallation_SelectionChanged: " + exc.Message);
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Restrict choices for state.  This updates immediately if installation is changed.
        /// </summary>
        private void cbMounting_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            if (this.cbInstallation.SelectedItem == null || this.cbMounting.SelectedItem == null)
            {
                return;
            }

            try
            {
                // During post setup the post state follows the first panel's state, upper-cased.
                // The state handler then runs directly, so the sign types refresh even when the
                // state combo did not change.
                if (!this.IsAssemblyConfirmed)
                {
                    TalsaNex.CurAssembly.Post.State = TalsaNex.CurAssembly.Panels[0].State.ToUpper();
                }

                this.cbPostState_SelectionChanged(sender, e);
            }
            catch (Exception exc)
            {
                Common.LogUtility.Log("MainAssembly - cbMounting_SelectionChanged: " + exc.Message);
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        ///  Restrict choice for sign type.  This updates immediately if mounting or state is changed.
        /// </summary>
        private void cbPostState_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            // Sign types are listed only when installation, mounting and state are all chosen.
            if (this.cbInstallation.SelectedItem == null || this.cbMounting.SelectedItem == null || this.cbPostState.SelectedItem == null)
            {
                return;
            }

            try
            {
                // Configure cbSignType choices
                List<string> signTypeList = this.postDefFilter.Where(a => a.Installation.ToLower().Contains(this.cbInstallation.SelectedItem.ToString().ToLower()) &&
                                                                                       a.Mounting.ToLower().Contains(this.cbMounting.SelectedItem.ToString().ToLower()) &&
                                                                                       a.State.ToLower().Contains(this.cbPostState.SelectedItem.ToString().ToLower())).
                                                                Select(b => b.SignType).Distinct().ToList();

                using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                {
                    this.cbSignType.Items.Clear();
                    foreach (string x in signTypeList)
                    {
                        this.cbSignType.Items.Add(x);
                    }

                    // As with mounting, the default for the first panel's state is forced during
                    // setup or when nothing fits. Here the state is also matched as a
                    // case-insensitive substring.
                    if (!this.IsAssemblyConfirmed || this.cbSignType.Items.Count == 0)
                    {
                        TalsaNexXmlPosts xmlPosts = new TalsaNexXmlPosts();
                        string sig = xmlPosts.GetPostDefaults.FirstOrDefault(x => x.state.ToLower().Contains(TalsaNex.CurAssembly.Panels[0].State.ToLower())).signtype;
                        if (!this.cbSignType.Items.Contains(sig))
                        {
                            this.cbSignType.Items.Add(sig);
                        }

                        this.cbSignType.SelectedItem = sig;
                    }
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.Log("MainAssembly - cbPostState_SelectionChanged: " + exc.Message);
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Restrict choice for option.
        /// </summary>
        private void cbSignType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            try
            {
                // Options need all four earlier choices. The filter adds a sign type test to the
                // three used for sign types.
                if ((this.cbInstallation.SelectedItem == null) || (this.cbMounting.SelectedItem == null) ||
                    (this.cbPostState.SelectedItem == null) || (this.cbSignType.SelectedItem == null))
                {
                    return;
                }

                // Configure cbOption choices.
                List<string> option = this.postDefFilter.Where(a => a.Installation.ToLower().Contains(this.cbInstallation.SelectedItem.ToString().ToLower()) &&
                                                                                                      a.Mounting.ToLower().Contains(this.cbMounting.SelectedItem.ToString().ToLower()) &&
                                                                                                      a.State.ToLower().Contains(this.cbPostState.SelectedItem.ToString().ToLower()) &&
                                                                                                      a.SignType.ToLower().Contains(this.cbSignType.SelectedItem.ToString().ToLower())).Select(b => b.Option).Distinct().ToList();


                using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                {
                    this.cbOption.Items.Clear();
                    foreach (string x in option)
                    {
                        this.cbOption.Items.Add(x);
                    }

                    // As in the earlier steps, a default option is forced during setup or when no
                    // option fits.
                    if (!this.IsAssemblyConfirmed || this.cbOption.Items.Count == 0)
                    {
                        // If the item wasn't found in post def filter, add it back in case someone
                        // made a bad selection.
                        TalsaNexXmlPosts xmlPosts = new TalsaNexXmlPosts();
                        var opt = xmlPosts.GetPostDefaults.FirstOrDefault(x => x.state.ToLower().Contains(TalsaNex.CurAssembly.Panels[0].State.ToLower())).option;
                        if (!this.cbOption.Items.Contains(opt))
                        {
                            this.cbOption.Items.Add(opt);
                        }

                        this.cbOption.SelectedItem = opt;
                    }
                }
            }
            catch (Exception oException)
            {
                Common.LogUtility.LogEx(oException);
            }
        }

        /// <summary>
        /// Select option and block file name.
        /// </summary>
        private void cbOption_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            this.cbOption_SelectionChanged();
        }

        /// <summary>
        /// Picks the post definition that matches all five choices and the assembly's area, and
        /// then fills the block name list and the post pay fields. If any of the five choices is
        /// missing, the post preview is cleared and nothing else changes.
        /// </summary>
        private void cbOption_SelectionChanged()
        {
            try
            {
                if (this.cbOption.SelectedItem == null || this.cbInstallation.SelectedItem == null ||
                    this.cbPostState.SelectedItem == null || this.cbSignType.SelectedItem == null ||
                    this.cbMounting.SelectedItem == null)
                {
                    this.imgPost.Source = null;
                    return;
                }

                PostDef pd = null;

                string installation = this.cbInstallation.SelectedItem.ToString();
                string mounting = this.cbMounting.SelectedItem.ToString();
                // The state is upper-cased, although the match below ignores case.
                string state = this.cbPostState.SelectedItem.ToString().ToUpper(); // Make sure we are capitalized
                string signType = this.cbSignType.SelectedItem.ToString();
                string option = this.cbOption.SelectedItem.ToString();

                // Use area to filter down to the exact pay item.  Also, it is possible the sign will be added without any posts.

                foreach (var x in this.postDefFilter)
                {
                    var installationEquals = x.Installation.Equals(installation, StringComparison.InvariantCultureIgnoreCase);
                    var mountingEquals = x.Mounting.Equals(mounting, StringComparison.InvariantCultureIgnoreCase);
                    var stateEquals = x.State.Equals(state, StringComparison.InvariantCultureIgnoreCase);
                    var signTypeEquals = x.SignType.Equals(signType, StringComparison.InvariantCultureIgnoreCase);
                    var optionEquals = x.Option.Equals(option, StringComparison.InvariantCultureIgnoreCase);
                    var areaRange = this.InRange(TalsaNex.CurAssembly.Area, x.AreaMin, x.AreaMax, x.AreaMinType, x.AreaMaxType);
                    if (installationEquals && mountingEquals && stateEquals && signTypeEquals && optionEquals &&
                        areaRange)
                    {
                        pd = x;
                        break;
                    }
                }

                // Configure cbPostCellName display
                this.cbPostCellName.Items.Clear();

                int index = -1;

                // On a match, the definition's block name replaces the post's only in Create or
                // Edit. The pay name and pay item are always taken, and the post's block name
                // becomes list index 0.
                if (pd != null)
                {
                    // Overwrite block name only when in Create or Edit modes.
                    // This should make the block file name editable and not required
                    // to be modified everytime the option list is updated.
                    if (TalsaNex.Mode == "Create" || TalsaNex.Mode == "Edit")
                    {
                        TalsaNex.CurAssembly.Post.BlockName = pd.BlockName;
                    }

                    TalsaNex.CurAssembly.Post.PayName = pd.PayName;
                    TalsaNex.CurAssembly.Post.PayItem = pd.PayItem;
                    index = this.cbPostCellName.Items.Add(TalsaNex.CurAssembly.Post.BlockName);
                }
                else
                {
                    // With no match, the sign type and pay fields come from the first default
                    // whose state contains the first panel's state, and index stays -1.
                    TalsaNexXmlPosts xmlPosts = new TalsaNexXmlPosts();
                    var posts = xmlPosts.GetPostDefaults;
                    string signtype = posts.FirstOrDefault(x => x.state.ToLower().Contains(TalsaNex.CurAssembly.Panels[0].State.ToLower())).signtype;
                    string payName = posts.FirstOrDefault(x => x.state.ToLower().Contains(TalsaNex.CurAssembly.Panels[0].State.ToLower())).payitemname;
                    string payItem = posts.FirstOrDefault(x => x.state.ToLower().Contains(TalsaNex.CurAssembly.Panels[0].State.ToLower())).payitemdesc;

                    TalsaNex.CurAssembly.Post.SignType = signtype;
                    TalsaNex.CurAssembly.Post.PayName = payName;
                    TalsaNex.CurAssembly.Post.PayItem = payItem;
                }

                // Every post cell name from the XML is added after the matched block name,
                // skipping duplicates.
                foreach (string cellname in CheckCellFolderPaths.GetPostCellNamesFromXml())
                {
                    if (!this.cbPostCellName.Items.Contains(cellname))
                    {
                        this.cbPostCellName.Items.Add(cellname);
                    }
                }

                // Setup index selection for cbPostCellName.
                if (index == -1)
                {
                    // With no match, the first listed cell name is selected. That selection
                    // reaches cbPostCellName_SelectionChanged, which stores it as the post's
                    // BlockName.
                    index = 0;
                }

                this.cbPostCellName.SelectedIndex = index;

                this.RefreshPreviewPost();
            }
            catch (Exception oException)
            {
                Common.LogUtility.LogError("MainAssembly - cbOptions_SelectionChanged: " + oException.Message);
                Common.LogUtility.LogEx(oException);
            }
        }

        /// <summary>
        /// Any mode other than View or Create, null included, takes the edit layout.
        /// </summary>
        private void tbMode_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TalsaNex.Mode == "View")
            {
                this.SetModeView();
            }
            else if (TalsaNex.Mode == "Create")
            {
                this.SetModeCreate();
            }
            else
            {
                this.SetModeEdit();
            }
        }

        #endregion // Post Edit Controls

        #region Entry Contols

        #region Assembly Controls

        private void buttonAssembly_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every check runs before the result is reported, so each missing field is
                // highlighted at once. The space message replaces the generic one, so " Sign 1 "
                // reports "Remove spaces from name.", while spaces only at the ends pass because
                // the text is trimmed first.
                bool bDataNotValid = false;
                string dataError = "";

                if (string.IsNullOrWhiteSpace(this.tbAssemblyName.Text))
                {
                    bDataNotValid = true;
                    ToolboxCommon.HighlightStep(this.lblAssemblyName, "Foreground.Color", false);
                }

                if (this.tbAssemblyName.Text.Trim().Contains(" "))
                {
                    bDataNotValid = true;
                    dataError = "Remove spaces from name.";
                    ToolboxCommon.HighlightStep(this.lblAssemblyName, "Foreground.Color", false);
                }

                if (string.IsNullOrWhiteSpace(this.cbJustification.Text))
                {
                    bDataNotValid = true;
                    ToolboxCommon.HighlightStep(this.lblJustification, "Foreground.Color", false);
                }

                if (string.IsNullOrWhiteSpace(this.cbStructure.Text))
                {
                    bDataNotValid = true;
                    ToolboxCommon.HighlightStep(this.lblStructure, "Foreground.Color", false);
                }

                if (bDataNotValid == true)
                {
                    this.tbStep.Text = "Set required fields before continuing.";

                    if (dataError.Trim().Length > 0)
                    {
                        this.tbStep.Text = dataError;
                    }

                    ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", false);
                    return;
                }

                // Names are compared case-insensitively against the loaded assemblies. Edit mode
                // skips the check because the assembly's own name is already in the list.
                if (TalsaNex.Mode != "Edit" && TalsaNex.Assemblies.Any(a => a.Name.ToLower() == this.tbAssemblyName.Text.ToLower()))
                {
                    ToolboxCommon.HighlightStep(this.lblAssemblyName, "Foreground.Color", false);
                    this.tbStep.Text = "Name already exists.";
                    ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", false);
                    return;
                }

                this.expAssembly.IsEnabled = true;
                this.expAssembly.IsExpanded = false;
                this.expAssembly.Visibility = Visibility.Visible;

                // A post-only assembly goes straight to the post section, with installations
                // refilled from the filtered definitions. Other structures open the panel section
                // and keep the post and placement sections closed.
                if (TalsaNex.CurAssembly.IsPostOnly)
                {
                    SetPostModeEdit(true);

                    // Need to repopulate installation items here
                    this.cbInstallation.Items.Clear();
                    foreach (string instl in this.postDefFilter.Select(a => a.Installation).Distinct().ToList())
                    {
                        this.cbInstallation.Items.Add(instl);
                    }
                }
                else
                {
                    SetPanelModeEdit(true);
                    SetPostModeEdit(false);
                    this.expPlacement.Visibility = Visibility.Collapsed;

                    if (TalsaNex.CurAssembly.IsPanelOnly)
                    {
                        // This was needed because the item was marked panel only but user could go backwards and select panel and post
                        // and this caused an issue with preview rotation not accounting for the post.
                        TalsaNex.CurAssembly.Post = new SignPost();
                        this.RefreshPreviewPost();
                    }

                    // The step text and the add button caption depend on whether a panel has been
                    // added yet.
                    if (TalsaNex.CurAssembly.Panels.Count == 0)
                    {
                        this.tbStep.Text = "Add first panel.";
                        this.buttonAddPanel.Content = "Add First Panel";
                    }
                    else
                    {
                        this.tbStep.Text = "Add next panel or confirm assembly.";
                        this.buttonAddPanel.Content = "Add Next Panel";
                    }

                    ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", true);
                }
            }

            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        #endregion // Entry Controls

        #region Panel Controls

        private void buttonPanel_Click(object sender, RoutedEventArgs e)
        {
            // IsAssemblyConfirmed stays false for the whole handler, and the finally block sets it
            // back even after an early return or an exception. While it is false, the cascade
            // handlers fill in defaults for the first panel's state.
            IsAssemblyConfirmed = false;
            try
            {
                // At least one panel is needed, because the defaults below read Panels[0].State.
                if (TalsaNex.CurAssembly.Panels.Count == 0)
                {
                    this.tbStep.Text = "Add at least one panel to assembly.";
                    ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", false);
                    return;
                }

                this.tbStep.Text = "Set post options.";
                ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", true);


                // Only definitions that fit both the area and the width of the assembly remain.
                // See InRange for how each bound is tested.
                this.postDefFilter = this.xmlPostDefs.Where(a => this.InRange(TalsaNex.CurAssembly.Area, a.AreaMin, a.AreaMax, a.AreaMinType, a.AreaMaxType) &&
                                                                 this.InRange(TalsaNex.CurAssembly.Width, a.WidthMin, a.WidthMax, a.WidthMinType, a.WidthMaxType)).ToList();

                this.cbInstallation.Items.Clear();
                using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                {
                    // Unlike buttonOpen_Click and buttonAssembly_Click, the installation list here
                    // comes from every definition, not the filtered ones.
                    foreach (var p in this.xmlPostDefs)
                    {
                        if (!this.cbInstallation.Items.Contains(p.Installation))
                        {
                            this.cbInstallation.Items.Add(p.Installation);
                        }
                    }

                    TalsaNexXmlPosts xmlPosts = new TalsaNexXmlPosts();
                    // The default installation is the one for the first panel's state. Selecting
                    // it starts the mounting, state, sign type and option cascade while
                    // IsAssemblyConfirmed is false.
                    string installation = xmlPosts.GetPostDefaults.FirstOrDefault(x => x.state.ToLower().Contains(TalsaNex.CurAssembly.Panels[0].State.ToLower())).installation;
                    if (!this.cbInstallation.Items.Contains(installation))
                    {
                        this.cbInstallation.Items.Add(installation);
                    }

                    //Default it
                    this.cbInstallation.SelectedItem = installation;
                }

                this.expAssembly.IsEnabled = true;
                this.expAssembly.IsExpanded = false;
                this.expAssembly.Visibility = Visibility.Visible;
                this.SetPanelModeEdit(false);
                this.SetPostModeEdit(true);

                this.expPlacement.Visibility = Visibility.Collapsed;
            }

            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }

            finally
            {
                IsAssemblyConfirmed = true;
            }
        }

        /// <summary>
        /// Checks value against a range from a post definition. Min and max both 0 means no range,
        /// and the check passes. A minType of "&gt;" makes min exclusive, and a maxType of "&lt;"
        /// makes max exclusive; any other type makes the bound inclusive. With min 10 "&gt;" and
        /// max 20 "&lt;", 10 and 20 fail and 15 passes; with other types, 10 and 20 both pass. The
        /// method returns false if an exception is caught.
        /// </summary>
        private bool InRange(double value, int min, int max, string minType, string maxType)
        {
            try
            {
                if (min == 0 && max == 0)   // No range defined.
                {
                    return true;
                }

                if (minType == ">")
                {
                    if (value <= min)
                        return false;
                }
                else if (value < min)
                {
                    return false;
                }

                if (maxType == "<")
                {
                    if (value >= max)
                        return false;
                }
                else if (value > max)
                {
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
            return false;
        }

        #endregion // Panel Controls

        #region Post Controls

        private void buttonPost_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each post combo's text must be non-blank, and every missing one is highlighted
                // before the handler returns.
                bool bDataNotValid = false;

                if (string.IsNullOrWhiteSpace(this.cbInstallation.Text))
                {
                    bDataNotValid = true;
                    ToolboxCommon.HighlightStep(this.lblInstallation, "Foreground.Color", false);
                }

                if (string.IsNullOrWhiteSpace(this.cbMounting.Text))
                {
                    bDataNotValid = true;
                    ToolboxCommon.HighlightStep(this.lblMounting, "Foreground.Color", false);
                }

                if (string.IsNullOrWhiteSpace(this.cbPostState.Text))
                {
                    bDataNotValid = true;
                    ToolboxCommon.HighlightStep(this.lblPostState, "Foreground.Color", false);
                }

                if (string.IsNullOrWhiteSpace(this.cbSignType.Text))
                {
                    bDataNotValid = true;
                    ToolboxCommon.HighlightStep(this.lblSignType, "Foreground.Color", false);
                }

                if (string.IsNullOrWhiteSpace(this.cbOption.Text))
                {
                    bDataNotValid = true;
                    ToolboxCommon.HighlightStep(this.lblOption, "Foreground.Color", false);
                }

                if (bDataNotValid == true)
                {
                    this.tbStep.Text = "Set required fields before continuing.";
                    ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", false);
                    return;
                }

                // If all data was entered, go to the next segment in the Assembly Summary form
                this.expAssembly.IsEnabled = true;
                this.expAssembly.IsExpanded = false;
                this.expAssembly.Visibility = Visibility.Visible;

                // With the post confirmed, the assembly, panel and post sections collapse and
                // placement opens. The panel section stays hidden for a post-only assembly.
                if (TalsaNex.CurAssembly.IsPostOnly)
                {
                    this.expPanel.IsEnabled = false;
                    this.expPanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.expPanel.IsEnabled = true;
                    this.expPanel.Visibility = Visibility.Visible;
                }

                this.expPanel.IsExpanded = false;
                this.expPost.IsEnabled = true;
                this.expPost.IsExpanded = false;
                this.expPost.Visibility = Visibility.Visible;

                this.expPostPayItems.IsEnabled = true;
                this.expPostPayItems.IsExpanded = false;
                this.expPostPayItems.Visibility = Visibility.Visible;

                this.expPlacement.IsEnabled = true;
                this.expPlacement.IsExpanded = true;
                this.expPlacement.Visibility = Visibility.Visible;

                this.buttonSignPlacement.Visibility = Visibility.Visible;

                // The placement buttons and the step text follow the assembly's structure.
                if (TalsaNex.CurAssembly.IsPostOnly)
                {
                    this.buttonSignPlacement.Visibility = Visibility.Collapsed;
                    this.buttonPostPlacement.Visibility = Visibility.Visible;
                    this.tbStep.Text = "Place post.";
                }
                else
                {
                    if (TalsaNex.CurAssembly.IsPanelAndPost)
                    {
                        this.buttonPostPlacement.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.buttonPostPlacement.Visibility = Visibility.Collapsed;
                    }

                    this.tbStep.Text = "Place panel(s) and post.";
                }
                ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", true);
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        #endregion // Post Controls

        #region Panel Location Controls

        private void buttonAddPanel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool errorExists = false;

                // Both local functions write to errorExists, so one pass over all inputs collects
                // every error.
                void ErrorAndHighlightIfEmptyText(string text, System.Windows.Controls.Control control)
                {
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        errorExists = true;
                        ToolboxCommon.HighlightStep(control, "Foreground.Color", false);
                    }
                }

                // A text field is required only where CurPanel.FieldsUsed marks its index as true.
                void ErrorAndHighlightIfFieldNotUsedAndEmptyText(int panelField, string text, System.Windows.Controls.Control control)
                {
                    if (TalsaNex.CurPanel.FieldsUsed[panelField] && string.IsNullOrWhiteSpace(text))
                    {
                        errorExists = true;
                        ToolboxCommon.HighlightStep(control, "Foreground.Color", false);
                    }
                }

                ErrorAndHighlightIfEmptyText(this.tbLocation.Text, this.lblLocation);
                ErrorAndHighlightIfEmptyText(this.cbApp.Text, this.lblApp);
                ErrorAndHighlightIfEmptyText(this.cbClass.Text, this.lblClass);
                ErrorAndHighlightIfEmptyText(this.cbName.Text, this.lblName);
                // The size is checked from CurPanel.PanelSize, which cbSize_TextChanged keeps up
                // to date, not from the combo's own text.
                ErrorAndHighlightIfEmptyText(TalsaNex.CurPanel.PanelSize, this.lblSize);
                ErrorAndHighlightIfEmptyText(this.cbPanelState.Text, this.lblPanelState);

                ErrorAndHighlightIfFieldNotUsedAndEmptyText(0, this.tbField1.Text, this.lblField1);
                ErrorAndHighlightIfFieldNotUsedAndEmptyText(1, this.tbField2.Text, this.lblField2);
                ErrorAndHighlightIfFieldNotUsedAndEmptyText(2, this.tbField3.Text, this.lblField3);
                ErrorAndHighlightIfFieldNotUsedAndEmptyText(3, this.tbField4.Text, this.lblField4);
                ErrorAndHighlightIfFieldNotUsedAndEmptyText(4, this.tbField5.Text, this.lblField5);
                ErrorAndHighlightIfFieldNotUsedAndEmptyText(5, this.tbField6.Text, this.lblField6);

                if (errorExists)
                {
                    this.tbStep.Text = "Set required fields before continuing.";
                    ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", false);
                    return;
                }

                // Check to see if any panels already exist for this location.
                if (TalsaNex.CurAssembly.Panels.Any(a => a.Location == TalsaNex.CurPanel.Location))
                {
                    //delete panel
                    TalsaNex.CurAssembly.Panels.Remove(TalsaNex.CurAssembly.Panels.First(a => a.Location == TalsaNex.CurPanel.Location));
                }

                // Highlight the position in green
                btnLocations.Find(a => a.Content.ToString() == this.tbLocation.Text).BorderBrush = Brushes.Green;

                // The current panel object itself joins the assembly. CurPanel is then replaced by
                // a new panel, so later edits in the form do not change the panel just added.
                TalsaNex.CurAssembly.Panels.Add(TalsaNex.CurPanel);

                string curLocation = TalsaNex.CurPanel.Location;

                // Keep the class of the created panel for the next panel.
                string curClass = TalsaNex.CurPanel.PanelClass;

                TalsaNex.CurPanel = new SignPanel();
                TalsaNex.CurPanel.PanelClass = curClass;
                // The next panel's location is the next free button after this one, or null when
                // none is free.
                TalsaNex.CurPanel.Location = GetFreePosition(curLocation);

                if (TalsaNex.CurAssembly.Panels.Count == 0)
                {
                    this.tbStep.Text = "Add first panel.";
                    this.buttonAddPanel.Content = "Add First Panel";
                }
                else
                {
                    this.tbStep.Text = "Add next panel or confirm assembly.";
                    this.buttonAddPanel.Content = "Add Next Panel";
                }

                ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", true);
                this.RefreshPreviewAssembly();
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Suggests the location for the next panel. A button counts as free when its border is
        /// neither red nor green. After F(0,0), the free buttons are ordered by their first letter,
        /// highest first, and the sort keeps list order among equal letters: with B(0,1) and F(0,1)
        /// free, 'F' sorts above 'B' and F(0,1) is returned. For any other location, the list is
        /// scanned forward from that button. Null is returned when nothing is free or an exception
        /// is caught.
        /// </summary>
        private string GetFreePosition(string curPanelLocation)
        {
            try
            {
                if (curPanelLocation == "F(0,0)")
                {
                    List<Button> btns = this.btnLocations.Where(a => a.BorderBrush != Brushes.Red && a.BorderBrush != Brushes.Green).OrderByDescending(a => a.Content.ToString()[0]).ToList();

                    if (btns.Count != 0)
                    {
                        return btns[0].Content.ToString();
                    }
                }
                else
                {
                    int index = btnLocations.FindIndex(a => a.Content.ToString() == curPanelLocation);
                    for (int j = index; j < btnLocations.Count; j++)
                    {
                        if (btnLocations[j].BorderBrush != Brushes.Red && btnLocations[j].BorderBrush != Brushes.Green)
                        {
                            return btnLocations[j].Content.ToString();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.Log("ToolboxAssembly - GetFreeLocation: " + exc.Message);
            }
            return null;
        }

        /// <summary>
        /// Clears the local border value and re-enables each button, so every location looks free
        /// again.
        /// </summary>
        private void ClearAllPositions()
        {
            foreach (Button btn in btnLocations)
            {
                btn.ClearValue(Button.BorderBrushProperty);
                btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Makes sure the Renvoto\Logs folder exists under the user's roaming AppData folder and
        /// returns its path.
        /// </summary>
        private String BuildTempFileFolder()
        {
            String sTempFileFolder;
            sTempFileFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            if (!System.IO.Directory.Exists(sTempFileFolder + "\\Renvoto"))
            {
                System.IO.Directory.CreateDirectory(sTempFileFolder + "\\Renvoto");
            }
            if (!System.IO.Directory.Exists(sTempFileFolder + "\\Renvoto\\Logs"))
            {
                System.IO.Directory.CreateDirectory(sTempFileFolder + "\\Renvoto\\Logs");
            }

            return sTempFileFolder + "\\Renvoto\\Logs";
        }

        /// <summary>
        /// Start tool to Draw Sign Placement.
        /// </summary>
        private void buttonSignPlacement_Click(object sender, RoutedEventArgs e)
        {
            this.tbStep.Text = "";
            // Outside Edit mode, a name already in the drawing stops placement. In Edit mode, the
            // drawn assembly is removed first so the placement draws it again.
            if (!TalsaNex.Mode.Contains("Edit"))
            {
                if (TalsaNex.AssemblyExistsInDrawing(TalsaNex.CurAssembly.Name))
                {
                    this.tbStep.Text = "Assembly already exists.";
                    ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", false);
                    return;
                }
            }
            else
            {
                TalsaNex.RemoveAssembly(TalsaNex.CurAssembly.Name);
            }

            ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", true);
            // IsPlacementCmd is set before a placement command starts.
            TalsaNex.IsPlacementCmd = true;

            // Tool choice: an active alignment name selects alignment placement, the "Absolute"
            // rotation setting selects free placement, and anything else starts a locate step.
            // The name is null once a pick has cleared the combo's selection (OnAlignmentSelected).
            if (BraviLia.Properties.Settings.Default.userActiveAlignmentName?.Trim().Length > 0)
            {
                // The alignment the combo shows, as Alignment_SelectionChanged sets it; another
                // tool may have left TalsaNex.CurrentAlignment on another one.
                AlignmentUtility.SetCurrentAlignmentFromName(BraviLia.Properties.Settings.Default.userActiveAlignmentName);
                SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanelsAlignment(), false);
            }
            else if (BraviLia.Properties.Settings.Default.userRotation == "Absolute")
            {
                SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanels(), false);
            }
            else
            {
                SignsApp.microstation.CommandState.StartLocate(new DSPAlignmentLocate());
            }
        }
        #endregion

        #region Refresh Preview Functions
        /// <summary>
        /// Refresh all cell previews.
        /// </summary>
        private void RefreshPreviews()
        {
            // Refreshes the panel preview, then the assembly preview, then the post preview. A
            // failure in one skips the rest.
            try
            {
                RefreshPreviewPanel();
                RefreshPreviewAssembly();
                RefreshPreviewPost();
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Refresh panel cell preview.
        /// </summary>
        private void RefreshPreviewPanel()
        {
            try
            {
                if (this.imgPanel == null)
                    return;

                // The old image is dropped before rebuilding. The group box is shown only when a
                // preview was built.
                this.imgPanel.Source = null;

                this.imgPanel.Source = BuildPreviews.BuildPreview(TalsaNex.CurPanel);

                if (this.imgPanel.Source != null)
                {
                    this.gbPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    this.gbPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogError("MainAssembly.RefreshPreviewPanel Exception: " + exc.Message);
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Refresh assembly cell preview.
        /// </summary>
        private void RefreshPreviewAssembly()
        {
            try
            {
                if (this.imgAssembly == null)
                    return;

                // The assembly preview's group box follows the same rule as the panel preview.
                this.imgAssembly.Source = BuildPreviews.BuildPreview(TalsaNex.CurAssembly);

                if (this.imgAssembly.Source != null)
                {
                    this.gbAssembly.Visibility = Visibility.Visible;
                }
                else
                {
                    this.gbAssembly.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Refresh post cell preview.
        /// </summary>
        private void RefreshPreviewPost()
        {
            try
            {
                if (this.imgPost == null)
                    return;

                // Missing controls, assembly or post leave the post image as it is. A null preview
                // also keeps the previous image, unlike the panel and assembly previews.
                if (TalsaNex.CurAssembly == null)
                    return;

                if (TalsaNex.CurAssembly.Post == null)
                    return;

                BitmapImage bi = BuildPreviews.BuildPreview(TalsaNex.CurAssembly.Post);

                if (bi != null)
                {
                    this.imgPost.Source = bi;
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        #endregion

        /// <summary>
        /// Lost focus, save under new name.
        /// </summary>
        private void tbAssemblyName_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                string txt = this.tbAssemblyName.Text;
                if (string.IsNullOrWhiteSpace(txt))
                {
                    return;
                }

                // In Edit mode the assembly's own name is taken in the drawing, so leaving it
                // unchanged must not move it on to the next free name.
                if (TalsaNex.Mode == "Edit" && this.EditAssembly != null && txt == this.EditAssembly.Name)
                {
                    return;
                }

                // The typed name is passed through GetNextAssemblyName before it is kept, so the
                // stored name can differ from what was typed; the assembly takes the kept name.
                this.tbAssemblyName.Text = TalsaNex.GetNextAssemblyName(txt);
                TalsaNex.CurAssembly.Name = this.tbAssemblyName.Text;
                if (TalsaNex.Mode == "Edit")
                {
                    // In Edit mode the drawn assembly is renamed at once through the edit copy, so
                    // buttonCancel_Click has to rename it back.
                    TalsaNex.RenameAssembly(ref this.EditAssembly, this.tbAssemblyName.Text);
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        private void cbJustification_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            // Justification changes only the assembly preview.
            this.RefreshPreviewAssembly();
        }

        /// <summary>
        /// Show the panel location popup.
        /// </summary>
        private void buttonLocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button colours are set before the popup opens, so it shows the current
                // state.
                this.SetLocationButtons();
                this.popupLocation.IsOpen = true;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Colours and enables the location buttons for the current task. In relocation, the source
        /// is yellow and disabled, occupied locations are green, and the rest are cleared. In View
        /// mode, the current panel is yellow, other panels are green, and empty locations are
        /// disabled. In Create or Edit, the same colours apply and every button is enabled. With no
        /// mode, the buttons are left unchanged.
        /// </summary>
        private void SetLocationButtons()
        {
            try
            {
                using (DispatcherProcessingDisabled disp = Dispatcher.DisableProcessing())
                {
                    if (panelMode == "Relocate")
                    {
                        // for re-locate
                        foreach (Button btn in btnLocations)
                        {
                            if (relocateLocation == btn.Content.ToString())
                            {
                                btn.IsEnabled = false;
                                btn.BorderBrush = Brushes.Yellow;
                            }
                            else if (TalsaNex.CurAssembly.Panels.Any(a => a.Location == btn.Content.ToString()))
                            {
                                btn.IsEnabled = true;
                                btn.BorderBrush = Brushes.Green;
                            }
                            else
                            {
                                btn.IsEnabled = true;
                                btn.ClearValue(Button.BorderBrushProperty);
                            }
                        }
                    }
                    else if (TalsaNex.Mode == "View")
                    {
                        // Browse mode
                        foreach (Button btn in btnLocations)
                        {
                            if (TalsaNex.CurPanel.Location == btn.Content.ToString())
                            {
                                btn.IsEnabled = true;
                                btn.BorderBrush = Brushes.Yellow;
                            }
                            else if (TalsaNex.CurAssembly.Panels.Any(a => a.Location == btn.Content.ToString()))
                            {
                                btn.IsEnabled = true;
                                btn.BorderBrush = Brushes.Green;
                            }
                            else
                            {
                                btn.IsEnabled = false;
                                btn.ClearValue(Button.BorderBrushProperty);
                            }
                        }
                    }
                    else if (TalsaNex.Mode == "Create" || TalsaNex.Mode == "Edit")
                    {
                        // All other modes
                        foreach (Button btn in btnLocations)
                        {
                            if (TalsaNex.CurPanel.Location == btn.Content.ToString())
                            {
                                btn.BorderBrush = Brushes.Yellow;
                            }
                            else if (TalsaNex.CurAssembly.Panels.Any(a => a.Location == btn.Content.ToString()))
                            {
                                btn.BorderBrush = Brushes.Green;
                            }
                            else
                            {
                                btn.ClearValue(Button.BorderBrushProperty);
                            }

                            btn.IsEnabled = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// If popup closed set the step text back to last set.
        /// </summary>
        private void popupLocation_Closed(object sender, EventArgs e)
        {
            // Closing the popup ends any relocation and puts back the step text saved by
            // miRelocate_Click.
            this.tbStep.Text = this.lastStep;

            this.panelMode = "Normal";
                
        }

        /// <summary>
        /// Checks the drawing before an assembly can be finished. A structure with panels must
        /// exist in the drawing under its name, and a structure with a post must have a post found
        /// by that name, so a panel-and-post assembly needs both. Each failure shows a message and
        /// returns false.
        /// </summary>
        private bool VerifyCanFinish()
        {
            if (TalsaNex.CurAssembly.IsPanelAndPost || TalsaNex.CurAssembly.IsPanelOnly)
            {
                if (!TalsaNex.AssemblyExistsInDrawing(TalsaNex.CurAssembly.Name))
                {
                    System.Windows.MessageBox.Show("Assembly not found in drawing.  Please add assembly to drawing before finishing assembly.");
                    return false;
                }
            }

            if (TalsaNex.CurAssembly.IsPanelAndPost || TalsaNex.CurAssembly.IsPostOnly)
            {
                if (TalsaNex.FindPostFromAssemblyName(TalsaNex.CurAssembly.Name) == null)
                {
                    System.Windows.MessageBox.Show("Post not found in drawing.  Please add post to drawing before finishing assembly.");
                    return false;
                }
            }

            return true;
        }

        private void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            if (!VerifyCanFinish())
            {
                return;
            }

            this.ConfirmAssembly();
        }

        private void ConfirmAssembly()
        {
            try
            {
                this.tbStep.Text = String.Empty;
                // The name is taken before InitializeState clears the current assembly, so it can
                // be selected again from the freshly loaded list.
                string selectedName = TalsaNex.CurAssembly.Name;
                TalsaNex.Mode = "View";
                this.InitializeState();

                // The selection is cleared first, so setting it again raises the change even for
                // the same assembly. SetAssemblyFromSelected is then called directly, which also
                // covers a name that is no longer found.
                this.cbAssemblies.SelectedItem = null;

                if (TalsaNex.Assemblies.Any(a => a.Name == selectedName))
                {
                    this.cbAssemblies.SelectedItem = TalsaNex.Assemblies.First(a => a.Name == selectedName);
                }
                this.SetAssemblyFromSelected();
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        // Unselects assembly, reloads assemblies from the drawing and clears the locations.
        private void InitializeState()
        {
            // References are cleared before the drawing is read again, so nothing refers to
            // objects from the old assembly list.
            this.EditAssembly = null;
            TalsaNex.CurAssembly = null;
            TalsaNex.CurPanel = null;
            SignsApp.Assembly2ConnectCell = null;
            TalsaNex.ImportAssembliesFromDrawing();
            this.ClearAllPositions();
        }

        /// <summary>
        /// Show panel search popup.
        /// </summary>
        private void buttonPanelSearch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.popupPanelSearch.IsOpen = true;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Set focus to textbox when popup is opened.
        /// </summary>
        private void popupPanelSearch_Opened(object sender, EventArgs e)
        {
            try
            {
                // Focus is set both in the focus scope and for the keyboard, so typing goes
                // straight into the filter box.
                FocusManager.SetFocusedElement(this, this.tbPanelFilter);
                Keyboard.Focus(this.tbPanelFilter);
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Filter listbox when text changes.
        /// </summary>
        private void tbPanelFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                String txt = ((TextBox)sender).Text;
                if (string.IsNullOrWhiteSpace(txt))
                {
                    this.lvPanels.ItemsSource = SignsApp.appSettings.panelDefs.Take(10);
                    return;
                }

                // The text is split on single spaces, and every term must appear, ignoring case,
                // in the app, class, name or description. For example, "stop r1" matches a
                // definition whose name holds "R1" and whose description holds "Stop". A double
                // space gives an empty term, which matches any text. At most ten results are
                // shown.
                string[] searchStrings = txt.Split(' ');

                this.lvPanels.ItemsSource = SignsApp.appSettings.panelDefs.Where(a => searchStrings.All(b => a.App.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                                                      a.ClassName.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                                                      a.PanelName.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                                                      a.PanelDesc.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0)).Take(10);

                // Setting the width to its actual value and then to NaN makes the GridView columns
                // auto-size again for the new rows.
                foreach (var column in ((GridView)this.lvPanels.View).Columns)
                {
                    column.Width = column.ActualWidth;
                    column.Width = Double.NaN;
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Selected panel from the list view.
        /// </summary>
        private void lvPanels_MouseClick(object sender, MouseButtonEventArgs e)
        {

            try
            {
                if (sender == null)
                {
                    return;
                }

                this.popupPanelSearch.IsOpen = false;

                // The sender is the clicked ListViewItem, and its content is the panel definition.
                // Setting the app and class text selects those entries, and their handlers refill
                // cbName before the loop searches it.
                PanelDef panelDef = (PanelDef)((ListViewItem)sender).Content;
                this.cbApp.Text = panelDef.App;
                this.cbClass.Text = panelDef.ClassName;
                for (int i = 0; i < this.cbName.Items.Count; i++)
                {
                    // Entries read "name [description]", as cbClass_SelectionChanged builds them.
                    if (this.cbName.Items[i].ToString() == panelDef.PanelName + " [" + panelDef.PanelDesc + "]")
                    {
                        this.cbName.Text = this.cbName.Items[i].ToString();
                    }
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Show post search popup.
        /// </summary>
        private void buttonPostSearch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.popupPostSearch.IsOpen = true;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Set focus to textbox when popup is opened.
        /// </summary>
        private void popupPostSearch_Opened(object sender, EventArgs e)
        {
            try
            {
                FocusManager.SetFocusedElement(this, this.tbPostFilter);
                Keyboard.Focus(this.tbPostFilter);
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Filter listbox when text changes.
        /// </summary>
        private void tbPostFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string txt = ((TextBox)sender).Text;

                if (string.IsNullOrWhiteSpace(txt))
                {
                    // Unlike the panel search, this list draws on postDefFilter, so only posts
                    // that fit the current filter are offered.
                    this.lvPosts.ItemsSource = this.postDefFilter.Take(10);
                    return;
                }

                string[] searchStrings = txt.Split(' ');

                // Terms are matched the same way as in the panel search, against installation,
                // mounting, state and pay item.
                this.lvPosts.ItemsSource = this.postDefFilter.Where(a => searchStrings.All(b => a.Installation.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                                                                     a.Mounting.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                                                                     a.State.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                                                                     a.PayItem.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0)).Take(10);

                foreach (var column in ((GridView)(this.lvPosts.View)).Columns)
                {
                    column.Width = column.ActualWidth;
                    column.Width = Double.NaN;
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Selected post from the list view.
        /// </summary>
        private void lvPosts_MouseClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender == null)
                {
                    return;
                }

                this.popupPostSearch.IsOpen = false;
                // The clicked definition's values go into the combo texts. The pay name goes into
                // tbPayItem, matching SetAssemblyFromSelected.
                PostDef postDef = (PostDef)((ListViewItem)sender).Content;
                this.cbInstallation.Text = postDef.Installation;
                this.cbMounting.Text = postDef.Mounting;
                this.cbPostState.Text = postDef.State;
                this.cbSignType.Text = postDef.SignType;
                this.cbOption.Text = postDef.Option;
                this.tbPayItem.Text = postDef.PayName;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        /// <summary>
        /// Mask for textbox: only numeric values
        /// </summary>
        private void tbAngle_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Allows for Numbers and Periods (preps for decimal) and the Hyphen as it represents Negative Numbers
            try
            {
                Double val = 0.0;
                string newText = e.Text;
                // Input with any character other than digits, '-' or '.' is rejected.
                char[] filteredNumbers = newText.
                    // Filter Out all but numbers 0-9 and symbols '-' and '.'
                    Where<char>((Char c) => {
                        return
                        Char.IsDigit(c) || // Keep All Digits
                        c == '-' ||
                        c == '.';
                    }).ToArray<char>();
                if (newText != new string(filteredNumbers))
                {
                    e.Handled = true;
                    return;
                }

                // The value typed: the box's text with this keystroke put in at the caret.
                Double.TryParse(this.tbAngle.Text.Remove(this.tbAngle.SelectionStart, this.tbAngle.SelectionLength).Insert(this.tbAngle.SelectionStart, newText), out val);

                // Both ends are exclusive: typing "9" after "35" gives 359 and is accepted, while
                // "0" after "36" gives 360 and is rejected.
                if (val <= -360.0 || val >= 360.0)
                {
                    e.Handled = true;

                    return;
                }
            } // Try

            catch (Exception exc)
            { Common.LogUtility.LogEx(exc); e.Handled = true; } // Catch
        }

        /// <summary>
        /// Select assembly, update controls.
        /// </summary>
        private void SetAssemblyFromSelected()
        {
            try
            {
                // The filter goes back to the full definition list, with no area or width limit.
                this.postDefFilter.Clear();
                this.postDefFilter = this.xmlPosts.GetPostDefs();

                if (this.cbAssemblies.SelectedItem == null)
                {
                    TalsaNex.CurAssembly = new SignAssembly();
                    TalsaNex.CurPanel = new SignPanel();
                }
                else
                {
                    SignAssembly sa = (SignAssembly)this.cbAssemblies.SelectedItem;
                    TalsaNex.CurAssembly = new SignAssembly();
                    TalsaNex.CurPanel = new SignPanel();
                    // Panel ids are read from the drawing for this name. Each valid element's item
                    // type overwrites the panel at the same index, so panels and ids are paired by
                    // position. Ids beyond the panel count are skipped.
                    List<long> panelIds = TalsaNex.GetAssemblyPanelIds(sa.Name);

                    int index = 0;
                    foreach (long id in panelIds)
                    {
                        long t = id;
                        ElementId elementId = new ElementId(ref t);
                        PanelItemType pit = new PanelItemType(SignsApp.GetActiveDgnModel().FindElementById(elementId));

                        if (pit.IsValid && sa.Panels.Count > index)
                        {
                            sa.Panels[index].AssemblyName = pit.AssemblyName;
                            sa.Panels[index].Application = pit.panelApplication;
                            sa.Panels[index].PanelClass = pit.PanelClass;
                            sa.Panels[index].PanelName = pit.PanelName;
                            sa.Panels[index].PanelDescription = pit.PanelDescription;
                            sa.Panels[index].PanelSize = pit.PanelSize;
                            sa.Panels[index].State = pit.State;
                            // Front defaults to true, and only the text "false", in any case,
                            // makes it false.
                            string strfront = pit.Front;
                            sa.Panels[index].Front = true;

                            if (strfront.ToLower() == "false")
                            {
                                sa.Panels[index].Front = false;
                            }

                            sa.Panels[index].Row = Convert.ToInt32(pit.Row);
                            sa.Panels[index].Column = Convert.ToInt32(pit.Column);
                            sa.Panels[index].Location = pit.Location;

                            // The pay item description goes into PayItem and the pay item number
                            // into PayName. PanelOnlyPayItem joins them as "number - description".
                            sa.Panels[index].PayItem = pit.PayItemDescription;
                            sa.Panels[index].PayName = pit.PayItemNumber;
                            sa.Panels[index].PanelOnlyPayItem = pit.PayItemNumber + " - " + pit.PayItemDescription;
                            sa.Panels[index].Units = pit.UnitOfMeasure;
                            sa.Panels[index].PanelRotation = pit.PanelRotation;

                            SignPanel sp = sa.Panels[index];

                            FieldSetters fieldSetters = new FieldSetters();
                            fieldSetters.SetFields(id, ref sp);
                            index++;
                        }
                    }

                    // The selected assembly object becomes current, so the panel values copied
                    // above land on the instance held in the assembly list.
                    TalsaNex.CurAssembly = sa;

                    if (TalsaNex.CurAssembly.Panels.Count != 0)
                    {
                        TalsaNex.CurPanel = TalsaNex.CurAssembly.Panels[0];
                        TalsaNex.CurPanel.State = TalsaNex.CurPanel.State.ToUpper();
                    }
                    else
                    {
                        TalsaNex.CurPanel = new SignPanel();
                    }

                    if (BraviLia.Properties.Settings.Default.userHighlight)
                    {
                        TalsaNex.HighlightAssemblyInDrawing(TalsaNex.CurAssembly.Name);
                    }

                    if (BraviLia.Properties.Settings.Default.userZoomUsed)
                    {
                        // The zoom key-in activates the configured view before the assembly is
                        // zoomed into it.
                        SignsApp.microstation.CadInputQueue.SendKeyin("view on " + BraviLia.Properties.Settings.Default.userZoomView);
                        TalsaNex.ZoomAssemblyToView(TalsaNex.CurAssembly.Name);
                    }
                }

                // If user is browing assemblies, save the selection, reload all selections, and then restore the old selection
                // to update everything without persisting changes in the dropdown.
                var oldInstallation = TalsaNex.CurAssembly.Post.Installation;
                var oldMounting = TalsaNex.CurAssembly.Post.Mounting;
                var oldState = TalsaNex.CurAssembly.Post.State.ToUpper();
                var oldSignType = TalsaNex.CurAssembly.Post.SignType;
                var oldOption = TalsaNex.CurAssembly.Post.Option;
                var oldBlockname = TalsaNex.CurAssembly.Post.BlockName;

                // Refresh data (actually trigger a new query with new data from the file
                this.cbInstallation.Items.Clear();
                foreach (string instl in this.postDefFilter.Select(a => a.Installation).Distinct().ToList())
                {
                    this.cbInstallation.Items.Add(instl);
                }
                this.cbMounting.Items.Clear();
                this.cbSignType.Items.Clear();
                this.cbOption.Items.Clear();
                this.cbPostCellName.Items.Clear();

                // Reassign everything back
                TalsaNex.CurAssembly.Post.Installation = oldInstallation;
                TalsaNex.CurAssembly.Post.Mounting = oldMounting;
                TalsaNex.CurAssembly.Post.State = oldState.ToUpper(); // Make sure we are capitalized
                TalsaNex.CurAssembly.Post.SignType = oldSignType;
                TalsaNex.CurAssembly.Post.Option = oldOption;
                TalsaNex.CurAssembly.Post.BlockName = oldBlockname;

                this.AddAndSetToComboBox(oldInstallation, this.cbInstallation);
                this.AddAndSetToComboBox(oldMounting, this.cbMounting);
                this.AddAndSetToComboBox(oldSignType, this.cbSignType);
                this.AddAndSetToComboBox(oldOption, this.cbOption);
                this.AddAndSetToComboBox(oldBlockname, this.cbPostCellName);

                this.tbPayItemName.Text = TalsaNex.CurAssembly.Post.PayItem;
                this.tbPayItem.Text = TalsaNex.CurAssembly.Post.PayName;

                // The view layout is applied, and the previews are rebuilt from the values just
                // restored.
                this.SetMode("View");
                this.RefreshPreviews();
                this.tbStep.Text = String.Empty;
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }

        }

        /// <summary>
        /// If assembly selection changes, update by calling SetAssemblyFromSelected.
        /// </summary>
        private void cbAssemblies_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized) // prevents setting of selected assembly while loading
            {
                return;
            }
            SetAssemblyFromSelected();
        }

        /// <summary>
        /// Set Mode External
        /// </summary>
        public void SetMode(string mode)
        {
            // A mode different from the current one is only assigned. A repeated mode runs its
            // layout method here, and anything other than View or Create takes SetModeEdit, as in
            // tbMode_TextChanged.
            this.lastStep = String.Empty;
            this.tbStep.Text = String.Empty;

            if (TalsaNex.Mode != mode)
                TalsaNex.Mode = mode;
            else if (TalsaNex.Mode == "View")
            {
                this.SetModeView();
            }
            else if (TalsaNex.Mode == "Create")
            {
                this.SetModeCreate();
            }
            else
            {
                this.SetModeEdit();
            }
        }

        #endregion // Entry Contols

        #region Summary Controls

        /// <summary>
        /// Highlights the hovered assembly in the drawing.
        /// </summary>
        private void ComboBoxItem_MouseMove(object sender, MouseEventArgs e)
        {
            /* Handle null or non-ComboBoxItem sender */
            ComboBoxItem cbItem = sender as ComboBoxItem;
            // Only items whose content is an assembly are highlighted, and only when the highlight
            // setting is on.
            if (cbItem == null)
                return;
            SignAssembly assembly = cbItem.Content as SignAssembly;
            if (assembly == null)
                return;

            /* Handle Highlighting */
            if (BraviLia.Properties.Settings.Default.userHighlight)
            {
                TalsaNex.HighlightAssemblyInDrawing(assembly.Name);
            }
        }

        #endregion // Summary Controls

        #region Post Location Controls

        private void buttonPostPlacement_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.tbStep.Text = "";

                // Any post already drawn for this assembly name is deleted before a new one is
                // placed.
                TalsaNex.DeletePostByAssemblyname(TalsaNex.CurAssembly.Name);

                ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", true);
                // A blank angle becomes "0.0". Text that does not parse stops placement and
                // highlights the angle label.
                if (string.IsNullOrWhiteSpace(this.tbAngle.Text))
                {
                    this.tbAngle.Text = "0.0";
                }

                double dAngle;

                if (!double.TryParse(this.tbAngle.Text, out dAngle))
                {
                    ToolboxCommon.HighlightStep(this.lblAngle, "Foreground.Color", false);
                    this.tbStep.Text = "Set angle before continuing.";
                    ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", false);
                    return;
                }

                // The tool is chosen in the same order as in sign placement: an active alignment
                // first, then the "Absolute" rotation setting, and otherwise a locate step.
                if (BraviLia.Properties.Settings.Default.userActiveAlignmentName?.Trim().Length > 0)
                {
                    AlignmentUtility.SetCurrentAlignmentFromName(BraviLia.Properties.Settings.Default.userActiveAlignmentName);
                    SignsApp.microstation.CommandState.StartPrimitive(new DrawPostAlignment(), false);
                }
                else if (BraviLia.Properties.Settings.Default.userRotation == "Absolute")
                {
                    SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPost(), false);
                }
                else
                {
                    SignsApp.microstation.CommandState.StartLocate(new DrawPostAlignmentLocate());
                }
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }

        }

        #endregion // Post Location Controls

        #region Utilities

        private void miRelocate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clicked location button is the placement target of the context menu that
                // holds this item.
                ContextMenu parent = (ContextMenu)((MenuItem)sender).Parent;
                Button btn = (Button)parent.PlacementTarget;

                this.relocateLocation = btn.Content.ToString();
                // The current step text is saved so it can be put back once the relocation ends.
                this.lastStep = this.tbStep.Text;
                this.tbStep.Text = "Select relocate location.";
                ToolboxCommon.HighlightStep(this.tbStep, "Foreground.Color", true);
                this.panelMode = "Relocate";
                this.SetLocationButtons();
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogError("ToolboxAssembly - miRelocate_Click: " + exc.Message);
            }
        }

        private void miRemove_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                ContextMenu parent = (ContextMenu)((MenuItem)sender).Parent;
                Button btn = (Button)parent.PlacementTarget;

                btn.IsEnabled = true;
                btn.ClearValue(Button.BorderBrushProperty);

                string location = btn.Content.ToString();
                // The current panel is noted before removal. If it was the one removed, the form
                // moves to the first remaining panel, or to a new empty panel when none are left.
                bool bIsForm = location == TalsaNex.CurPanel.Location ? true : false;


                if (TalsaNex.CurAssembly.Panels.Any(a => a.Location == location))
                {
                    TalsaNex.CurAssembly.Panels.Remove(TalsaNex.CurAssembly.Panels.First(a => a.Location == location));
                }

                if (bIsForm)
                {
                    if (TalsaNex.CurAssembly.Panels.Count != 0)
                    {
                        TalsaNex.CurPanel = TalsaNex.CurAssembly.Panels[0];
                    }
                    else
                    {
                        TalsaNex.CurPanel = new SignPanel();
                    }
                }

                this.RefreshPreviewAssembly();
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogError("ToolboxAssembly - miRemove_Click: " + exc.Message);
            }
        }

        #endregion

        /// <summary>
        /// Select which cell to use for the post when there are multiple options.
        /// </summary>
        private void cbPostCellName_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            if (this.cbPostCellName.SelectedItem == null)
            {
                return;
            }

            // The chosen cell name becomes the post's block name, the value
            // cbOption_SelectionChanged selects by index.
            TalsaNex.CurAssembly.Post.BlockName = this.cbPostCellName.SelectedItem.ToString();

            this.RefreshPreviewPost();
        }

        private void CbPanelState_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            this.RefreshPreviewPanel();
        }

        private void OnRotationAngleSelected(double rotationAngle)
        {
            // Callback for the rotation angle tool. The picked angle is stored in the userAngle
            // setting.
            Properties.Settings.Default.userAngle = rotationAngle;
        }

        private void ImageAngleByTwoPoints_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Common.RotationAngle.InstallNewInstance(new Common.RotationAngleSelected(this.OnRotationAngleSelected));
        }

        private void OnAlignmentSelected(Bentley.CifNET.GeometryModel.SDK.Alignment alignment)
        {
            #region Validate

            if (alignment == null)
            {
                return;
            }
            #endregion
            List<string> alignmentNames = new List<string>();

            foreach (var item in this.Alignment.Items)
            {
                alignmentNames.Add(item.ToString());
            }
            // The alignment is matched by exact name. If none matches, the index is -1, which
            // clears the combo's selection.
            this.Alignment.SelectedIndex = alignmentNames.FindIndex(x => x.Equals(alignment.Name));




        }

        private void ImageAlignment_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectAlignment.InstallNewInstance(new AlignmentSelected(this.OnAlignmentSelected));
        }

        private void ImageRefresh_MouseDown(object sender, MouseButtonEventArgs e)
        {
            AlignmentUtility.SetAlignmentNames(this);
        }
        private void OnAssemblySelected(string assemblyName)
        {
            // The selection is cleared first, so picking the assembly already selected still
            // raises SetAssemblyFromSelected and reloads it from the drawing before Edit mode.
            this.cbAssemblies.SelectedItem = null;

            if (TalsaNex.Assemblies.Any(a => a.Name == assemblyName))
            {
                this.cbAssemblies.SelectedItem = TalsaNex.Assemblies.First(a => a.Name == assemblyName);
            }

            if (this.cbAssemblies.SelectedItem != null)
            {
                // As buttonEdit does: the copy is what tbAssemblyName_LostFocus renames.
                this.EditAssembly = TalsaNex.CurAssembly.Copy();
                TalsaNex.Mode = "Edit";
                this.SetModeEdit();
            }
        }

        private void ImageSelectAssembly_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SelectAssembly.InstallNewInstance(new AssemblySelected(this.OnAssemblySelected));
        }

        private void Alignment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            #region Validate

            if (!this.IsInitialized)
            {
                return;
            }

            #endregion

            try
            {
                #region Validate

                // is valid..
                if (this.Alignment.SelectedValue == null)
                {
                    // panel 'alignment' is invalid
                    Common.LogUtility.LogError("Alignment_SelectionChanged: this.Alignment.SelectedValue");
                    return;
                }

                if (string.IsNullOrEmpty(this.Alignment.SelectedValue.ToString()))
                {
                    // panel 'alignment' is invalid
                    Common.LogUtility.LogError("Alignment_SelectionChanged: this.Alignment.SelectedValue.ToString is null or empty");
                    return;
                }

                #endregion

                #region Verbose
                Common.LogUtility.LogDebug("userActiveAlignmentName = " + Properties.Settings.Default.userActiveAlignmentName);
                #endregion

                // The alignment applied is the one named by the saved userActiveAlignmentName
                // setting, not the SelectedValue checked above.
                AlignmentUtility.SetCurrentAlignmentFromName(Properties.Settings.Default.userActiveAlignmentName);
            }
            catch (Exception exc)
            {
                Common.LogUtility.LogEx(exc);
            }
        }

        private void CbPanelRotation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.IsInitialized)
            {
                return;
            }

            // A rotation change refreshes all three previews.
            this.RefreshPreviews();
        }

      

        private void RemovePayItem_Click(object sender, RoutedEventArgs e)
        {
            // The selected row index is passed as is, which is -1 when no row is selected.
            PayItemSelectionEvents.RemovePayItem(this.payItemsListView.SelectedIndex);
        }

        private void AppendPayItem_Click(object sender, RoutedEventArgs e)
        {
            PayItemSelectionEvents.AppendPayItem();
        }

        private void cbSize_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (TalsaNex.CurPanel == null)
                return;

            ComboBox combo = sender as ComboBox;
            // The handler is attached to cbSize, so the sender is the combo. Its text, whether
            // typed or picked, becomes the size that buttonAddPanel_Click checks.
            TalsaNex.CurPanel.PanelSize = combo.Text;
        }

        private void ButtonPayItem_Click(object sender, RoutedEventArgs e)
        {
            // The pay item dialog is opened with the "Signing" argument and shown as a modal
            // window.
            PayItemDatabaseWindow dialog = new PayItemDatabaseWindow("Signing");
            dialog.ShowDialog();
            // Post pay fields change only when the dialog was accepted with a pay item (OK on a
            // category node leaves none selected).
            if (dialog.DialogResult == true && dialog.SelectedPayItemData != null)
            {
                TalsaNex.CurAssembly.Post.PayItem = dialog.SelectedPayItemData.attributes.Description;
                TalsaNex.CurAssembly.Post.PayName = dialog.SelectedPayItemData.attributes.Id;
            }

        }

    }
    #endregion // Assembly Panel (Xaml Code Behind) class
}
