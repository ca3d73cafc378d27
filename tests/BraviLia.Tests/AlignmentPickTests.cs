using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
using BraviLia.Properties;
using Xunit;

namespace BraviLia.Tests
{
    /// <summary>
    /// The Assembly Creation tab's "choose the alignment" job in its pick and refresh forms: the
    /// pick run as ImageAlignment_MouseDown runs it on the host stand-in; the refresh (which fills
    /// the WPF combo) followed to what the names it lists resolve to.
    /// </summary>
    [Collection("AddIn")]
    public class AlignmentPickTests
    {
        static int lane;
        static DgnModel reference;
        readonly double y0;

        public AlignmentPickTests()
        {
            // Each test picks along its own line, far from the other tests' elements.
            y0 = 20000 + 100 * ++lane;
        }

        Element AddAlignment(DgnModel model, string name, string feature = "Alignment\\Centerline") =>
            Host.AddAlignment(model, name, feature, new DPoint3d(20000, y0, 0), new DPoint3d(21000, y0, 0));

        /// <summary>A second design file attached to the drawing (once), as a user attaches the road design.</summary>
        static DgnModel Reference()
        {
            if (reference != null) return reference;
            DgnFile active = Host.ActiveFile;
            DgnModel activeModel = Host.ActiveModel;
            Host.OpenDesignFile("Road.dgn");
            reference = Host.ActiveModel;
            Host.ActiveFile = active;
            Host.ActiveModel = activeModel;
            Host.AttachReference(activeModel, reference, "Road");
            return reference;
        }

        /// <summary>
        /// ImageAlignment_MouseDown: the tool it installs, given a data point at x on this test's
        /// line; returns what the callback received.
        /// </summary>
        Alignment Pick(double x, bool reset = false)
        {
            Alignment received = null;
            int calls = 0;
            SelectAlignment.InstallNewInstance(a => { received = a; calls++; });
            if (reset) Host.SendReset();
            else Host.SendDataPoint(new DPoint3d(x, y0, 0));
            Assert.True(calls <= 1);
            return received;
        }

        /// <summary>
        /// OnAlignmentSelected selects the picked name in the combo; its SelectedValue binding writes
        /// the setting, and Alignment_SelectionChanged sets the current alignment from the setting.
        /// </summary>
        static void Select(string listedName)
        {
            Settings.Default.userActiveAlignmentName = listedName;
            AlignmentUtility.SetCurrentAlignmentFromName(Settings.Default.userActiveAlignmentName);
        }

        // ---- jobs

        [Fact]
        public void PickingAnAlignmentInTheDrawingSetsItForPlacement()
        {
            string name = "PK-" + lane + "-";
            Element drawn = AddAlignment(Host.ActiveModel, name);
            TalsaNex.CurrentAlignmentElementId = 0;

            Alignment picked = Pick(20500);
            Assert.Equal(name, picked?.Name);
            Assert.Null(Host.ActiveTool);

            Select(picked.Name);
            Assert.Equal(name, AlignmentUtility.CurrentAlignmentName);
            Assert.Equal((long)drawn.ElementId, TalsaNex.CurrentAlignmentElementId);
        }

        [Fact]
        public void AnAlignmentAddedToAReferenceIsChosenByTheNameTheRefreshedListGives()
        {
            // SetAlignmentNames lists a reference's alignment under its plain name; the choice is
            // then resolved through the attachments, and the stored name is the qualified one.
            string name = "RF-" + lane + "-";
            Element drawn = AddAlignment(Reference(), name);

            Select(name);
            Assert.Equal("Road.dgn:Default::" + name, AlignmentUtility.CurrentAlignmentName);
            Assert.Equal((long)drawn.ElementId, TalsaNex.CurrentAlignmentElementId);
        }

        // ---- rules the pick rests on

        /// <summary>
        /// The pick passes on any alignment element at the point, in the drawing or in a reference;
        /// only baseline and centerline features count as valid (and are listed in the combo).
        /// </summary>
        [Theory]
        [InlineData("Alignment\\Centerline", false, true)]
        [InlineData("ALIGNMENT\\BASELINE", true, true)]
        [InlineData("Alignment\\Geometry", false, false)]
        public void PickPassesTheAlignmentAtThePoint(string feature, bool inReference, bool valid)
        {
            string name = "PA-" + lane + "-";
            AddAlignment(inReference ? Reference() : Host.ActiveModel, name, feature);

            Alignment picked = Pick(20300);
            Assert.Equal(name, picked?.Name);
            Assert.Equal(valid, AlignmentUtility.ValidAlignment(picked));
        }

        /// <summary>
        /// A data point on another element or on nothing is refused and the tool waits for
        /// another; Reset ends the tool. None of them calls back.
        /// </summary>
        [Theory]
        [InlineData("line")]
        [InlineData("nothing")]
        [InlineData("reset")]
        public void PickWithoutAnAlignmentCallsNothingBack(string what)
        {
            if (what == "line")
                new LineElement(Host.ActiveModel, null, new DSegment3d(new DPoint3d(20000, y0, 0), new DPoint3d(21000, y0, 0))).AddToModel();
            int before = Host.Messages.Count;

            Assert.Null(Pick(20400, reset: what == "reset"));
            Assert.Equal(what != "reset", Host.ActiveTool is SelectAlignment);
            Assert.Equal(what == "line", Host.Messages.Skip(before).Any(m => m.Contains("This is not an alignment element.")));
            Host.SendReset();
        }
    }
}
