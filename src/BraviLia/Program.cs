/*
 * Runs a MicroStation add-in that refuses to start its UI until the required XML setting files are
 * present and loaded. Run sets up logging, makes sure each required XML file exists, loads it into
 * static fields, and only then opens the xmlValidationPassed gate that LoadMain checks. Once
 * loaded, model change events are routed through ElementChangedInModel. Deletes clean up labels,
 * shapes and connectors that refer to the removed element. Modifies that move a cell's snap origin
 * rebuild the connectors of the owning assembly and refresh labels. The static properties at the
 * end give other code one place to reach the active model, file, COM application and the loaded
 * settings objects.
 */
using Bentley.CifNET.GeometryModel.SDK.Extended;
using Bentley.CifNET.SDK;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.GeometryNET.Construction;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using BraviLia.CM.Interlock1;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ElementFactory = BraviLia.SignObjects.Panel.ElementFactory;
using ElementId = Bentley.DgnPlatformNET.ElementId;
using Element = Bentley.DgnPlatformNET.Elements.Element;
using BraviLia.PreviewDialog;
using static Common.AECObjects.AECMergeDatabase;
using BentleyApplication = Bentley.MstnPlatformNET.Session;
using Bentley.ECObjects;
using Bentley.MstnPlatformNET.Properties;
using STD = Bentley.Interop.MicroStationDGN.Settings;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;
using Common;
using System.ComponentModel;
using System.Windows;
using DialogResult = System.Windows.Forms.DialogResult;
using SignsCommon;

namespace BraviLia
{
    [AddIn(MdlTaskID = "BraviLia")]
    public sealed class SignsApp : Bentley.MstnPlatformNET.AddIn
    {
        public static readonly string CompanyFolderName = "Contoso";
        public static readonly string LogsFolderName = "Logs";
        public static readonly string LoggerUtilityFileName = "BraviLia.Log";

        /// <summary>
        /// Created in Run just before LoadMain, so it is null until Run reaches that point.
        /// </summary>
        internal static TalsaNex talsaNex = null;

        // Runtime gate: XML validation must pass before main form or any dependent settings are loaded
        private bool xmlValidationPassed = false;

        /// <summary>
        /// App is assigned first so that Instance() and the static App property work for anything
        /// the later initializers call.
        /// </summary>
        public SignsApp(IntPtr mdlDesc) : base(mdlDesc)
        {
            App = this;
            new PostItemType().SetPropertiesIsReadOnly(true);
            PayItemDBUtility.InitializePayItemDatabase();
            PayItemDBUtility.InitializeAECMergeDatabase();
        }

        protected override int Run(string[] commandLine)
        {
            // Reset per-session gate
            xmlValidationPassed = false;

            // The logger is set up before any XML check so that each early return below can write
            // why the add-in stopped.
            LoggerUtility.Initialize(GetAndEnsureLoggerFolder(), LoggerUtilityFileName);
            LoggerUtility.Log("PELTELIN SIGNS Loaded");

            // Ensure required XML exists (extract from embedded resource if missing)
            if (!SignStates.EnsureXmlExistsInExecutableFolder())
            {
                LoggerUtility.Log($"UNLOADING PELTELIN SIGNS - NO SignStateSymbology.xml");
                return 1;
            }
            if (!SignPostDefaults.EnsureXmlExistsInExecutableFolder())
            {
                LoggerUtility.Log($"UNLOADING PELTELIN SIGNS - NO SignPostDefaults.xml");
                return 1;
            }

            // Load files
            signStates = SignStates.LoadFromDefaultLocation();
            // Both files were just ensured to exist; LoadFromDefaultLocation still falls back to
            // an empty object if loading or validation fails, so these fields are not null after
            // this point.
            signPostDefaults = SignPostDefaults.LoadFromDefaultLocation();

            // Folder settings + default user settings flags (only if folder settings not loaded)
            if (!SettingsUtility.FolderSettingsWasLoaded())
            {
                // This block, including loading generalSettings, runs only when folder settings
                // were not already loaded; otherwise generalSettings keeps whatever value it
                // already had.
                if (!GeneralSettings.EnsureXmlExistsInExecutableFolder())
                {
                    LoggerUtility.Log($"UNLOADING PELTELIN SIGNS - NO SettingsDefault.xml");
                    return 1;
                }

                generalSettings = GeneralSettings.LoadFromDefaultLocation();
                SettingsUtility.LoadFolderSettings();
                SettingsUtility.LoadDefaultToolboxSettings();
                SettingsUtility.AddDefaultsLoadedFlag();
            }

            // Open the gate
            xmlValidationPassed = true;

            // Settings
            Properties.Settings.Default.PropertyChanged -= SaveSettings;
            // The handler is removed before it is added, so calling Run again leaves exactly one
            // SaveSettings subscription instead of two.
            Properties.Settings.Default.PropertyChanged += SaveSettings;

            // Events
            Session.Instance.OnMasterFileChanging += (file) => { CloseMainForm(); };
            // Master file changes close the main form on the way out and build a new one, plus an
            // empty cell cache, on the way in.
            Session.Instance.OnMasterFileStart += (file) => { SetupMainForm(); };
            Session.Instance.OnMasterFileStart += (file) => { ClearCellCache(); };

            talsaNex = new TalsaNex();

            // LoadMain is called only after the gate has been opened above; any earlier return
            // leaves the gate closed.
            LoadMain();
            return 0;
        }
        private void ClearCellCache()
        {
            CellCache.Clear();
        }
        private void SetupMainForm()
        {
            // Modify handling is turned off each time a form is created or closed; the code here
            // only ever sets this flag to false.
            ModifyEventEnabled = false;
            mainForm = new MainForm();
            mainForm.Show();
        }
        private void CloseMainForm()
        {
            ModifyEventEnabled = false;
            // The null check covers a master file change that happens before any form has been
            // created.
            mainForm?.CloseCompletely();
        }
        public static SignsApp App { get; private set; }
        public static SignsApp Instance()
        {
            return App;
        }
        /// <summary>
        /// Subscribes the model change handler, applies tool settings, builds the main form and
        /// loads the tooltip tool, turning it on or off from the saved user setting.
        /// </summary>
        internal void LoadMain()
        {
            // Read-only belts-and-suspenders: do nothing if gate not opened
            if (!xmlValidationPassed)
            {
                LoggerUtility.Log("XML validation did not pass. Main form will not be loaded.");
                return;
            }
            ModifyEventEnabled = false;
            // ElementChangedInModel is static, so this handler does not depend on which SignsApp
            // instance raised the event.
            App.ElementChangedEvent += ElementChangedInModel;
            GUIUtility.SetToolSettingsFile();
            appSettings = new ApplicationSettings(ApplicationFolders.AppExecutable);
            TalsaNex.IsPlacementCmd = false;
            SetupMainForm();
            Session.Instance.Keyin("mdl load PELTELINToolTip");
            if (Properties.Settings.Default.userShowToolTips) Session.Instance.Keyin("PELTELINToolTip ENABLE");
            else Session.Instance.Keyin("PELTELINToolTip DISABLE");
        }
        public static ApplicationSettings appSettings;
        public static MainForm mainForm;
        /// <summary>
        /// Matches by type name text and compares snap origins. A modify event counts only when
        /// both versions are cells and the origin moved; other changes are ignored.
        /// </summary>
        private static bool TestCellsAndEqualOrigins(Element c0, Element c1)
        {
            if (!c0.GetType().ToString().Contains("CellHeaderElement")) return false;
            if (!c1.GetType().ToString().Contains("CellHeaderElement")) return false;
            DPoint3d pt0 = new DPoint3d(0, 0, 0);
            (c0 as CellHeaderElement).GetSnapOrigin(out pt0);
            DPoint3d pt1 = new DPoint3d(0, 0, 0);
            (c1 as CellHeaderElement).GetSnapOrigin(out pt1);
            // Example: both origins at (10, 5, 0) give false, so OnModifyEvent ignores the change;
            // a move to (12, 5, 0) gives true.
            if (pt0.Equals(pt1)) return false;
            return true;
        }
        /// <summary>
        /// Works from the old element reference, because a delete event no longer has a current
        /// element to read.
        /// </summary>
        static void OnDeleteEvent(ElementChangedEventArgs args)
        {
            Element oldElement = Element.GetFromElementRef(args.OldElementRef);
            // An assembly removes labels for each of its panels, then its own connector; a post
            // removes labels referring to itself and its connector; anything else is treated as a
            // possible label.
            if (SignsItemTypeLibrary.IsAssemblyElement(oldElement))
            {
                Optional<List<PanelItemType>> panelLabelPairs = Optional<List<PanelItemType>>.TryWrap(() => TalsaNex.FindAllPanelsFromAssemblyElement(oldElement));
                // Labels are removed only when the wrapped panel lookup yields a value; the
                // connector removal below runs either way.
                if (panelLabelPairs.HasValue)
                {
                    TalsaNex.RemoveAllLabelsReferencingIds(panelLabelPairs.Value.ConvertAll((e) => e.ElementId));
                }
                TalsaNex.RemoveConnectorByItemId(oldElement.ElementId);
                return;
            }
            if (SignsItemTypeLibrary.IsPostElement(oldElement))
            {
                TalsaNex.RemoveAllLabelsReferencingIds([oldElement.ElementId]);
                TalsaNex.RemoveConnectorByItemId(oldElement.ElementId);
                return;
            }
            LabelItemType label = new LabelItemType(oldElement);
            // HasShape is held as text, so only the exact string "True" causes the linked shape to
            // be removed.
            if (label.IsValid && label.HasShape == "True")
            {
                TalsaNex.RemoveShapeWithId(oldElement.ElementId);
            }
        }
        static void OnModifyEvent(ElementChangedEventArgs args)
        {
            // Returns at once while ModifyEventEnabled is false, which is its initial value and
            // the value set by the form and load methods above.
            if (!ModifyEventEnabled) return;
            Element oldElement = Element.GetFromElementRef(args.OldElementRef);
            if (!TestCellsAndEqualOrigins(oldElement, args.NewElement))
            {
                return;
            }
            // Assemblies are checked before posts, so an element that passes both tests is handled
            // as an assembly.
            if (SignsItemTypeLibrary.IsAssemblyElement(args.NewElement))
            {
                ReconnectAllAssemblyPosts(args.NewElement);
                // Update Assembly label
                ElementUtility.UpdateAssemblyLabel(oldElement, args.NewElement);
                return;
            }
            if (SignsItemTypeLibrary.IsPostElement(args.NewElement))
            {
                ReconnectAllAssemblyPosts(args.NewElement);
                // update post label
                ElementUtility.UpdatePostAndLabelStation(args.NewElement);
                return;
            }
        }
        public static bool ModifyEventEnabled { get; set; } = false;
        private static void ElementChangedInModel(object sender, ElementChangedEventArgs args)
        {
            // All change kinds are ignored while a placement command is running, so new placements
            // are not handled as user edits.
            if (TalsaNex.IsPlacementCmd) return;

            if (args.Change == ChangeTrackKind.CHANGETRACK_DELETE)
            {
                OnDeleteEvent(args);
                return;
            }
            if (args.Change == ChangeTrackKind.CHANGETRACK_MODIFY)
            {
                OnModifyEvent(args);
                return;
            }
            // Kinds other than delete and modify end here or in the add branch below, and neither
            // does anything.
            if (args.Change.ToString().Contains("17")) return;
            if (args.Change == ChangeTrackKind.CHANGETRACK_ADD)
            {
                return;
            }
        }
        /// <summary>
        /// Returns the assembly for an assembly element, the owning assembly for a post element,
        /// and null for anything else.
        /// </summary>
        static AssemblyItemType FindAssemblyItemTypeFromElement(Element element)
        {
            AssemblyItemType assembly = null;
            if (SignsItemTypeLibrary.IsAssemblyElement(element))
            {
                assembly = new AssemblyItemType(element);
            }
            else if (SignsItemTypeLibrary.IsPostElement(element))
            {
                // The assembly name is read from the post first so that it is available for the
                // fallback lookup by name below.
                string assemblyName = new PostItemType(element).AssemblyName;
                var assemblyElement = TalsaNex.FindAssemblyFromPostElement(element);
                // A post with no assembly found returns null, which ReconnectAllAssemblyPosts logs
                // as an invalid element.
                if (assemblyElement == null) return null;
                assembly = new AssemblyItemType(assemblyElement);
                // Unreliable! sometimes the item id is null, so we use the assembly name
                if (!assembly.IsValid) assembly = ElementUtility.FindAssemblyByName(assemblyName);
            }
            return assembly;
        }
        public static bool ReconnectAllAssemblyPostsEnabled { get; set; } = true;
        private static void ReconnectAllAssemblyPosts(Element element)
        {
            // Turning this flag off skips all connector rebuilding for moved assemblies and posts,
            // while the label updates in OnModifyEvent still run.
            if (!ReconnectAllAssemblyPostsEnabled) return;
            AssemblyItemType assembly = FindAssemblyItemTypeFromElement(element);
            if (assembly == null || !assembly.IsValid)
            {
                LoggerUtility.Log($"ReconnectAllAssemblyPosts(): Invalid element");
                return;
            }
            // Find all posts that belong to the assembly
            var posts = TalsaNex.FindAllPostsFromAssemblyElement(assembly.Element);
            // Remove all Post connectors belonging to the assembly AND remove assembly and post connectors from file and replace with new connectors
            ElementUtility.ReplaceConnectors(posts);
        }
        private static void SaveSettings(object sender, PropertyChangedEventArgs e)
        {
            Properties.Settings.Default.Save();
        }
        internal void HorizontalAlignmentReport(bool reportAsAnnotation)
        {
        }
        /// <summary>
        /// Called with no argument, returns the name of the calling member.
        /// </summary>
        public static string GetCaller([CallerMemberName] string caller = null) => caller;
        public static DgnModelRef ActiveModelRef => BentleyApplication.Instance.GetActiveDgnModelRef();
        public static DgnModel ActiveDgnModel => BentleyApplication.Instance.GetActiveDgnModel();
        public static DgnFile ActiveDgnFile => BentleyApplication.Instance.GetActiveDgnFile();
        public static DgnModel GetActiveDgnModel() => ActiveDgnModel;
        public static DgnFile GetActiveDgnFile() => ActiveDgnFile;
        public static Bentley.Interop.MicroStationDGN.Application microstation => Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
        private static string AppDataFolderPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        /// <summary>
        /// Directory.CreateDirectory does nothing if the folder already exists, so these methods
        /// can be called on every use and always return a usable path.
        /// </summary>
        public static string GetAndEnsureAppDataFolder()
        {
            var appdataFolder = Path.Combine(AppDataFolderPath, CompanyFolderName);
            Directory.CreateDirectory(appdataFolder);
            return appdataFolder;
        }
        public static string GetAndEnsureLoggerFolder()
        {
            // Gives %AppData%\<CompanyFolderName>\Logs, the folder used by both the logger and the
            // SignStates validation reports.
            var loggerFolder = Path.Combine(AppDataFolderPath, CompanyFolderName, LogsFolderName);
            Directory.CreateDirectory(loggerFolder);
            return loggerFolder;
        }
        public static string CellLibraryFolderForPlacement { get; set; }
        public static string CellLibraryForPlacement { get; set; }
        public static string CellNameForPlacement { get; set; }
        public static Bentley.Interop.MicroStationDGN.CellElement Assembly2ConnectCell { get; set; }
        public static Common.AECObjects.AECMergeDatabase aecdb { get; set; }
        public static SignStates signStates { get; set; }
        public static SignPostDefaults signPostDefaults { get; set; }
        public static GeneralSettings generalSettings { get; set; }
        /// <summary>
        /// Alias for generalSettings; reading or writing either name uses the same field.
        /// </summary>
        public static GeneralSettings defaultsettings { get => generalSettings; set => generalSettings = value; }
    }
}
