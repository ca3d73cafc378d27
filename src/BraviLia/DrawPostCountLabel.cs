/*
 * A primitive command that places a text label reading "N EA", where N counts connectors whose
 * source is the panel ID held in TalsaNex.PanelLabelId. Start computes the count, graphic group
 * and panel centroid once and starts dynamics. Each dynamics frame draws the label at the cursor
 * plus a jig line from the centroid. A data point draws in normal mode, which adds the label to
 * the model, tags it with the label item type and joins the panel's graphic group.
 */
using System;
using Bentley.Interop.MicroStationDGN;

namespace BraviLia
{
    public class DrawPostCountLabel : IPrimitiveCommandEvents
    {
        /// <summary>
        /// Read live from TalsaNex on each access, so it must be set before Start runs.
        /// </summary>
        private long SourceItemId { get { return TalsaNex.PanelLabelId; } }
        private Point3d StartPoint { get; set; }
        private int NumberOfPosts { get; set; }
        private int GraphicGroup { get; set; }

        public void Keyin(string Keyin)
        {
            // Empty function with required code to make C# compatible with events
        }

        public void DataPoint(ref Point3d point, View view)
        {
            // Draws the label at the data point
            Draw(point, view, MsdDrawingMode.msdDrawingModeNormal);
        }

        public void Reset()
        {
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Cleanup()
        {
            // Fires when the command ends
        }

        public void Dynamics(ref Point3d point, View view, MsdDrawingMode drawMode)
        {
            // Draws the dynamics as the element is being moved
            Draw(point, view, drawMode);
        }

        /// <summary>
        /// A fresh text node is built on every call, so dynamics frames never reuse a model
        /// element.
        /// </summary>
        public void Draw(Point3d point, View view, MsdDrawingMode drawMode)
        {
            // Determines how the element will be placed in the model
            TextNodeElement element = GetTextNodeElement();
            Transform3d viewRotation = Transforms.ViewRotation(view);
            // The node is created at the origin, so it is rotated to the view first and only then
            // moved to the point; reversing the order would swing the moved label around the
            // origin.
            element.Transform(ref viewRotation);
            Transform3d toLocateTransformation = SignsApp.microstation.Transform3dFromPoint3d(ref point);
            element.Transform(ref toLocateTransformation);
            element.Redraw(drawMode);
            if (drawMode == MsdDrawingMode.msdDrawingModeNormal)
            {
                // Only normal mode persists: the label is added, tagged with the panel ID as text,
                // the pay item setting and "POSTCOUNT", then given the graphic group and
                // rewritten.
                SignsApp.microstation.ActiveModelReference.AddElement((Element)element);
                SignsItemTypeLibrary.AttachLabelItemType(element, SourceItemId.ToString(),
                    Properties.Settings.Default.userLabelPostPayItem.ToString(),
                    "POSTCOUNT");
                element.GraphicGroup = GraphicGroup;
                element.Rewrite();
            }
            else
            {
                LineElement jigLine =
                    PlacementGuide.GetJigLine(SignsApp.microstation, StartPoint, point);
                // Redrawing the line is required for the line to appear
                jigLine.Redraw(drawMode);
            }
        }

        // ReSharper disable once InconsistentNaming
        private int GetNumberOfPosts()
        {
            int numberOfPosts = 0;
            foreach (ConnectorItemType connectorItemType in TalsaNex.FindConnectorItemTypeInActiveDgnModel())
            {
                // Empty source IDs are skipped before Convert.ToInt64, which would fail on them;
                // three connectors whose source equals the panel ID give "3 EA".
                if (!string.IsNullOrEmpty(connectorItemType.SourceItemId) &&
                    Convert.ToInt64(connectorItemType.SourceItemId) == SourceItemId)
                {
                    numberOfPosts += 1;
                }
            }
            return numberOfPosts;
        }

        private int GetGraphicGroup()
        {
            return (int)Common.ElementUtility.GetGraphicGroupNumber(SourceItemId);
        }

        private Point3d GetStartPoint()
        {
            return Common.ElementUtility.GetCentroid(SourceItemId);
        }

        public void Start()
        {
            // Will fire when the command starts
            NumberOfPosts = GetNumberOfPosts();
            // Count, group and start point are taken once here and stay fixed while the label
            // moves.
            GraphicGroup = GetGraphicGroup();
            StartPoint = GetStartPoint();
            SignsApp.microstation.ShowCommand("Place Label");
            SignsApp.microstation.ShowPrompt("Select Point");
            SignsApp.microstation.CommandState.StartDynamics();
        }

        public TextNodeElement GetTextNodeElement()
        {
            // This changes the active text style: a spacing setting of 2 at an annotation scale of
            // 40 gives 0.05.
            SignsApp.microstation.ActiveSettings.TextStyle.NodeLineSpacing = Properties.Settings.Default.userLabelPostSpacing / TalsaNex.GetAnnoScale;
            TextNodeElement postCountLabel = SignsApp.microstation.CreateTextNodeElement1(null,
                SignsApp.microstation.Point3dZero(), SignsApp.microstation.Matrix3dIdentity());
            postCountLabel.AddTextLine(string.Format("{0} EA", NumberOfPosts));
            Common.ElementUtility.SetSymbologyByLevel((Element)postCountLabel, Properties.Settings.Default.userLabelPostCountLayer);
            return postCountLabel;
        }
    }
}
