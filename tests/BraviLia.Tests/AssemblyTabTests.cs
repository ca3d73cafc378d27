/*
 * Tests for the Assembly Creation tab. Most tests build SignPanel and SignAssembly values, place
 * them through the DrawSignPanels or DrawSignPost primitives with a data point, and read the
 * result back through TalsaNex's import into TalsaNex.Assemblies and the panel, post and assembly
 * item types. Other tests only check parsing and copying on the model classes. Placement needs
 * TalsaNex.Mode, TalsaNex.CurAssembly and the primitive set in that order before the data point is
 * sent. The static nextX moves each placement further along x, so no test picks an assembly that
 * another test drew.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
using BraviLia.VersionTools.TransitionPlans;
using SignsCommon;
using Xunit;

namespace BraviLia.Tests
{
    /// <summary>
    /// The Assembly Creation tab's jobs, run through what each handler calls in MainAssembly.cs
    /// (a WPF control, so the handlers themselves cannot run here) on the stand-in's drawing.
    /// </summary>
    [Collection("AddIn")]
    public class AssemblyTabTests
    {
        /// <summary>
        /// Shared by every test in the class. NewPlacedAssembly adds 100 before each placement, so
        /// the first assembly lands at x = 1100, the next at 1200, and so on.
        /// </summary>
        static double nextX = 1000;

        /// <summary>
        /// xUnit makes a new instance for each test, so these settings are reset before every test,
        /// including any folder that PanelOfCell set in an earlier test.
        /// </summary>
        public AssemblyTabTests()
        {
            // What the tab's constructor does before any job: the item-type library exists.
            SignsItemTypeLibrary.Create();
            // The trailing separator matters because PanelOfCell joins a folder and a file name
            // with plain string concatenation, and the reader of this setting may do the same.
            Properties.Settings.Default.userPanelBlockFolder = Path.Combine(AddInFixture.StandardsData, "Cell") + Path.DirectorySeparatorChar;
            // Empty, so placements in this class use no alignment; the Labels and Tools tests set
            // one through Place.
            Properties.Settings.Default.userActiveAlignmentName = "";
            Properties.Settings.Default.userRotation = "Absolute";
        }

        /// <summary>
        /// Application and class are set in the initializer, ahead of name, size, state, location
        /// and rotation. The tests then read BlockName, BlockLibrary, PanelNameDesc, Width, Height
        /// and Area, none of which this helper sets.
        /// </summary>
        static SignPanel Panel(string cls, string name, string size, string location, double rotation = 0)
        {
            SignPanel p = new SignPanel { Application = "Conventional", PanelClass = cls };
            p.PanelName = name;
            p.PanelSize = size;
            p.State = "PROPOSED";
            p.Location = location;
            p.PanelRotation = rotation;
            return p;
        }

        /// <summary>New (automatic name), then the assembly placed as buttonSignPlacement does.</summary>
        static SignAssembly NewPlacedAssembly(params SignPanel[] panels)
        {
            // Create mode is set before the automatic name is asked for and before placement,
            // matching the tab's New button.
            TalsaNex.Mode = "Create";
            SignAssembly sa = new SignAssembly { Name = TalsaNex.GetAssemblyNameAuto(), Structure = "Panel Only", CreatedTime = DateTime.Now };
            sa.Panels.AddRange(panels);
            TalsaNex.CurAssembly = sa;
            // The primitive takes TalsaNex.CurAssembly as set just above, so CurAssembly must be
            // assigned before this call.
            SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanels(), false);
            // The pre-increment moves x first, so this point and the value left in nextX are the
            // same. PickAnAssemblyInTheDrawingGivesItsNameForEdit relies on that to pick the last
            // assembly at y = -1.
            Host.SendDataPoint(new DPoint3d(nextX += 100, 0, 0));
            return sa;
        }

        /// <summary>
        /// Rebuilds TalsaNex.Assemblies from the drawing and returns the one entry with that name.
        /// Single throws if the name is absent or appears twice.
        /// </summary>
        static SignAssembly Imported(string name)
        {
            TalsaNex.ImportAssembliesFromDrawing();
            return TalsaNex.Assemblies.Single(a => a.Name == name);
        }

        /// <summary>
        /// The library is built in its legacy form, with PayName, PayItem, AssemblyName and State
        /// as plain string properties. It is then run through the startup steps, and the test
        /// checks that the values move to the new pay item fields.
        /// </summary>
        [Fact]
        public void InitialiseUpgradesALegacyLibraryKeepingPostPayValuesAndAddsTheAssemblyType()
        {
            // The active file and model are saved here and restored in finally, because the test
            // opens another design file that later tests must not work in.
            DgnFile file = Host.ActiveFile;
            DgnModel model = Host.ActiveModel;
            try
            {
                Host.OpenDesignFile("Legacy.dgn");
                ItemTypeLibrary lib = ItemTypeLibrary.Create("SignITL", Host.ActiveFile);
                ItemType post = lib.AddItemType("SignPostIT");
                // All four legacy properties are strings. State is declared but never filled, so
                // only the first three carry values into the upgrade.
                foreach (string p in new[] { "PayName", "PayItem", "AssemblyName", "State" }) post.AddProperty(p).Type = CustomProperty.TypeKind.String;
                lib.Write();
                // A post in the active model and one in another model of the file.
                DgnModel sheet = Host.AddModel(Host.ActiveFile, "Sheet");
                // One post goes in the active model and one in the Sheet model, to show that the
                // upgrade reaches models other than the active one.
                foreach (DgnModel m in new[] { Host.ActiveModel, sheet })
                {
                    Element line = new LineElement(m, null, new DSegment3d(DPoint3d.Zero, new DPoint3d(1, 0, 0)));
                    line.AddToModel();
                    // The library is looked up again by name instead of reusing lib, so the item
                    // type comes from what Write stored in the file.
                    IDgnECInstance item = new CustomItemHost(line, false).ApplyCustomItem(ItemTypeLibrary.FindByName("SignITL", Host.ActiveFile).GetItemTypeByName("SignPostIT"));
                    item.SetAsString("PayName", "700-1-11");
                    item.SetAsString("PayItem", "Single Post Sign");
                    item.SetAsString("AssemblyName", "OLD-001");
                    // Without WriteChanges the three SetAsString values would not be stored on the
                    // element, and the upgrade would find nothing to move.
                    item.WriteChanges();
                }

                // MainAssembly's constructor, in its order.
                TalsaNex.ImportAssembliesFromDrawing();
                SignsItemTypeLibrary.Create();
                // These run in the constructor's order after the import and library creation. The
                // updater reads posts that the plans have already touched, so reordering the calls
                // changes what the test exercises.
                new AN2APlan(false).ExecutePlan();
                new ItemTypeUpdater().UpdatePanelAndPostAttributes();
                new ConnectorUpdaterPlan().ExecutePlan();

                // The assembly name stored on the legacy post is enough for the import to list
                // OLD-001 as an assembly.
                Assert.Contains(TalsaNex.Assemblies, a => a.Name == "OLD-001");
                Assert.NotNull(ItemTypeLibrary.FindByName("SignITL", Host.ActiveFile).GetItemTypeByName("SignAssemblyIT"));
                // Single holds because the active model has only the one line added above.
                Element upgraded = Host.ActiveModel.GetGraphicElements().Single();
                PostItemType pit = new PostItemType(upgraded);
                Assert.Equal("700-1-11", pit.PayItemNumber);
                Assert.Equal("Single Post Sign", pit.PayItemDescription);
                // After the upgrade the legacy PayName property no longer holds a value, while the
                // PostItemType fields hold what it held.
                Assert.Null(new CustomItemHost(upgraded, false).GetCustomItem("SignITL", "SignPostIT").GetPropertyValue("PayName"));
                PostItemType other = new PostItemType(sheet.GetGraphicElements().Single());
                // The Sheet model's post is checked as a tuple, so one failure message shows both
                // fields.
                Assert.Equal(("700-1-11", "Single Post Sign"), (other.PayItemNumber, other.PayItemDescription));

                // The next start upgrades again: the values the post holds by then stay.
                pit.DesignNotes = "Relocated";
                // Design notes and unit of measure are edited between the two upgrade runs. A
                // second run must keep them, along with the pay item number from the first run.
                pit.UnitOfMeasure = "LF";
                new ItemTypeUpdater().UpdatePanelAndPostAttributes();
                // A fresh PostItemType is built so the assertion reads what the second upgrade
                // wrote, not the earlier wrapper's values.
                pit = new PostItemType(Host.ActiveModel.GetGraphicElements().Single());
                Assert.Equal(("700-1-11", "Relocated", "LF"), (pit.PayItemNumber, pit.DesignNotes, pit.UnitOfMeasure));
            }
            finally
            {
                // Restored even when an assertion fails, so the rest of the collection works in
                // the original file.
                Host.ActiveFile = file;
                Host.ActiveModel = model;
            }
        }

        /// <summary>The panel chosen (its data-entry fields), its field text typed, then placed and browsed.</summary>
        static (SignAssembly placed, PanelItemType drawn, SignPanel read) PlacedWithFieldText(SignPanel panel, string text)
        {
            // SetFields reads the panel's cell and marks which data-entry fields it has. This R2-1
            // cell shows exactly one field among the first two.
            new FieldSetters().SetFields(panel);
            Assert.Equal(new[] { true, false }, panel.FieldsUsed.Take(2));
            // Only field 0 is filled, because the assertion above shows field 1 is not used by
            // this cell.
            panel.Fields[0] = text;
            SignAssembly sa = NewPlacedAssembly(panel);

            // SetAssemblyFromSelected: the panel ids, each panel's item type, its stored field text.
            Imported(sa.Name);
            // Single asserts that the placed assembly has exactly one panel id.
            long id = TalsaNex.GetAssemblyPanelIds(sa.Name).Single();
            // ElementId's constructor takes the id by ref, so a copy is passed and id itself stays
            // unchanged.
            long t = id;
            PanelItemType pit = new PanelItemType(SignsApp.GetActiveDgnModel().FindElementById(new ElementId(ref t)));
            SignPanel read = new SignPanel();
            // This overload reads the field text back from the drawn element with that id into
            // read, instead of from a SignPanel.
            new FieldSetters().SetFields(id, ref read);
            return (sa, pit, read);
        }

        /// <summary>A panel whose cell is the one given, in a cell library of the panel block folder.</summary>
        static SignPanel PanelOfCell(string cellName, string cellXml)
        {
            // Each call uses a fresh GUID folder under the temp path, so cells of the same name
            // from different tests or runs cannot collide.
            string folder = Path.Combine(Path.GetTempPath(), "BraviLia.Tests", Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            // The cell holds a 2 by 2 shape from (-1,0) to (1,2) plus the given XML. The texts
            // placed inside that outline become the panel's fields.
            File.WriteAllText(folder + "Test.cel", "<CellLibrary><Cell name=\"" + cellName + "\"><Shape points=\"-1,0 1,0 1,2 -1,2 -1,0\" />" + cellXml + "</Cell></CellLibrary>");
            // This points the panel block folder at the new folder for the current test only; the
            // constructor resets it before the next test.
            Properties.Settings.Default.userPanelBlockFolder = folder;
            // BlockLibrary and BlockName are overwritten after the Panel helper so the panel uses
            // the generated cell instead of the Regulatory definition.
            SignPanel p = Panel("Regulatory", "R2-1", "24\"x24\"", "F(1,1)");
            p.BlockLibrary = "Test.cel";
            p.BlockName = cellName;
            return p;
        }

        // A text with two data-entry regions is one field, as SetFields numbers it, so the fields
        // after it are placed in their own texts.
        [Fact]
        public void PlacedFieldsKeepTheirTextsPastATextWithTwoRegions()
        {
            // The first text carries field A and field2 B, and the second carries field C. The
            // asserted flags are true, true, false, so the two regions fill indices 0 and 1.
            SignPanel p = PanelOfCell("TWO-REGIONS", "<Text origin=\"-0.6,1.2\" text=\"A B\" field=\"A\" field2=\"B\" /><Text origin=\"-0.6,0.4\" text=\"C\" field=\"C\" />");
            new FieldSetters().SetFields(p);
            Assert.Equal(new[] { true, true, false }, p.FieldsUsed.Take(3));
            p.Fields[0] = "NORTH";
            p.Fields[1] = "55";
            // Both values are set before placement, and reading them back in order checks that
            // field 1 was not written into the first text.
            SignAssembly sa = NewPlacedAssembly(p);
            Imported(sa.Name);
            SignPanel read = new SignPanel();
            new FieldSetters().SetFields(TalsaNex.GetAssemblyPanelIds(sa.Name).Single(), ref read);
            Assert.Equal(new[] { "NORTH", "55" }, read.Fields.Take(2));
        }

        // A nested cell's hole is a grouped hole (its fields are refused) only where a shape of
        // that cell encloses it, not where a larger shape stands beside it.
        [Theory]
        [InlineData("-0.5,0 0.5,0 0.5,1 -0.5,1 -0.5,0", false)]
        [InlineData("1.5,0 3.5,0 3.5,2 1.5,2 1.5,0", true)]
        public void PanelFieldsAreRefusedOnlyWhereAShapeEnclosesAHole(string shape, bool fieldsTaken)
        {
            // The hole spans x -0.2..0.2 and y 0.2..0.6. The first shape (x -0.5..0.5, y 0..1)
            // encloses it, so fields are refused. The second (x 1.5..3.5, y 0..2) is larger but
            // lies beside it, so fields are taken. The bool goes into the cell name so each case
            // writes a distinct cell.
            SignPanel p = PanelOfCell("HOLE-" + fieldsTaken, "<Text origin=\"-0.6,1.2\" text=\"A\" field=\"A\" /><Cell name=\"MASK\">" +
                "<ComplexShape points=\"-0.2,0.2 0.2,0.2 0.2,0.6 -0.2,0.6 -0.2,0.2\" hole=\"true\" /><ComplexShape points=\"" + shape + "\" /></Cell>");
            new FieldSetters().SetFields(p);
            // Only the first field flag is checked, because the panel has one text field.
            Assert.Equal(fieldsTaken, p.FieldsUsed[0]);
        }

        [Fact]
        public void BrowseReadsTheDrawnPanelsWithTheirFieldTextAndHighlightsThem()
        {
            // The panel is placed with a 90 degree rotation and 45 in its first field, so both
            // must round-trip through the drawing.
            var (sa, pit, read) = PlacedWithFieldText(Panel("Regulatory", "R2-1", "24\"x30\"", "F(1,1)", 90), "45");
            // This compares the drawn item type's name, size, state, location, rotation and
            // assembly name, plus the field text read back, in one tuple.
            Assert.Equal(("R2-1", "24\"x30\"", "PROPOSED", "F(1,1)", 90.0, "45", sa.Name), (pit.PanelName, pit.PanelSize, pit.State, pit.Location, pit.PanelRotation, read.Fields[0], pit.AssemblyName));
            // Highlighting is checked through the host's list of highlighted ids, which must hold
            // the assembly cell's element id.
            TalsaNex.HighlightAssemblyInDrawing(sa.Name);
            Assert.Contains((long)TalsaNex.GetAssemblyItemType(sa.Name).Element.ElementId, Host.Highlighted);
        }

        [Fact]
        public void AGuideSignOfTheShippedLibraryIsOfferedAndPlacedWithItsFieldText()
        {
            // The shipped Spec class offers exactly these two panel names, in this order.
            Assert.Equal(new[] { "D1-1", "E5-1" }, SignsApp.appSettings.GetPanelNames("Conventional", "Spec"));
            var (_, pit, read) = PlacedWithFieldText(Panel("Spec", "D1-1", "72\"x24\"", "F(1,1)"), "TAMPA");
            Assert.Equal(("D1-1", "TAMPA"), (pit.PanelName, read.Fields[0]));
        }

        [Fact]
        public void PickAnAssemblyInTheDrawingGivesItsNameForEdit()
        {
            // After placement, nextX holds the x of this assembly.
            SignAssembly sa = NewPlacedAssembly(Panel("Regulatory", "R2-1", "24\"x30\"", "F(1,1)"));
            string picked = null;
            // The tool reports the picked name through the callback. picked stays null if the data
            // point hits no assembly.
            SelectAssembly.InstallNewInstance(name => picked = name);
            // y = -1 lies inside the assembly just placed at (nextX, 0).
            Host.SendDataPoint(new DPoint3d(nextX, -1, 0));
            Assert.Equal(sa.Name, picked);
        }

        [Fact]
        public void EditRenamesTheDrawnAssemblyAndCancelGivesTheOldNameBack()
        {
            // Two assemblies are drawn. The one drawn first is renamed to a name that contains the
            // second's name, so a rename that matched by substring would wrongly touch it.
            SignAssembly east = NewPlacedAssembly(Panel("Regulatory", "R2-1", "24\"x30\"", "F(1,1)"));
            SignAssembly sa = NewPlacedAssembly(Panel("Regulatory", "R3-1", "24\"x24\"", "F(1,1)"), Panel("Regulatory", "R5-1", "30\"x30\"", "F(2,1)"));
            string eastName = "EAST" + sa.Name;                 // drawn first, its name holds the edited one
            TalsaNex.RenameAssembly(ref east, eastName);
            SignAssembly edit = Imported(sa.Name).Copy();       // buttonEdit / OnAssemblySelected
            string oldName = edit.Name;                          // SetModeEdit
            // GetNextAssemblyName gives a free name on the RENAMED stem, so the rename cannot
            // collide with an existing assembly.
            string newName = TalsaNex.GetNextAssemblyName("RENAMED");
            TalsaNex.RenameAssembly(ref edit, newName);          // tbAssemblyName_LostFocus
            Imported(newName);
            // Every panel under the renamed assembly cell must carry the new name, not only the
            // cell.
            Assert.All(TalsaNex.FindAllPanelsFromAssemblyElement(TalsaNex.FindAssemblyCellFromAssemblyName(newName)), p => Assert.Equal(newName, p.AssemblyName));

            // Renaming back to oldName stands for the cancel path. The assertions then check that
            // the drawing holds no trace of newName.
            TalsaNex.RenameAssembly(ref edit, oldName);          // buttonCancel, then InitializeState
            SignAssembly reloaded = Imported(oldName);
            Assert.DoesNotContain(TalsaNex.Assemblies, a => a.Name == newName);
            Assert.All(TalsaNex.FindAllPanelsFromAssemblyElement(TalsaNex.FindAssemblyCellFromAssemblyName(oldName)), p => Assert.Equal(oldName, p.AssemblyName));
            // Both panels survive the round trip of renames.
            Assert.Equal(2, reloaded.Panels.Count);
            // The assembly whose name contains the edited one still has its own name after both
            // renames.
            Assert.Equal(eastName, new AssemblyItemType(TalsaNex.FindAssemblyCellFromAssemblyName(eastName)).Name);
        }

        /// <summary>
        /// This builds the same state as NewPlacedAssembly, then adds a post placement. That helper
        /// cannot be used because it sets Structure to Panel Only and gives no post.
        /// </summary>
        [Fact]
        public void BrowseReadsBackTheJustificationAndThePostsPayItemNumber()
        {
            TalsaNex.Mode = "Create";
            // Justification is set to Right so the test can tell it apart from a default value
            // when reading it back.
            SignAssembly sa = new SignAssembly { Name = TalsaNex.GetAssemblyNameAuto(), Structure = "Panel and Post", Justification = "Right" };
            sa.Panels.Add(Panel("Regulatory", "R2-1", "24\"x30\"", "F(1,1)"));
            // sa.Post is an object created with the assembly, and it is filled in place before
            // placement.
            SignPost post = sa.Post;
            post.Installation = "Ground Mount"; post.Mounting = "Single or Multi-Post"; post.State = "PROPOSED";
            post.SignType = "Single Post"; post.Option = "Standard"; post.BlockName = "SignPost_Single";
            post.PayName = "700-1-11"; post.PayItem = "Single Post Sign, F&I Ground Mount, Up to 12 SF";
            TalsaNex.CurAssembly = sa;
            SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanels(), false);     // buttonSignPlacement
            Host.SendDataPoint(new DPoint3d(nextX += 100, 0, 0));
            SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPost(), false);       // buttonPostPlacement
            // The post goes at the same x as the panel just placed and 5 units below it.
            Host.SendDataPoint(new DPoint3d(nextX, -5, 0));

            // The justification is read first from the drawn assembly item type, then through the
            // import.
            Assert.Equal("Right", TalsaNex.GetAssemblyItemType(sa.Name).Justify);
            SignAssembly read = Imported(sa.Name);
            Assert.Equal(("Right", "700-1-11"), (read.Justification, read.Post.PayName));
            // Copy keeps the post's pay name as well.
            Assert.Equal("700-1-11", read.Copy().Post.PayName);                                  // buttonCopy
        }

        /// <summary>
        /// With no typed name the automatic SIGN- stem is used. Main St loses its whitespace to
        /// become MainSt- before the next free suffix is taken.
        /// </summary>
        [Theory]
        [InlineData(null, "SIGN-")]
        [InlineData("Main St", "MainSt-")]
        public void NewAndOpenNamesTakeTheLowestFreeSuffix(string typed, string stem)
        {
            // This is the same whitespace removal the tab applies to a typed name, so Main St
            // becomes MainSt.
            string first = typed == null ? TalsaNex.GetAssemblyNameAuto() : TalsaNex.GetNextAssemblyName(System.Text.RegularExpressions.Regex.Replace(typed, @"\s+", ""));
            Assert.StartsWith(stem, first);
            // An assembly is drawn so that the first name is taken before the second is asked for.
            SignAssembly placed = NewPlacedAssembly(Panel("Regulatory", "R2-1", "24\"x30\"", "F(1,1)"));
            // For a typed name, the placed assembly is renamed to first. With the automatic name,
            // placement already used it.
            if (typed != null)
            {
                SignAssembly edit = placed;
                TalsaNex.RenameAssembly(ref edit, first);
            }
            // The second name is asked for after first is in the drawing, so it must skip first.
            string second = typed == null ? TalsaNex.GetAssemblyNameAuto() : TalsaNex.GetNextAssemblyName(first);
            // Example: if first is SIGN-004, the suffix after the stem parses to 4, so second must
            // parse to 5.
            Assert.Equal(int.Parse(first.Substring(stem.Length)) + 1, int.Parse(second.Substring(stem.Length)));
        }

        /// <summary>
        /// The file is written once. loadSettings then decides whether opening restores the
        /// structure and post pay items or leaves the defaults.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SaveThenOpenKeepsTheAssemblyAndRaisesTheCurrentAssemblyNotice(bool loadSettings)
        {
            // Structure Post Only and Justification Left differ from the defaults, so a settings
            // load is visible in the result.
            SignAssembly sa = new SignAssembly { Name = "XML-001", Structure = "Post Only", Justification = "Left" };
            SignPanel p = Panel("Regulatory", "R2-1", "24\"x30\"", "B(2,3)", 180);
            p.Station = "12+00";
            p.PanelOnlyPayItem = "700-1-11 - Panel";
            // Field 1 is filled and marked used by hand, because no SetFields call runs on this
            // panel.
            p.Fields[1] = "45";
            p.FieldsUsed[1] = true;
            sa.Panels.Add(p);
            sa.Post.PayItems.Add(new PayItemEntry { PayItemNumber = "700-9", PayItemDescription = "Extra" });
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            // The instance calling XMLSave is unused except as the caller; the saved content comes
            // from sa.
            new SignAssembly().XMLSave(sa).Save(path);            // buttonSave (local file)

            List<string> notices = new List<string>();
            // Records each static property change notice, so the test can check that setting the
            // current assembly raises CurAssembly.
            EventHandler<PropertyChangedEventArgs> h = (s, e) => notices.Add(e.PropertyName);
            // The handler is removed in finally, so later tests do not add to this list.
            TalsaNex.StaticPropertyChanged += h;
            try
            {
                SignAssembly opened = SignAssembly.XMLOpen(path, loadSettings);   // buttonOpen
                // SetCurAssembly is used here instead of assigning CurAssembly, because the notice
                // assertion depends on it.
                TalsaNex.SetCurAssembly(opened);
                Assert.Contains("CurAssembly", notices);
            }
            finally
            {
                TalsaNex.StaticPropertyChanged -= h;
            }
            SignAssembly o = TalsaNex.CurAssembly;
            SignPanel q = o.Panels.Single();
            // B(2,3) must reopen as back, row 2, column 3, along with the rotation, station,
            // panel-only pay item and field 1 text and flag.
            Assert.Equal(("XML-001", false, 2, 3, 180.0, "12+00", "700-1-11 - Panel", "45", true), (o.Name, q.Front, q.Row, q.Column, q.PanelRotation, q.Station, q.PanelOnlyPayItem, q.Fields[1], q.FieldsUsed[1]));
            // Without the settings load the structure comes back as Panel and Post and the post
            // has no pay items. With it, Post Only and the one extra pay item are restored.
            Assert.Equal(loadSettings ? "Post Only" : "Panel and Post", o.Structure);
            Assert.Equal(loadSettings ? 1 : 0, o.Post.PayItems.Count);
        }

        /// <summary>
        /// The copy is checked value by value, then the copy's field is changed to show it does not
        /// share the Fields storage with the original.
        /// </summary>
        [Fact]
        public void CopyKeepsEveryPanelValueAndSharesNothing()
        {
            SignAssembly sa = new SignAssembly { Name = "CP-001", Structure = "Panel and Post" };
            SignPanel p = Panel("Warning", "W1-1", "30\"x30\"", "F(1,2)", 270);
            p.Station = "3+50";
            p.PanelOnlyPayItem = "700-5 - Sign";
            p.Fields[0] = "TEXT";
            sa.Panels.Add(p);
            sa.Post.PayItems.Add(new PayItemEntry { PayItemNumber = "1", PayItemDescription = "One" });

            SignAssembly copy = sa.Copy();                        // buttonCopy
            // The copy takes the next free name on its own name, matching the copy button.
            copy.Name = TalsaNex.GetNextAssemblyName(copy.Name);
            SignPanel c = copy.Panels.Single();
            // NotSame confirms the panel object itself was copied, not just the list holding it.
            Assert.NotSame(p, c);
            Assert.Equal((p.PanelName, p.PanelSize, p.Location, p.Area, 270.0, "3+50", "700-5 - Sign", "TEXT"),
                         (c.PanelName, c.PanelSize, c.Location, c.Area, c.PanelRotation, c.Station, c.PanelOnlyPayItem, c.Fields[0]));
            // Changing the copy's field must leave the original at TEXT.
            c.Fields[0] = "CHANGED";
            Assert.Equal("TEXT", p.Fields[0]);
            // Only the count of post pay items is compared, not whether the list itself is shared.
            Assert.Equal(sa.Post.PayItems.Count, copy.Post.PayItems.Count);
        }

        /// <summary>
        /// F means front and B means back, followed by row and column. A string that does not parse
        /// gives front with row and column 0.
        /// </summary>
        [Theory]
        [InlineData("F(2,3)", true, 2, 3)]
        [InlineData("B(1,4)", false, 1, 4)]
        [InlineData("nonsense", true, 0, 0)]
        public void PanelGridPositionsParse(string location, bool front, int row, int column)
        {
            // Front, Row and Column are read from Location alone, with no other property set.
            SignPanel p = new SignPanel { Location = location };
            Assert.Equal((front, row, column), (p.Front, p.Row, p.Column));
        }

        // Unmarked numbers are inches of the dimension they stand in: width, height, bottom.
        [Theory]
        [InlineData("24\"x30\"", 24, 30, 0, 5.0)]
        [InlineData("36x36x36", 36, 36, 36, 3.897114)]
        [InlineData("36", 36, 0, 0, 7.068583)]
        public void PanelSizesParse(string size, int width, int height, int bottom, double area)
        {
            // Width, height and bottom come from the size string alone.
            SignPanel p = new SignPanel { PanelSize = size };
            Assert.Equal((width, height, bottom), (p.Width, p.Height, p.Bottom));
            // The expected areas agree with these sums: 24 by 30 gives 720, and 720 / 144 is 5.0.
            // 36x36x36 gives 0.4330127 × 1296 / 144, which is 3.897114. 36 alone gives π × 18 × 18
            // / 144, which is 7.068583.
            Assert.Equal(area, p.Area, 5);
        }

        /// <summary>
        /// Three panels, two in front row 1 and one in back row 1.
        /// </summary>
        [Fact]
        public void ComposedLayoutGivesAssemblyAreaAndWidestRow()
        {
            SignAssembly sa = new SignAssembly();
            sa.Panels.Add(Panel("Regulatory", "R2-1", "24\"x30\"", "F(1,1)"));
            sa.Panels.Add(Panel("Regulatory", "R3-1", "30\"x30\"", "F(1,2)"));
            sa.Panels.Add(Panel("Regulatory", "R5-1", "36\"x36\"", "B(1,1)"));
            // The assembly area is the sum of the panel areas: 24×30/144 = 5, 30×30/144 = 6.25,
            // 36×36/144 = 9.
            Assert.Equal(5 + 6.25 + 9, sa.Area, 6);
            // Front row 1 has a width of 24 + 30 = 54, against 36 for back row 1, so the widest
            // row is 54.
            Assert.Equal(54, sa.Width);
        }

        /// <summary>
        /// Setting class and name on a panel fills in its block, library, description and size from
        /// the loaded panel definitions.
        /// </summary>
        [Fact]
        public void PanelDefinitionResolvesBlockLibraryAndDescription()
        {
            SignPanel p = Panel("Regulatory", "R5-1", "30\"x30\"", "F(1,1)");
            Assert.Equal(("R5-1", "Regulatory.cel", "R5-1 [Do Not Enter]", 30, 30), (p.BlockName, p.BlockLibrary, p.PanelNameDesc, p.Width, p.Height));

            // A definition whose name holds this one is another panel.
            PanelDef longer = new PanelDef { App = "Conventional", ClassName = "Regulatory", ClassLibrary = "Regulatory.cel", PanelName = "R5-1A", PanelBlock = "R5-1A", PanelDesc = "Other" };
            // R5-1A is inserted at the head of the shared definition list, so a lookup that
            // accepted a name containing R5-1 would find it first.
            SignsApp.appSettings.panelDefs.Insert(0, longer);
            try
            {
                // The lookup must still return R5-1, which means it matches the name exactly.
                Assert.Equal("R5-1", Panel("Regulatory", "R5-1", "30\"x30\"", "F(1,1)").BlockName);
            }
            finally
            {
                // The definition is removed in finally so the shared appSettings list is back as
                // it was for later tests.
                SignsApp.appSettings.panelDefs.Remove(longer);
            }
        }

        /// <summary>
        /// Each case picks the first post definition with that state and sign type. A WidthMinType
        /// of &gt; with 48 marks the multi-post width range as starting above the single post's 48
        /// maximum.
        /// </summary>
        [Theory]
        [InlineData("PROPOSED", "Single Post", "700-1-11", 0, 12, "", 0, 48)]
        [InlineData("PROPOSED", "Multi Post", "700-2-11", 0, 20, ">", 48, 144)]
        public void PostDefinitionsCarryTheirAreaAndWidthRanges(string state, string signType, string payName, int areaMin, int areaMax, string widthMinType, int widthMin, int widthMax)
        {
            // First throws if the posts XML holds no definition for the state and sign type.
            PostDef d = new TalsaNexXmlPosts(SignsApp.appSettings.peltelinXmlDoc).GetPostDefs().First(x => x.State == state && x.SignType == signType);
            Assert.Equal((payName, areaMin, areaMax, widthMinType, widthMin, widthMax), (d.PayName, d.AreaMin, d.AreaMax, d.WidthMinType, d.WidthMin, d.WidthMax));
        }

        /// <summary>
        /// An EXISTING single post with the Remove option still resolves to the SignPost_Single
        /// block.
        /// </summary>
        [Fact]
        public void PostOptionTakesTheBlockOfItsDefinition()
        {
            SignPost post = new SignPost { Installation = "Ground Mount", Mounting = "Single or Multi-Post", State = "EXISTING", SignType = "Single Post" };
            // Option is set last, after installation, mounting, state and sign type, and BlockName
            // is read from it.
            post.Option = "Remove";
            Assert.Equal("SignPost_Single", post.BlockName);
        }

        /// <summary>
        /// RemovePayItem works on TalsaNex.CurAssembly's post, so that is set before the list is
        /// filled.
        /// </summary>
        [Fact]
        public void PostPayItemListRemovesTheSelectedRowAndIgnoresNoSelection()
        {
            TalsaNex.CurAssembly = new SignAssembly();
            TalsaNex.CurAssembly.Post.PayItems.Add(new PayItemEntry { PayItemNumber = "700-1-11", PayItemDescription = "Post" });
            TalsaNex.CurAssembly.Post.PayItems.Add(new PayItemEntry { PayItemNumber = "700-9", PayItemDescription = "Extra" });
            // -1 is the index meaning no row is selected, and the list must be left as it is.
            PayItemSelectionEvents.RemovePayItem(-1);
            // Index 0 removes the first row, 700-1-11.
            PayItemSelectionEvents.RemovePayItem(0);
            // Each remaining row's ToString joins number and description with " - ".
            Assert.Equal(new[] { "700-9 - Extra" }, TalsaNex.CurAssembly.Post.PayItems.Select(i => i.ToString()));
        }
    }
}
