/*
 * Keeps the in-memory list of sign assemblies, the current assembly and panel, and the helpers
 * that read, rename, highlight, zoom to and delete the sign item-type elements in the active
 * MicroStation model. ImportAssembliesFromDrawing drives the main path: it clears Assemblies,
 * turns each assembly cell's child elements into SignPanel objects and the post found by assembly
 * name into a SignPost, and labels each assembly's structure. It then adds posts that match no
 * assembly as "Post Only" entries. Static setters raise StaticPropertyChanged so bound views
 * refresh. UpdateSignAssemblyLayout computes panel placement points through static fields shared
 * by its helpers, so those helpers must run in its order: extents, then row heights, then spacing.
 */
using System;
using APP = BraviLia;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using MSDGN = Bentley.Interop.MicroStationDGN;
using MSDGNE = Bentley.DgnPlatformNET.Elements;
using MSDGNDEC = Bentley.DgnPlatformNET.DgnEC;
using MSDGNX = Bentley.DgnPlatformNET;
using ECI = Bentley.ECObjects.Instance;
using CVX3 = Bentley.CifNET.SDK.CustomValues;
using Cif = Bentley.CifNET.SDK;
using CifGeom = Bentley.CifNET.GeometryModel.SDK;
using CifCorridorGen = Bentley.CifNET.GeometryModel.SDK.Corridor;
using BCLE = Bentley.CifNET.GeometryModel.SDK.LinearEvaluatorExtension;
using ODSC = BraviLia.ClassExtensions.Object;
using EC = Bentley.ECObjects;
using System.Xml.Linq;
using Bentley.DgnPlatformNET;
using System.Diagnostics.Eventing.Reader;
using System.Collections.ObjectModel;
using BraviLia.ProjectWise;
using BraviLia.Forms;
using SignsCommon;

namespace BraviLia
{
    /// <summary>
    /// Only IsProjectWiseInitialized and its notification belong to an instance. Every other member
    /// is static, so the assembly list, the current selection and the layout fields are shared by
    /// all code in the process.
    /// </summary>
    class TalsaNex : INotifyPropertyChanged
    {
        // public properties
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Starting with an empty delegate means the event can be raised without a null check, even
        /// when no view has subscribed. Handlers get a null sender and the property name.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged = delegate { };
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Static setters pass the property name as a string. Renaming a property means updating
        /// that string too, or bindings stop hearing about the change.
        /// </summary>
        public static void NotifyStaticPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            StaticPropertyChanged(null, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Backing field for Mode; it stays null until a caller sets it.
        /// </summary>
        private static string mode;

        /// <summary>
        /// Stays null until PanelRotations is first read, which fills it with the default angles.
        /// </summary>
        private static ObservableCollection<double> panelRotations;

        /// <summary>
        /// No default is created for this one, so PanelOnlyPayItems returns null until something
        /// assigns it.
        /// </summary>
        private static ObservableCollection<string> panelonlypayitems;

        /// <summary>
        /// Set by the constructor. The static import and sort methods use Assemblies directly, so
        /// an instance must have been constructed, or Assemblies assigned, before they run.
        /// </summary>
        private static ObservableCollection<SignAssembly> assemblies;

        // misc public properties
        public static LabelSettings labelSettings { get; set; }
        /// <summary>
        /// ChangeAlignment computes new post stations from this alignment, not from the alignment
        /// name it receives, so callers set this first.
        /// </summary>
        public static CifGeom.Alignment CurrentAlignment { get; set; }
        public static long CurrentAlignmentElementId { get; set; }
        /// <summary>
        /// While true, SortAssemblies returns at once. CreateSortAssembliesBlocker sets and clears
        /// it.
        /// </summary>
        public static bool IsSortAssembliesBlocked { get; set; } = false;

        // private properties
        private static bool processFront { get; set; }
        /// <summary>
        /// Y coordinate of the row being placed. SetPanelSpacing accumulates it row by row, and the
        /// point builders give it to every panel in that row.
        /// </summary>
        private static double heightLast { get; set; }
        private static double panelWidth { get; set; }
        private static double halfHeight { get; set; }
        private static double halfWidth { get { return .5 * overallWidth; } }
        /// <summary>
        /// Width that Point0X aligns the first panel against. SetPanelSpacing sets it to the widest
        /// row and, for center justification, overwrites it with each row's own width before that
        /// row is placed.
        /// </summary>
        private static double overallWidth { get; set; }
        /// <summary>
        /// These compare exact strings. A Justification other than "Left", "Right" or "Center"
        /// makes all three false, so Factor becomes -1 while PointBuilder, not PointBuilderRight,
        /// is still used.
        /// </summary>
        private static bool IsLeftJustified => CurAssembly.Justification == "Left";
        private static bool IsRightJustified => CurAssembly.Justification == "Right";
        private static bool IsCenterJustified => CurAssembly.Justification == "Center";
        /// <summary>
        /// Direction of travel along X. It is +1 for left and center justification, where placement
        /// walks rightward from the first column, and -1 for right justification, where
        /// PointBuilderRight walks leftward from the last column.
        /// </summary>
        private static double Factor => IsCenterJustified || IsLeftJustified ? 1.0 : -1.0;
        /// <summary>
        /// Each gap is a user setting divided by drawingScaleBaseline; a setting of 24 gives 24 /
        /// 480 = 0.05 drawing units. Changing drawingScaleBaseline rescales all three gaps.
        /// </summary>
        private static double GapWidth => BraviLia.Properties.Settings.Default.userAssemblyLayoutSpacingHorizontal / drawingScaleBaseline;
        private static double GapHeight => BraviLia.Properties.Settings.Default.userAssemblyLayoutSpacingVertical / drawingScaleBaseline;
        private static double GapFrontBack => BraviLia.Properties.Settings.Default.userAssemblyLayoutSpacingFrontBack / drawingScaleBaseline;
        private static double drawingScaleBaseline = 480;
        /// <summary>
        /// After SetMaxRowHeightBack and SetMaxRowHeightFront, both lists hold exactly five entries
        /// indexed by row number 0 to 4. A row with no panels on that face gets 0.
        /// </summary>
        private static List<double> maxBackRowHeights { get; set; }
        private static List<double> maxFrontRowHeights { get; set; }
        /// <summary>
        /// X of the first panel placed in a row: half the difference between that panel's width and
        /// overallWidth, signed by Factor. With a panel 4 wide and overallWidth 10, left or center
        /// gives 0.5 × (4 − 10) = −3 and right gives +3.
        /// </summary>
        static double Point0X(SignPanel signPanel) => Factor * 0.5 * ((signPanel.BlockExtents.High.X - signPanel.BlockExtents.Low.X) - overallWidth);

        // constructor
        internal TalsaNex()
        {
            // Goes through the setter, so any previous collection is replaced and
            // StaticPropertyChanged fires for Assemblies.
            Assemblies = new ObservableCollection<SignAssembly>();

            // A thrown exception is reported to the user and the log, and construction still
            // finishes. IsProjectWiseInitialized then keeps its default false, the same as when
            // InitializeSupport returns false.
            try
            {
                IsProjectWiseInitialized = ProjectWiseManagement.InitializeSupport(false);
            }
            catch (Exception)
            {
                Active.InfoMessage("ProjectWise Failed to Initialize. Check that pwbridge.dll and pwbridge.net.dll exist in executable folder.");
                Common.LogUtility.LogError("ProjectWise Failed to Initialize. Check that pwbridge.dll and pwbridge.net.dll exist in executable folder.");
            }
        }

        /// <summary>
        /// The first action sets the block and the second lifts it. ImportAssembliesFromDrawing
        /// holds the returned object in a using block, so the many sorts inside the import are
        /// skipped and one sort runs afterwards.
        /// </summary>
        public static ExplicitLifeCycle CreateSortAssembliesBlocker()
        {
            return new ExplicitLifeCycle(
                () => IsSortAssembliesBlocked = true,
                () => IsSortAssembliesBlocked = false);
        }

        /// <summary>
        /// FindPostFromAssemblyName uses this cache only while a usage signal is held, as during
        /// ImportAssembliesFromDrawing. That way one model scan serves every post lookup in that
        /// import.
        /// </summary>
        private static readonly SignifiedUsageCache<List<PostItemType>> FoundPostsCache = new SignifiedUsageCache<List<PostItemType>>(null, true);

        #region Global Properties
        public static AlignmentSelection AlignmentSelection { get; set; } = new AlignmentSelection();

        public static string PanelLabelName { get; set; }
        public static string PanelLabelSize { get; set; }
        public static string PanelLabelState { get; set; }
        public static string PanelLabelStation { get; set; }
        public static string PanelLabelPayItem { get; set; }
        public static long PanelLabelId { get; set; }
        public static string PostLabelPayItem { get; set; }
        public static string PostLabelStation { get; set; }
        public static string PostLabelState { get; set; }
        public static long PostLabelId { get; set; }
        public static bool IsPlacementCmd { get; set; }

        public static int AttributeId => 12;

        /// <summary>
        /// Read from the active model on each access, so it follows whichever model is active at
        /// the time.
        /// </summary>
        public static double GetAnnoScale => SignsApp.GetActiveDgnModel().GetModelInfo().AnnotationScaleFactor;

        /// <summary>
        /// Asks for the next free name built on the configured prefix; GetNextAssemblyName chooses
        /// the suffix.
        /// </summary>
        public static string GetAssemblyNameAuto()
        {
            return GetNextAssemblyName(BraviLia.Properties.Settings.Default.userAssemblyNamePrefix);
        }

        /// <summary>
        /// Produces one output per input, in order. Strings that don't parse still yield entries,
        /// which callers drop by testing IsValidAssemblyNameAndSuffix.
        /// </summary>
        internal static List<AssemblyNameAndSuffix> ConvertToAssemblyNameAndSuffixes(List<string> assemblyNameStrs)
        {
            return assemblyNameStrs.ConvertAll(assemblyNameStr => AssemblyNameAndSuffix.ExtractFromString(assemblyNameStr));
        }

        /// <summary>
        /// Keeps the base name of the given string and adds the lowest suffix, starting from 1,
        /// that no assembly cell or standalone post in the active model uses. The input's own
        /// suffix is ignored: if names with the same base carry suffixes 1, 2 and 4, the result
        /// carries 3. Returns null when the name can't be made valid or anything throws.
        /// </summary>
        internal static string GetNextAssemblyName(string existingOrNewName)
        {
            try
            {
                // A null or empty input falls back to the configured prefix, the same as
                // GetAssemblyNameAuto.
                if ((existingOrNewName == null) || (existingOrNewName == ""))
                {
                    existingOrNewName = Properties.Settings.Default.userAssemblyNamePrefix;
                }

                AssemblyNameAndSuffix oldNameAndSuffix = AssemblyNameAndSuffix.ExtractFromString(existingOrNewName);

                // A string that doesn't parse as name plus suffix is tried again as a bare base
                // name with suffix 1. Only if that is still invalid does the method give up.
                if (!oldNameAndSuffix.IsValidAssemblyNameAndSuffix())
                    oldNameAndSuffix = new AssemblyNameAndSuffix(existingOrNewName, 1);

                if (!oldNameAndSuffix.IsValidAssemblyNameAndSuffix())
                {
                    Common.LogUtility.LogError($"{SignsApp.GetCaller(nameof(GetNextAssemblyName))}: Invalid assembly name provided: {existingOrNewName}");

                    return null;
                }

                // Names come from both assembly cells and posts, so a suffix held only by a
                // standalone post still counts as taken. A name may appear more than once, which
                // does no harm because only the presence of each suffix is checked.
                List<string> assemblyNamesStrs = GetAssemblyNamesFromActiveDgnModel();
                List<AssemblyNameAndSuffix> nameAndSuffixes = ConvertToAssemblyNameAndSuffixes(assemblyNamesStrs);

                // Keeps only valid names with the same base name, so suffixes used under other
                // prefixes don't count.
                nameAndSuffixes.RemoveAll(nameAndSuffix => (!nameAndSuffix.IsValidAssemblyNameAndSuffix()) || (nameAndSuffix.Name != oldNameAndSuffix.Name));

                int nextSuffix = 1;

                // Linear probe: each pass searches the whole list, so the cost grows with the
                // number of names times the first free suffix.
                while (nameAndSuffixes.FindIndex(nas => nas.Suffix == nextSuffix) != -1)
                    ++nextSuffix;

                AssemblyNameAndSuffix newNameAndSuffix = new AssemblyNameAndSuffix(oldNameAndSuffix.Name, nextSuffix);

                return newNameAndSuffix.ToAssemblyNameString();
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            return null;
        }
        /// <summary>
        /// Shows the dialog modally and, after it closes, copies its path and the settings checkbox
        /// into the ref arguments. IsChecked.Value requires the checkbox not to be in its
        /// indeterminate null state. The form is returned so the caller can read anything else from
        /// it.
        /// </summary>
        internal static Forms.OpenAssembly ShowOpenAssembly(ref string path, ref bool loadSettings)
        {
            Forms.OpenAssembly form = new Forms.OpenAssembly();

            WindowUtility.SetWindowProperties(form, "Select Assembly", System.Windows.ResizeMode.CanResize);
            form.ShowDialog();
            path = form.path;
            loadSettings = form.chkSettings.IsChecked.Value;

            return form;
        }

        /// <summary>
        /// Builds a new sorted collection and assigns it through the setter rather than moving
        /// items. Bound views get a property change, and anyone holding the old collection keeps
        /// the old order. userSorting "Name" orders by DisplayName; any other value orders by
        /// CreatedTime. OrderBy is stable, so equal keys keep their current order.
        /// </summary>
        public static void SortAssemblies()
        {
            if (IsSortAssembliesBlocked)
                return;

            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(SortAssemblies)}"))
            try
            {
                if (BraviLia.Properties.Settings.Default.userSorting == "Name")
                {
                    Assemblies = new ObservableCollection<SignAssembly>(Assemblies.OrderBy(a => a.DisplayName));
                }
                else
                {
                    Assemblies = new ObservableCollection<SignAssembly>(Assemblies.OrderBy(a => a.CreatedTime));
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// The setter raises the notification on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public static string Mode
        {
            get
            {
                return mode;
            }
            set
            {
                mode = value;
                NotifyStaticPropertyChanged("Mode");
            }
        }

        /// <summary>
        /// Built lazily with 0, 90, 180 and 270 on first read. Assigning null makes the next read
        /// rebuild those defaults.
        /// </summary>
        public static ObservableCollection<double> PanelRotations
        {
            get
            {
                if (panelRotations == null)
                {
                    panelRotations = new ObservableCollection<double>();

                    panelRotations.Add(0);
                    panelRotations.Add(90);
                    panelRotations.Add(180);
                    panelRotations.Add(270);
                }

                return panelRotations;
            }
            set
            {
                panelRotations = value;
                NotifyStaticPropertyChanged("PanelRotations");
            }
        }

        public static ObservableCollection<string> PanelOnlyPayItems
        {
            get
            {
                return panelonlypayitems;
            }

            set
            {
                panelonlypayitems = value;
                NotifyStaticPropertyChanged("PanelOnlyPayItems");
            }
        }

        public static ObservableCollection<SignAssembly> Assemblies
        {
            get
            {
                return assemblies;
            }

            set
            {
                assemblies = value;
                NotifyStaticPropertyChanged("Assemblies");
            }
        }


        private static SignAssembly curAssembly;
        public static SignAssembly CurAssembly
        {
            get
            {
                return curAssembly;
            }

            set
            {
                curAssembly = value;
                NotifyStaticPropertyChanged("CurAssembly");
            }
        }

        /// <summary>
        /// Same as assigning CurAssembly, notification included.
        /// </summary>
        public static void SetCurAssembly(SignAssembly signAssembly)
        {
            CurAssembly = signAssembly;
        }

        private static SignPanel curPanel;
        public static SignPanel CurPanel
        {
            get
            {
                return curPanel;
            }

            set
            {
                curPanel = value;
                NotifyStaticPropertyChanged("CurPanel");
            }
        }

        /// <summary>
        /// A public field backs the property, so writing the field directly skips the change
        /// notification. The property setter notifies only when the value actually changes.
        /// </summary>
        public bool _isProjectWiseInitialized;
        public bool IsProjectWiseInitialized
        {
            get { return _isProjectWiseInitialized; }
            set
            {
                if (_isProjectWiseInitialized != value)
                {
                    _isProjectWiseInitialized = value;
                    this.NotifyPropertyChanged("IsProjectWiseInitialized");
                }
            }
        }
        #endregion

        /// <summary>
        /// Resets the timing session and subscribes WriteTimerReport so the timer report goes to
        /// the info message area. Inside the using scope, the sort blocker stops SortAssemblies
        /// calls from reordering the list. The usage signals on FoundPostsCache and
        /// SignPost.PostDefCache keep those caches active for the whole import. An exception is
        /// logged and stops the import, leaving whatever was already added.
        /// </summary>
        internal static void ImportAssembliesFromDrawing()
        {
            Common.TimerManager.Reset();
            Common.TimerManager.WriteLine += WriteTimerReport;
            Common.TimerManager.Description = $"{nameof(TalsaNex)}.ImportFromDrawing";
            Common.TimerManager.StartTiming();

            using (var _ = CreateSortAssembliesBlocker())
            using (FoundPostsCache.GetDisposableUsageSignal())
            using (SignPost.PostDefCache.GetDisposableUsageSignal())
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.ImportFromDrawing"))
            {
                try
                {
                    // Starts from an empty list and a blank current assembly and panel, so
                    // selections from an earlier import don't survive.
                    Assemblies.Clear();
                    CurAssembly = new SignAssembly();
                    CurPanel = new SignPanel();
                    List<AssemblyItemType> assemblyItemTypes = FindAssemblyItemTypesFromActiveDgnModel();

                    // Assembly cells are imported before SetStructure runs over the whole list.
                    // Both happen before standalone posts are added, so the "Post Only" entries
                    // added next keep their label.
                    ImportAssemblies(assemblyItemTypes);
                    SetStructure();

                    // A standalone post is one whose AssemblyName matches no assembly already
                    // imported. This filter depends on the cell import having run first.
                    List<PostItemType> postItemTypesStandalone = Common.ElementUtility.FindPostItemTypesFromActiveDgnModel()
                                                                    .Where(pit => !Assemblies.Any(a => a.Name == pit.AssemblyName))
                                                                    .ToList();

                    ImportAssemblies(postItemTypesStandalone);
                }
                catch (Exception ex)
                {
                    Common.LogUtility.LogEx(ex);
                }
            }

            // Runs after the using scope ends and the blocker has lifted, so this call actually
            // reorders the list.
            SortAssemblies();
        }

        private static void WriteTimerReport(string msg) => Active.InfoMessage(msg);

        /// <summary>
        /// Reuses the first assembly with the same Name, clearing its panels and giving it a new
        /// SignPost, or else adds a new one. The post found by assembly name is copied field by
        /// field into assembly.Post, and each child element id becomes a panel through
        /// UpdateAssembly. Errors are logged and the assembly is left as far as it got.
        /// </summary>
        private static void CreateAssembly(List<long> panelIds, AssemblyItemType assemblyItemType)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(CreateAssembly)}"))
            try
            {
                SignAssembly assembly = null;
                string assemblyName = assemblyItemType.Name;

                // The predicate has side effects: on the first match it captures and resets that
                // assembly and stops. Only one existing assembly with a given name is reused.
                if (!Assemblies.Any(a =>
                {
                    if (a.Name == assemblyName)
                    {
                        assembly = a;
                        assembly.Panels.Clear();
                        assembly.Post = new SignPost();

                        return true;
                    }

                    return false;
                }))
                {
                    assembly = new SignAssembly
                    {
                        Name = assemblyName,
                    };

                    Assemblies.Add(assembly);
                }

                assembly.DisplayName = assemblyItemType.DisplayName;
                assembly.Justification = assemblyItemType.Justify;

                SignPost post = null;
                // Leaves post null when no post element carries this assembly name or its item
                // type is invalid. The copy below is then skipped and assembly.Post is left as it
                // was.
                FindPostFromAssemblyName(ref post, assemblyName);

                if (post != null)
                {
                    assembly.Post.PayItem = post.PayItem;
                    assembly.Post.PayName = post.PayName;
                    assembly.Post.Units = post.Units;
                    assembly.Post.AssemblyName = post.AssemblyName;
                    assembly.Post.Installation = post.Installation;
                    assembly.Post.Mounting = post.Mounting;
                    assembly.Post.State = post.State;
                    assembly.Post.SignType = post.SignType;
                    assembly.Post.Option = post.Option;
                    assembly.Post.BlockName = post.BlockName;

                    // Pay items are appended to whatever list assembly.Post already holds.
                    foreach (PayItemEntry payItem in post.PayItems)
                    {
                        assembly.Post.PayItems.Add(payItem);
                    }
                }

                // The combined label is taken from the cell only when the cell element itself also
                // carries a valid post item type. Otherwise Structure is left for SetStructure to
                // decide.
                if (string.Equals(assemblyItemType.Structure, "Panel and Post Combined") &&
                    new PostItemType(assemblyItemType.Element).IsValid)
                {
                    assembly.Structure = assemblyItemType.Structure;
                }

                foreach (long panelId in panelIds)
                {
                    UpdateAssembly(ref assembly, panelId);
                }

                // Inside an import the blocker makes this return at once. A lone call sorts after
                // every assembly it creates.
                SortAssemblies();
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Fills panel with blank defaults, front face, row 1 and column 1, then lets FieldSetters
        /// overwrite them from the element's item types. Because panel is assigned before
        /// SetFields, a failure there leaves the caller with the defaults plus whatever was already
        /// set. The exception is only logged.
        /// </summary>
        internal static void CreatePanelFromItemType(ref SignPanel panel, long panelId, string assemblyName)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.CreateFromItemType"))
            try
            {
                panel = new SignPanel
                {
                    AssemblyName = assemblyName,
                    Application = "",
                    PanelClass = "",
                    PanelName = "",
                    PanelDescription = "",
                    PanelSize = "",
                    State = "",
                    Front = true,
                    Row = 1,
                    Column = 1,
                    Location = "",
                };

                FieldSetters fieldSetters = new FieldSetters();

                fieldSetters.SetFields(panelId, ref panel);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Leaves post untouched when no element is found or its item type is invalid, so callers
        /// pass null and test it afterwards. Exceptions are logged, not thrown.
        /// </summary>
        internal static void FindPostFromAssemblyName(ref SignPost post, string assemblyName)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.SetPostCombined"))
            try
            {
                MSDGNE.Element postElement = FindPostFromAssemblyName(assemblyName);

                if (postElement is null)
                {
                    return;
                }

                var postItemType = new PostItemType(postElement);
                
                if (postItemType.IsValid)
                {
                    post = CreateSignPost(postItemType);
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// PayName receives the pay item number and PayItem receives the description. SetStructure
        /// tests Post.PayItem, so a post with a blank description counts as no post there. Pay
        /// items are copied one by one from GetPayItems.
        /// </summary>
        internal static SignPost CreateSignPost(PostItemType postItemType)
        {
            SignPost signPost = new SignPost
            {
                AssemblyName = postItemType.AssemblyName,
                PayName = postItemType.PayItemNumber,
                PayItem = postItemType.PayItemDescription,
                Units = postItemType.UnitOfMeasure,

                Installation = postItemType.Installation,
                Mounting = postItemType.Mounting,
                State = postItemType.State,
                SignType = postItemType.SignType,
                Option = postItemType.Option,
                BlockName = postItemType.BlockName,
            };

            foreach (PayItemEntry payItem in postItemType.GetPayItems())
            {
                signPost.PayItems.Add(payItem);
            }

            return signPost;
        }

        /// <summary>
        /// Does nothing when the name is unchanged or no assembly cell has the old name; in the
        /// second case the in-memory Name also stays as it was. Otherwise the cell, its panels, the
        /// connectors whose source is the cell and the posts linked to it get the new name inside a
        /// SuspendElementEventHandler scope. Only then is assembly.Name changed.
        /// </summary>
        internal static void RenameAssembly(ref SignAssembly assembly, string assemblyName)
        {
            if (assembly.Name == assemblyName)
                return;

            using (new SuspendElementEventHandler())
            {
                MSDGNE.Element assemblyElement = FindAssemblyCellFromAssemblyName(assembly.Name);

                if (assemblyElement != null)
                {
                    AssemblyItemType itemType = new AssemblyItemType(assemblyElement);

                    itemType.Name = assemblyName;

                    // Panels, connectors and posts are found from the cell element and its ids,
                    // not by assembly name, so they still resolve after the cell's name has been
                    // set.
                    foreach (PanelItemType panelItemType in FindAllPanelsFromAssemblyElement(assemblyElement))
                    {
                        panelItemType.AssemblyName = assemblyName;
                    }

                    foreach (ConnectorItemType connectorItemType in FindAllConnectorsFromAssemblyElement(assemblyElement))
                    {
                        connectorItemType.AssemblyName = assemblyName;
                    }

                    foreach (PostItemType postItemType in FindAllPostsFromAssemblyElement(assemblyElement))
                    {
                        postItemType.AssemblyName = assemblyName;
                    }

                    assembly.Name = assemblyName;
                }
            }
        }

        /// <summary>
        /// Builds one SignPanel from the element id and appends it to the assembly. The block name
        /// and library come from the first panelDefs entry whose App, ClassName and PanelName all
        /// match the panel; with no match, both become empty strings. CreatedTime is reset to the
        /// current time on each panel added, so it records the last panel imported, which
        /// SortAssemblies uses when sorting by time.
        /// </summary>
        internal static void UpdateAssembly(ref SignAssembly assembly, long panelId)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(UpdateAssembly)}"))
            try
            {
                string assemblyName = assembly.Name;
                SignPanel panel = null;
                DateTime createdTime = DateTime.Now; // Backup

                CreatePanelFromItemType(ref panel, panelId, assemblyName);

                if (panel != null)
                {
                    if (SignsApp.appSettings.panelDefs.Any(a => a.App == panel.Application && a.ClassName == panel.PanelClass && a.PanelName == panel.PanelName))
                    {
                        PanelDef panelDef = SignsApp.appSettings.panelDefs.First(a => a.App == panel.Application && a.ClassName == panel.PanelClass && a.PanelName == panel.PanelName);

                        panel.BlockName = panelDef.PanelBlock;
                        panel.BlockLibrary = panelDef.ClassLibrary;
                    }
                    else
                    {
                        panel.BlockName = "";
                        panel.BlockLibrary = "";
                    }

                    assembly.Panels.Add(panel);
                    // The name is reassigned from the panel, which CreatePanelFromItemType started
                    // with the same name before FieldSetters ran.
                    assembly.Name = panel.AssemblyName;
                    assembly.CreatedTime = createdTime;
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Labels every assembly in the list. Combined gives "Panel and Post Combined"; otherwise a
        /// blank Post.PayItem gives "Panel Only" and anything else gives "Panel and Post". It
        /// overwrites every Structure, "Post Only" included, so it has to run before standalone
        /// posts are added.
        /// </summary>
        public static void SetStructure()
        {
            try
            {
                foreach (SignAssembly assembly in Assemblies)
                {
                    if (assembly.Combined)
                    {
                        assembly.Structure = "Panel and Post Combined";
                    }
                    else
                    {
                        if (String.IsNullOrWhiteSpace(assembly.Post.PayItem))
                        {
                            assembly.Structure = "Panel Only";
                        }
                        else
                        {
                            assembly.Structure = "Panel and Post";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }
        /// <summary>
        /// Applies the same rule as SetStructure() to the first assembly with the given name. It
        /// does nothing when there is none.
        /// </summary>
        private static void SetStructure(string assemblyName)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(SetStructure)}"))
            try
            {
                if (Assemblies.Any(a => a.Name == assemblyName))
                {
                    SignAssembly assembly = Assemblies.First(a => a.Name == assemblyName);

                    if (assembly.Combined)
                    {
                        assembly.Structure = "Panel and Post Combined";
                    }
                    else
                    {
                        if (String.IsNullOrWhiteSpace(assembly.Post.PayItem))
                        {
                            assembly.Structure = "Panel Only";
                        }
                        else
                        {
                            assembly.Structure = "Panel and Post";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Each post becomes a new "Post Only" assembly with its own SignPost. Names are not
        /// checked against the list, so callers filter out posts that already belong to an
        /// assembly, as ImportAssembliesFromDrawing does.
        /// </summary>
        internal static void ImportAssemblies(IEnumerable<PostItemType> postItemTypes)
        {
            foreach (PostItemType postItemType in postItemTypes)
            {
                var assembly = new SignAssembly
                {
                    Name = postItemType.AssemblyName,
                    Structure = "Post Only",
                    Combined = false,
                    Post = CreateSignPost(postItemType),
                    DisplayName = postItemType.AssemblyDisplayName,
                };

                Assemblies.Add(assembly);
            }

            SortAssemblies();
        }

        /// <summary>
        /// Single-post form of the method above; it sorts straight away unless a blocker is held.
        /// </summary>
        internal static void ImportAssembly(PostItemType postItemType)
        {
            SignAssembly assembly = new SignAssembly
            {
                Name = postItemType.AssemblyName,
                Structure = "Post Only",
                Combined = false,
                Post = CreateSignPost(postItemType),
                DisplayName = postItemType.AssemblyDisplayName,
            };

            Assemblies.Add(assembly);
            SortAssemblies();
        }

        /// <summary>
        /// A cell with no child elements removes the first in-memory assembly of that name and is
        /// skipped. The try sits inside the loop, so one failing cell is logged and the rest still
        /// import.
        /// </summary>
        internal static void ImportAssemblies(IEnumerable<AssemblyItemType> assemblyItemTypes)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(ImportAssemblies)}"))
            {
                foreach (AssemblyItemType assemblyItemType in assemblyItemTypes)
                {
                    try
                    {
                        string assemblyName = assemblyItemType.Name;
                        List<long> panelIds = GetAssemblyPanelIds(assemblyItemType);

                        if (panelIds.Count() == 0)
                        {
                            if (Assemblies.Any(a => a.Name == assemblyName))
                                Assemblies.Remove(Assemblies.First(a => a.Name == assemblyName));

                            continue;
                        }

                        CreateAssembly(panelIds, assemblyItemType);
                        SetStructure(assemblyName);
                    }
                    catch (Exception ex)
                    {
                        Common.LogUtility.LogEx(ex);
                    }
                }

                SortAssemblies();
            }
        }

        /// <summary>
        /// Same as one pass of the loop above. The early return for a cell without children skips
        /// the sort, while a caught exception still reaches it.
        /// </summary>
        internal static void ImportAssembly(AssemblyItemType assemblyItemType)
        {
            try
            {
                string assemblyName = assemblyItemType.Name;
                List<long> panelIds = GetAssemblyPanelIds(assemblyItemType);

                if (panelIds.Count() == 0)
                {
                    if (Assemblies.Any(a => a.Name == assemblyName))
                    {
                        Assemblies.Remove(Assemblies.First(a => a.Name == assemblyName));
                    }

                    return;
                }

                CreateAssembly(panelIds, assemblyItemType);
                SetStructure(assemblyName);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            SortAssemblies();
        }
        /// <summary>
        /// Looks the id up in the active model, then in each attachment whose file is present,
        /// stopping at the first hit. It reads PayItemNumber from the SignITL / SignPostIT item.
        /// Returns an empty string when the item is absent or anything throws.
        /// </summary>
        internal static string GetPostPayItemFromItemTypes(long id)
        {
            try
            {
                MSDGNX.ElementId elementId = new MSDGNX.ElementId(ref id);
                MSDGNE.Element selectedElement = SignsApp.GetActiveDgnModel().FindElementById(elementId);

                // If post is on an Attachment
                if (selectedElement == null)
                {
                    foreach (var reference in SignsApp.GetActiveDgnModel().GetDgnAttachments())
                    {
                        if (reference.AsDgnAttachment().IsMissingFile)
                        {
                            continue;
                        }

                        selectedElement = reference.GetDgnModel().FindElementById(elementId);

                        if (selectedElement != null)
                        {
                            break;
                        }
                    }
                }

                MSDGNDEC.IDgnECInstance eci = new MSDGNX.CustomItemHost(selectedElement, false).GetCustomItem("SignITL", "SignPostIT");

                if (eci != null)
                {
                    return eci.FindPropertyValue("PayItemNumber", false, false, false).StringValue;
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            return string.Empty;
        }
        /// <summary>
        /// Works on the given element only, with no attachment search, and reads Station through
        /// PostItemType rather than the raw custom item. The library and item type must exist and
        /// the element must be valid; otherwise the result is an empty string.
        /// </summary>
        internal static string GetPostStationFromElement(MSDGNE.Element postElement)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(GetPostStationFromElement)}"))
            {
                string postStation = string.Empty;

                if (ItemTypeUtility.TryGetItemTypeLibrary("SignITL", out MSDGNX.ItemTypeLibrary library) &&
                    ItemTypeUtility.TryGetItemType(library, "SignPostIT", out MSDGNX.ItemType _) &&
                    postElement.IsValid)
                {
                    PostItemType postItemType = new PostItemType(postElement);

                    if (postItemType.IsValid)
                    {
                        postStation = postItemType.Station;
                    }
                }

                Common.ObjectUtility.DisposeIfValid(library);

                return postStation;
            }
        }

        /// <summary>
        /// Same lookup as GetPostPayItemFromItemTypes, reading Station instead.
        /// </summary>
        internal static string GetPostStationFromItemTypes(long id)
        {
            try
            {
                MSDGNX.ElementId elementId = new MSDGNX.ElementId(ref id);
                MSDGNE.Element selectedElement = SignsApp.GetActiveDgnModel().FindElementById(elementId);

                // If post is on an Attachment
                if (selectedElement == null)
                {
                    foreach (var reference in SignsApp.GetActiveDgnModel().GetDgnAttachments())
                    {
                        if (reference.AsDgnAttachment().IsMissingFile)
                        {
                            continue;
                        }

                        selectedElement = reference.GetDgnModel().FindElementById(elementId);

                        if (selectedElement != null)
                        {
                            break;
                        }
                    }
                }

                MSDGNDEC.IDgnECInstance eci = new MSDGNX.CustomItemHost(selectedElement, false).GetCustomItem("SignITL", "SignPostIT");

                if (eci != null)
                {
                    return eci.FindPropertyValue("Station", false, false, false).StringValue;
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Same lookup again, reading State.
        /// </summary>
        internal static string GetPostStateFromItemTypes(long id)
        {
            try
            {
                MSDGNX.ElementId elementId = new MSDGNX.ElementId(ref id);
                MSDGNE.Element selectedElement = SignsApp.GetActiveDgnModel().FindElementById(elementId);

                // If post is on an Attachment
                if (selectedElement == null)
                {
                    foreach (var reference in SignsApp.GetActiveDgnModel().GetDgnAttachments())
                    {
                        if (reference.AsDgnAttachment().IsMissingFile)
                        {
                            continue;
                        }

                        selectedElement = reference.GetDgnModel().FindElementById(elementId);

                        if (selectedElement != null)
                        {
                            break;
                        }
                    }
                }

                MSDGNDEC.IDgnECInstance eci = new MSDGNX.CustomItemHost(selectedElement, false).GetCustomItem("SignITL", "SignPostIT");

                if (eci != null)
                {
                    return eci.FindPropertyValue("State", false, false, false).StringValue;
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            return string.Empty;
        }
        /// <summary>
        /// These panel getters find the element through ElementUtility.FindElementById. Each
        /// returns an empty string when the element doesn't carry a valid panel item type.
        /// </summary>
        internal static string GetPanelNameFromItemTypes(long id)
        {
            var panelItemType = new PanelItemType(Common.ElementUtility.FindElementById(id));
            return panelItemType.IsValid ? panelItemType.PanelName : String.Empty;
        }

        internal static string GetPanelPayItemFromItemTypes(long id)
        {
            var panelItemType = new PanelItemType(Common.ElementUtility.FindElementById(id));
            return panelItemType.IsValid ? panelItemType.PayItemNumber : String.Empty;
        }

        internal static string GetPanelStationFromItemTypes(long id)
        {
            var panelItemType = new PanelItemType(Common.ElementUtility.FindElementById(id));
            return panelItemType.IsValid ? panelItemType.PanelStation : String.Empty;
        }

        internal static string GetPanelSizeFromItemTypes(long id)
        {
            var panelItemType = new PanelItemType(Common.ElementUtility.FindElementById(id));
            return panelItemType.IsValid ? panelItemType.PanelSize : String.Empty;
        }

        internal static string GetPanelStateFromItemTypes(long id)
        {
            var panelItemType = new PanelItemType(Common.ElementUtility.FindElementById(id));
            return panelItemType.IsValid ? panelItemType.State : String.Empty;
        }

        /// <summary>
        /// An id of 0 returns without scanning. Otherwise only the first shape whose trimmed
        /// LabelId equals the id's string form is deleted; RemoveShapeWithId, by contrast, deletes
        /// every match.
        /// </summary>
        private static void DeleteShapeFromDrawing(MSDGNX.ElementId labelElementId)
        {
            if ((long)labelElementId == 0) return;

            foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
            {
                ShapeItemType si = new ShapeItemType(element);
                if (si.IsValid && si.LabelId.Trim() == labelElementId.ToString())
                {
                    element.DeleteFromModel();
                    break;
                }
            }
        }

        /// <summary>
        /// Deletes only the first label whose Id is the given id. The shape tied to that
        /// label is removed afterwards.
        /// </summary>
        internal static void DeleteLabelIdsFromDrawing(long labelId)
        {
            MSDGNX.ElementId labelElementId = new MSDGNX.ElementId();

            foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
            {
                LabelItemType li = new LabelItemType(element);

                if (li.IsValid && li.Id.Trim() == labelId.ToString())
                {
                    // The label's element id is saved before deletion because the shape is matched
                    // on it, not on the label's Id value.
                    labelElementId = element.ElementId;
                    element.DeleteFromModel();

                    break;
                }
            }

            DeleteShapeFromDrawing(labelElementId);
        }

        /// <summary>
        /// Collects each valid label's Id value in scan order; duplicates are kept.
        /// </summary>
        internal static List<long> GetLabelIdsFromDrawing()
        {
            List<long> labelIds = new List<long>();

            foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
            {
                LabelItemType li = new LabelItemType(element);

                // A label with an empty or non-numeric Id belongs to no element and is skipped.
                if (li.IsValid && long.TryParse(li.Id, out long id))
                {
                    labelIds.Add(id);
                }
            }

            return labelIds;
        }

        /// <summary>
        /// Compares the Id exactly, without the trim DeleteLabelIdsFromDrawing applies. Returns the
        /// first match or null.
        /// </summary>
        public static MSDGNX.Elements.Element FindLabelWithReferenceId(MSDGNX.ElementId targetId)
        {
            foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
            {
                LabelItemType li = new LabelItemType(element);

                if (li.IsValid && li.Id == targetId.ToString())
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans the active model only, so assembly cells in attachments aren't returned.
        /// </summary>
        internal static List<AssemblyItemType> FindAssemblyItemTypesFromActiveDgnModel()
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.GetAssemblyElementsDrawing"))
            {
                List<AssemblyItemType> assemblyElements = new List<AssemblyItemType>();

                foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
                {
                    AssemblyItemType assemblyItemType = new AssemblyItemType(element);

                    if (assemblyItemType.IsValid)
                    {
                        assemblyElements.Add(assemblyItemType);
                    }
                }

                return assemblyElements;
            }
        }

        /// <summary>
        /// Cell names come first, then the assembly names of all posts. An assembly whose post
        /// carries the same name can contribute it twice.
        /// </summary>
        internal static List<string> GetAssemblyNamesFromActiveDgnModel()
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.GetAssemblyNamesDrawing"))
            {
                List<string> assemblyNames = new List<string>();
                List<AssemblyItemType> assemblyItemTypes = FindAssemblyItemTypesFromActiveDgnModel();
                List<PostItemType> standalonePostItemTypes = Common.ElementUtility.FindPostItemTypesFromActiveDgnModel();

                assemblyNames.AddRange(assemblyItemTypes.ConvertAll(assembly => assembly.Name));
                assemblyNames.AddRange(standalonePostItemTypes.ConvertAll(post => post.AssemblyName));

                return assemblyNames;
            }
        }

        /// <summary>
        /// Exact name comparison in the active model; posts without a cell don't count.
        /// </summary>
        internal static bool AssemblyExistsInDrawing(string assemblyName)
        {
            foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
            {
                AssemblyItemType ait = new AssemblyItemType(element);

                if (ait.IsValid && assemblyName == ait.Name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes only the single post that FindPostFromAssemblyName returns; other posts with the
        /// same assembly name remain. During an import, the cached result is used.
        /// </summary>
        internal static void DeletePostByAssemblyname(string assemblyName)
        {
            MSDGNE.Element element = FindPostFromAssemblyName(assemblyName);

            if (element is null)
            {
                return;
            }

            element.DeleteFromModel();
        }

        /// <summary>
        /// Every child element of the cell is treated as a panel id without checking its type. An
        /// invalid item type yields an empty list, which the import methods treat as an assembly
        /// with no panels and drop.
        /// </summary>
        internal static List<long> GetAssemblyPanelIds(AssemblyItemType assemblyItemType)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.GetAssemblyElementPanelIds"))
            {
                List<long> panelIds = new List<long>();

                if (assemblyItemType.IsValid)
                {
                    foreach (MSDGNE.Element subElement in assemblyItemType.Element.GetChildren())
                    {
                        panelIds.Add((long)subElement.ElementId);
                    }
                }

                return panelIds;
            }
        }

        /// <summary>
        /// Returns the first valid assembly cell with this exact name, or null.
        /// </summary>
        internal static AssemblyItemType GetAssemblyItemType(string assemblyName)
        {
            foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
            {
                AssemblyItemType assemblyItemType = new AssemblyItemType(element);

                if (assemblyItemType.IsValid && assemblyItemType.Name == assemblyName)
                {
                    return assemblyItemType;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks the cell up by name: it returns the child ids of the first matching cell. The list
        /// is empty when no cell matches or the cell has no children.
        /// </summary>
        internal static List<long> GetAssemblyPanelIds(string assemblyName)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(GetAssemblyPanelIds)}"))
            {
                List<long> panelIds = new List<long>();

                foreach (MSDGNE.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
                {
                    AssemblyItemType ait = new AssemblyItemType(element);

                    if (ait.IsValid && ait.Name == assemblyName)
                    {
                        if (element.GetChildren().Count() > 0)
                        {
                            // need element Id as parameter for assembly element
                            foreach (MSDGNE.Element subElement in element.GetChildren())
                            {
                                panelIds.Add((long)subElement.ElementId);
                            }
                        }
                        break; // this only happends because only one assembly can be selected
                    }
                }

                return panelIds;
            }
        }
        /// <summary>
        /// Every graphic element in the model is added to one agenda just to clear highlighting, so
        /// the cost grows with model size. Errors are logged.
        /// </summary>
        internal static void RemoveAllHighlightsFromDrawing()
        {
            // remove highlight
            try
            {
                MSDGNX.ModelElementsCollection elements = SignsApp.GetActiveDgnModel().GetGraphicElements();
                using (MSDGNX.ElementAgendaDisplayable agenda = new MSDGNX.ElementAgendaDisplayable())
                {
                    foreach (MSDGNE.Element element in elements)
                    {
                        agenda.Insert(element, true);
                    }

                    agenda.ClearHilite();
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// The view number comes from userZoomView: blank gives 4, and values outside 1 to 8 give
        /// 4. Text that Convert.ToInt32 can't parse throws, which the catch logs, and no zoom
        /// happens. The zoom centre is Low + 0.5 × (High − Low) of the cell range; a range from
        /// (10, 20, 0) to (30, 60, 0) centres on (20, 40, 0).
        /// </summary>
        internal static void ZoomAssemblyToView(string assemblyName)
        {
            try
            {
                int viewNumber = BraviLia.Properties.Settings.Default.userZoomView.Trim().Length > 0 ? Convert.ToInt32(BraviLia.Properties.Settings.Default.userZoomView) : 4;
                if ((viewNumber < 1) || (viewNumber > 8))
                {
                    viewNumber = 4;
                }

                foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
                {
                    // Only cell headers are tested, so assembly item types on other kinds of
                    // element are never zoomed to.
                    if (element.ElementType == MSDGNX.MSElementType.CellHeader)
                    {
                        AssemblyItemType assemblyItemType = new AssemblyItemType(element);
                        // Matches the whole name and zooms only to the first matching cell.
                        if (!assemblyItemType.IsValid || assemblyItemType.Name != assemblyName)
                        {
                            continue;
                        }
                        else
                        {
                            MSDGNE.CellHeaderElement cellElement = (MSDGNE.CellHeaderElement)element;

                            double zoomFactor = BraviLia.Properties.Settings.Default.userZoom;
                            Bentley.Interop.MicroStationDGN.ModelReference modelReference = SignsApp.microstation.ActiveModelReference;

                            long id = (long)cellElement.ElementId;
                            // The range and view calls below use the COM interop API, so the cell
                            // is fetched again through it by the same id.
                            Bentley.Interop.MicroStationDGN.Element msElement = modelReference.GetElementByID(ref id);

                            if (msElement.IsCellElement())
                            {
                                Bentley.Interop.MicroStationDGN.CellElement cell = msElement.AsCellElement();

                                Bentley.Interop.MicroStationDGN.View view = SignsApp.microstation.ActiveDesignFile.Views[viewNumber];

                                Bentley.Interop.MicroStationDGN.Range3d cellRange = cell.Range;

                                Bentley.Interop.MicroStationDGN.Point3d range = SignsApp.microstation.Point3dZero();

                                range.X = cellRange.High.X - cellRange.Low.X;
                                range.Y = cellRange.High.Y - cellRange.Low.Y;
                                range.Z = cellRange.High.Z - cellRange.Low.Z;

                                Bentley.Interop.MicroStationDGN.Application app = SignsApp.microstation;
                                Bentley.Interop.MicroStationDGN.Point3d low = cellRange.Low;
                                Bentley.Interop.MicroStationDGN.Point3d rangeAdjusted = range;
                                var centerOfMass = app.Point3dAddScaled(ref low, ref rangeAdjusted, 0.5);

                                rangeAdjusted = centerOfMass;
                                view.ZoomAboutPoint(ref rangeAdjusted, zoomFactor);
                                view.Redraw();

                                // The break sits inside the cell branch. A matching element that
                                // the interop API doesn't report as a cell lets the search go on
                                // to later matches.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Highlights one element through a temporary agenda; existing highlights are left in
        /// place.
        /// </summary>
        internal static void HighlightElement(MSDGNE.Element element)
        {
            using (MSDGNX.ElementAgendaDisplayable agenda = new MSDGNX.ElementAgendaDisplayable())
            {
                agenda.Insert(element, true);
                agenda.Hilite();
            }
        }

        /// <summary>
        /// Maps a COM interop element to the DgnPlatformNET element with the same 64-bit id in the
        /// active model. Elements from attachments aren't found this way.
        /// </summary>
        internal static MSDGNX.Elements.Element FindElement(Bentley.Interop.MicroStationDGN.Element element)
        {
            long id = element.ID64;
            MSDGNX.ElementId elementId = new MSDGNX.ElementId(ref id);

            return SignsApp.GetActiveDgnModel().FindElementById(elementId);
        }

        /// <summary>
        /// Scans the active model reference's graphical cache, limited to one graphic group, and
        /// highlights each member separately. Existing highlights are not cleared first, unlike in
        /// HighlightAssemblyInDrawing. The group number is cast to int for the scan criteria.
        /// </summary>
        internal static void HighlightGraphicGroup(uint graphicGroupNumber)
        {
            Bentley.Interop.MicroStationDGN.ElementScanCriteria graphicGroupCriteria = new Bentley.Interop.MicroStationDGN.ElementScanCriteria();

            graphicGroupCriteria.IncludeOnlyGraphicGroup((int)graphicGroupNumber);

            Bentley.Interop.MicroStationDGN.ElementEnumerator graphicGroupEnumerator =
                Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.ActiveModelReference.GraphicalElementCache.Scan(graphicGroupCriteria);

            while (graphicGroupEnumerator.MoveNext())
            {
                HighlightElement(FindElement(graphicGroupEnumerator.Current));
            }
        }

        internal static void HighlightGraphicGroup(MSDGNE.Element element)
        {
            HighlightGraphicGroup(Common.ElementUtility.GetGraphicGroupNumber(element));
        }
        internal static void HighlightAssemblyInDrawing(string assemblyName)
        {
            // Highlight element
            try
            {
                // Existing highlights are cleared first, so only assemblies with the given name
                // stay lit.
                RemoveAllHighlightsFromDrawing();
                foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
                {
                    AssemblyItemType assemblyItemType = new AssemblyItemType(element);
                    if (assemblyItemType.IsValid && assemblyItemType.Name == assemblyName)
                    {
                        using (MSDGNX.ElementAgendaDisplayable agenda = new MSDGNX.ElementAgendaDisplayable())
                        {
                            agenda.Insert(element, true);
                            agenda.Hilite();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Scans every text node in the active model reference and deletes each post count label
        /// whose Id equals the post's ID64 as a string, so every matching label is removed. Each
        /// candidate is converted through FindElement before its item type is read.
        /// </summary>
        public static void RemovePostCountLabel(Bentley.Interop.MicroStationDGN.Element post)
        {
            Bentley.Interop.MicroStationDGN.ElementScanCriteria sc = new Bentley.Interop.MicroStationDGN.ElementScanCriteria();
            sc.ExcludeAllTypes();
            sc.IncludeType(Bentley.Interop.MicroStationDGN.MsdElementType.TextNode);
            Bentley.Interop.MicroStationDGN.ElementEnumerator ee = SignsApp.microstation.ActiveModelReference.Scan(sc);

            while (ee.MoveNext())
            {
                MSDGNX.Elements.Element element = TalsaNex.FindElement(ee.Current);
                LabelItemType lit = new LabelItemType(element);
                if (lit.IsValid && lit.IsPostCountLabel)
                {
                    if (lit.Id == post.ID64.ToString())
                    {
                        element.DeleteFromModel();
                    }
                }
            }
        }

        /// <summary>
        /// Applies the alignment change to the whole graphic group the element belongs to.
        /// </summary>
        internal static void ChangeAlignment(string alignmentName, MSDGNE.Element element)
        {
            uint graphicGroupNumber = Common.ElementUtility.GetGraphicGroupNumber(element);

            ChangeAlignment(alignmentName, graphicGroupNumber);
        }

        /// <summary>
        /// Stations come from TalsaNex.CurrentAlignment, so the alignment has to be set before this runs.
        /// Elements are visited in graphic-group scan order, and a post label gets the station of
        /// the last post seen before it.
        /// </summary>
        internal static void ChangeAlignment(string alignmentName, uint graphicGroupNumber)
        {
            Bentley.Interop.MicroStationDGN.ElementScanCriteria graphicGroupCriteria = new Bentley.Interop.MicroStationDGN.ElementScanCriteria();

            graphicGroupCriteria.IncludeOnlyGraphicGroup((int)graphicGroupNumber);

            Bentley.Interop.MicroStationDGN.ElementEnumerator graphicGroupEnumerator = 
                Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.ActiveModelReference.GraphicalElementCache.Scan(graphicGroupCriteria);

            // Carries the most recent post's station forward, so the post label met after it can
            // show that station.
            string station = string.Empty;

            while (graphicGroupEnumerator.MoveNext())
            {
                MSDGNX.Elements.Element element = FindElement(graphicGroupEnumerator.Current);
                AssemblyItemType assemblyItemType = new AssemblyItemType(element);
                PostItemType postItemType = new PostItemType(element);
                LabelItemType labelItemType = new LabelItemType(element);

                // The tests are exclusive and run in this order. An element that carries both an
                // assembly and a post item type is updated only as an assembly.
                if (assemblyItemType.IsValid)
                {
                    assemblyItemType.Alignment = alignmentName;
                }
                else if (postItemType.IsValid)
                {
                    postItemType.Alignment = alignmentName;
                    var myOrigin = UpdatePost.GetPostPointOrigin(element);

                    postItemType.Station = PlacementGuide.GetStation(TalsaNex.CurrentAlignment, myOrigin);
                    station = postItemType.Station;
                }
                else if (labelItemType.IsValid && labelItemType.IsPostLabel)
                {
                    // With no post seen yet, the label reads "STA. N/A"; after a post whose
                    // station is S, it reads "STA. " followed by S.
                    string stationText = "STA. " + (string.IsNullOrEmpty(station) ? "N/A" : station);
                    Bentley.Interop.MicroStationDGN.Element postLabelElement = SignsApp.microstation.ActiveModelReference.GetElementByID64((long)element.ElementId);

                    // Only cell labels are rewritten; a post label that isn't a cell keeps its old
                    // station.
                    if (postLabelElement.IsCellElement())
                    {
                        SetPostLabelCellStation(postLabelElement, stationText);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the station line of a post label cell: the first text piece or text-node
        /// line that contains "STA." gets the station text.
        /// </summary>
        internal static void SetPostLabelCellStation(Bentley.Interop.MicroStationDGN.Element postLabelElement, string station)
        {
            Bentley.Interop.MicroStationDGN.ElementEnumerator cellSubElements = postLabelElement.AsCellElement().GetSubElements();

            while (cellSubElements.MoveNext())
            {
                Bentley.Interop.MicroStationDGN.Element subElement = cellSubElements.Current;

                if (subElement.IsTextElement())
                {
                    Bentley.Interop.MicroStationDGN.TextElement textElement = subElement.AsTextElement();

                    // Only the first text piece containing "STA." is
                    // replaced. Other lines of the label stay as they are.
                    if (textElement.Text.Contains("STA."))
                    {
                        // After the text is replaced, level symbology is applied from
                        // userLabelPostLayer. The element is then redrawn, and Rewrite writes it
                        // back to the model.
                        textElement.Text = station;
                        Common.ElementUtility.SetSymbologyByLevel(textElement, Properties.Settings.Default.userLabelPostLayer);
                        textElement.Redraw(Bentley.Interop.MicroStationDGN.MsdDrawingMode.Normal);
                        textElement.Rewrite();
                        break;
                    }
                }

                // Text node lines are numbered from 1. The break inside this loop ends only the
                // line loop, so the outer scan moves on, and a later sub-element containing "STA."
                // can be rewritten too. The text-element branch above, by contrast, breaks out of
                // the whole scan.
                if (subElement.IsTextNodeElement())
                {
                    Bentley.Interop.MicroStationDGN.TextNodeElement textNodeElement = subElement.AsTextNodeElement();

                    for (int lineIndex = 1; lineIndex <= textNodeElement.TextLinesCount; lineIndex++)
                    {
                        if (textNodeElement.get_TextLine(lineIndex).Contains("STA."))
                        {
                            textNodeElement.set_TextLine(lineIndex, station);
                            Common.ElementUtility.SetSymbologyByLevel(textNodeElement, Properties.Settings.Default.userLabelPostLayer);
                            textNodeElement.Redraw(Bentley.Interop.MicroStationDGN.MsdDrawingMode.Normal);
                            textNodeElement.Rewrite();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the platform element for the interop cell by its 64-bit id in the active model and
        /// reads the assembly name from it.
        /// </summary>
        internal static string GetAssemblyNameFromAssembly(Bentley.Interop.MicroStationDGN.CellElement cellElement)
        {
            long longId = cellElement.ID64;
            MSDGNX.ElementId elementId = new MSDGNX.ElementId(ref longId);

            return GetAssemblyNameFromAssembly(SignsApp.GetActiveDgnModel().FindElementById(elementId));
        }

        /// <summary>
        /// Returns each valid connector item type in the active model. On an exception, the error
        /// is logged and the list built so far is returned.
        /// </summary>
        internal static List<ConnectorItemType> FindConnectorItemTypeInActiveDgnModel()
        {
            List<ConnectorItemType> connectorElements = new List<ConnectorItemType>();

            try
            {
                using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(FindConnectorItemTypeInActiveDgnModel)}"))
                foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
                {
                    ConnectorItemType connectorItemType = new ConnectorItemType(element);

                    if (connectorItemType.IsValid)
                    {
                        connectorElements.Add(connectorItemType);
                    }
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }

            return connectorElements;
        }

        /// <summary>
        /// Returns the source element of the first connector whose target resolves to the given
        /// post, or null. Every call rescans the model for connectors and resolves each target id.
        /// </summary>
        public static MSDGNX.Elements.Element FindAssemblyFromPostElement(MSDGNX.Elements.Element postElement)
        {
            List<ConnectorItemType> connectors = FindConnectorItemTypeInActiveDgnModel();

            foreach (ConnectorItemType connector in connectors)
            {
                var targetElement = Common.ElementUtility.FindElementByInstanceId(connector.TargetItemId);

                if (targetElement == null)
                {
                    continue;
                }

                if (postElement.ElementId == targetElement.ElementId)
                {
                    return Common.ElementUtility.FindElementByInstanceId(connector.SourceItemId);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true for an empty list, so a model with no connectors never triggers the name
        /// fallback in FindAllPostsFromAssemblyElement.
        /// </summary>
        private static bool AllConnectorsHaveRelationshipProperties(List<ConnectorItemType> connectorItemTypes)
        {
            foreach (var connector in connectorItemTypes)
            {
                if (string.IsNullOrEmpty(connector.SourceItemId) || string.IsNullOrEmpty(connector.TargetItemId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Panel ids come from ElementUtility.GetPanelIds as instance id strings, not from the
        /// cell's children. Ids that don't resolve to a valid panel item type are skipped, and an
        /// invalid assembly element yields an empty list.
        /// </summary>
        internal static List<PanelItemType> FindAllPanelsFromAssemblyElement(MSDGNE.Element assemblyElement)
        {
            List<PanelItemType> panelItemTypes = new List<PanelItemType>();

            AssemblyItemType assemblyItemType = new AssemblyItemType(assemblyElement);

            if (!assemblyItemType.IsValid)
            {
                return panelItemTypes;
            }

            List<string> panelIds = Common.ElementUtility.GetPanelIds(assemblyItemType.Element);

            foreach (string panelElementId in panelIds)
            {
                var element = Common.ElementUtility.FindElementByInstanceId(panelElementId);
                var panelItemType = new PanelItemType(element);

                if (panelItemType.IsValid)
                {
                    panelItemTypes.Add(panelItemType);
                }
            }

            return panelItemTypes;
        }

        /// <summary>
        /// A connector belongs to the assembly when its SourceItemId parses as a number equal to
        /// the cell's element id. Unparseable ids are skipped.
        /// </summary>
        internal static List<ConnectorItemType> FindAllConnectorsFromAssemblyElement(MSDGNE.Element assemblyElement)
        {
            List<ConnectorItemType> connectors = new List<ConnectorItemType>();

            foreach (ConnectorItemType connectorItemType in FindConnectorItemTypeInActiveDgnModel())
            {
                if (Int64.TryParse(connectorItemType.SourceItemId, out long id) && (long)assemblyElement.ElementId == id)
                {
                    connectors.Add(connectorItemType);
                }
            }

            return connectors;
        }

        /// <summary>
        /// Posts reached through connectors are added without an IsValid test. The name fallback
        /// runs only when no post was found and at least one connector in the model, not just this
        /// assembly's, lacks a source or target id.
        /// </summary>
        internal static List<PostItemType> FindAllPostsFromAssemblyElement(MSDGNE.Element assemblyElement)
        {
            List<PostItemType> posts = new List<PostItemType>();

            // Get post item types via connectors
            List<ConnectorItemType> connectors = FindConnectorItemTypeInActiveDgnModel();

            foreach (ConnectorItemType connectorItemType in connectors)
            {
                if (Int64.TryParse(connectorItemType.SourceItemId, out long id) && (long)assemblyElement.ElementId == id)
                {
                    var element = Common.ElementUtility.FindElementByInstanceId(connectorItemType.TargetItemId);
                    if (element != null)
                    {
                        posts.Add(new PostItemType(element));
                    }
                }
            }

            // If connectors don't have relationship properties, match post and assembly using the name only.
            if (posts.Count == 0 && !AllConnectorsHaveRelationshipProperties(connectors))
            {
                AssemblyItemType assemblyItemType = new AssemblyItemType(assemblyElement);

                // The name fallback searches attachments too, skipping missing files, and matches
                // the whole name.
                foreach (MSDGNE.Element postItemElement in TalsaNex.FindAllPostsByAssemblyName(assemblyItemType.Name))
                {
                    posts.Add(new PostItemType(postItemElement));
                }
            }

            return posts;
        }
        /// <summary>
        /// Returns the posts in one model whose assembly name matches exactly; a null model gives
        /// an empty list.
        /// </summary>
        private static List<MSDGNE.Element> FindAllPostsByAssemblyName(string name, MSDGNX.DgnModel dgnModel)
        {
            var result = new List<MSDGNE.Element>();

            if (dgnModel is null)
            {
                return result;
            }

            foreach (MSDGNE.Element element in dgnModel.GetGraphicElements())
            {
                PostItemType postItemType = new PostItemType(element);

                if (postItemType.IsValid && postItemType.AssemblyName == name)
                {
                    result.Add(element);
                }
            }

            return result;
        }

        /// <summary>
        /// Combines the active model with every attachment whose file is present, so the list can
        /// hold posts from several models.
        /// </summary>
        private static List<MSDGNE.Element> FindAllPostsByAssemblyName(string name)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(FindAllPostsByAssemblyName)}"))
            {
                List<MSDGNE.Element> result = FindAllPostsByAssemblyName(name, SignsApp.GetActiveDgnModel());

                foreach (MSDGNX.DgnAttachment attachment in SignsApp.GetActiveDgnModel().GetDgnAttachments())
                {
                    if (attachment.IsMissingFile)
                        continue;

                    result.AddRange(FindAllPostsByAssemblyName(name, attachment.GetDgnModel()));
                }

                return result;
            }
        }

        /// <summary>
        /// While a usage signal is held, the first call scans the model once into the cache and
        /// later calls look up the cache by exact name. Without a signal, every call scans and
        /// returns the first post whose AssemblyName is the given name. Only the active model
        /// is searched, not attachments.
        /// </summary>
        internal static MSDGNE.Element FindPostFromAssemblyName(string name)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(FindPostFromAssemblyName)}"))
            {
                MSDGNE.Element result = null;

                if (FoundPostsCache.IsUsageSignified)
                {
                    // The first call while the signal is held fills the cache from a single scan
                    // of the active model. The cached list then stands until the signal ends, so
                    // posts added to the model in that time aren't seen.
                    if (FoundPostsCache.Value == null)
                    {
                        FoundPostsCache.Value = new List<PostItemType>();

                        foreach (MSDGNE.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
                        {
                            PostItemType postItemType = new PostItemType(element);

                            if (postItemType.IsValid)
                            {
                                FoundPostsCache.Value.Add(postItemType);

                                if (postItemType.AssemblyName == name)
                                {
                                    result = element;
                                }
                            }
                        }
                    }

                    // FindIndex picks the first cached match, which replaces any result set during
                    // the scan.
                    int foundIndex = FoundPostsCache.Value.FindIndex(pit => pit.AssemblyName == name);

                    if (foundIndex >= 0)
                    {
                        result = FoundPostsCache.Value[foundIndex].Element;
                    }
                }
                else
                {
                    foreach (MSDGNE.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
                    {
                        PostItemType postItemType = new PostItemType(element);

                        if (postItemType.IsValid && postItemType.AssemblyName == name)
                        {
                            result = element;
                            break;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the first valid assembly cell with this exact name in the active model, or null.
        /// </summary>
        internal static MSDGNX.Elements.Element FindAssemblyCellFromAssemblyName(string assemblyName)
        {
            using (Common.TimerManager.CreateTimer($"{nameof(TalsaNex)}.{nameof(FindAssemblyCellFromAssemblyName)}"))
            {
                MSDGNE.Element result = null;

                foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
                {
                    AssemblyItemType assemblyItemType = new AssemblyItemType(element);

                    if (assemblyItemType.IsValid && assemblyItemType.Name == assemblyName)
                    {
                        result = element;
                        break;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// An empty Optional means no cell has that name.
        /// </summary>
        internal static Common.Optional<MSDGNX.ElementId> FindAssemblyCellIdFromAssemblyName(string assemblyName)
        {
            MSDGNE.Element assemblyElement = FindAssemblyCellFromAssemblyName(assemblyName);

            if (assemblyElement != null)
            {
                return new Common.Optional<MSDGNX.ElementId>(assemblyElement.ElementId);
            }

            return new Common.Optional<MSDGNX.ElementId>();
        }

        /// <summary>
        /// Label Ids that don't parse as element ids are skipped. Returns the number of labels
        /// deleted, one for each label whose parsed Id is in the list.
        /// </summary>
        internal static int RemoveAllLabelsReferencingIds(List<MSDGNX.ElementId> assemblyIds)
        {
            MSDGNX.ModelElementsCollection graphicElements = SignsApp.GetActiveDgnModel().GetGraphicElements();
            int count = 0;

            foreach (MSDGNX.Elements.Element element in graphicElements)
            {
                LabelItemType label = new LabelItemType(element);

                if (label.IsValid)
                {
                    Common.Optional<MSDGNX.ElementId> labelElementId = global::Utility.Parse.ElementId(label.Id);

                    if (labelElementId.HasValue && assemblyIds.Contains(labelElementId.Value))
                    {
                        element.DeleteFromModel();
                        ++count;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Deletes every shape whose trimmed LabelId equals the id, not just the first.
        /// </summary>
        internal static void RemoveShapeWithId(long id)
        {
            foreach (MSDGNX.Elements.Element element in SignsApp.GetActiveDgnModel().GetGraphicElements())
            {
                ShapeItemType shape = new ShapeItemType(element);

                if (shape.IsValid && shape.LabelId.Trim() == id.ToString())
                {
                    element.DeleteFromModel();
                }
            }
        }

        /// <summary>
        /// Compares ids as exact strings and deletes every connector that has the item at either
        /// end.
        /// </summary>
        internal static void RemoveConnectorByItemId(string itemId)
        {
            foreach (ConnectorItemType connectorItemType in FindConnectorItemTypeInActiveDgnModel())
            {
                if (connectorItemType.SourceItemId == itemId || connectorItemType.TargetItemId == itemId)
                {
                    connectorItemType.Element.DeleteFromModel();
                }
            }
        }

        internal static void RemoveConnectorByItemId(long itemId)
        {
            RemoveConnectorByItemId(itemId.ToString());
        }

        /// <summary>
        /// A missing or invalid cell posts a warning to the message center and stops. Otherwise the
        /// labels that reference the assembly's panel element ids are deleted before the cell,
        /// because the panels are found through the cell. Posts and connectors are not removed
        /// here.
        /// </summary>
        internal static void RemoveAssembly(string assemblyName)
        {
            AssemblyItemType assemblyItemType = Common.ElementUtility.FindAssemblyByName(assemblyName);

            if (assemblyItemType is null || !assemblyItemType.IsValid)
            {
                SignsApp.microstation.MessageCenter.AddMessage($"Failed to remove assembly cell. It may no longer exist. Assembly name: {assemblyName}", "",
                    MSDGN.MsdMessageCenterPriority.Warning, false);
                return;
            }

            RemoveAllLabelsReferencingIds(FindAllPanelsFromAssemblyElement(assemblyItemType.Element).ConvertAll(p => p.ElementId));

            assemblyItemType.DeleteFromModel();
        }

        /// <summary>
        /// No validity check: the result is whatever PostItemType reports, even for an element
        /// without that item type.
        /// </summary>
        internal static string GetAssemblyNameFromPost(MSDGNE.Element element)
        {
            return new PostItemType(element).AssemblyName;
        }

        /// <summary>
        /// No validity check either; the name comes straight from AssemblyItemType.
        /// </summary>
        internal static string GetAssemblyNameFromAssembly(MSDGNE.Element element)
        {
            return new AssemblyItemType(element).Name;
        }

        /// <summary>
        /// Returns at once for a null or panel-less assembly. Cell libraries are attached before
        /// extents are read. SetPanelExtents rethrows, so one panel whose cell can't be read stops
        /// the layout before row heights and spacing, and the outer catch logs it. The row-height
        /// lists must be filled before SetPanelSpacing, which indexes them by row.
        /// </summary>
        public static void UpdateSignAssemblyLayout(SignAssembly assembly)
        {
            try
            {
                if (assembly == null || assembly.Panels.Count == 0) { return; }

                var buildSignCells = new BuildSignCells();
                buildSignCells.AttachCellLibraries(assembly);

                foreach (SignPanel panel in assembly.Panels)
                {
                    SetPanelExtents(panel, SignsApp.microstation);
                }

                SetMaxRowHeightBack(ref assembly);
                SetMaxRowHeightFront(ref assembly);

                // These statics keep values from the previous layout, so they are reset before
                // spacing runs.
                heightLast = 0;
                panelWidth = 0;
                halfHeight = 0;

                SetPanelSpacing(ref assembly);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Tolerance test for rotation angles: 90.0005 counts as 90, and 90.002 does not. Calls
        /// with two doubles inside this class resolve to this method instead of object.Equals.
        /// </summary>
        private static bool Equals(double a, double b)
        {
            return Math.Abs(a - b) <= 0.001;
        }

        /// <summary>
        /// For a panel turned 90 or 270 degrees, returns half the difference between its extent
        /// width and height; any other rotation gives 0. A panel whose extents are 6 wide and 2
        /// tall, turned 90, gives |6 − 2| / 2 = 2.
        /// </summary>
        private static double GetRotatedGapWidth(SignPanel panel)
        {
            double panelWidth = Math.Abs(panel.BlockExtents.High.X - panel.BlockExtents.Low.X);
            double panelHeight = Math.Abs(panel.BlockExtents.High.Y - panel.BlockExtents.Low.Y);

            if (!Equals(panel.PanelRotation, 90) && 
                !Equals(panel.PanelRotation, 270))
            {
                return 0;
            }

            return Math.Abs(panelWidth - panelHeight) / 2;
        }

        /// <summary>
        /// Sums that adjustment over all panels before currentPanelIndex. If the first panel gives
        /// 2 and the second gives 0, the third panel gets 2.
        /// </summary>
        private static double GetRotatedGapWidth(List<SignPanel> signPanels, int currentPanelIndex)
        {
            double rotatedGapWidth = 0;

            for (int i = 0; i < currentPanelIndex; i++)
            {
                rotatedGapWidth += GetRotatedGapWidth(signPanels[i]);
            }

            return rotatedGapWidth;
        }

        /// <summary>
        /// Places the last column first at Point0X, then walks back toward column 1. Each step
        /// moves by half of each neighbour's width plus the gap, all times Factor. With
        /// overallWidth 10, a last panel 4 wide and Factor −1, it starts at +3; a panel 2 wide
        /// before it, with gap 0.05, lands at 3 − 2 − 0.05 − 1 = −0.05. No rotated-gap adjustment
        /// is applied here.
        /// </summary>
        private static void PointBuilderRight(SignAssembly assembly, Int32 row)
        {
            var signPanels = GetSignPanelsInCurrentRow(assembly, row);

            if (signPanels.Count == 0)
                return;

            Bentley.Interop.MicroStationDGN.Point3d point = 
                SignsApp.microstation.Point3dFromXYZ(Point0X(signPanels[signPanels.Count - 1]), heightLast, 0);

            signPanels[signPanels.Count - 1].BlockPlacementPoint = SignsApp.microstation.Point3dFromXYZ(point.X, point.Y, 0);
            signPanels[signPanels.Count - 1].BlockPlacementPointNet = new Bentley.GeometryNET.DPoint3d(point.X, point.Y, 0);

            for (int index = signPanels.Count - 2; index >= 0; index--)
            {
                point.X += Factor * 0.5 * (signPanels[index + 1].BlockExtents.High.X - signPanels[index + 1].BlockExtents.Low.X);
                point.X += Factor * GapWidth;
                point.X += Factor * 0.5 * (signPanels[index].BlockExtents.High.X - signPanels[index].BlockExtents.Low.X);

                signPanels[index].BlockPlacementPoint = SignsApp.microstation.Point3dFromXYZ(point.X, point.Y, 0);
                signPanels[index].BlockPlacementPointNet = new Bentley.GeometryNET.DPoint3d(point.X, point.Y, 0);
            }
        }

        /// <summary>
        /// The shared processFront flag decides which face is returned, so SetPanelSpacing must set
        /// it before calling a point builder. Panels are ordered by Column.
        /// </summary>
        private static List<SignPanel> GetSignPanelsInCurrentRow(SignAssembly assembly, int row)
        {
            var signPanels = assembly.Panels.Where(a => a.Row == row && a.Front == false).OrderBy(a => a.Column).ToList();

            if (processFront)
                signPanels = assembly.Panels.Where(a => a.Row == row && a.Front == true).OrderBy(a => a.Column).ToList();

            return signPanels;
        }
        private static List<SignPanel> SignPanels { get; set; }
        /// <summary>
        /// Places panels in column order. The first goes at Point0X, and each next one goes half
        /// the previous width, one gap and half its own width further on, less the rotated-gap sum
        /// of all panels before it. With overallWidth 10, panels 4 and 2 wide, gap 0.05 and no
        /// rotation, X is −3, then −3 + 2 + 0.05 + 1 = 0.05. Every panel in the row gets Y =
        /// heightLast.
        /// </summary>
        private static void PointBuilder(SignAssembly assembly, Int32 row)
        {
            var signPanels = GetSignPanelsInCurrentRow(assembly, row);

            if (signPanels.Count == 0)
                return;

            Bentley.Interop.MicroStationDGN.Point3d point = SignsApp.microstation.Point3dFromXYZ(Point0X(signPanels[0]), heightLast, 0);

            signPanels[0].BlockPlacementPoint = SignsApp.microstation.Point3dFromXYZ(point.X, point.Y, 0);
            signPanels[0].BlockPlacementPointNet = new Bentley.GeometryNET.DPoint3d(point.X, point.Y, 0);

            for (int index = 1; index < signPanels.Count; index++)
            {
                double rotatedGapWidth = GetRotatedGapWidth(signPanels, index);

                point.X += 0.5 * (signPanels[index - 1].BlockExtents.High.X - signPanels[index - 1].BlockExtents.Low.X);
                point.X += GapWidth;
                point.X += 0.5 * (signPanels[index].BlockExtents.High.X - signPanels[index].BlockExtents.Low.X);
                point.X -= rotatedGapWidth;

                signPanels[index].BlockPlacementPoint = SignsApp.microstation.Point3dFromXYZ(point.X, point.Y, 0);
                signPanels[index].BlockPlacementPointNet = new Bentley.GeometryNET.DPoint3d(point.X, point.Y, 0);
            }
        }

        /// <summary>
        /// Stores the tallest Y extent of the back panels in each row from 0 to 4. Panels with a
        /// Row outside that range play no part in the layout.
        /// </summary>
        private static void SetMaxRowHeightBack(ref SignAssembly assembly)
        {
            maxBackRowHeights = new List<double>();

            for (int row = 0; row < 5; ++row)
            {
                double rowMaxHeight = 0;

                if (!assembly.Panels.Any(a => a.Row == row && a.Front == false))
                {
                    maxBackRowHeights.Add(rowMaxHeight);
                    continue;
                } // row doesn't exist if no panels found

                foreach (var panel in assembly.Panels.Where(a => a.Row == row && a.Front == false).OrderBy(a => a.Column))
                {
                    if (rowMaxHeight < (panel.BlockExtents.High.Y - panel.BlockExtents.Low.Y))
                    {
                        rowMaxHeight = (panel.BlockExtents.High.Y - panel.BlockExtents.Low.Y);
                    }
                }
                maxBackRowHeights.Add(rowMaxHeight);
            }
        }

        /// <summary>
        /// Front-face counterpart of SetMaxRowHeightBack; it fills maxFrontRowHeights the same way.
        /// </summary>
        private static void SetMaxRowHeightFront(ref SignAssembly assembly)
        {
            maxFrontRowHeights = new List<double>();

            for (int row = 0; row < 5; ++row)
            {
                double rowMaxHeight = 0;

                if (!assembly.Panels.Any(a => a.Row == row && a.Front == true))
                {
                    maxFrontRowHeights.Add(rowMaxHeight);
                    continue;
                } // row doesn't exist if no panels found

                foreach (var panel in assembly.Panels.Where(a => a.Row == row && a.Front == true).OrderBy(a => a.Column))
                {
                    if (rowMaxHeight < (panel.BlockExtents.High.Y - panel.BlockExtents.Low.Y))
                    {
                        rowMaxHeight = (panel.BlockExtents.High.Y - panel.BlockExtents.Low.Y);
                    }
                }
                maxFrontRowHeights.Add(rowMaxHeight);
            }
        }

        /// <summary>
        /// Returns the widest row over both faces, where a row's width is the sum of its panel
        /// widths plus one gap between neighbours. Panels 4 and 2 wide with gap 0.05 sum to 6.1,
        /// and dropping the last gap gives 6.05. An empty row stays 0, because the trailing gap is
        /// removed only when the total exceeds one gap.
        /// </summary>
        private static double GetAssemblyWidth(SignAssembly assembly)
        {
            double maximumAssemblyWidth = 0;

            for (int row = 0; row < 5; ++row)
            {
                double assemblyWidth = 0;

                foreach (var panel in assembly.Panels.Where(a => a.Row == row && a.Front == false).OrderBy(a => a.Column))
                {
                    assemblyWidth += Math.Abs(panel.BlockExtents.High.X - panel.BlockExtents.Low.X);
                    assemblyWidth += GapWidth;
                }
                // remove last added GapWidth after adding a panel above if layout width > 0
                if (assemblyWidth > GapWidth) { assemblyWidth -= GapWidth; }
                if (maximumAssemblyWidth < assemblyWidth) { maximumAssemblyWidth = assemblyWidth; }

                assemblyWidth = 0;
                foreach (var panel in assembly.Panels.Where(a => a.Row == row && a.Front == true).OrderBy(a => a.Column))
                {
                    assemblyWidth += Math.Abs(panel.BlockExtents.High.X - panel.BlockExtents.Low.X);
                    assemblyWidth += GapWidth;
                }
                // remove last added GapWidth after adding a panel above if layout width > 0
                if (assemblyWidth > GapWidth) { assemblyWidth -= GapWidth; }
                if (maximumAssemblyWidth < assemblyWidth) { maximumAssemblyWidth = assemblyWidth; }
            }

            return maximumAssemblyWidth;
        }

        /// <summary>
        /// For each row on each face, takes the larger of the row's own tallest panel and the
        /// stored maximum of the next row, then adds these up. It needs the row-height lists, so it
        /// must follow SetMaxRowHeightBack and SetMaxRowHeightFront. Back rows 0 and 1 of heights 2
        /// and 3 count 3 each, giving 6.
        /// </summary>
        private static double GetAssemblyHeight(SignAssembly assembly)
        {
            double assemblyHeight = 0;

            for (int panelRow = 0; panelRow < 5; ++panelRow)
            {
                double rowMaxHeight = 0;

                foreach (var panel in assembly.Panels.Where(a => a.Row == panelRow && a.Front == false).OrderBy(a => a.Column))
                {
                    if (rowMaxHeight < (panel.BlockExtents.High.Y - panel.BlockExtents.Low.Y))
                    {
                        rowMaxHeight = (panel.BlockExtents.High.Y - panel.BlockExtents.Low.Y);
                    }
                }
                if (maxBackRowHeights.Count - 1 > panelRow)
                {
                    if (rowMaxHeight < (maxBackRowHeights[panelRow + 1]))
                    {
                        rowMaxHeight = maxBackRowHeights[panelRow + 1];
                    }
                }
                assemblyHeight += rowMaxHeight;

                rowMaxHeight = 0;
                foreach (var panel in assembly.Panels.Where(a => a.Row == panelRow && a.Front == true).OrderBy(a => a.Column))
                {
                    if (rowMaxHeight < (panel.BlockExtents.High.Y - panel.BlockExtents.Low.Y))
                    {
                        rowMaxHeight = (panel.BlockExtents.High.Y - panel.BlockExtents.Low.Y);
                    }
                }
                if (maxFrontRowHeights.Count - 1 > panelRow)
                {
                    if (rowMaxHeight < (maxFrontRowHeights[panelRow + 1]))
                    {
                        rowMaxHeight = maxFrontRowHeights[panelRow + 1];
                    }
                }
                assemblyHeight += rowMaxHeight;
            }

            return assemblyHeight;
        }

        /// <summary>
        /// Counts the rows from 0 to 4 that hold at least one front panel.
        /// </summary>
        private static int GetNumberOfFrontRows(SignAssembly assembly)
        {
            int totalFrontRows = 0;
            for (int panelRow = 0; panelRow < 5; ++panelRow)
            {
                bool exists = assembly.Panels.Where(a=>a.Row == panelRow && a.Front == true).Any();

                if(exists)
                {
                    ++totalFrontRows;
                }
            }
            return totalFrontRows;
        }

        /// <summary>
        /// Counts the rows from 0 to 4 that hold at least one back panel.
        /// </summary>
        private static int GetNumberOfBackRows(SignAssembly assembly)
        {
            int totalRows = 0;
            for (int panelRow = 0; panelRow < 5; ++panelRow)
            {
                bool exists = assembly.Panels.Where(a => a.Row == panelRow && a.Front == false).Any();

                if (exists)
                {
                    ++totalRows;
                }
            }
            return totalRows;
        }

        /// <summary>
        /// Total of back and front populated rows; a row number used on both faces counts twice.
        /// </summary>
        private static int GetAssemblyTotalRows(SignAssembly assembly)
        {
            return GetNumberOfBackRows(assembly) + GetNumberOfFrontRows(assembly);
        }

        /// <summary>
        /// Back rows are stacked upward from Y = 0 and front rows downward. Each row's Y moves by
        /// that row's tallest panel plus a gap. For row 0, the gap is half of GapFrontBack when the
        /// other face has rows, otherwise none; later rows add GapHeight. With back rows 0 and 1 of
        /// heights 3 and 2, GapHeight 0.1 and GapFrontBack 0.2, row 0 sits at 3 + 0.1 = 3.1 and row
        /// 1 at 3.1 + 2 + 0.1 = 5.2.
        /// </summary>
        private static void SetPanelSpacing(ref SignAssembly assembly)
        {
            overallWidth = GetAssemblyWidth(assembly);

            double assemblyHeight = GetAssemblyHeight(assembly);
            int rowCount = GetAssemblyTotalRows(assembly);
            heightLast = 0;

            for (int row = 0; row < 5; ++row)
            {
                if (!assembly.Panels.Any(a => a.Row == row && a.Front == false))
                {
                    continue;
                }

                // Center justification replaces overallWidth with this row's own width, so Point0X
                // lines each row up against itself rather than against the widest row.
                if (IsCenterJustified)
                {
                    double rowWidth = 0;
                    foreach (var panel in assembly.Panels.Where(a => a.Row == row && a.Front == false).OrderBy(a => a.Column))
                    {
                        rowWidth += (panel.BlockExtents.High.X - panel.BlockExtents.Low.X);
                        rowWidth += GapWidth;
                    }
                    // Remove excess gap space from the end of the row.
                    rowWidth -= GapWidth;
                    overallWidth = rowWidth;
                }

                heightLast += maxBackRowHeights[row];
                // The row-0 test fires only when row 0 itself has panels. If the first populated
                // row is 1, it gets GapHeight and no front/back gap.
                if (row == 0)
                {
                    if (GetNumberOfFrontRows(assembly) > 0)
                    {
                        heightLast += 0.5 * GapFrontBack;
                    }
                }
                else
                {
                    heightLast += GapHeight;
                }

                // Must be set before the builder runs, because GetSignPanelsInCurrentRow reads it
                // to choose the face.
                processFront = false;

                if (IsRightJustified)
                    PointBuilderRight(assembly, row);
                else
                    PointBuilder(assembly, row);
            }

            // The front face starts again from Y = 0 and works downward.
            heightLast = 0;

            for (int row = 0; row < 5; ++row)
            {
                if (!assembly.Panels.Any(a => a.Row == row && a.Front == true))
                {
                    continue;
                }

                if (IsCenterJustified)
                {
                    double rowWidth = 0;
                    foreach (var panel in assembly.Panels.Where(a => a.Row == row && a.Front == true).OrderBy(a => a.Column))
                    {
                        rowWidth += (panel.BlockExtents.High.X - panel.BlockExtents.Low.X);
                        rowWidth += GapWidth;
                    }
                    // Remove excess gap space from the end of the row.
                    rowWidth -= GapWidth;
                    overallWidth = rowWidth;
                }

                // A front row 0 of height 2, with back rows present and GapFrontBack 0.2, sits at
                // −2 − 0.1 = −2.1.
                heightLast -= maxFrontRowHeights[row];

                if (row == 0)
                {
                    if (GetNumberOfBackRows(assembly) > 0)
                    {
                        heightLast -= 0.5 * GapFrontBack;
                    }
                }
                else
                {
                    heightLast -= GapHeight;
                }


                processFront = true;

                if (IsRightJustified)
                    PointBuilderRight(assembly, row);
                else
                    PointBuilder(assembly, row);
            }


        }

        /// <summary>
        /// Takes the panel's cell from CellCache and stores its range as BlockExtents, which every
        /// layout calculation above reads. It logs and rethrows on failure, and otherwise returns
        /// true.
        /// </summary>
        private static bool SetPanelExtents(SignPanel panel, Bentley.Interop.MicroStationDGN.Application oMSApp)
        {
            try
            {
                Bentley.Interop.MicroStationDGN.CellElement cellElement = CellCache.GetCellElement(panel);

                panel.BlockExtents = cellElement.Range;

                return true;
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
                throw;
            }
        }

    }
}
