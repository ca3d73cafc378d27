using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
using BraviLia.Properties;
using Xunit;

namespace BraviLia.Tests
{
    /// <summary>
    /// The Tools tab's "move reference attachment": the master's post is stationed on an alignment
    /// that lives in a referenced model; the tool moves that reference.
    /// </summary>
    [Collection("AddIn")]
    public class MoveReferenceAttachmentTests
    {
        public MoveReferenceAttachmentTests()
        {
            foreach (string level in new[] { "Sign_Post_Proposed", "Sign_Panel_Proposed", "Sign_Panel_Regulatory", "Sign_Label", "Sign_Connector" })
                Host.AddLevel(Host.ActiveFile, level);
            SignsItemTypeLibrary.Create();
            Settings.Default.userStationPrecision = "0.00";
        }

        /// <summary>The model of a new design file; the master stays active.</summary>
        static DgnModel NewModel(string file)
        {
            DgnFile masterFile = Host.ActiveFile;
            DgnModel master = Host.ActiveModel;
            try { Host.OpenDesignFile(file); return Host.ActiveModel; }
            finally { Host.ActiveFile = masterFile; Host.ActiveModel = master; }
        }

        /// <summary>The Assembly tab's steps: an R2-1 assembly placed at x along the alignment, then its post.</summary>
        static long PlacePost(string name, string alignment, double x, double band)
        {
            Settings.Default.userActiveAlignmentName = alignment;
            Assert.True(AlignmentUtility.SetCurrentAlignmentFromName(alignment));
            SignAssembly a = new SignAssembly { Name = name, Structure = "Panel and Post" };
            SignPanel p = new SignPanel { Application = "Conventional", PanelClass = "Regulatory" };
            p.PanelName = "R2-1";
            p.PanelSize = "24\"x30\"";
            p.State = "PROPOSED";
            p.Location = "F(0,0)";
            new FieldSetters().SetFields(p);
            a.Panels.Add(p);
            a.Post.State = "PROPOSED"; a.Post.SignType = "Single Post"; a.Post.Option = "Standard"; a.Post.AssemblyName = name; a.Post.BlockName = "SignPost_Single";
            TalsaNex.CurAssembly = a;
            TalsaNex.Mode = "New";
            TalsaNex.IsPlacementCmd = true;
            SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanelsAlignment(), false);
            Host.SendDataPoint(new DPoint3d(x, band + 20, 0));
            TalsaNex.DeletePostByAssemblyname(name);
            SignsApp.microstation.CommandState.StartPrimitive(new DrawPostAlignment(), false);
            Host.SendDataPoint(new DPoint3d(x, band + 18, 0));
            return (long)TalsaNex.FindPostFromAssemblyName(name).ElementId;
        }

        static PostItemType Post(long id) => new PostItemType(Common.ElementUtility.FindElementById(id));

        [Fact]
        public void MovingTheReferenceShiftsItsElementsAndRestationsThePostsOnItsAlignment()
        {
            const double band = 9000;
            DgnModel model = NewModel("MoveRef9.dgn");
            Host.AddAlignment(model, "RdMovRef9", new DPoint3d(0, band, 0), new DPoint3d(1000, band, 0));
            Host.AttachReference(Host.ActiveModel, model, "MovRef9");
            long post = PlacePost("MOVA9", "RdMovRef9", 100, band);
            Assert.Equal("1+00.00", Post(post).Station);
            // Ids are numbered per file: the referenced element the user picks has the post's id.
            Element pick;
            do { pick = new LineElement(model, null, new DSegment3d(new DPoint3d(490, band, 0), new DPoint3d(510, band, 0))); pick.AddToModel(); }
            while (pick.ElementId < post);

            // btnMoveReferenceAttachment_Click: pick a referenced element, then move it twice.
            MoveReferenceAttachmentTool.InstallNewInstance();
            Host.SendDataPoint(new DPoint3d(500, band, 0));
            Host.SendDataPoint(new DPoint3d(530, band, 0));
            Host.SendDataPoint(new DPoint3d(550, band, 0));
            Host.SendReset();

            var attachment = SignsApp.microstation.ActiveModelReference.Attachments.Single(a => a.LogicalName == "MovRef9");
            Assert.Equal(50, attachment.GetReferenceToMasterTransform().TranslationX, 6);
            // The id a connector stores for an element of the reference: file, model, the attachment's logical name, id.
            string id = Common.ElementUtility.GetElementInstanceId(attachment.GetElementByID64((long)pick.ElementId));
            Element seen = Common.ElementUtility.FindElementByInstanceId(id);
            ((DisplayableElement)seen).CalcElementRange(out DRange3d range);
            Assert.Equal(540, range.Low.X, 6);
            Assert.Equal("0+50.00", Post(post).Station);
            // Once the element is gone from the reference, its id finds nothing.
            pick.DeleteFromModel();
            Assert.Null(Common.ElementUtility.FindElementByInstanceId(id));
        }
    }
}
