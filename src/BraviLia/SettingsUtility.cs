/*
 * Manages the application's deployment defaults. Two static methods test for and write a flag file
 * under the user's roaming application data folder, so callers can tell whether defaults were
 * already applied for this company, product and version. The constructor finds
 * SettingsDefault.xml, can ask the user to confirm, and loads its settings element into
 * settingsXE. The other static methods copy values from SignsApp.defaultsettings into
 * Properties.Settings.Default. None of the methods shown calls Save, so the copied values last
 * only if other code saves them.
 */
using APP.TalsaNex;
using Common;
using BraviLia.CM.Helpers;
using System;
using System.Windows;
using System.Xml.Linq;


namespace BraviLia
{
    /// <summary>
    /// The static members hold no state. Each instance carries one loaded copy of the defaults file
    /// in settingsXE.
    /// </summary>
    public class SettingsUtility {
        /// <summary>
        /// Resolved again on every read from the current user's roaming profile, and every flag
        /// path below starts from it.
        /// </summary>
        private static string AppDataFolderPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }

        /// <summary>
        /// Flag to indicate defaults were loaded at deployment
        /// </summary>
        /// <returns></returns>
        public static bool FolderSettingsWasLoaded() {
            // check for Signs.flag file
            var path = string.Format("{0}\\{1}\\{2}\\{3}", AppDataFolderPath, ProjectInfo.companyname, ProjectInfo.productname, ProjectInfo.VersionName);
            // If the version folder is missing there can be no flag, so the file test is skipped.
            if (System.IO.Directory.Exists(path) == false) {
                return false;
            }
            // The flag is named after the product and sits inside the version folder, for example
            // <AppData>\<company>\<product>\<version>\<product>.flag. Only whether it exists
            // matters; its contents are never read.
            if (System.IO.File.Exists(string.Format("{0}\\{1}.flag", path, ProjectInfo.productname)) == false) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Set flag on first loading of defaults from xml on deployment
        /// </summary>
        public static void AddDefaultsLoadedFlag() {
            try {
                // This must build the same path as FolderSettingsWasLoaded, or the flag written
                // here will never be found by that check.
                var path = string.Format("{0}\\{1}\\{2}\\{3}", AppDataFolderPath, ProjectInfo.companyname, ProjectInfo.productname, ProjectInfo.VersionName);
                if (System.IO.Directory.Exists(path) == false) {
                    // CreateDirectory also creates any missing company and product folders above
                    // the version folder.
                    System.IO.Directory.CreateDirectory(path);
                }
                // Passing false overwrites an existing flag instead of appending to it, so
                // repeated calls leave a single line.
                using (var streamWriter = new System.IO.StreamWriter(string.Format("{0}\\{1}.flag", path, ProjectInfo.productname), false)) {
                    streamWriter.WriteLine("SettingsDefaults Reset");
                    streamWriter.Close();
                }
            } catch (Exception ex) {
                // Any failure, such as a denied write, is only logged and the caller gets no
                // signal. If the file was not created, FolderSettingsWasLoaded keeps returning
                // false.
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Resolved location of SettingsDefault.xml. The constructor stops right after setting it
        /// when it is null or empty.
        /// </summary>
        private string path { get; set; }
        private XDocument xdocument { get; set; }
        /// <summary>
        /// Stays null whenever the constructor returns early: when there is no file path, when the
        /// user cancels, or when the document fails to load. Readers must check it before use.
        /// </summary>
        internal XElement settingsXE { get; private set; }

        /// <summary>
        /// Default PELTELIN settings
        /// </summary>
        public SettingsUtility(bool showMessageBox) {
            // showMessageBox is passed to the path and load helpers as well as deciding whether
            // the prompt below is shown.
            path = ApplicationFolders.SetFilePath("SettingsDefault.xml", showMessageBox);
            if (string.IsNullOrEmpty(path)) {
                return;
            }
            // The confirmation appears only when showMessageBox is true; with false the defaults
            // load without asking. Any answer other than OK leaves settingsXE null.
            if (showMessageBox && MessageBox.Show("Load all default settings?", "Load Default", MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
                return;
            }

            // A null result means the file could not be loaded, so the method stops with
            // settingsXE still null.
            xdocument = XDocHelpers.LoadXDocument(path, showMessageBox);
            if (xdocument == null) {
                return;
            }
            // settingsXE is assigned only after all three earlier checks pass.
            settingsXE = XDocHelpers.SetSettingsXE(xdocument, false);
        }
        /// <summary>
        /// Load Folder settings settings
        /// </summary>
        public static void LoadFolderSettings() {
            // user Custom guid
            if (Bentley.DgnPlatformNET.ConfigurationManager.IsVariableDefined("TALSANEX_GUIDESIGNS_FILE")) {
                // Each of the four copies runs only when its configuration variable is defined.
                Properties.Settings.Default.userCustomGuide = SignsApp.defaultsettings.userCustomGuide;
            }
            // user browse
            if (Bentley.DgnPlatformNET.ConfigurationManager.IsVariableDefined("TALSANEX_BROWSE_PATH")) {
                // When the variable is absent, the user's current value is left as it is; it is
                // not cleared.
                Properties.Settings.Default.userBrowse = SignsApp.defaultsettings.userBrowse;
            }

            // user Panel cells
            if (Bentley.DgnPlatformNET.ConfigurationManager.IsVariableDefined("TALSANEX_PANELCELLS_PATH")) {
                Properties.Settings.Default.userPanelBlockFolder = SignsApp.defaultsettings.userPanelBlockFolder;
            }
            // user Post cells
            if (Bentley.DgnPlatformNET.ConfigurationManager.IsVariableDefined("TALSANEX_POSTCELLS_FILE")) {
                Properties.Settings.Default.userPostBlockLib = SignsApp.defaultsettings.userPostBlockLib;
            }
        }

        /// <summary>
        /// Load ToolboxSettings defaults
        /// </summary>
        public static void LoadDefaultToolboxSettings() {
            // All assignments run in this order inside one try. If one throws, the values set
            // before it are kept and the rest are skipped.
            try {

                // placement
                Properties.Settings.Default.userAngle = SignsApp.defaultsettings.userAngle;
                Properties.Settings.Default.userRotation = SignsApp.defaultsettings.userRotation;
                Properties.Settings.Default.userAddLabelShapes = SignsApp.defaultsettings.userAddLabelShapes;
                Properties.Settings.Default.userGroupPanels = SignsApp.defaultsettings.userGroupPanels;
                Properties.Settings.Default.userJustification = SignsApp.defaultsettings.userJustification;
                Properties.Settings.Default.userPlaceType = SignsApp.defaultsettings.userPlaceType;
                // Labels
                Properties.Settings.Default.userLabelPanelName = SignsApp.defaultsettings.userLabelPanelName;
                Properties.Settings.Default.userLabelDrag = SignsApp.defaultsettings.userLabelDrag;
                Properties.Settings.Default.userLabelPanelSize = SignsApp.defaultsettings.userLabelPanelSize;
                Properties.Settings.Default.userLabelPanelLayer = SignsApp.defaultsettings.userLabelPanelLayer;
                Properties.Settings.Default.userLabelPanelSpacing = SignsApp.defaultsettings.userLabelPanelSpacing;
                Properties.Settings.Default.userLabelPanelState = SignsApp.defaultsettings.userLabelPanelState;
                // Post labels
                Properties.Settings.Default.userLabelPostPayItem = SignsApp.defaultsettings.userLabelPostPayItem;
                Properties.Settings.Default.userLabelPostStation = SignsApp.defaultsettings.userLabelPostStation;
                Properties.Settings.Default.userLabelPostState = SignsApp.defaultsettings.userLabelPostState;
                Properties.Settings.Default.userLabelPostLayer = SignsApp.defaultsettings.userLabelPostLayer;
                Properties.Settings.Default.userLabelPostSpacing = SignsApp.defaultsettings.userLabelPostSpacing;
                // label warning
                Properties.Settings.Default.userLabelWarning = SignsApp.defaultsettings.userLabelWarning;
                // text style
                Properties.Settings.Default.userLabelTextStyle = SignsApp.defaultsettings.userLabelTextStyle;
                // grips
                Properties.Settings.Default.userHighlight = SignsApp.defaultsettings.userHighlight;
                // twist
                Properties.Settings.Default.userTwist = SignsApp.defaultsettings.userTwist;
                // zoom
                Properties.Settings.Default.userZoomUsed = SignsApp.defaultsettings.userZoomUsed;
                Properties.Settings.Default.userZoom = SignsApp.defaultsettings.userZoom;
                // guide
                Properties.Settings.Default.userDecimalPlaces = SignsApp.defaultsettings.userDecimalPlaces;
                Properties.Settings.Default.userSorting = SignsApp.defaultsettings.userSorting;

                // Connector Layer
                Properties.Settings.Default.userConnectorLayerUsed = SignsApp.defaultsettings.userConnectorLayerUsed;
                Properties.Settings.Default.userConnectorLayer = SignsApp.defaultsettings.userConnectorLayer;

                // assembly name Prefix
                Properties.Settings.Default.userAssemblyNamePrefix = SignsApp.defaultsettings.userAssemblyNamePrefix;

                // in line cell references
                Properties.Settings.Default.updateCellPaths = SignsApp.defaultsettings.updateCellPaths;

                // ConnectOnPlace
                Properties.Settings.Default.userConnectOnPlace = SignsApp.defaultsettings.userConnectOnPlace;

                // Alignment
                Properties.Settings.Default.userUpdateAlignmentAngle = SignsApp.defaultsettings.userUpdateAlignmentAngle;
                Properties.Settings.Default.userAlignmentMove = SignsApp.defaultsettings.userAlignmentMove;
                Properties.Settings.Default.userAlignmentRemove = SignsApp.defaultsettings.userAlignmentRemove;
                Properties.Settings.Default.userAlignmentWarning = SignsApp.defaultsettings.userAlignmentWarning;

                Properties.Settings.Default.userLabelPostCountLayer = SignsApp.defaultsettings.userLabelPostLayer;

            } catch (Exception ex) {
                // Only the message is logged and nothing is rethrown, so the caller cannot tell
                // that the reset stopped partway.
                LogUtility.Log("ToolboxSettings.cs - btnDefaults_Click" + ex.Message);
            }
        }

    }

}
