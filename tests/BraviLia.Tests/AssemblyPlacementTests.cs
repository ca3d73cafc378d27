/*
 * Runs the sign-assembly placement flow end to end on the Host and checks the elements it leaves.
 * Each test registers the levels, text style and item types it needs, resets the shared settings,
 * and draws an alignment on its own y line. It then builds a SignAssembly as TalsaNex.CurAssembly,
 * starts the tools as the tab's buttons do, and feeds data points. Results are read back through
 * the SignITL item types and through the COM view of each element. TalsaNex, Settings.Default and
 * SignsApp are static and shared, so every test depends on the constructor's resets and on the
 * collection running serially. Find matches on the current assembly's name, so CurAssembly must be
 * set before reading back. Post tests place the sign first, because sign placement leaves its cell
 * in SignsApp.Assembly2ConnectCell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
using BraviLia.Properties;
using Xunit;
using COM = Bentley.Interop.MicroStationDGN;

namespace BraviLia.Tests
{
    /// <summary>
    /// The Assembly Creation tab's placement jobs (angle, alignment, place sign, place post) and
    /// the element events, run as the tab's handlers run them on the host stand-in.
    /// </summary>
    [Collection("AddIn")]
    public class AssemblyPlacementTests
    {
        /// <summary>
        /// Static, so it survives the new instance xUnit makes for each test; every test takes the
        /// next lane.
        /// </summary>
        static int lane;
        /// <summary>
        /// y0 = -1000 * lane: lane 1 works at y -1000, lane 2 at -2000. Elements drawn a few
        /// hundred units off the line therefore stay clear of the neighbouring lanes.
        /// </summary>
        readonly double y0;

        public AssemblyPlacementTests()
        {
            // The levels the cells are placed on; the Level assertions read these names back
            // through COM.
            foreach (string level in new[] { "Sign_Post_Proposed", "Sign_Panel_Proposed", "Sign_Label", "Sign_Connector" })
                Host.AddLevel(Host.ActiveFile, level);
            Host.AddTextStyle(Host.ActiveFile, "SignLabel", 0.5);
            // What the tab's constructor does once the drawing is read.
            SignsItemTypeLibrary.Create();
            new ItemTypeUpdater().UpdatePanelAndPostAttributes();
            SignsApp.ModifyEventEnabled = true;
            // Static, so it is cleared here; the sign test asserts that placement stores the new
            // cell in it.
            SignsApp.Assembly2ConnectCell = null;
            TalsaNex.IsPlacementCmd = false;
            // Each setting is put back to the value the rule tests start from. With "0.00"
            // precision, x 250 along a line starting at x 0 reads as 2+50.00.
            Settings.Default.userRotation = "Relative";
            Settings.Default.userAngle = 0;
            Settings.Default.userFeedBackChkBox = false;
            Settings.Default.userConnectOnPlace = true;
            Settings.Default.userJustification = "Center";
            Settings.Default.userStationPrecision = "0.00";
            // Each test works along its own alignment, far from the others' elements.
            y0 = -1000 * ++lane;
        }

        // ---- helpers: the tab's steps, and reading the drawing back

        /// <summary>New, panels added, post options confirmed: what the tab leaves in TalsaNex.CurAssembly.</summary>
        static SignAssembly NewAssembly(params string[] panelNames)
        {
            // The tab's mode while a new assembly is being built.
            TalsaNex.Mode = "Create";
            // Tests that need a fixed name overwrite it afterwards (EAST-001, ST-001); Find reads
            // TalsaNex.CurAssembly.Name each time, so it sees the new name.
            var a = new SignAssembly { Name = TalsaNex.GetAssemblyNameAuto(), Structure = "Panel and Post", CreatedTime = DateTime.Now };
            TalsaNex.CurAssembly = a;
            int column = 0;
            // DefaultIfEmpty: a call with no names gives one R2-1 panel.
            foreach (string name in panelNames.DefaultIfEmpty("R2-1"))
            {
                // A name starting with W makes a Warning panel; any other name makes a Regulatory
                // one.
                var p = new SignPanel { Application = "Conventional", PanelClass = name.StartsWith("W") ? "Warning" : "Regulatory" };
                p.PanelName = name;
                p.PanelSize = name == "R2-1" ? "24\"x30\"" : "30\"x30\"";
                p.State = "PROPOSED";
                // "F(0,n)" puts every panel in row 0, numbering columns from 0. The layout test
                // moves its third panel to "F(1,0)", which its comment calls row 1.
                p.Location = "F(0," + column++ + ")";
                new FieldSetters().SetFields(p);
                a.Panels.Add(p);
            }
            // The assembly's own post object, filled with the post options. PayName comes back on
            // the placed post as PayItemNumber "700-1-11".
            SignPost post = a.Post;
            post.Installation = "Ground Mount"; post.Mounting = "Single or Multi-Post"; post.State = "PROPOSED";
            post.SignType = "Single Post"; post.Option = "Standard"; post.BlockName = "SignPost_Single";
            post.PayName = "700-1-11"; post.PayItem = "Single Post Sign, F&I Ground Mount, Up to 12 SF";
            return a;
        }

        string AddAlignment(string name)
        {
            // A straight alignment from x 0 to 1000 on this test's line, so the station of a point
            // equals its x: x 250 gives 2+50.00.
            Host.AddAlignment(Host.ActiveModel, name, new DPoint3d(0, y0, 0), new DPoint3d(1000, y0, 0));
            return name;
        }

        /// <summary>Alignment combo: the setting the combo writes, then Alignment_SelectionChanged.</summary>
        static void ChooseAlignment(string name)
        {
            Settings.Default.userActiveAlignmentName = name;
            // An empty name only clears the setting and leaves the current alignment as it was, so
            // StartSignPlacement takes the Absolute or the locate branch.
            if (name.Length > 0) AlignmentUtility.SetCurrentAlignmentFromName(name);
        }

        /// <summary>buttonSignPlacement_Click's tool choice (outside Edit mode).</summary>
        static void StartSignPlacement()
        {
            // Set before the tool starts; the sign test checks that placement sets it back to
            // false.
            TalsaNex.IsPlacementCmd = true;
            // With a null setting the ?. chain gives null, and null > 0 is false, so null, empty
            // and blank names all skip this branch.
            if (Settings.Default.userActiveAlignmentName?.Trim().Length > 0)
            {
                AlignmentUtility.SetCurrentAlignmentFromName(Settings.Default.userActiveAlignmentName);
                // A named alignment gives DrawSignPanelsAlignment, Absolute rotation gives
                // DrawSignPanels, and otherwise a locate tool runs. That tool first takes the
                // alignment from a data point, which is why the locate tests click at (500, y0)
                // before placing.
                SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanelsAlignment(), false);
            }
            else if (Settings.Default.userRotation == "Absolute")
                SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanels(), false);
            else
                SignsApp.microstation.CommandState.StartLocate(new DSPAlignmentLocate());
        }

        /// <summary>buttonPostPlacement_Click's steps.</summary>
        static void StartPostPlacement()
        {
            // The post recorded under the current assembly's name is deleted before a new one is
            // placed. The ST-001 test checks that the post of EAST-001, whose name ends with
            // ST-001, is kept.
            TalsaNex.DeletePostByAssemblyname(TalsaNex.CurAssembly.Name);
            if (Settings.Default.userActiveAlignmentName?.Trim().Length > 0)
            {
                AlignmentUtility.SetCurrentAlignmentFromName(Settings.Default.userActiveAlignmentName);
                SignsApp.microstation.CommandState.StartPrimitive(new DrawPostAlignment(), false);
            }
            else if (Settings.Default.userRotation == "Absolute")
                SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPost(), false);
            else
                SignsApp.microstation.CommandState.StartLocate(new DrawPostAlignmentLocate());
        }

        /// <summary>
        /// A data point at x, dy above this test's line: signs are placed at dy 20, posts at 15,
        /// and alignment picks at 0.
        /// </summary>
        void Point(double x, double dy) => Host.SendDataPoint(new DPoint3d(x, y0 + dy, 0));

        /// <summary>Places an assembly and its post along a named alignment: the usual whole path.</summary>
        (Element assembly, Element post) PlaceAssemblyAndPost(double x, string name = null)
        {
            // The alignment is named "CL-lane"; the change-alignment test expects this name to
            // stay in use.
            ChooseAlignment(AddAlignment("CL-" + lane));
            SignAssembly a = NewAssembly();
            // Renames the object that is already CurAssembly, so Find matches the new name.
            if (name != null) a.Name = name;
            StartSignPlacement();
            Point(x, 20);
            StartPostPlacement();
            Point(x, 15);
            return (Find("SignAssemblyIT"), Find("SignPostIT"));
        }

        /// <summary>
        /// The item instance of the given class from the "SignITL" library. The code treats null as
        /// an element without that item, which is how All filters elements.
        /// </summary>
        static IDgnECInstance Item(Element e, string type) => new CustomItemHost(e, false).GetCustomItem("SignITL", type);
        /// <summary>
        /// Null when either the item or the property is missing, by the ?. chain.
        /// </summary>
        static string Value(Element e, string type, string property) => Item(e, type)?.GetPropertyValue(property)?.StringValue;

        /// <summary>The element of this type that carries the current assembly's name.</summary>
        static Element Find(string type, string property = "AssemblyName") =>
            All(type).FirstOrDefault(e => Value(e, type, type == "SignAssemblyIT" ? "Name" : property) == TalsaNex.CurAssembly.Name);

        /// <summary>
        /// Only the active model's graphic elements. ToList runs the query now, so later deletes do
        /// not change a list already returned.
        /// </summary>
        static IEnumerable<Element> All(string type) => Host.ActiveModel.GetGraphicElements().Where(e => Item(e, type) != null).ToList();

        /// <summary>
        /// The same element seen through the COM API by its 64-bit id. The tests read level,
        /// graphic group, rotation, range, text lines and user attributes this way.
        /// </summary>
        static COM.Element Com(Element e) => SignsApp.microstation.ActiveModelReference.GetElementByID64(e.ElementId);

        /// <summary>
        /// The snap origin; for a placed assembly cell it is the data point, e.g. (250, y0 + 20).
        /// </summary>
        static DPoint3d Origin(Element e) { ((DisplayableElement)e).GetSnapOrigin(out DPoint3d o); return o; }

        static double RotationDegrees(Element e)
        {
            // Matrix3dIsXYRotation is true only for a pure rotation about z, and it returns that
            // angle in radians. The degrees are rounded to 6 places, so a quarter turn compares as
            // 90.
            COM.Matrix3d m = Com(e).AsCellElement().Rotation;
            double radians = 0;
            Assert.True(SignsApp.microstation.Matrix3dIsXYRotation(ref m, ref radians));
            return Math.Round(radians * 180 / Math.PI, 6);
        }

        static string Level(Element e) => Com(e).Level.Name;

        /// <summary>
        /// Labels are tied to a post by their Id property, which holds the post's element id as
        /// text. Text node lines are numbered from 1, hence Range(1, count).
        /// </summary>
        static List<string> LabelLines(Element post) =>
            All("SignLabelIT").Where(l => Value(l, "SignLabelIT", "Id") == post.ElementId.ToString())
                .SelectMany(l => { var t = Com(l).AsTextNodeElement(); return Enumerable.Range(1, t.TextLinesCount).Select(t.get_TextLine); }).ToList();

        // ---- jobs

        [Fact]
        public void AngleByTwoPointsSetsTheUserAngle()
        {
            // ImageAngleByTwoPoints_MouseDown installs the tool with OnRotationAngleSelected.
            Common.RotationAngle.InstallNewInstance(angle => Settings.Default.userAngle = angle);
            // The two points go straight up the y axis: 90 degrees from x.
            Host.SendDataPoint(new DPoint3d(10, 10, 0));
            Host.SendDataPoint(new DPoint3d(10, 20, 0));
            Assert.Equal(90, Settings.Default.userAngle);
        }

        [Fact]
        public void ChoosingAnAlignmentByNameSetsItAndItsElementForThePost()
        {
            string name = AddAlignment("BL-" + lane);
            // The last graphic element is the alignment just added.
            Element alignment = Host.ActiveModel.GetGraphicElements().Last();
            // Cleared so the final assertion shows that ChooseAlignment set it.
            TalsaNex.CurrentAlignmentElementId = 0;
            ChooseAlignment(name);
            Assert.Equal(name, AlignmentUtility.CurrentAlignmentName);
            Assert.Equal((long)alignment.ElementId, TalsaNex.CurrentAlignmentElementId);
        }

        [Theory]
        [InlineData("named")]
        [InlineData("absolute")]
        [InlineData("locate")]
        public void PlaceSignBuildsTheAssemblyCellWithItsItemTypesOnEachToolPath(string path)
        {
            string alignment = AddAlignment("SL-" + lane);
            if (path == "absolute") Settings.Default.userRotation = "Absolute";
            // Absolute and locate rows leave the name empty so StartSignPlacement skips the named
            // branch; the alignment is still drawn for the locate row to pick.
            ChooseAlignment(path == "named" ? alignment : "");
            SignAssembly a = NewAssembly("R2-1", "R3-1");
            StartSignPlacement();
            if (path == "locate") Point(500, 0);   // the alignment
            Point(250, 20);

            Element cell = Find("SignAssemblyIT");
            Assert.NotNull(cell);
            Assert.False(TalsaNex.IsPlacementCmd);
            // On every path the cell's origin is the placing data point.
            Assert.Equal(new DPoint3d(250, y0 + 20, 0), Origin(cell));
            Assert.Equal("Panel and Post", Value(cell, "SignAssemblyIT", "Structure"));
            // Absolute placement records no alignment and no station. The other paths record the
            // alignment and the station of x 250 on it, 2+50.00.
            Assert.Equal(path == "absolute" ? "" : alignment, Value(cell, "SignAssemblyIT", "Alignment"));
            // The panels are the cell's children that carry SignPanelIT, in the order of a.Panels.
            List<Element> panels = cell.GetChildren().Where(c => Item(c, "SignPanelIT") != null).ToList();
            Assert.Equal(new[] { "R2-1", "R3-1" }, panels.Select(p => Value(p, "SignPanelIT", "PanelName")));
            Assert.All(panels, p => Assert.Equal(a.Name, Value(p, "SignPanelIT", "AssemblyName")));
            Assert.All(panels, p => Assert.Equal(path == "absolute" ? "" : "2+50.00", Value(p, "SignPanelIT", "Station")));
            Assert.All(panels, p => Assert.Equal("Sign_Panel_Proposed", Level(p)));
            // A nonzero graphic group; the post test checks that the post and connector join this
            // group.
            Assert.NotEqual(0, Com(cell).GraphicGroup);
            Assert.Equal((long)cell.ElementId, SignsApp.Assembly2ConnectCell.ID64);
        }

        [Theory]
        [InlineData("named")]
        [InlineData("absolute")]
        [InlineData("locate")]
        public void PlacePostAddsThePostCellGroupedAndConnectedToTheAssembly(string path)
        {
            string alignment = AddAlignment("PL-" + lane);
            if (path == "absolute") Settings.Default.userRotation = "Absolute";
            ChooseAlignment(path == "named" ? alignment : "");
            SignAssembly a = NewAssembly();
            StartSignPlacement();
            // On the locate path the alignment is picked again, once for the sign tool and here
            // for the post tool.
            if (path == "locate") Point(500, 0);
            Point(250, 20);
            StartPostPlacement();
            if (path == "locate") Point(500, 0);
            Point(250, 15);

            // The connector is found by its AssemblyName, like the post.
            Element cell = Find("SignAssemblyIT"), post = Find("SignPostIT"), connector = Find("SignConnectorIT");
            Assert.NotNull(post);
            Assert.Equal("Sign_Post_Proposed", Level(post));
            Assert.Equal("700-1-11", Value(post, "SignPostIT", "PayItemNumber"));
            Assert.Equal(path == "absolute" ? "" : "2+50.00", Value(post, "SignPostIT", "Station"));
            Assert.Equal(path == "absolute" ? "" : alignment, Value(post, "SignPostIT", "Alignment"));
            Assert.Equal(Com(cell).GraphicGroup, Com(post).GraphicGroup);
            // The connector names the assembly cell as its source and the post as its target, by
            // element id as text.
            Assert.Equal(cell.ElementId.ToString(), Value(connector, "SignConnectorIT", "SourceItemId"));
            Assert.Equal(post.ElementId.ToString(), Value(connector, "SignConnectorIT", "TargetItemId"));
            Assert.Equal(Com(cell).GraphicGroup, Com(connector).GraphicGroup);
            Assert.Equal("Sign_Connector", Level(connector));
            // What Finish checks before it confirms the assembly.
            Assert.True(TalsaNex.AssemblyExistsInDrawing(a.Name));
            Assert.Equal(post.ElementId, TalsaNex.FindPostFromAssemblyName(a.Name).ElementId);
            if (path != "absolute")
            {
                // The post keeps the picked alignment's element id (user attribute 12).
                int id = 0;
                // The first data block under AttributeId holds the id.
                Com(post).AsCellElement().GetUserAttributeData(TalsaNex.AttributeId)[0].CopyLong(ref id, false);
                // This test's alignment is the line string whose origin lies on y0.
                Assert.Equal((long)Host.ActiveModel.GetGraphicElements().First(e => e.ElementType == MSElementType.LineString && Origin(e).Y == y0).ElementId, id);
            }
        }

        [Fact]
        public void PassingOverTheAlignmentInTheSignOrPostLocateStartsNoPlacement()
        {
            AddAlignment("HL-" + lane);
            COM.Element alignment = Com(Host.ActiveModel.GetGraphicElements().Last());
            ChooseAlignment("");
            NewAssembly();
            TalsaNex.IsPlacementCmd = true;
            foreach (COM.ILocateCommandEvents locate in new COM.ILocateCommandEvents[] { new DSPAlignmentLocate(), new DrawPostAlignmentLocate() })
            {
                bool sign = locate is DSPAlignmentLocate;
                // StartPostPlacement's delete step, done here because the locate tool is started
                // directly; the assembly placed by the first pass stays.
                if (!sign) TalsaNex.DeletePostByAssemblyname(TalsaNex.CurAssembly.Name);
                SignsApp.microstation.CommandState.StartLocate(locate);
                // The host runs the locate filter as the cursor passes over the alignment; the next
                // click, away from it, places nothing.
                COM.Point3d at = SignsApp.microstation.Point3dFromXYZ(500, y0, 0);
                bool accepted = false;
                // Called directly, as the host does while the cursor is over an element; accepted
                // means the alignment may be located. It is not yet picked, so the next click away
                // from it places nothing.
                locate.LocateFilter(alignment, ref at, ref accepted);
                Assert.True(accepted);
                Point(250, sign ? 20 : 15);
                Assert.Null(Find(sign ? "SignAssemblyIT" : "SignPostIT"));
                // Clicked: the alignment is picked, and the next point places.
                Point(500, 0);
                Point(250, sign ? 20 : 15);
                Assert.NotNull(Find(sign ? "SignAssemblyIT" : "SignPostIT"));
            }
        }

        [Fact]
        public void AnAlignmentPickedInAReferenceIsNotTakenForTheActiveAlignmentOfItsId()
        {
            AddAlignment("AA-" + lane);
            // The active file's alignment id, which the referenced file's alignment is made to
            // share.
            long id = Host.ActiveModel.GetGraphicElements().Last().ElementId;
            // Ids are numbered per file: the referenced file's alignment gets the id of the active one.
            DgnFile masterFile = Host.ActiveFile;
            DgnModel master = Host.ActiveModel;
            Host.OpenDesignFile("PickRef" + lane + ".dgn");
            DgnModel road = Host.ActiveModel;
            Host.ActiveFile = masterFile;
            Host.ActiveModel = master;
            // Adds id - 1 short lines to the new file, so the alignment added next gets the same
            // id there; the following assertion checks it.
            for (long filler = 1; filler < id; filler++)
                new LineElement(road, null, new DSegment3d(new DPoint3d(0, y0 - 500, 0), new DPoint3d(1, y0 - 500, 0))).AddToModel();
            Assert.Equal(id, (long)Host.AddAlignment(road, "AR-" + lane, new DPoint3d(0, y0 + 50, 0), new DPoint3d(1000, y0 + 50, 0)).ElementId);
            Host.AttachReference(master, road, "PickRef" + lane);
            ChooseAlignment("");
            NewAssembly();
            foreach (bool sign in new[] { true, false })
            {
                if (sign) StartSignPlacement(); else StartPostPlacement();
                // The referenced alignment picked, where nothing of the active file is: nothing is
                // placed along the active alignment.
                Point(500, 50);
                Point(250, sign ? 20 : 15);
                Assert.Null(Find(sign ? "SignAssemblyIT" : "SignPostIT"));
                // The assembly placed along the active alignment, for the post's turn.
                Point(500, 0);
                Point(250, 20);
            }
        }

        // ---- names compared whole

        [Fact]
        public void ChoosingML1WithML10DrawnFirstPlacesAlongML1()
        {
            string ml1 = "ML" + lane + "-1";
            // ML1-0 starts at x 200, so x 250 would be station 0+50.00 along it. Only a whole-name
            // match gives 2+50.00 along ML1, which starts at x 0.
            Host.AddAlignment(Host.ActiveModel, ml1 + "0", new DPoint3d(200, y0, 0), new DPoint3d(1000, y0, 0));
            ChooseAlignment(AddAlignment(ml1));
            NewAssembly();
            StartSignPlacement();
            Point(250, 20);
            Element cell = Find("SignAssemblyIT");
            Assert.Equal(ml1, Value(cell, "SignAssemblyIT", "Alignment"));
            Assert.Equal("2+50.00", Value(cell.GetChildren().First(), "SignPanelIT", "Station"));
        }

        [Fact]
        public void PlacingThePostOfST001KeepsThePostOfEAST001()
        {
            // "EAST-001" ends with "ST-001"; removing the post of ST-001 must leave this one.
            var (_, eastPost) = PlaceAssemblyAndPost(250, "EAST-001");
            // NewAssembly returns the object it made current, so this renames CurAssembly.
            NewAssembly().Name = "ST-001";
            StartSignPlacement();
            Point(300, 20);
            StartPostPlacement();
            Point(300, 15);
            Assert.Equal("EAST-001", Value(Host.ActiveModel.FindElementById(eastPost.ElementId), "SignPostIT", "AssemblyName"));
            Assert.NotNull(Find("SignPostIT"));
        }

        [Fact]
        public void PlaceSignAfterChangeAlignmentUsesTheAlignmentTheComboShows()
        {
            PlaceAssemblyAndPost(100);
            // A second alignment 100 below the first, starting at x -100.
            Host.AddAlignment(Host.ActiveModel, "CA-" + lane, new DPoint3d(-100, y0 - 100, 0), new DPoint3d(1000, y0 - 100, 0));
            // The tool takes the alignment at (500, y0 - 100), then the post at (100, y0 + 15);
            // Reset ends it.
            ChangeAlignmentTool.InstallNewInstance();            // btnChangeAlignments_Click: the alignment, then the post
            Point(500, -100);
            Point(100, 15);
            Host.SendReset();
            NewAssembly();
            StartSignPlacement();
            Point(250, 20);
            Element cell = Find("SignAssemblyIT");
            // The combo setting still names CL-lane. The station is 2+50.00 along CL from x 0, not
            // 3+50.00 along CA from x -100.
            Assert.Equal("CL-" + lane, Value(cell, "SignAssemblyIT", "Alignment"));
            Assert.Equal("2+50.00", Value(cell.GetChildren().First(), "SignPanelIT", "Station"));
        }

        // ---- the rules placement rests on

        [Theory]
        [InlineData("Relative", 0, 20, false, 0, 90, 20)]     // faces the alignment: pick north of it
        [InlineData("Relative", 0, -20, false, 0, -90, -20)]  // pick south of it
        [InlineData("Relative", 30, 20, false, 0, 120, 20)]   // the user angle adds to it
        [InlineData("Relative", 0, 20, true, 5, 90, 5)]       // feedback: offset from the alignment toward the pick
        [InlineData("Absolute", 30, 20, false, 0, 30, 20)]    // only the user angle
        public void SignRotationAndOffset(string rotation, double angle, double dy, bool feedback, double offset, double degrees, double placedDy)
        {
            ChooseAlignment(AddAlignment("RT-" + lane));
            Settings.Default.userRotation = rotation;
            Settings.Default.userAngle = angle;
            Settings.Default.userFeedBackChkBox = feedback;
            // Read only when feedback is on. Every row sets it, so a value left by an earlier test
            // is cleared.
            Settings.Default.userOffSet = offset;
            NewAssembly();
            StartSignPlacement();
            Point(300, dy);
            Element cell = Find("SignAssemblyIT");
            Assert.Equal(degrees, RotationDegrees(cell), 6);
            Assert.Equal(y0 + placedDy, Origin(cell).Y, 6);
        }

        [Theory]
        [InlineData("Left", 24, 0.05, -0.5072)]
        [InlineData("Center", 24, 0.05, 0)]
        [InlineData("Right", 24, 0.05, 0.5072)]
        [InlineData("Center", 48, 0.1, 0)]
        public void PanelsAreLaidOutInRowsWithTheSpacingGapAndJustified(string justification, double spacing, double gap, double shortRowX)
        {
            // The gap in feet is spacing / 480: 24 gives 0.05 and 48 gives 0.1.
            Settings.Default.userAssemblyLayoutSpacingHorizontal = spacing;
            SignAssembly a = NewAssembly("R3-1", "R5-1", "W3-1");
            a.Justification = justification;                      // cbJustification
            // The third panel starts row 1 at column 0.
            a.Panels[2].Location = "F(1,0)";
            // Built directly, without placement; building fills each panel's BlockPlacementPoint.
            new BuildSignCells().BuildAssemblyCell(a);
            // Placement points are panel centres. Row 0 (2 and 2.5 ft wide, one gap of spacing / 480
            // between) spans the assembly's width about its centre; the 3.54 ft row 1 is justified in it.
            double[] x = a.Panels.Select(p => p.BlockPlacementPoint.X).ToArray();
            // The centres of a 2 ft and a 2.5 ft panel one gap apart are 1 + gap + 1.25 apart.
            Assert.Equal(2.25 + gap, x[1] - x[0], 6);
            // x[0] - 1 is the left edge of the 2 ft panel, at minus half the row width: -(4.55) /
            // 2 = -2.275 for spacing 24.
            Assert.Equal(-(4.5 + gap) / 2, x[0] - 1, 6);
            // Half the row width minus half the 3.5355 ft panel: 2.275 - 1.7678 = 0.5072. Left and
            // Right put the centre that far either way; Center puts it at 0.
            Assert.Equal(shortRowX, x[2], 4);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(90)]
        public void AQuarterTurnedPanelStaysCentredWhereItsUnturnedFaceIs(double rotation)
        {
            // R2-1 is 2 ft wide and 2.5 ft high, its origin at the bottom centre: turned about its
            // centre it is 2.5 ft wide and 2 ft high, no taller than wide, so it is not moved up.
            SignAssembly a = NewAssembly("R2-1");
            a.Panels[0].PanelRotation = rotation;
            COM.CellElement cell = new BuildSignCells().BuildAssemblyCell(a);
            COM.ElementEnumerator panels = cell.GetSubElements();
            Assert.True(panels.MoveNext());
            COM.Range3d r = panels.Current.Range;
            COM.Point3d at = a.Panels[0].BlockPlacementPoint;
            // The width is 2 ft unturned and 2.5 ft after a quarter turn.
            Assert.Equal(rotation == 0 ? 2 : 2.5, r.High.X - r.Low.X, 6);
            Assert.Equal(at.X, (r.Low.X + r.High.X) / 2, 6);
            // Both times the centre stays 1.25 ft (half the unturned height) above the
            // bottom-centre origin, since turning about the centre leaves it in place.
            Assert.Equal(at.Y + 1.25, (r.Low.Y + r.High.Y) / 2, 6);
        }

        [Fact]
        public void APanelWhoseCellIsMissingLeavesTheOtherPanelsInTheAssemblyCell()
        {
            SignAssembly a = NewAssembly("R2-1", "R3-1");
            // A cell name that does not exist.
            a.Panels[1].BlockName = "R3-1-MISSING";
            COM.CellElement cell = new BuildSignCells().BuildAssemblyCell(a);
            Assert.NotNull(cell);
            COM.ElementEnumerator panels = cell.GetSubElements();
            Assert.True(panels.MoveNext());
            // Only R2-1 enters the assembly cell.
            Assert.Equal("R2-1", panels.Current.AsCellElement().Name);
            Assert.False(panels.MoveNext());

            // An assembly whose only panel has no cell places nothing.
            ChooseAlignment(AddAlignment("MC-" + lane));
            // A new current assembly whose only panel has no cell.
            NewAssembly("R3-1").Panels[0].BlockName = "R3-1-MISSING";
            StartSignPlacement();
            Point(250, 20);
            Assert.Null(Find("SignAssemblyIT"));
        }

        [Theory]
        [InlineData("0", 250.126, "2+50")]
        [InlineData("0.0", 250.126, "2+50.1")]
        [InlineData("0.00", 250.126, "2+50.13")]
        [InlineData("0.00", 1205.5, "12+05.50")]
        public void StationTextHasTheSettingsPrecision(string precision, double x, string station)
        {
            // 2000 long, so x 1205.5 lies on it. The point's 7 units off the line do not change
            // the station.
            Host.AddAlignment(Host.ActiveModel, "ST-" + lane, new DPoint3d(0, y0, 0), new DPoint3d(2000, y0, 0));
            ChooseAlignment("ST-" + lane);
            Settings.Default.userStationPrecision = precision;
            // Called directly. Rounding 250.126 gives 2+50, 2+50.1 or 2+50.13, and 1205.5 gives
            // 12+05.50, with hundreds before the plus sign.
            Assert.Equal(station, PlacementGuide.GetStation(TalsaNex.CurrentAlignment, new DPoint3d(x, y0 + 7, 0)));
        }

        [Fact]
        public void TheConnectorSpansTheGapBetweenTheAssemblyAndPostOutlines()
        {
            // The assembly is placed at (250, y0 + 20) and the post at (250, y0 + 15).
            var (cell, post) = PlaceAssemblyAndPost(250);
            COM.LineElement line = Com(Find("SignConnectorIT")).AsLineElement();
            // Centre (251.25, 20) of the assembly's box (250..252.5, 19..21) to centre (250, 15) of the
            // post's box (249.875..250.125, 13.75..16.25), cut where it leaves each box.
            Assert.Equal((251, y0 + 19), (Math.Round(line.StartPoint.X, 6), Math.Round(line.StartPoint.Y, 6)));
            // The line from (251.25, 20) to (250, 15) moves 4 in y for each 1 in x. It leaves the
            // assembly box at y 19, x 251.25 - 0.25 = 251, and enters the post box at x 250.125, y
            // 15 + 0.5 = 15.5.
            Assert.Equal((250.125, y0 + 15.5), (Math.Round(line.EndPoint.X, 6), Math.Round(line.EndPoint.Y, 6)));
        }

        // ---- element events

        [Theory]
        [InlineData("assembly", "")]
        [InlineData("post", "")]
        [InlineData("assembly", "reset along the alignment")]
        [InlineData("post", "reset in the alignment locate")]
        [InlineData("assembly", "another command along the alignment")]
        [InlineData("post", "another command in the alignment locate")]
        public void DeletingRemovesTheConnectorAndLabels(string which, string cancelledPlacementBefore)
        {
            var (cell, post) = PlaceAssemblyAndPost(250);
            // A label is placed for the post: pick the post at (250, 15), place the text at (260,
            // 10), then Reset ends the tool.
            SignsApp.microstation.CommandState.StartLocate(new DrawPostLabelLocate());
            Point(250, 15);
            Point(260, 10);
            Host.SendReset();
            Assert.NotEmpty(LabelLines(post));
            // Before the delete, a sign placement is left cancelled by Reset or by another
            // command. The "locate" rows clear the alignment name, so the cancelled tool is the
            // locate one.
            if (cancelledPlacementBefore != "")
            {
                if (cancelledPlacementBefore.Contains("locate")) ChooseAlignment("");
                StartSignPlacement();
                if (cancelledPlacementBefore.StartsWith("reset")) Host.SendReset();
                else SignsApp.microstation.CommandState.StartLocate(new DrawPostLabelLocate());
            }
            (which == "assembly" ? cell : post).DeleteFromModel();
            Assert.Null(Find("SignConnectorIT"));
            // LabelLines uses the deleted post's id, still held by the Element object.
            if (which == "post") Assert.Empty(LabelLines(post));
        }

        [Theory]
        [InlineData("post", 50, 0, "3+00.00")]
        [InlineData("post", 0, 3, "2+50.00")]
        [InlineData("assembly", 60, 0, "2+50.00")]
        public void MovingReconnectsThePostAndUpdatesItsStationAndLabel(string which, double dx, double dy, string station)
        {
            var (cell, post) = PlaceAssemblyAndPost(250);
            SignsApp.microstation.CommandState.StartLocate(new DrawPostLabelLocate());
            Point(250, 15);
            Point(260, 10);
            Host.SendReset();
            long oldConnector = Find("SignConnectorIT").ElementId;
            Element moved = which == "post" ? post : cell;
            // Moves the element by (dx, dy). ReplaceInModel then writes it over the stored
            // element, which is the change the modify handling answers.
            moved.ApplyTransform(new TransformInfo(new DTransform3d(DMatrix3d.Identity, new DVector3d(dx, dy, 0))));
            moved.ReplaceInModel(Host.ActiveModel.FindElementById(moved.ElementId));

            Element connector = Find("SignConnectorIT");
            // The old connector is replaced by a new element, and the assembly is left with
            // exactly one connector.
            Assert.NotEqual(oldConnector, (long)connector.ElementId);
            Assert.Single(All("SignConnectorIT"), c => Value(c, "SignConnectorIT", "AssemblyName") == TalsaNex.CurAssembly.Name);
            COM.LineElement line = Com(connector).AsLineElement();
            Assert.True(OnRange(line.StartPoint, cell) && OnRange(line.EndPoint, post));
            // Read again by id so the updated item values are seen. Moving the post 50 along the
            // line gives 3+00.00. Moving it 3 off the line, or moving the assembly, keeps 2+50.00.
            Assert.Equal(station, Value(Host.ActiveModel.FindElementById(post.ElementId), "SignPostIT", "Station"));
            Assert.Contains("STA. " + station, LabelLines(post));
        }

        /// <summary>
        /// True when p lies inside the element's COM range in x and y, with 1e-6 slack on each
        /// side.
        /// </summary>
        static bool OnRange(COM.Point3d p, Element e)
        {
            COM.Range3d r = Com(e).Range;
            return p.X > r.Low.X - 1e-6 && p.X < r.High.X + 1e-6 && p.Y > r.Low.Y - 1e-6 && p.Y < r.High.Y + 1e-6;
        }
    }
}
