/*
 * Provides a WPF settings panel where the user picks the browse folder, the custom guide cell
 * library, the post cell library and the panel cell folder, through either ProjectWise or the
 * local file system. Each pick is written to the shared application settings, both as the value in
 * use and as a ProjectWise or local copy. A local library pick must pass a .cel name check, and a
 * failed check flags the related fields. Construction runs InitializeComponent and sets the
 * isInitialized flag when a MainForm is given. It then shows or hides controls, sets labels, locks
 * paths fixed by configuration variables and applies the MicroStation light or dark theme. Other
 * buttons reset defaults, open the XML and log files, run cell validation and move the host form's
 * tabs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using BraviLia;
using System.Windows.Controls.Primitives;
using Bentley.MicroStation.WPF;
using Bentley.DgnPlatformNET;

namespace APP.TalsaNex.Forms
{
    /// <summary>
    /// Interaction logic for ToolboxSettings.xaml
    /// </summary>
    
    public partial class ToolboxSettings : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only by the MainForm constructor, after InitializeComponent. While it is false, the
        /// post library, panel folder and alignment handlers return at once, so events raised while
        /// the XAML controls are built, or in a control made with the parameterless constructor,
        /// change nothing.
        /// </summary>
        private bool isInitialized = false;
        /// <summary>
        /// Host form whose tab control cboAlignment_SelectionChanged repositions. It is left null
        /// by the parameterless constructor, a case the isInitialized guard covers.
        /// </summary>
        private MainForm m_frm;
        public ToolboxSettings(MainForm frm)
        {
            this.InitializeComponent();
            this.m_frm = frm;
            // The flag is raised before InitializeUI and setFormTheme. setFormTheme runs last, so
            // its Clear removes any merged dictionaries present after InitializeUI.
            this.isInitialized = true;
            this.InitializeUI();
            setFormTheme();
        }

        /// <summary>
        /// Leaves m_frm null and isInitialized false, so the guarded handlers do nothing. Theme and
        /// UI setup match the other constructor.
        /// </summary>
        public ToolboxSettings()
        {
            this.InitializeComponent();
            this.InitializeUI();
            setFormTheme();
        }
        public void setFormTheme()
        {
            try
            {

                // The C expression yields a boxed value and the cast below needs a boxed int. A
                // failure to read or cast it reaches the catch before the current dictionaries are
                // touched.
                object useDarkTheme = SignsApp.microstation.GetCExpressionValue("userPrefsP->flags.useDarkTheme", null);

                // A value of 0 selects the light MicroStation theme, and any other value, such as
                // 1, selects the dark one.
                string themePath = (int)useDarkTheme == 0 ?
                    "pack://application:,,,/BraviLia;component/Forms/ThemeLightMS.xaml" :
                    "pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml";

                // Create a ResourceDictionary and assign its Source
                ResourceDictionary themeDictionary = new ResourceDictionary
                {
                    Source = new Uri(themePath, UriKind.Absolute)
                };

                // Clearing first leaves the chosen theme as the only merged dictionary, so a
                // second call swaps themes instead of stacking them.
                this.Resources.MergedDictionaries.Clear();

                // Add the dictionary to the Resources
                this.Resources.MergedDictionaries.Add(themeDictionary);
            }
            catch (Exception ex)
            {

                Common.LogUtility.LogEx(ex);
            }

        }

        private void Form_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dark dictionary is appended after the one setFormTheme chose. WPF resolves
                // keys from the last merged dictionary first, so Windows dark mode overrides a
                // light MicroStation theme for keys both define.
                if (Common.ThemeUtility.IsWindowsInDarkMode())
                {
                    this.Resources.MergedDictionaries.Add(
                        new ResourceDictionary()
                        {
                            Source = new Uri("pack://application:,,,/BraviLia;component/Forms/ThemeDark.xaml", UriKind.Absolute)
                        });
                }
            }
            catch (Exception ex)
            {

                Common.LogUtility.LogEx(ex);
            }
        }
        private void InitializeUI()
        {
            UserControlUtility.SetTheme(this);
            this.borderUserTwist.Visibility = System.Windows.Visibility.Collapsed;
            this.borderUserAlignmentMove.Visibility = System.Windows.Visibility.Collapsed;
            this.borderAlignmentRemove.Visibility = System.Windows.Visibility.Collapsed;
            this.labelDecimalPlaces.Visibility = System.Windows.Visibility.Collapsed;
            this.cbDecimalPlaces.Visibility = System.Windows.Visibility.Collapsed;
            this.labelSorting.Visibility = System.Windows.Visibility.Collapsed;
            this.cbSorting.Visibility = System.Windows.Visibility.Collapsed;
            this.C3DFileLocations.Visibility = System.Windows.Visibility.Collapsed;
            this.ORDFileLocations.Visibility = System.Windows.Visibility.Visible;
            // The organization is written to ORDOrganization each time the UI is initialized,
            // replacing any stored value.
            string organization = Common.OrganizationUtility.PELTELINOrganization();
            BraviLia.Properties.Settings.Default.ORDOrganization = organization;
            this.borderShowToolTips.Visibility = System.Windows.Visibility.Visible;

            // Default labels are set first. The ProjectWise check below replaces only the browse
            // and custom guide labels, so the post and panel labels read the same in both modes.
            BraviLia.Properties.Settings.Default.userBrowseLabel = "Browse Folder: ";
            BraviLia.Properties.Settings.Default.userCustomGuideLabel = "Custom Guide File: ";
            BraviLia.Properties.Settings.Default.userPostBlockLabel = "Post Cell Library:";
            BraviLia.Properties.Settings.Default.userPanelBlockFolderLabel = "Panel Cell Folder:";

            if (BraviLia.ProjectWise.ProjectWiseManagement.UseDataFromPW())
            {
                BraviLia.Properties.Settings.Default.userBrowseLabel = "Browse Folder (ProjectWise): ";
                BraviLia.Properties.Settings.Default.userCustomGuideLabel = "Custom Guide File (ProjectWise): ";
            }


            // Each text box and button pair is enabled first and disabled only when its
            // configuration variable is defined, so the state matches the current configuration
            // even if this method runs again.
            this.tbPanelBlockFolder.IsEnabled = true;
            this.btnPanelBlockFolder.IsEnabled = true;
            if (ConfigurationManager.IsVariableDefined("TALSANEX_PANELCELLS_PATH"))
            {
                this.tbPanelBlockFolder.IsEnabled = false;
                this.btnPanelBlockFolder.IsEnabled = false;
            }

            this.tbPostBlockLib.IsEnabled = true;
            this.btnPostBlockLib.IsEnabled = true;
            if (ConfigurationManager.IsVariableDefined("TALSANEX_POSTCELLS_FILE"))
            {
                this.tbPostBlockLib.IsEnabled = false;
                this.btnPostBlockLib.IsEnabled = false;
            }

            this.tbCustom.IsEnabled = true;
            this.btnCustom.IsEnabled = true;
            if (ConfigurationManager.IsVariableDefined("TALSANEX_GUIDESIGNS_FILE"))
            {
                this.tbCustom.IsEnabled = false;
                this.btnCustom.IsEnabled = false;
            }

            this.tbBrowseFolder.IsEnabled = true;
            this.btnBrowseFolder.IsEnabled = true;
            if (ConfigurationManager.IsVariableDefined("TALSANEX_BROWSE_PATH"))
            {
                this.tbBrowseFolder.IsEnabled = false;
                this.btnBrowseFolder.IsEnabled = false;
            }
        }

        /// <summary>
        /// These three properties read SignsApp.appSettings on each access, so a button click uses
        /// the values current at that moment.
        /// </summary>
        private string TalsaNexXmlDocPath
        {
            get
            {
                return BraviLia.SignsApp.appSettings.peltelinXmlDoc.TalsaNexXmlDocPath;
            }
        }
        private string DocFolder
        {
            get
            {
                return BraviLia.SignsApp.appSettings.DocFolder;
            }
        }
        private string DefaultsPath
        {
            get
            {
                return BraviLia.SignsApp.appSettings.DefaultsPath;
            }
        }

        private void btnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            // This reads the WPF FrameworkElement.IsInitialized property, not the isInitialized
            // field, so the check does not depend on which constructor was used.
            if (!this.IsInitialized)
            {
                return;
            }

            // userBrowse holds the path in use, while PWBrowse or LocalBrowse keeps the last pick
            // for that source, so each source retains its own choice.
            if (BraviLia.ProjectWise.ProjectWiseManagement.UseDataFromPW())
            {
                string pwPath = PWUtility.BrowsePWFolder();
                // A cancelled or empty browse returns before any setting changes.
                if (string.IsNullOrEmpty(pwPath)) { return; }
                BraviLia.Properties.Settings.Default.userBrowse = pwPath;
                BraviLia.Properties.Settings.Default.PWBrowse = pwPath;
                return;
            }
            else
            {
                string localPath = GUIUtility.BrowseLocalFolder();
                if (string.IsNullOrEmpty(localPath)) { return; }
                BraviLia.Properties.Settings.Default.userBrowse = localPath;
                BraviLia.Properties.Settings.Default.LocalBrowse = localPath;
            }
        }

        /// <summary>
        /// Unlike the other path handlers, this one has no isInitialized guard, so it acts with
        /// either constructor.
        /// </summary>
        private void btnCustom_Click(object sender, RoutedEventArgs e)
        {
            string libraryType = "Cell";
            string extension = "cel";


            if (BraviLia.ProjectWise.ProjectWiseManagement.UseDataFromPW())
            {
                string pwPath = PWUtility.BrowsePWFile();
                // The pick is kept only if ".cel" appears anywhere in the lower-cased path, so
                // guide.CEL passes. Any other pick is dropped without a message and the settings
                // stay as they were.
                if(!string.IsNullOrWhiteSpace(pwPath) && pwPath.ToLower().Contains(".cel"))
                {
                    BraviLia.Properties.Settings.Default.userCustomGuide = pwPath;
                    BraviLia.Properties.Settings.Default.PWCustomGuide = pwPath;
                }
                return;
            }
            else
            {
                // The dialog starts from the userPostBlockLib path. With libraryType and extension
                // it gets the title "Browse Guide Signs Cell Library" and the filter "Project
                // Files (*.cel)|*.cel".
                string localPath = GUIUtility.OpenFile(
                    "Browse Guide Signs " + libraryType + " Library",
                    BraviLia.Properties.Settings.Default.userPostBlockLib,
                    "Project Files (*." + extension + ")|*." + extension, false
                    );
                // ValidateFileName flags the custom guide label and text box on failure.
                if (!ValidateFileName(localPath, "." + extension, this.labelCustomGuide, this.tbCustom)) { return; }
                // Both settings change only after validation, so a rejected name leaves the
                // previous guide file in place.
                BraviLia.Properties.Settings.Default.LocalCustomGuide = localPath;
                BraviLia.Properties.Settings.Default.userCustomGuide = localPath;
            }
        }

        private void btnPostBlockLib_Click(object sender, RoutedEventArgs e)
        {
            if (!isInitialized)
            {
                return;
            }

            string libraryType = "Cell";
            string extension = "cel";


            if (BraviLia.ProjectWise.ProjectWiseManagement.UseDataFromPW())
            {
                string pwPath = PWUtility.BrowsePWFile();
                // This uses the same test as the custom guide handler: the path must contain .cel,
                // case ignored, or nothing is stored.
                if (!string.IsNullOrWhiteSpace(pwPath) && pwPath.ToLower().Contains(".cel"))
                {
                    BraviLia.Properties.Settings.Default.userPostBlockLib = pwPath;
                    BraviLia.Properties.Settings.Default.PWPostBlockLib = pwPath;
                }
                return;
            }
            else
            {
                // An exception from the dialog or the settings writes is logged, and any setting
                // not yet written stays unchanged.
                try
                {
                    string localPath = GUIUtility.OpenFile(
                    "Browse Post " + libraryType + " Library",
                    BraviLia.Properties.Settings.Default.userPostBlockLib,
                    "Project Files (*." + extension + ")|*." + extension, false
                    );
                    // A blank or non-.cel name shows a message and highlights the post library
                    // label and text box instead of saving.
                    if (!ValidateFileName(localPath, "." + extension, this.labelPostBlockLib, this.tbPostBlockLib)) { return; }
                    BraviLia.Properties.Settings.Default.userPostBlockLib = localPath;
                    BraviLia.Properties.Settings.Default.LocalPostBlockLib = localPath;

                }
                catch (Exception ex)
                {
                    Common.LogUtility.LogEx(ex);
                }

            }
        }

        
        /// <summary>
        /// Mirrors the browse folder handler for the panel cell folder, storing the pick in
        /// userPanelBlockFolder and in the ProjectWise or local copy.
        /// </summary>
        private void btnPanelBlockFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!isInitialized)
            {
                return;
            }

            if (BraviLia.ProjectWise.ProjectWiseManagement.UseDataFromPW())
            {
                string pwPath = PWUtility.BrowsePWFolder();
                if (string.IsNullOrEmpty(pwPath)) { return; }
                BraviLia.Properties.Settings.Default.userPanelBlockFolder = pwPath;
                BraviLia.Properties.Settings.Default.PWPanelBlockFolder = pwPath;
                return;
            }
            else
            {
                try
                {
                    string localPath = GUIUtility.BrowseLocalFolder();
                    if (string.IsNullOrEmpty(localPath)) { return; }
                    BraviLia.Properties.Settings.Default.userPanelBlockFolder = localPath;
                    BraviLia.Properties.Settings.Default.LocalPanelBlockFolder = localPath;
                }
                catch (Exception ex)
                {
                    Common.LogUtility.LogEx(ex);
                }

            }
        }

        /// <summary>
        /// Returns false, shows a message and marks the given field when the name is blank or does
        /// not end with the extension. The case is ignored, so "x.CEL" passes and "a.cel.bak"
        /// fails.
        /// </summary>
        private bool ValidateFileName(string filename, string filetype, FrameworkElement feLabel, FrameworkElement feTextBox)
        {
            // Null, empty and whitespace-only names all stop here with the empty-name message.
            if (string.IsNullOrWhiteSpace(filename))
            {
                ShowPanelPostCellPathError("File name is empty. Please try again.", feLabel, feTextBox);
                return false;
            }
            if (!filename.EndsWith(filetype, StringComparison.OrdinalIgnoreCase))
            {
                ShowPanelPostCellPathError(filename + " does not appear to be a cel library.", feLabel, feTextBox);
                return false;
            }
            return true;
        }

        private void ShowPanelPostCellPathError(string errormessage, FrameworkElement feLabel, FrameworkElement feTextBox)
        {
            // The message is shown before the fields are flagged. The second path names a
            // SolidColorBrush colour, so it fits only a text box whose border brush is a
            // SolidColorBrush.
            Active.InfoMessage(errormessage);
            ToolboxCommon.HighlightStep(feLabel, "Foreground.Color", false);
            ToolboxCommon.HighlightStep(feTextBox, "(Border.BorderBrush).(SolidColorBrush.Color)", false);

        }

        private void cbSorting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void btnDefaults_Click(object sender, RoutedEventArgs e)
        {
            // A SettingsUtility created with true asks first; Cancel (or a defaults file that did
            // not load) leaves its settingsXE null and stops here. The folder settings are then
            // reloaded before the toolbox defaults, both from SignsApp.defaultsettings.
            SettingsUtility settingsUtility = new SettingsUtility(true);
            if (settingsUtility.settingsXE == null) { return; }
            SettingsUtility.LoadFolderSettings();
            SettingsUtility.LoadDefaultToolboxSettings();
            // The folders are then resolved from the configuration variables, as at the start.
            GUIUtility.SetToolSettingsFile();
        }

        private void tbCustom_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void btnTalsaNexXml_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Process.Start receives the document path itself. A start failure, such as a
                // missing file, is only logged, with no message to the user.
                Process.Start(this.TalsaNexXmlDocPath);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        private void btnSettingsDefaultXml_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the defaults file the same way, and a failure there is likewise only
                // logged.
                Process.Start(this.DefaultsPath);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        private void btnErrorLog_Click(object sender, RoutedEventArgs e)
        {
            Common.LogUtility.OpenLogFile();
        }

        private void btnValidateBlocks_Click(object sender, RoutedEventArgs e)
        {
            // Runs the cell check against the TalsaNex XML document path and shows the returned
            // code as it is, without interpreting it.
            int iCode = CellValidation.ValidateCellsAvailable(this.TalsaNexXmlDocPath);
            Active.InfoMessage("FINISHED WITH CODE = "+iCode);

        }

        private void cbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void cboAlignment_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns when no MainForm was supplied or while InitializeComponent is still building
            // the controls, so m_frm is not used before the MainForm constructor sets it.
            if (!this.isInitialized) { return; }
            // The check reads the selected value (its binding saves it to userTabAlignment, which
            // the main form reads), so any entry containing "Right" moves the tabs to the right and
            // every other entry, including no selection, puts them on top.
            if (Convert.ToString(cboAlignment.SelectedValue).Contains("Right"))
            {
                // tabMain belongs to the Windows Forms host, so the WinForms TabAlignment enum is
                // used here rather than a WPF value.
                this.m_frm.tabMain.Alignment = System.Windows.Forms.TabAlignment.Right;
            }
            else
            {
                this.m_frm.tabMain.Alignment = System.Windows.Forms.TabAlignment.Top;
            }
        }
    }
}
