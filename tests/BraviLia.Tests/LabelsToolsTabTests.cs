/*
 * Tests for the Labels and Tools tabs. Each test calls Place to draw an assembly with one R2-1
 * panel and a post along its own alignment, at its own y band. It then drives a label, connector,
 * alignment, copy or clean-up tool with data points and resets through the host, and reads the
 * result back through the label, connector, post and assembly item types. The small helpers find
 * those item types by element id in the active model, and Texts reads the text lines of a placed
 * label. Settings.Default is shared across the tests, so the constructor puts the label options
 * back on before each test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
using BraviLia.Properties;
using Xunit;
using BI = Bentley.Interop.MicroStationDGN;

namespace BraviLia.Tests
{
    /// <summary>
    /// The Labels and Tools tabs: each job runs the calls its handler makes, on assemblies placed
    /// through the Assembly tab's placement tools. Every test works in its own band of the
    /// drawing (y = band) along its own alignment.
    /// </summary>
    [Collection("AddIn")]
    public class LabelsToolsTabTests
    {
        /// <summary>
        /// xUnit runs this before every test. It makes sure the levels and the SignLabel style
        /// exist, and it restores settings that a test may have turned off, such as the panel label
        /// options or the shape option.
        /// </summary>
        public LabelsToolsTabTests()
        {
            DgnFile file = Host.ActiveFile;
            // These are the levels the placement and label tools use.
            foreach (string level in new[] { "Sign_Post_Proposed", "Sign_Panel_Proposed", "Sign_Panel_Regulatory", "Sign_Post_Ground", "Sign_Label", "Sign_Connector" })
                Host.AddLevel(file, level);
            // SignLabel is the style the label helpers make active with a key-in, and the style
            // named in userLabelTextStyle.
            Host.AddTextStyle(file, "SignLabel", 2.0);
            SignsItemTypeLibrary.Create();
            // The label warning is off, the label shapes are off, and the station precision is
            // 0.00. With x = 100 along an alignment that starts at x = 0, a station reads 1+00.00.
            Settings.Default.userLabelWarning = false;
            Settings.Default.userLabelTextStyle = "SignLabel";
            Settings.Default.userAddLabelShapes = false;
            Settings.Default.userStationPrecision = "0.00";
            // The Assembly tab's constructor turns the element events on.
            SignsApp.ModifyEventEnabled = true;
            // Every panel and post label line is turned on through the string indexer.
            // PanelLabelLinesFollowTheOptions and the oval test turn some of them off, and this
            // loop turns them on again.
            foreach (string option in new[] { "PanelName", "PanelSize", "PanelState", "PostPayItem", "PostStation", "PostState" })
                Settings.Default["userLabel" + option] = true;
        }

        /// <summary>An assembly with one R2-1 panel and its post along an alignment from x = 0 at y = band, placed at x.</summary>
        static (long assembly, long post) Place(string name, string alignment, double x, double band)
        {
            // The alignment is added only if it cannot be made current under that exact name, so
            // two calls with the same alignment, as in the connector test, share one alignment.
            if (!AlignmentUtility.SetCurrentAlignmentFromName(alignment) || AlignmentUtility.CurrentAlignmentName != alignment)
                Host.AddAlignment(Host.ActiveModel, alignment, new DPoint3d(0, band, 0), new DPoint3d(1000, band, 0));
            // The setting and the current alignment both name this alignment before placing, so
            // stations are measured from x = 0 along y = band.
            Settings.Default.userActiveAlignmentName = alignment;
            AlignmentUtility.SetCurrentAlignmentFromName(alignment);
            SignAssembly a = new SignAssembly { Name = name, Structure = "Panel and Post" };
            SignPanel p = new SignPanel { Application = "Conventional", PanelClass = "Regulatory", State = "PROPOSED", Location = "F(1,1)" };
            p.PanelName = "R2-1";
            p.PanelSize = "24\"x30\"";
            a.Panels.Add(p);
            a.Post.State = "PROPOSED"; a.Post.SignType = "Single Post"; a.Post.Option = "Standard"; a.Post.AssemblyName = name;
            a.Post.PayName = "700-1-11"; a.Post.PayItem = "Single Post Sign, F&I Ground Mount, Up to 12 SF";
            TalsaNex.CurAssembly = a;
            // New mode with the placement flag set is the state in which the alignment placement
            // tools run.
            TalsaNex.Mode = "New";
            TalsaNex.IsPlacementCmd = true;
            SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanelsAlignment(), false);
            // The panels go 20 above the band at x, and panel picks in the tests use (x + 1, band
            // + 20).
            Host.SendDataPoint(new DPoint3d(x, band + 20, 0));
            // Any post already drawn under this assembly name is deleted, so the post drawn next
            // is the only one. FindPostFromAssemblyName below then returns it.
            TalsaNex.DeletePostByAssemblyname(name);
            SignsApp.microstation.CommandState.StartPrimitive(new DrawPostAlignment(), false);
            // The post goes 18 above the band. Post picks in the tests use band + 17, just inside
            // it.
            Host.SendDataPoint(new DPoint3d(x, band + 18, 0));
            // The assembly cell's id and the post's id are returned as longs, because the label
            // and connector item types store ids as strings of these numbers.
            return ((long)Common.ElementUtility.FindAssemblyByName(name).Element.ElementId, (long)TalsaNex.FindPostFromAssemblyName(name).ElementId);
        }

        static List<Element> Graphic() => SignsApp.GetActiveDgnModel().GetGraphicElements().ToList();
        /// <summary>
        /// A label belongs to an element only when its Id string equals that element's id exactly.
        /// An id that merely contains it, such as 1239 for 123, does not count.
        /// </summary>
        static List<LabelItemType> Labels(long id) => Graphic().Select(e => new LabelItemType(e)).Where(l => l.IsValid && l.Id == id.ToString()).ToList();
        /// <summary>
        /// Connectors are matched by their source id, which is the assembly's id as a string.
        /// </summary>
        static List<ConnectorItemType> Connectors(long assembly) => TalsaNex.FindConnectorItemTypeInActiveDgnModel().Where(c => c.SourceItemId == assembly.ToString()).ToList();
        static PostItemType Post(long id) => new PostItemType(Common.ElementUtility.FindElementById(id));
        static AssemblyItemType Assembly(long id) => new AssemblyItemType(Common.ElementUtility.FindElementById(id));
        /// <summary>
        /// The panel is the first child of the assembly cell that reads as a valid panel item type.
        /// First throws if there is none.
        /// </summary>
        static long PanelId(long assembly) => (long)Common.ElementUtility.FindElementById(assembly).GetChildren().First(c => new PanelItemType(c).IsValid).ElementId;

        /// <summary>The text lines of a placed element, read back from the drawing.</summary>
        static List<string> Texts(long id) => Texts(SignsApp.microstation.ActiveModelReference.GetElementByID64(id));
        /// <summary>
        /// Text elements give one line, and text nodes give their lines with a 1-based index. A
        /// cell gives, in order, the lines of each sub-element, so nested cells are read too. Any
        /// other element gives nothing.
        /// </summary>
        static List<string> Texts(BI.Element e)
        {
            var lines = new List<string>();
            if (e.IsTextElement()) lines.Add(e.AsTextElement().Text);
            else if (e.IsTextNodeElement()) for (int i = 1; i <= e.AsTextNodeElement().TextLinesCount; i++) lines.Add(e.AsTextNodeElement().get_TextLine(i));
            else if (e.IsCellElement()) { var en = e.AsCellElement().GetSubElements(); while (en.MoveNext()) lines.AddRange(Texts(en.Current)); }
            return lines;
        }

        // btnPanel_Click, then btnPost_Click, then btnPostCount_Click: key-in, tool, pick, place.
        static void LabelPanel(DPoint3d pick, DPoint3d at) { Host.SendKeyin("textstyle active \"SignLabel\""); PlaceLabelPanel.InstallNewInstance(); Host.SendDataPoint(pick); Host.SendDataPoint(at); }
        /// <summary>
        /// Unlike LabelPanel and LabelPostCount, this sends no text style key-in, so the post label
        /// uses whatever style is active at the time.
        /// </summary>
        static void LabelPost(DPoint3d pick, DPoint3d at) { PlaceLabelPost.InstallNewInstance(); Host.SendDataPoint(pick); Host.SendDataPoint(at); }
        static void LabelPostCount(DPoint3d pick, DPoint3d at)
        {
            // The active style is set first, because the post count label is made in the active
            // text style.
            Host.SendKeyin("textstyle active \"SignLabel\"");
            SignsApp.microstation.CommandState.StartLocate(new DrawPostCountLabelLocate());
            Host.SendDataPoint(pick);
            Host.SendDataPoint(at);
        }

        /// <summary>
        /// The panel label holds name, size and state. The post label holds pay item, station and
        /// state, and the post count is 1 EA. A second post count label replaces the first instead
        /// of adding to it.
        /// </summary>
        [Fact]
        public void LabelTabPlacesPanelPostAndPostCountLabelsTiedToTheirElements()
        {
            // Band 1000, with the assembly at x = 100. The post station is therefore 100, which
            // prints as 1+00.00.
            var (assembly, post) = Place("LBLA7", "RdLbl", 100, 1000);
            long panel = PanelId(assembly);
            // The pick at (101, 1020) falls on the panel, and the label goes 20 units above it.
            LabelPanel(new DPoint3d(101, 1020, 0), new DPoint3d(100, 1040, 0));
            LabelPost(new DPoint3d(100, 1017, 0), new DPoint3d(120, 1017, 0));
            // The labelled post picked again, then reset instead of a placement point: the label stays.
            PlaceLabelPost.InstallNewInstance();
            Host.SendDataPoint(new DPoint3d(100, 1017, 0));
            Host.SendReset();
            // Two post count labels in a row at different points, so the assertion below can show
            // that only one remains.
            LabelPostCount(new DPoint3d(101, 1020, 0), new DPoint3d(80, 1020, 0));
            LabelPostCount(new DPoint3d(101, 1020, 0), new DPoint3d(80, 1030, 0));

            LabelItemType panelLabel = Labels(panel).Single();
            Assert.True(panelLabel.IsPanelLabel);
            Assert.Equal(new[] { "R2-1", "24\"x30\"", "PROPOSED" }, Texts((long)panelLabel.Element.ElementId));
            LabelItemType postLabel = Labels(post).Single();
            Assert.True(postLabel.IsPostLabel);
            // The station line has the STA. prefix and the two decimals of the
            // userStationPrecision setting.
            Assert.Equal(new[] { "700-1-11", "STA. 1+00.00", "PROPOSED" }, Texts((long)postLabel.Element.ElementId));
            // The second post count replaces the first.
            LabelItemType count = Labels(assembly).Single(l => l.IsPostCountLabel);
            // Single with the post count filter fails if the second label was added beside the
            // first.
            Assert.Equal(new[] { "1 EA" }, Texts((long)count.Element.ElementId));
        }

        /// <summary>
        /// Each case turns the three panel label options on or off and expects the kept lines
        /// joined with a bar.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, "R2-1|PROPOSED")]
        [InlineData(false, true, false, "24\"x30\"")]
        public void PanelLabelLinesFollowTheOptions(bool name, bool size, bool state, string lines)
        {
            // The band comes from the expected text's length. R2-1|PROPOSED is 13 characters,
            // giving band 2400. 24"x30" is 7 characters, giving band 1800, so the two cases never
            // share a band.
            double band = 1100 + 100 * lines.Length;
            // The assembly and alignment names also carry the length, so each case gets its own
            // alignment.
            var (assembly, _) = Place("OPT" + lines.Length + "A7", "RdOpt" + lines.Length, 100, band);
            // The options are set after placement and before labelling, because the label is built
            // from the settings at the moment it is placed.
            Settings.Default.userLabelPanelName = name; Settings.Default.userLabelPanelSize = size; Settings.Default.userLabelPanelState = state;
            LabelPanel(new DPoint3d(101, band + 20, 0), new DPoint3d(100, band + 40, 0));
            // Only the lines whose option is on appear, in the order name, size, state.
            Assert.Equal(lines, string.Join("|", Texts((long)Labels(PanelId(assembly)).Single().Element.ElementId)));
        }

        /// <summary>
        /// Relabelling a panel deletes only the label whose id equals the panel's id. Clearing
        /// labels deletes the shape tied to a label only when its id equals that label's id.
        /// </summary>
        [Fact]
        public void RelabellingDeletesOnlyTheLabelWithThatExactId()
        {
            var (assembly, post) = Place("IDSA7", "RdIds", 100, 2000);
            long panel = PanelId(assembly);
            // A label whose id only contains the panel's id, found first, must stay.
            CellHeaderElement other = CellHeaderElement.CreateOrphanCellElement(SignsApp.GetActiveDgnModel(), "PanelLabel", new List<Element>());
            other.AddToModel();
            // The panel's id with 9 appended contains the panel's id as a substring but is a
            // different id. Attach takes the id, a flag and the kind PANEL.
            new LabelItemType(other).Attach(panel + "9", "True", "PANEL");
            LabelPanel(new DPoint3d(101, 2020, 0), new DPoint3d(100, 2040, 0));
            // The labelled panel picked again, then reset instead of a placement point: the label stays.
            PlaceLabelPanel.InstallNewInstance();
            Host.SendDataPoint(new DPoint3d(101, 2020, 0));
            Host.SendReset();
            // Single shows that the reset left exactly one label for the panel.
            long label = (long)Labels(panel).Single().Element.ElementId;
            // Placed this time: the new label replaces it.
            LabelPanel(new DPoint3d(101, 2020, 0), new DPoint3d(100, 2050, 0));
            // A new element id shows the old label was deleted and a new one made. Single shows
            // the two did not pile up.
            long placed = (long)Labels(panel).Single().Element.ElementId;
            Assert.NotEqual(label, placed);
            // A shape tied to a label whose id only contains this label's id must stay too.
            ShapeElement shape = new ShapeElement(SignsApp.GetActiveDgnModel(), null, new[] { new DPoint3d(0, 2100, 0), new DPoint3d(1, 2100, 0), new DPoint3d(1, 2101, 0) });
            shape.AddToModel();
            // The shape is tied to the placed label's id with 9 appended, which contains that id
            // but differs from it.
            new ShapeItemType(shape).Attach(placed + "9");
            // This clears the panel's labels. The decoy label and the shape must survive it.
            TalsaNex.DeleteLabelIdsFromDrawing(panel);
            Assert.Empty(Labels(panel));
            // The decoy label is still found under its own id, panel id plus 9.
            Assert.Single(Labels(long.Parse(panel + "9")));
            Assert.NotNull(Common.ElementUtility.FindElementById((long)shape.ElementId));
        }

        /// <summary>
        /// Checks the two toolbox XAML forms both ways: every setting the label tools read is bound
        /// by some control, and every binding path names a real Settings property.
        /// </summary>
        [Fact]
        public void LabelTabControlsAreBoundToEverySettingTheLabelToolsRead()
        {
            // The forms folder is found relative to the standards data folder, one level up under
            // APP/TalsaNex/Forms.
            string forms = Path.Combine(AddInFixture.StandardsData, "..", "APP", "TalsaNex", "Forms");
            var paths = new[] { "ToolboxLabel.xaml", "ToolboxOther.xaml" }
                .SelectMany(f => XDocument.Load(Path.Combine(forms, f)).Descendants().SelectMany(e => e.Attributes()))
                .Select(a => System.Text.RegularExpressions.Regex.Match(a.Value, @"p:Settings.Default\}, Path=(\w+)").Groups[1].Value)
                .Where(p => p.Length > 0).ToList();
            // The settings read by the label and connector tools. The assertion below needs each
            // of them bound in the forms.
            string[] read = { "userLabelTextStyle", "userLabelPanelName", "userLabelPanelSize", "userLabelPanelState", "userLabelPanelOnlyPayItem",
                "userLabelPanelOnlyStation", "userLabelPanelLayer", "userLabelPanelSpacing", "userLabelPanelJustification", "userLabelPostPayItem",
                "userLabelPostStation", "userLabelPostState", "userLabelPostLayer", "userLabelPostSpacing", "userLabelPostJustification",
                "userLabelPostCountLayer", "userConnectorLayer", "userLabelJigLayer" };
            // Except leaves any read setting that no binding uses, so an empty result means all
            // are bound.
            Assert.Empty(read.Except(paths));
            // Reflection on the Settings type catches a binding path that has a typo or names a
            // setting that was removed.
            Assert.All(paths, p => Assert.NotNull(typeof(Settings).GetProperty(p)));
        }
        /// <summary>
        /// Two assemblies share the RdCon alignment, at x = 100 and x = 200. Connecting the first
        /// to the second assembly's post must give the first assembly a connector to both posts,
        /// and Match Scale must redraw both.
        /// </summary>
        [Fact]
        public void ConnectAndMatchScaleGiveAConnectorToEveryPostOfTheAssembly()
        {
            var (assembly, post) = Place("CONA7", "RdCon", 100, 3000);
            // The second Place finds RdCon already current, so it adds no second alignment.
            var (other, second) = Place("CONB7", "RdCon", 200, 3000);
            // btnConnect_Click: pick the assembly, then the other post; the cursor passes over the
            // other assembly first, which the host runs the locate filter on.
            DrawConnector connect = new DrawConnector();
            SignsApp.microstation.CommandState.StartLocate(connect);
            BI.Point3d over = SignsApp.microstation.Point3dFromXYZ(201, 3020, 0);
            bool accepted = false;
            // The filter is called on the other assembly before any click, as the host would when
            // the cursor passes over it. Its result is not asserted; the picks that follow must
            // still work.
            connect.LocateFilter(SignsApp.microstation.ActiveModelReference.GetElementByID64(other), ref over, ref accepted);
            Host.SendDataPoint(new DPoint3d(101, 3020, 0));
            Host.SendDataPoint(new DPoint3d(200, 3017, 0));
            // Target ids are ordered numerically, and the expected order is post then second, so
            // the first post is expected to have the lower id.
            Assert.Equal(new[] { post, second }.Select(i => i.ToString()), Connectors(assembly).Select(c => c.TargetItemId).OrderBy(i => long.Parse(i)));

            // btnMatchScale_Click (DoWorkMatchScale, WPF class): the assembly branch's calls in order.
            Element element = Common.ElementUtility.FindElementById(assembly);
            // A copy of the element as drawn is taken before the transform. ReplaceInModel needs
            // that old state to replace the element.
            Element oldElement = Element.GetFromElementRef(element.GetNativeElementRef());
            ((CellHeaderElement)element).GetTransformOrigin(out DPoint3d origin);
            // The scale factor is the annotation scale divided by the cell's current x scale,
            // applied about the cell's origin. The cell ends at the annotation scale without
            // compounding earlier scales.
            element.ApplyTransform(new TransformInfo(DTransform3d.FromUniformScaleAndFixedPoint(origin, TalsaNex.GetAnnoScale / ((CellHeaderElement)element).Scale.X)));
            element.ReplaceInModel(oldElement);
            List<PostItemType> posts = TalsaNex.FindAllPostsFromAssemblyElement(element);
            // The posts are gathered first, then all connectors with this assembly as source are
            // removed, before one connector per post is drawn again.
            TalsaNex.RemoveConnectorByItemId((long)element.ElementId);
            foreach (PostItemType postItemType in posts)
            {
                BI.Element newAssembly = SignsApp.microstation.ActiveModelReference.GetElementByID64((long)element.ElementId);
                BI.Element shape = SignsApp.microstation.ActiveModelReference.GetElementByID64((long)postItemType.Element.ElementId);
                // Each connector is drawn from the rescaled assembly to a post and given the
                // assembly's graphic group.
                PlacementGuide.DrawConnectorLine(newAssembly.AsCellElement(), shape.AsCellElement(), postItemType.AssemblyName, false, newAssembly.GraphicGroup);
            }
            // Post labels are rebuilt after the connectors, in the branch's order.
            LabelUtility.RecreatePostLabels();
            // Exactly two means the old connectors were removed, not left beside the new ones.
            Assert.Equal(2, Connectors(assembly).Count);
        }

        /// <summary>
        /// DrawConnectorNew joins the first and second picks, and the third and fourth, with no
        /// line between the second and third. Each line stops at the edges of the picked cells.
        /// </summary>
        [Fact]
        public void DrawConnectorNewTrimsToATurnedCellAndStartsANewPairAfterEachLine()
        {
            // Four 2 x 2 cells centred on y = 14900 at x = 101 (turned a quarter about its centre), 111, 121 and 131.
            DgnModel model = SignsApp.GetActiveDgnModel();
            // Each square spans x - 1 to x + 1 and y 14899 to 14901.
            foreach (double x in new[] { 101.0, 111, 121, 131 })
            {
                ShapeElement square = new ShapeElement(model, null, new[] { new DPoint3d(x - 1, 14899, 0), new DPoint3d(x + 1, 14899, 0), new DPoint3d(x + 1, 14901, 0), new DPoint3d(x - 1, 14901, 0) });
                CellHeaderElement cell = CellHeaderElement.CreateOrphanCellElement(model, "Square", new List<Element> { square });
                // Turning a 2 by 2 square a quarter turn about its centre gives the same outline.
                // The first line must still start at its right edge, x = 102.
                if (x == 101) cell.ApplyTransform(new TransformInfo(DTransform3d.FromMatrixAndFixedPoint(DMatrix3d.Rotation(2, Angle.FromRadians(System.Math.PI / 2)), new DPoint3d(x, 14900, 0))));
                cell.AddToModel();
            }
            DrawConnectorNew.InstallNewInstance();
            foreach (double x in new[] { 101.0, 111, 121, 131 })
                Host.SendDataPoint(new DPoint3d(x, 14900, 0));
            // Only lines lying strictly between y 14899 and 14901 are kept, so connector lines
            // from other tests do not count.
            var lines = Graphic().OfType<LineElement>().Select(l => { l.CalcElementRange(out DRange3d r); return r; })
                .Where(r => r.Low.Y > 14899 && r.High.Y < 14901).Select(r => (System.Math.Round(r.Low.X, 6), System.Math.Round(r.High.X, 6)));
            // The expected lines run from 102 (right edge of the cell at 101) to 110 (left edge of
            // the cell at 111), and from 122 to 130. Any line between 111 and 121 would show up
            // here.
            Assert.Equal(new[] { (102.0, 110.0), (122.0, 130.0) }, lines);
        }

        /// <summary>
        /// Picking the post with Remove Association clears only the post's alignment, and the
        /// assembly keeps RdRem.
        /// </summary>
        [Fact]
        public void RemoveAssociationClearsThePostsAlignment()
        {
            var (assembly, post) = Place("REMA7", "RdRem", 100, 4000);
            SignsApp.microstation.CommandState.StartLocate(new RemoveAlignmentName());
            // (100, 4017) falls on the post, which is placed 18 above band 4000.
            Host.SendDataPoint(new DPoint3d(100, 4017, 0));
            Assert.Equal("", Post(post).Alignment);
            Assert.Equal("RdRem", Assembly(assembly).Alignment);
        }

        /// <summary>
        /// The post is placed at x = 150 and then given a wrong station and pay item number, so the
        /// two updates visibly rewrite both.
        /// </summary>
        [Fact]
        public void UpdateStationsAndPayItemsRewriteThePostsFromAlignmentAndSignsXml()
        {
            var (_, post) = Place("UPDA7", "RdUpd", 150, 5000);
            PostItemType item = Post(post);
            // These writes go straight to the post's item type, so the updates below must correct
            // them from the alignment and the definitions.
            item.Station = "9+99";
            item.PayItemNumber = "0";
            UpdatePost.UpdatePostWithStationsInDrawing();
            UpdatePost.UpdatePayItemsInDrawing();
            // x = 150 along an alignment from x = 0 gives 150, which prints as 1+50.00.
            Assert.Equal("1+50.00", Post(post).Station);
            Assert.Equal("700-1-11", Post(post).PayItemNumber);
        }

        /// <summary>
        /// The new alignment starts at x = -50, so the post at x = 100 sits at 150 along it.
        /// </summary>
        [Fact]
        public void ChangeAlignmentMovesTheGroupToTheNewAlignmentAndRewritesOnlyTheStationLine()
        {
            var (assembly, post) = Place("CHGA7", "RdChg", 100, 6000);
            // With an empty pay item number, the first label line reads N/A. The final check then
            // shows that only the station line was rewritten.
            Post(post).PayItemNumber = "";
            LabelPost(new DPoint3d(100, 6017, 0), new DPoint3d(120, 6017, 0));
            Host.AddAlignment(Host.ActiveModel, "RdNew", new DPoint3d(-50, 6100, 0), new DPoint3d(1000, 6100, 0));
            // btnChangeAlignments_Click: pick the alignment, then a component of the assembly.
            ChangeAlignmentTool.InstallNewInstance();
            // The first pick is on RdNew at y = 6100. The second is on the post at (100, 6017).
            // The reset ends the tool.
            Host.SendDataPoint(new DPoint3d(500, 6100, 0));
            Host.SendDataPoint(new DPoint3d(100, 6017, 0));
            Host.SendReset();
            Assert.Equal("RdNew", Assembly(assembly).Alignment);
            Assert.Equal("RdNew", Post(post).Alignment);
            Assert.Equal("1+50.00", Post(post).Station);
            // The first and last lines are as the label had them, and only the station line
            // changed, to STA. 1+50.00.
            Assert.Equal(new[] { "N/A", "STA. 1+50.00", "PROPOSED" }, Texts((long)Labels(post).Single().Element.ElementId));
        }

        /// <summary>
        /// Moving a post with a label must update its station and the station line of its label.
        /// The element events turned on in the constructor do this.
        /// </summary>
        [Fact]
        public void MovingAPostRewritesTheStationLineOfItsCellLabel()
        {
            var (_, post) = Place("MOVA7", "RdMov", 100, 9000);
            LabelPost(new DPoint3d(100, 9017, 0), new DPoint3d(120, 9017, 0));
            Element moved = Common.ElementUtility.FindElementById(post);
            // A translation of 50 along x takes the post from 100 to 150 along RdMov.
            moved.ApplyTransform(new TransformInfo(DTransform3d.FromTranslation(new DVector3d(50, 0, 0))));
            // The element found again by id is the old state that ReplaceInModel replaces.
            // Replacing it is the change the element events react to.
            moved.ReplaceInModel(Common.ElementUtility.FindElementById(post));
            Assert.Equal("1+50.00", Post(post).Station);
            Assert.Contains("STA. 1+50.00", Texts((long)Labels(post).Single().Element.ElementId));
        }

        /// <summary>
        /// The copy takes the name with the -001 suffix, lands 100 units to the right, and gets a
        /// station 100 further along. It also gets its own connector, post label, post count label
        /// and graphic group.
        /// </summary>
        [Fact]
        public void CopyAssemblyPlacesACopyUnderTheNextNameAtTheDataPoint()
        {
            var (assembly, post) = Place("CPYA7", "RdCpy", 100, 7000);
            // The post count and post labels are placed first, so the copy's own labels can be
            // checked.
            LabelPostCount(new DPoint3d(101, 7020, 0), new DPoint3d(80, 7020, 0));
            LabelPost(new DPoint3d(100, 7017, 0), new DPoint3d(120, 7017, 0));
            DPoint3d before = Common.ElementUtility.FindCenterOfElements(Common.ElementUtility.FindAssemblyElementsForElement(Common.ElementUtility.FindElementById(assembly)));
            CopyAssemblyTool.InstallNewInstance();
            Host.SendDataPoint(new DPoint3d(101, 7020, 0));
            // The second point is the centre of the original's elements moved 100 along x, so the
            // whole copy shifts by 100.
            Host.SendDataPoint(new DPoint3d(before.X + 100, before.Y, 0));
            Host.SendReset();
            // CPYA7-001 is the next name after CPYA7.
            AssemblyItemType copy = Common.ElementUtility.FindAssemblyByName("CPYA7-001");
            Assert.True(copy.IsValid);
            Element copyPost = TalsaNex.FindPostFromAssemblyName("CPYA7-001");
            // Example: the original post reads 1+00.00, so the copy's station must read 2+00.00.
            Assert.Equal(Post(post).Station.Replace("1+00", "2+00"), new PostItemType(copyPost).Station);
            Assert.Contains("STA. 2+00.00", Texts((long)Labels((long)copyPost.ElementId).Single().Element.ElementId));
            Assert.Equal(new[] { ((long)copyPost.ElementId).ToString() }, Connectors((long)copy.Element.ElementId).Select(c => c.TargetItemId));
            ((DisplayableElement)copy.Element).CalcElementRange(out DRange3d range);
            ((DisplayableElement)Common.ElementUtility.FindElementById(assembly)).CalcElementRange(out DRange3d original);
            // The copy's range starts exactly 100 units right of the original's.
            Assert.Equal(original.Low.X + 100, range.Low.X, 6);
            // The copy is a group of its own, and its post-count label came with it.
            BI.ModelReference model = SignsApp.microstation.ActiveModelReference;
            // The copy's graphic group differs from the original's, and its post shares the copy's
            // group.
            Assert.NotEqual(model.GetElementByID64(assembly).GraphicGroup, model.GetElementByID64((long)copy.Element.ElementId).GraphicGroup);
            Assert.Equal(model.GetElementByID64((long)copy.Element.ElementId).GraphicGroup, model.GetElementByID64((long)copyPost.ElementId).GraphicGroup);
            Assert.Equal(new[] { "1 EA" }, Texts((long)Labels((long)copy.Element.ElementId).Single(l => l.IsPostCountLabel).Element.ElementId));
        }

        /// <summary>
        /// The assembly's only connector gets an empty source id before the copy, so the copy must
        /// find the post by its assembly name.
        /// </summary>
        [Fact]
        public void CopyAssemblyCopiesAnAssemblyWhosePostHasNoConnector()
        {
            var (assembly, _) = Place("CPNA7", "RdCpn", 100, 7500);
            // A connector of an older drawing, with no source id: the post is found by its assembly name.
            Connectors(assembly).Single().SourceItemId = "";
            CopyAssemblyTool.InstallNewInstance();
            Host.SendDataPoint(new DPoint3d(101, 7520, 0));
            Host.SendDataPoint(new DPoint3d(300, 7520, 0));
            Host.SendReset();
            // The null-conditional gives a nullable bool, and Assert.True fails on null as well as
            // on false.
            Assert.True(Common.ElementUtility.FindAssemblyByName("CPNA7-001")?.IsValid);
        }

        /// <summary>
        /// With the post count locate running, the filter is called on the assembly and on the
        /// post, as when the cursor passes over them. Each must be accepted and the existing post
        /// count label left in place.
        /// </summary>
        [Fact]
        public void PassingOverThePanelOrPostInThePostCountLocateKeepsItsLabel()
        {
            var (assembly, post) = Place("HOVA7", "RdHov", 100, 10000);
            LabelPostCount(new DPoint3d(101, 10020, 0), new DPoint3d(80, 10020, 0));
            // This is the element id of the one post count label before the filter is called.
            long label = (long)Labels(assembly).Single(l => l.IsPostCountLabel).Element.ElementId;
            // The host runs the locate filter as the cursor passes over an element, before any click.
            DrawPostCountLabelLocate locate = new DrawPostCountLabelLocate();
            SignsApp.microstation.CommandState.StartLocate(locate);
            foreach (long id in new[] { assembly, post })
            {
                BI.Point3d at = SignsApp.microstation.Point3dFromXYZ(100, 10018, 0);
                bool accepted = false;
                // Only the filter is called and no click is sent. A label deleted here would be
                // lost without the user ever choosing a point.
                locate.LocateFilter(SignsApp.microstation.ActiveModelReference.GetElementByID64(id), ref at, ref accepted);
                Assert.True(accepted);
            }
            // The same single post count label id must remain, neither removed nor replaced.
            Assert.Equal(new[] { label }, Labels(assembly).Where(l => l.IsPostCountLabel).Select(l => (long)l.Element.ElementId));
        }

        /// <summary>
        /// This does the same for the post label and panel label locates. Each is labelled once,
        /// then passed over, then picked and reset. The two labels must stay the same throughout.
        /// </summary>
        [Fact]
        public void PassingOverThePostOrPanelInTheLabelLocatesKeepsTheirLabels()
        {
            var (assembly, post) = Place("HOVB7", "RdHvb", 100, 10500);
            // Each locate is paired with the id its filter is called on, and with the point that
            // picks that element.
            var locates = new (BI.ILocateCommandEvents locate, long id, DPoint3d pick)[]
                { (new DrawPostLabelLocate(), post, new DPoint3d(100, 10517, 0)), (new DrawPanelLabelLocate(), assembly, new DPoint3d(101, 10520, 0)) };
            // Each labelled through its own locate: a pick, then the placement point.
            foreach (var (locate, _, pick) in locates)
            {
                SignsApp.microstation.CommandState.StartLocate(locate);
                Host.SendDataPoint(pick);
                Host.SendDataPoint(new DPoint3d(pick.X + 20, pick.Y + 20, 0));
            }
            // This gathers the label ids of the post, the assembly and the panel, so a label made
            // for any of them is counted.
            List<long> LabelIds() => new[] { post, assembly, PanelId(assembly) }.SelectMany(i => Labels(i)).Select(l => (long)l.Element.ElementId).ToList();
            List<long> labels = LabelIds();
            // One post label and one panel label.
            Assert.Equal(2, labels.Count);
            // The host runs the locate filter as the cursor passes over an element, before any click.
            foreach (var (locate, id, pick) in locates)
            {
                SignsApp.microstation.CommandState.StartLocate(locate);
                BI.Point3d at = SignsApp.microstation.Point3dFromXYZ(pick.X, pick.Y, 0);
                bool accepted = false;
                locate.LocateFilter(SignsApp.microstation.ActiveModelReference.GetElementByID64(id), ref at, ref accepted);
                Assert.True(accepted);
            }
            // The same ids in the same order show that the filter calls deleted and made nothing.
            Assert.Equal(labels, LabelIds());
            // A pick, then a reset instead of the placement point: the labels stay.
            foreach (var (locate, _, pick) in locates)
            {
                SignsApp.microstation.CommandState.StartLocate(locate);
                Host.SendDataPoint(pick);
                Host.SendReset();
            }
            // A reset after a pick must not delete the label before a new one is placed.
            Assert.Equal(labels, LabelIds());
        }

        /// <summary>
        /// A connector and a panel label with empty ids are added. The post count, post label and
        /// copy tools must work past them.
        /// </summary>
        [Fact]
        public void AConnectorOrLabelWithAnEmptyIdDoesNotStopTheLabelTools()
        {
            var (assembly, post) = Place("EMPA7", "RdEmp", 100, 11000);
            LineElement connector = new LineElement(SignsApp.GetActiveDgnModel(), null, new DSegment3d(new DPoint3d(300, 11000, 0), new DPoint3d(301, 11000, 0)));
            connector.AddToModel();
            // Source, target and assembly name are all empty.
            new ConnectorItemType(connector).Attach("", "", "");
            CellHeaderElement label = CellHeaderElement.CreateOrphanCellElement(SignsApp.GetActiveDgnModel(), "PanelLabel", new List<Element>());
            label.AddToModel();
            // The empty id cannot match any real element, so a search by id must pass over it.
            new LabelItemType(label).Attach("", "True", "PANEL");
            // Post count, picking the post.
            LabelPostCount(new DPoint3d(100, 11017, 0), new DPoint3d(80, 11020, 0));
            // The post count label is made by picking the post at (100, 11017), not the panel.
            Assert.Equal(new[] { "1 EA" }, Texts((long)Labels(assembly).Single(l => l.IsPostCountLabel).Element.ElementId));
            // The post label locate.
            SignsApp.microstation.CommandState.StartLocate(new DrawPostLabelLocate());
            Host.SendDataPoint(new DPoint3d(100, 11017, 0));
            Host.SendDataPoint(new DPoint3d(120, 11017, 0));
            // Only one label is tied to the post.
            Assert.Single(Labels(post));
            // Copy Assembly's pick of either finds no assembly.
            Assert.Empty(Common.ElementUtility.FindAssemblyElementsForElement(connector));
            Assert.Empty(Common.ElementUtility.FindAssemblyElementsForElement(label));
            // Both are deleted so later tests in the collection do not meet them.
            connector.DeleteFromModel();
            label.DeleteFromModel();
        }

        /// <summary>
        /// Labels must still be made with their usual lines when userLabelTextStyle names a style
        /// the file does not have.
        /// </summary>
        [Fact]
        public void PanelAndPostLabelsAreMadeWhenTheLabelTextStyleIsMissing()
        {
            var (assembly, post) = Place("STYA7", "RdSty", 100, 12000);
            LabelPost(new DPoint3d(100, 12017, 0), new DPoint3d(120, 12017, 0));
            // This is changed after the post label is made, so the rebuild below is the post
            // label's test under the missing style.
            Settings.Default.userLabelTextStyle = "NoSuchStyle";
            LabelPanel(new DPoint3d(101, 12020, 0), new DPoint3d(100, 12040, 0));
            // LabelPanel still makes SignLabel active by key-in. Only the setting names the
            // missing style.
            Assert.Equal(new[] { "R2-1", "24\"x30\"", "PROPOSED" }, Texts((long)Labels(PanelId(assembly)).Single().Element.ElementId));
            // Match Scale's rebuild of the post labels deletes each one and makes it again.
            LabelUtility.RecreatePostLabels();
            // RecreatePostLabels deletes the post label and makes it again under the missing
            // style, and the lines must be unchanged.
            Assert.Equal(new[] { "700-1-11", "STA. 1+00.00", "PROPOSED" }, Texts((long)Labels(post).Single().Element.ElementId));
        }

        /// <summary>
        /// For text justifications 0, 6 and 12, the oval drawn around a one-line panel label must
        /// have two straight sides at least as long as the text. Its ends must bulge past those
        /// sides.
        /// </summary>
        [Theory]
        [InlineData(0u)]
        [InlineData(6u)]
        [InlineData(12u)]
        public void APanelLabelsOvalSpansItsTextWithEndsBulgingOutward(uint justification)
        {
            // The bands are 13000, 13600 and 14200, one for each case.
            double band = 13000 + 100 * justification;
            var (assembly, _) = Place("OVL" + justification + "A7", "RdOvl" + justification, 100, band);
            Settings.Default.userAddLabelShapes = true;
            foreach (string option in new[] { "PanelSize", "PanelState", "PanelOnlyPayItem", "PanelOnlyStation" })
                Settings.Default["userLabel" + option] = false;
            // SignLabelJ carries the case's justification. Only the name option is left on, so the
            // label is a single line.
            Host.AddTextStyle(Host.ActiveFile, "SignLabelJ", 1.0).SetProperty(TextStyleProperty.Justification, justification);
            // Default is created with justification 2 and made active in finally, so later tests
            // do not run with SignLabelJ active.
            Host.AddTextStyle(Host.ActiveFile, "Default", 1.0).SetProperty(TextStyleProperty.Justification, 2u);
            try
            {
                SignsApp.microstation.CadInputQueue.SendKeyin("textstyle active \"SignLabelJ\"");
                SignsApp.microstation.CommandState.StartLocate(new DrawPanelLabelLocate());
                Host.SendDataPoint(new DPoint3d(101, band + 20, 0));
                Host.SendDataPoint(new DPoint3d(100, band + 40, 0));
            }
            finally
            {
                // This runs even when placement throws.
                SignsApp.microstation.CadInputQueue.SendKeyin("textstyle active \"Default\"");
            }
            BI.ModelReference model = SignsApp.microstation.ActiveModelReference;
            // The label may be tied to the assembly or to the panel. Concat with Single accepts
            // either, but only one.
            long text = (long)Labels(assembly).Concat(Labels(PanelId(assembly))).Single().Element.ElementId;
            BI.Range3d t = model.GetElementByID64(text).Range;
            // The oval is the ORDSIGNSOVL cell that shares the label's graphic group.
            BI.Element oval = Graphic().Where(e => e is CellHeaderElement c && c.CellName == "ORDSIGNSOVL").Select(e => model.GetElementByID64((long)e.ElementId)).Single(e => e.GraphicGroup == model.GetElementByID64(text).GraphicGroup);
            BI.ElementEnumerator parts = oval.AsCellElement().GetSubElements();
            var sides = new List<BI.Range3d>();
            while (parts.MoveNext()) if (parts.Current.IsLineElement()) sides.Add(parts.Current.Range);
            // The oval's lines are collected from its sub-elements, and there must be exactly two.
            Assert.Equal(2, sides.Count);
            // Each side spans the text's whole x range.
            Assert.All(sides, r => Assert.True(r.Low.X <= t.Low.X && r.High.X >= t.High.X));
            // The oval's range passes the first side's ends by more than 1e-6 on both sides, so
            // the ends bulge outward.
            Assert.True(oval.Range.Low.X < sides[0].Low.X - 1e-6 && oval.Range.High.X > sides[0].High.X + 1e-6);
        }

        /// <summary>
        /// Sets up one case for each issue kind Clean Up reports: same-sign labels, orphaned
        /// labels, missing alignment and duplicate assemblies. It then checks the lists, focusing,
        /// removal, and focusing in a file with other units.
        /// </summary>
        [Fact]
        public void CleanUpFindsEachIssueKindAndRemovesAndFocusesIt()
        {
            var (assembly, post) = Place("CLNA7", "RdCln", 100, 8000);
            long panel = PanelId(assembly);
            LabelPanel(new DPoint3d(101, 8020, 0), new DPoint3d(100, 8040, 0));
            // A second label of the same panel, and a label whose element is gone.
            var added = new List<CellHeaderElement>();
            // One extra label for the panel, which makes two labels for the same panel. One label
            // for an id no element has. One label with an empty id.
            foreach (string id in new[] { panel.ToString(), "987654321", "" })
            {
                CellHeaderElement label = CellHeaderElement.CreateOrphanCellElement(SignsApp.GetActiveDgnModel(), "PanelLabel", new List<Element>());
                label.AddToModel();
                new LabelItemType(label).Attach(id, "True", "PANEL");
                added.Add(label);
            }
            // The label attached to 987654321 is the orphan.
            ElementId orphan = added[1].ElementId;
            // The post names an alignment that does not exist.
            Post(post).Alignment = "Gone";
            // A second assembly under the same name, with no alignment (absolute rotation, or Remove Association).
            var (second, secondPost) = Place("CLNB7", "RdCln", 200, 8000);
            // The second assembly takes the first one's name and has no alignment. Its post has no
            // alignment either.
            Assembly(second).Name = "CLNA7";
            Assembly(second).Alignment = "";
            Post(secondPost).Alignment = "";

            CleanUp cleanUp = new CleanUp();
            List<long> panelLabels = Labels(panel).Select(l => (long)l.Element.ElementId).ToList();
            Assert.Equal(2, panelLabels.Count);
            // The results are filtered to this test's panel labels, because other tests' elements
            // are in the same drawing.
            Assert.Equal(panelLabels, cleanUp.GetSameSignLabels().Select(i => (long)i).Where(panelLabels.Contains).OrderBy(i => i));
            Assert.Contains(orphan, cleanUp.GetOrphanedLabels());
            // Only the post whose alignment names a missing alignment is listed. An empty
            // alignment, as on the second assembly and its post, is not treated as missing.
            Assert.Equal(new[] { post }, cleanUp.GetAssembliesWithMissingAlignment().Select(i => (long)i).Where(i => i == post || i == assembly || i == second || i == secondPost));
            // Both assemblies named CLNA7 are reported, in id order.
            Assert.Equal(new[] { assembly, second }, cleanUp.GetDuplicateAssemblies().Select(i => (long)i).Where(i => i == assembly || i == second));

            // A Missing Alignment row double-clicked: the post is highlighted and centred in the zoom view.
            Settings.Default.userZoomView = "2";
            // Zoom view 2 is set just before, so FocusElement centres view 2 on the post.
            cleanUp.FocusElement(new ElementId(ref post));
            Assert.Contains(post, Host.Highlighted);
            ((DisplayableElement)Common.ElementUtility.FindElementById(post)).GetSnapOrigin(out DPoint3d origin);
            // The snap origin is in master units, and the view is in units of resolution, so it is
            // converted with ToUor before comparing.
            DPoint3d uor = PlacementGuide.ToUor(origin);
            ViewInformation view = SignsApp.GetActiveDgnFile().GetViewGroups().GetActiveViewInformation(2);
            // The view's centre is its origin plus half its delta.
            Assert.Equal(uor.X, view.Origin.X + view.Delta.X / 2, 6);
            Assert.Equal(uor.Y, view.Origin.Y + view.Delta.Y / 2, 6);

            // After removal the orphan is no longer listed.
            cleanUp.RemoveLabel(orphan);
            Assert.DoesNotContain(orphan, cleanUp.GetOrphanedLabels());
            // The label with the empty id is removed too.
            cleanUp.RemoveLabel(added[2].ElementId);

            // A row of a design file opened since, with 10 units of resolution per master unit and its own global origin.
            DgnFile master = Host.ActiveFile;
            DgnModel masterModel = Host.ActiveModel;
            try
            {
                // The current file and model are saved above and restored in finally.
                Host.OpenDesignFile("CleanUnits7.dgn");
                // There are 10 units of resolution per master unit, and the global origin is at
                // (1000, 2000).
                Host.SetUnits(Host.ActiveModel, 10, new DPoint3d(1000, 2000, 0));
                var line = new LineElement(Host.ActiveModel, null, new DSegment3d(new DPoint3d(30, 40, 0), new DPoint3d(50, 40, 0)));
                CellHeaderElement cell = CellHeaderElement.CreateOrphanCellElement(Host.ActiveModel, "Sign", new List<Element> { line });
                cell.AddToModel();
                long id = (long)cell.ElementId;
                cleanUp.FocusElement(new ElementId(ref id));
                view = SignsApp.GetActiveDgnFile().GetViewGroups().GetActiveViewInformation(2);
                // The line runs from (30,40) to (50,40), so its centre is (40,40). In units of
                // resolution that is 40 × 10 + 1000 = 1400 for x and 40 × 10 + 2000 = 2400 for y.
                Assert.Equal(1400, view.Origin.X + view.Delta.X / 2, 6);
                Assert.Equal(2400, view.Origin.Y + view.Delta.Y / 2, 6);
            }
            finally { Host.ActiveFile = master; Host.ActiveModel = masterModel; }
        }
    }
}
