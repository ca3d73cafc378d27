/*
 * Wraps the WinForms file and folder dialogs so that each returns the chosen path, or an empty
 * string when the user cancels. SetToolSettingsFile resolves four library locations into the user
 * settings: the browse folder, the panel cell folder, the post cell library and the guide sign
 * library. Each location is taken from the first source that applies: a configuration variable,
 * then the ProjectWise settings, then the local settings, then a default under the organization
 * folder. The panel folder it sets is later joined with a library file name when a panel's fields
 * are read.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Common;
using Bentley.DgnPlatformNET;
using BraviLia.ProjectWise;

namespace BraviLia
{

    public static class GUIUtility
    {
        /// <summary>
        /// The initial directory is applied only when it names an existing folder. Otherwise the
        /// dialog picks its own start folder. AddExtension appends the default extension when the
        /// typed name has none, so "report" with "xml" gives "report.xml".
        /// </summary>
        public static string SaveFile(string title, string initDirectory, string filter, string defaultExtension)
        {
            using SaveFileDialog dlgSave = new SaveFileDialog();
            dlgSave.Title = title;
            dlgSave.DefaultExt = defaultExtension;
            dlgSave.Filter = filter;
            dlgSave.AddExtension = true;
            if (!string.IsNullOrEmpty(initDirectory) && Directory.Exists(initDirectory))
            {
                dlgSave.InitialDirectory = initDirectory;
            }

            if (dlgSave.ShowDialog() == DialogResult.OK)
            {
                return dlgSave.FileName;
            }

            return string.Empty;
        }

        /// <summary>
        /// The path may name a file or a folder. For a file, the dialog opens in that file's
        /// folder. A path that names neither is ignored. With multiSelect on, only FileName, the
        /// first selected file, is returned.
        /// </summary>
        public static string OpenFile(string title, string path, string filter, bool multiSelect = false)
        {
            using OpenFileDialog d = new OpenFileDialog();
            d.Title = title;
            d.Multiselect = multiSelect;
            if (!string.IsNullOrEmpty(path))
            {
                if (File.Exists(path))
                {
                    d.InitialDirectory = Path.GetDirectoryName(path);
                }
                else if (Directory.Exists(path))
                {
                    d.InitialDirectory = path;
                }
            }

            d.Filter = filter;
            // RestoreDirectory puts the process's current directory back after the dialog closes,
            // so browsing does not change relative path resolution elsewhere.
            d.RestoreDirectory = true;
            if (d.ShowDialog() == DialogResult.OK)
            {
                return d.FileName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Any exception is logged and gives an empty string, the same result as a cancelled
        /// dialog.
        /// </summary>
        public static string BrowseLocalFolder()
        {
            try
            {
                using FolderBrowserDialog dlg = new FolderBrowserDialog();
                dlg.RootFolder = Environment.SpecialFolder.MyComputer;

                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    return string.Empty;
                }

                string sFolderName = dlg.SelectedPath;
                // A trailing backslash is added so that callers can append a file name directly.
                // For example, "C:\Signs" becomes "C:\Signs\". A path that already ends in one is
                // left as it is.
                if (sFolderName.Length > 0 && sFolderName[sFolderName.Length - 1] != '\\')
                {
                    sFolderName += "\\";
                }
                return sFolderName;
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Check the ORD Tools configuration variables for browse/panel/post/guide library locations.
        /// </summary>
        public static void SetToolSettingsFile()
        {
            // The organization location is joined to relative paths by plain concatenation, so the
            // combined default paths are well formed only if it ends with a separator.
            string orgLocation = OrganizationUtility.PELTELINOrganization();

            //PW configuration file
            if (ConfigurationManager.IsVariableDefined("TALSANEX_BROWSE_PATH"))
            {
                Properties.Settings.Default.userBrowse = ConfigurationManager.GetVariable("TALSANEX_BROWSE_PATH");
            }
            else if (ProjectWiseManagement.UseDataFromPW())
            {
                // Once ProjectWise data is in use, the local and default branches are skipped. An
                // empty or non-ProjectWise PW setting therefore leaves userBrowse at its previous
                // value.
                if (Properties.Settings.Default.PWBrowse.Length > 0 && ProjectMode.IsPWMode(Properties.Settings.Default.PWBrowse))
                {
                    Properties.Settings.Default.userBrowse = Properties.Settings.Default.PWBrowse;
                }
            }
            //Local                    
            else if (Directory.Exists(Properties.Settings.Default.LocalBrowse))
            {
                // An existing local folder wins over whatever userBrowse held before.
                Properties.Settings.Default.userBrowse = Properties.Settings.Default.LocalBrowse;
            }
            else if (!Directory.Exists(Properties.Settings.Default.userBrowse))
            {
                //ORDTools
                if (Directory.Exists(orgLocation + "PELTELIN\\Apps\\SignTool\\Sign Assemblies\\"))
                {
                    // This default is reached only when neither the local setting nor the current
                    // userBrowse names an existing folder. If the default is missing too,
                    // userBrowse is cleared.
                    Properties.Settings.Default.userBrowse = orgLocation + "PELTELIN\\Apps\\SignTool\\Sign Assemblies\\";
                }
                else
                {
                    //Something went wrong. Empty it
                    Properties.Settings.Default.userBrowse = string.Empty;
                }
            }

            //Panels
            //PW configuration file
            if (ConfigurationManager.IsVariableDefined("TALSANEX_PANELCELLS_PATH"))
            {
                // The panel folder follows the same order as the browse folder. SetFields prefixes
                // this value onto a library file name, so it needs a trailing separator.
                Properties.Settings.Default.userPanelBlockFolder = ConfigurationManager.GetVariable("TALSANEX_PANELCELLS_PATH");
            }
            else if (ProjectWiseManagement.UseDataFromPW())
            {
                if (Properties.Settings.Default.PWPanelBlockFolder.Length > 0 && ProjectMode.IsPWMode(Properties.Settings.Default.PWPanelBlockFolder))
                {
                    Properties.Settings.Default.userPanelBlockFolder = Properties.Settings.Default.PWPanelBlockFolder;
                }
            }
            //Local
            else if (Directory.Exists(Properties.Settings.Default.LocalPanelBlockFolder))
            {
                Properties.Settings.Default.userPanelBlockFolder = Properties.Settings.Default.LocalPanelBlockFolder;
            }
            else if (!Directory.Exists(Properties.Settings.Default.userPanelBlockFolder))
            {
                //ORDTools
                if (Directory.Exists(orgLocation + "PELTELIN\\Cell\\"))
                {
                    // Unlike the browse path, a missing default here leaves the previous panel
                    // folder value in place rather than clearing it.
                    Properties.Settings.Default.userPanelBlockFolder = orgLocation + "PELTELIN\\Cell\\";
                }
            }

            //Post
            //PW configuration file
            if (ConfigurationManager.IsVariableDefined("TALSANEX_POSTCELLS_FILE"))
            {
                // The post library is a single file, so these branches test File.Exists rather
                // than Directory.Exists.
                Properties.Settings.Default.userPostBlockLib = ConfigurationManager.GetVariable("TALSANEX_POSTCELLS_FILE");
            }
            else if (ProjectWiseManagement.UseDataFromPW())
            {
                if (Properties.Settings.Default.PWPostBlockLib.Length > 0 && ProjectMode.IsPWMode(Properties.Settings.Default.PWPostBlockLib))
                {
                    Properties.Settings.Default.userPostBlockLib = Properties.Settings.Default.PWPostBlockLib;
                }
            }
            //Local
            else if (File.Exists(Properties.Settings.Default.LocalPostBlockLib))
            {
                Properties.Settings.Default.userPostBlockLib = Properties.Settings.Default.LocalPostBlockLib;
            }
            else if (!File.Exists(Properties.Settings.Default.userPostBlockLib))
            {
                //ORDTools
                if (File.Exists(orgLocation + "PELTELIN\\Cell\\PavementMarkings.cel"))
                {
                    // This default is used only when the current post library setting is not an
                    // existing file. Otherwise the setting is kept.
                    Properties.Settings.Default.userPostBlockLib = orgLocation + "PELTELIN\\Cell\\PavementMarkings.cel";
                }
                else
                {
                    //Something went wrong. Empty it
                    Properties.Settings.Default.userPostBlockLib = string.Empty;
                }
            }

            //Guide Signs
            //PW configuration file
            if (ConfigurationManager.IsVariableDefined("TALSANEX_GUIDESIGNS_FILE"))
            {
                // The guide sign library is the cell file that SetFields attaches for panel
                // classes that use guide signs.
                Properties.Settings.Default.userCustomGuide = ConfigurationManager.GetVariable("TALSANEX_GUIDESIGNS_FILE");
            }
            else if (ProjectWiseManagement.UseDataFromPW())
            {
                if (Properties.Settings.Default.PWCustomGuide.Length > 0 && ProjectMode.IsPWMode(Properties.Settings.Default.PWCustomGuide))
                {
                    Properties.Settings.Default.userCustomGuide = Properties.Settings.Default.PWCustomGuide;
                    return; //user has pw file so we can return
                }
            }
            else
            {
                //Local
                if (Properties.Settings.Default.LocalCustomGuide.Length > 0)
                {
                    // Unlike the other three locations, the local guide setting is taken whenever
                    // it is non-empty, without checking that the file exists. SetFields later
                    // returns early if the file is missing.
                    Properties.Settings.Default.userCustomGuide = Properties.Settings.Default.LocalCustomGuide;
                    return;
                }
                else if (!File.Exists(Properties.Settings.Default.userCustomGuide))
                {
                    //ORDTools
                    if (File.Exists(orgLocation + "PELTELIN\\Cell\\Guidesigns.cel"))
                    {
                        // This default applies only when the local setting is empty and the
                        // current value is not an existing file.
                        Properties.Settings.Default.userCustomGuide = orgLocation + "PELTELIN\\Cell\\Guidesigns.cel";
                    }
                    else
                    {
                        //Something went wrong. Empty it
                        Properties.Settings.Default.userCustomGuide = string.Empty;
                    }
                }
            }
        }
    }
}
