/*
 * Provides MicroStation commands that place sign posts, sign panel assemblies and their text
 * labels. Each primitive command passes every cursor move to a drawing routine in the view's
 * transient drawing mode, and passes the click in Normal mode. Each locate command picks a post,
 * an assembly cell or an alignment, copies what the label or placement needs into static TalsaNex
 * fields, and then starts the primitive that reads those fields. The locate's Start clears those
 * fields, Accept fills them, and only then does the primitive start. After a panel label is
 * placed, the panel locate restarts so another panel can be labelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Common;
using BraviLia.CM.Helpers;
using BraviLia.Properties;
using Bentley.DgnPlatformNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK.Edit;
using View = Bentley.Interop.MicroStationDGN.View;

namespace BraviLia
{

    /// <summary>
    /// The click draws through the same PlacementGuide routine that the cursor preview uses, but in
    /// Normal mode. It then returns to the default command, so each run places one post.
    /// </summary>
    public class DrawSignPost : IPrimitiveCommandEvents
    {
        public void Keyin(string Keyin)
        {
        }

        public void DataPoint(ref Point3d Point, View View)
        {
            PlacementGuide.DrawSignPosts(ref Point, View, MsdDrawingMode.Normal, SignsApp.microstation);
            // Marks placement as finished in the shared TalsaNex flag before control leaves this
            // command.
            TalsaNex.IsPlacementCmd = false;
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Reset()
        {
            // A reset leaves without drawing anything in Normal mode.
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Cleanup()
        {
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
            PlacementGuide.DrawSignPosts(ref Point, View, DrawMode, SignsApp.microstation);
        }

        public void Start()
        {
            SignsApp.microstation.ShowCommand("Place Post");
            SignsApp.microstation.ShowPrompt("Select Point");
            // Starting dynamics makes MicroStation call Dynamics on each cursor move until a data
            // point or a reset arrives.
            SignsApp.microstation.CommandState.StartDynamics();
        }
    }

    /// <summary>
    /// Works like DrawSignPost but places a panel assembly. It also clears the shared placement
    /// flag on reset and on cleanup, not only after a click.
    /// </summary>
    public class DrawSignPanels : IPrimitiveCommandEvents
    {
        public void Keyin(string Keyin)
        {
        }

        public void DataPoint(ref Point3d Point, View View)
        {
            PlacementGuide.DrawSignPanel(ref Point, View, MsdDrawingMode.Normal, SignsApp.microstation);
            TalsaNex.IsPlacementCmd = false;
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Reset()
        {
            TalsaNex.IsPlacementCmd = false;
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Cleanup()
        {
            // Cleanup also clears the flag, so the flag is reset however the command ends,
            // including when another command replaces it.
            TalsaNex.IsPlacementCmd = false;
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
            PlacementGuide.DrawSignPanel(ref Point, View, DrawMode, SignsApp.microstation);
        }

        public void Start()
        {

            BuildSignCells signCell = new BuildSignCells();
            // The assembly cell is built once from TalsaNex.CurAssembly and stored in
            // PlacementGuide.AssemblyCell before dynamics start. CurAssembly must therefore be set
            // before this command is started.
            PlacementGuide.AssemblyCell = signCell.BuildAssemblyCell(TalsaNex.CurAssembly);
            SignsApp.microstation.ShowCommand("Place Assembly");
            SignsApp.microstation.ShowPrompt("Select Point");
            SignsApp.microstation.CommandState.StartDynamics();
        }
    }

    /// <summary>
    /// Same flow as DrawSignPanels, but draws through PlacementGuide.DrawSignPanelArray and
    /// switches snap lock off when it starts.
    /// </summary>
    public class DrawSignPanelsAlignment : IPrimitiveCommandEvents
    {
        public void Keyin(string Keyin)
        {
        }

        public void DataPoint(ref Point3d Point, View View)
        {
            PlacementGuide.DrawSignPanelArray(ref Point, View, MsdDrawingMode.Normal, SignsApp.microstation);
            TalsaNex.IsPlacementCmd = false;
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Reset()
        {
            TalsaNex.IsPlacementCmd = false;
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Cleanup()
        {
            TalsaNex.IsPlacementCmd = false;
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
            PlacementGuide.DrawSignPanelArray(ref Point, View, DrawMode, SignsApp.microstation);
        }

        public void Start()
        {
            // Snap lock is switched off before dynamics begin, so the points reaching Dynamics and
            // DataPoint are not locked to snap.
            SignsApp.microstation.ActiveSettings.SnapLockEnabled = false;

            BuildSignCells signCell = new BuildSignCells();
            PlacementGuide.AssemblyCell = signCell.BuildAssemblyCell(TalsaNex.CurAssembly);
            SignsApp.microstation.ShowCommand("Place Assembly");
            SignsApp.microstation.ShowPrompt("Select Point");
            SignsApp.microstation.CommandState.StartDynamics();
        }
    }

    /// <summary>
    /// Lets the user pick a post cell, reads that post's label data into TalsaNex, and hands off to
    /// DrawSignPostLabel to place the label.
    /// </summary>
    internal class DrawPostLabelLocate : ILocateCommandEvents
    {
        public void Accept(Element e, ref Point3d Point, View View)
        {
            // Runs on the click only; the filter below also runs while the cursor passes over
            // elements, so it must not start anything.
            if (SignsItemTypeLibrary.IsPostElement(e))
            {
                GetPostStartLabelPrimitive(e, ref Point);
            }
        }

        public void LocateFailed()
        {
            // A failed pick restarts this same locate object, so the user can try again without
            // re-running the command.
            SignsApp.microstation.CommandState.StartLocate(this);
        }

        public void LocateFilter(Element e, ref Point3d Point, ref bool Accepted)
        {
            // Elements that are not cells leave Accepted as MicroStation passed it in. Only cells
            // are tested against the post item type.
            if (e.IsCellElement())
            {
                if (SignsItemTypeLibrary.IsPostElement(e))
                {
                    Accepted = true;
                }
                else
                    Accepted = false;
            }
        }

        public void LocateReset()
        {
        }

        public void Cleanup()
        {
        }

        public void Start()
        {
            // Fresh locate criteria replace any left active by an earlier command.
            var locateCriteria = SignsApp.microstation.CommandState.CreateLocateCriteria(false);
            SignsApp.microstation.CommandState.SetLocateCriteria(locateCriteria);

            // Clearing the post label fields keeps values from an earlier pick from reaching the
            // label primitive.
            TalsaNex.PostLabelPayItem = "";
            TalsaNex.PostLabelState = "";
            TalsaNex.PostLabelStation = "";
            TalsaNex.PostLabelId = 0;

            SignsApp.microstation.CommandState.EnableAccuSnap();
            SignsApp.microstation.ShowCommand("Place Label");
            SignsApp.microstation.ShowPrompt("Select Post");
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
        }

        private void GetPostStartLabelPrimitive(Element e, ref Point3d Point)
        {
            try
            {
                // All four values come from the same cell id. The id itself is stored last and is
                // what ties the new label to the post.
                TalsaNex.PostLabelPayItem = TalsaNex.GetPostPayItemFromItemTypes(e.AsCellElement().ID64);
                TalsaNex.PostLabelState = TalsaNex.GetPostStateFromItemTypes(e.AsCellElement().ID64);
                TalsaNex.PostLabelStation = TalsaNex.GetPostStationFromItemTypes(e.AsCellElement().ID64);
                TalsaNex.PostLabelId = e.AsCellElement().ID64;
                // The prompt appears only when the drawing already holds a label tied to this post
                // id and the user's warning setting is on. Cancel returns without starting a
                // primitive, leaving the fields filled with this post's values.
                if (TalsaNex.GetLabelIdsFromDrawing().Contains(e.AsCellElement().ID64) && Settings.Default.userLabelWarning)
                {
                    if (MessageBox.Show("Placing label will delete existing label(s).  Continue?", "Warning", MessageBoxButtons.OKCancel) !=
                        DialogResult.OK)
                        return;
                }
                // The label primitive deletes the old labels when it places the new one, keeping
                // one label per post. It reads the TalsaNex values set above, so they must be
                // filled before it starts.
                SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPostLabel(), false);
            }
            catch (Exception ex)
            {
                // Exceptions from the item-type reads or the dialog are logged and swallowed, so
                // no primitive starts and the locate command stays active.
                LogUtility.LogEx(ex);
            }
        }
    }

    static public class DrawingLevels
    {
        /// <summary>
        /// If looking up the named level throws, the error is logged and the level named "Default"
        /// is returned instead. That second lookup sits outside the try, so its failure reaches the
        /// caller.
        /// </summary>
        static public Level LevelFromName(string levelName)
        {
            try
            {
                return SignsApp.microstation.ActiveDesignFile.Levels.Find(levelName, null);
            }
            catch
            {
                LogUtility.LogError("Level [" + levelName + "] not found. Setting element to level 0.");
            }
            return SignsApp.microstation.ActiveDesignFile.Levels.Find("Default", null);
        }
    }

    /// <summary>
    /// Previews the panel label at the cursor and places it on a click. The label's content comes
    /// from the TalsaNex.PanelLabel values and the user's label settings.
    /// </summary>
    public class DrawSignPanelLabel : IPrimitiveCommandEvents
    {
        public void Keyin(string Keyin)
        {
        }

        public void DataPoint(ref Point3d Point, View View)
        {
            // Existing labels are deleted only when the new one is placed, so a reset before
            // placement keeps them.
            TalsaNex.DeleteLabelIdsFromDrawing(TalsaNex.PanelLabelId);
            DSPanelLabel(ref Point, View, MsdDrawingMode.Normal);
            // Restarting the panel locate, not the default command, lets the user label one panel
            // after another. The new locate's Start clears the PanelLabel fields again.
            SignsApp.microstation.CommandState.StartLocate(new DrawPanelLabelLocate());
        }

        public void Reset()
        {
            // Reset goes to the default command without placing a label or deleting existing ones.
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Cleanup()
        {
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
                DSPanelLabel(ref Point, View, DrawMode);
        }

        public void Start()
        {
            SignsApp.microstation.ShowCommand("Place Label");
            SignsApp.microstation.ShowPrompt("Select Point");
            SignsApp.microstation.CommandState.StartDynamics();
        }

        /// <summary>
        /// True when two or more of the five label settings are on, which selects the multi-line
        /// text node path. For example, with name and size on the count is 2, so the label becomes
        /// a node with two lines.
        /// </summary>
        private bool selectedmultiplepanellabeloptions
        {
            get { return CM.Helpers.Helpers.CountTrue(new bool[]
                        {
                            Settings.Default.userLabelPanelName,
                            Settings.Default.userLabelPanelSize,
                            Settings.Default.userLabelPanelState,
                            Settings.Default.userLabelPanelOnlyPayItem,
                            Settings.Default.userLabelPanelOnlyStation
                        }) > 1; }
        }

        /// <summary>
        /// True when none of the five settings is on. In that case DSPanelLabel draws and adds
        /// nothing.
        /// </summary>
        private bool selectedzeropanellabeloptions
        {
            get
            {
                return (CM.Helpers.Helpers.CountTrue(new bool[]
                {
                    Settings.Default.userLabelPanelName,
                    Settings.Default.userLabelPanelSize,
                    Settings.Default.userLabelPanelState,
                    Settings.Default.userLabelPanelOnlyPayItem,
                    Settings.Default.userLabelPanelOnlyStation
                }) == 0);
            }
        }

        /// <summary>
        /// Builds a new text node on each read. Lines are added in the order name, pay item,
        /// station, size, state, skipping any setting that is off.
        /// </summary>
        private TextNodeElement TextNodeElement
        {
            get
            {
                var oldValue = SignsApp.microstation.ActiveSettings.TextStyle.NodeLineSpacing;
                // Line spacing is the user spacing divided by the annotation scale. For example, a
                // spacing of 2 at scale 4 gives 0.5. The saved value is put back after creation,
                // so the active text style is left as it was.
                SignsApp.microstation.ActiveSettings.TextStyle.NodeLineSpacing = Settings.Default.userLabelPanelSpacing / TalsaNex.GetAnnoScale;
                var output = SignsApp.microstation.CreateTextNodeElement1(null, SignsApp.microstation.Point3dZero(), SignsApp.microstation.Matrix3dIdentity());

                if (Settings.Default.userLabelPanelName) output.AddTextLine(TalsaNex.PanelLabelName);
                if (Settings.Default.userLabelPanelOnlyPayItem) output.AddTextLine(TalsaNex.PanelLabelPayItem);
                if (Settings.Default.userLabelPanelOnlyStation) output.AddTextLine(TalsaNex.PanelLabelStation);
                if (Settings.Default.userLabelPanelSize) output.AddTextLine(TalsaNex.PanelLabelSize);
                if (Settings.Default.userLabelPanelState) output.AddTextLine(TalsaNex.PanelLabelState);

                // The level comes from the user's panel label layer setting, with LevelFromName
                // falling back to "Default".
                output.Level = DrawingLevels.LevelFromName(Settings.Default.userLabelPanelLayer);

                SignsApp.microstation.ActiveSettings.TextStyle.NodeLineSpacing = oldValue;
                return output;
            }
        }

        /// <summary>
        /// A LabelShapes is built from the label element in every case. Its cell is returned only
        /// when both the add-shapes and panel-name settings are on; otherwise the result is null
        /// and callers skip the shape.
        /// </summary>
        private CellElement PanelShapeCell(Element element)
        {
            var labelShapes = new LabelShapes(element, "PANEL");
            CellElement output = null;
                if (Settings.Default.userAddLabelShapes && Settings.Default.userLabelPanelName) output = labelShapes.LabelCell;

            return output;
        }

        /// <summary>
        /// Reads the graphic group of the labelled panel element, looked up by PanelLabelId, or 0
        /// when that element is not found. Label and shape take this group so they are grouped with
        /// the panel.
        /// </summary>
        private int GraphicGroup
        {
            get
            {
                var element = ElementUtility.GetElementByID64(TalsaNex.PanelLabelId);
                if (element != null) return element.GraphicGroup;
                return 0;
            }
        }

        /// <summary>
        /// Called from Dynamics in the transient mode and from DataPoint in Normal mode. Elements
        /// are built at the origin with an identity matrix, rotated first and then moved to the
        /// point; moving first would swing the label around the origin.
        /// </summary>
        private void DSPanelLabel(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
            try
            {
                // Using the view's rotation keeps the text square to the view it is placed in.
                var rotMatrix = Transforms.ViewRotation(View);

                if (selectedmultiplepanellabeloptions)
                {
                    TextNodeElement textNode = TextNodeElement;
                    // With no text lines there is nothing to draw, so neither a preview nor a
                    // model element is made.
                    if (textNode.TextLinesCount == 0) return;

                    // The shape is built from the untransformed node, so it starts at the same
                    // origin and then receives the same rotation and translation.
                    var textShape = PanelShapeCell(textNode);

                    textNode.Transform(ref rotMatrix);
                    if (textShape != null) textShape.Transform(ref rotMatrix);

                    // This transform moves elements by the picked point's coordinates, taking them
                    // from the origin to the cursor.
                    var tPoint = SignsApp.microstation.Transform3dFromPoint3d(ref Point);
                    textNode.Transform(ref tPoint);
                    // In dynamics this redraw is the only effect, because the add methods below
                    // return early for any mode other than Normal.
                    textNode.Redraw(DrawMode);
                    if (textShape != null)
                    {
                        textShape.Transform(ref tPoint);
                        textShape.Redraw(DrawMode);
                    }

                    //label
                    AddPanelLabelElementsToDrawing(textNode, DrawMode);
                    //shape
                    AddPanelLabelShapeToDrawing(textShape, textNode.ID64, DrawMode);

                }
                else if (!selectedzeropanellabeloptions)
                {
                    // With exactly one option on, a single text element is made holding that
                    // option's value.
                    var
                        oElement =
                            SignsApp.microstation.CreateTextElement1(null, PanelTextElementString,
                                SignsApp.microstation.Point3dZero(), SignsApp.microstation.Matrix3dIdentity());

                    if (oElement == null) return;

                    oElement.Level = DrawingLevels.LevelFromName(Settings.Default.userLabelPanelLayer);

                    // The shape is built before any transform for the same reason as in the
                    // multi-line path.
                    CellElement textShape = PanelShapeCell(oElement);

                    oElement.Transform(ref rotMatrix);
                    if(textShape != null) textShape.Transform(ref rotMatrix);

                    var tPoint = SignsApp.microstation.Transform3dFromPoint3d(ref Point);
                    oElement.Transform(ref tPoint);
                    oElement.Redraw(DrawMode);
                    if (textShape != null)
                    {
                        textShape.Transform(ref tPoint);
                        textShape.Redraw(DrawMode);
                    }

                    //label
                    AddPanelLabelElementsToDrawing(oElement, DrawMode);
                    //shape
                    AddPanelLabelShapeToDrawing(textShape, oElement.ID64, DrawMode);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here, so DataPoint still goes on to restart the panel locate
                // even when the label could not be built.
                LogUtility.LogEx(ex);
            }
        }

        /// <summary>
        /// Runs only in Normal mode, so dynamics previews never reach the model. The element is
        /// added first; the item type, graphic group and Rewrite are then applied to the element
        /// that is already in the model.
        /// </summary>
        private void AddPanelLabelElementsToDrawing(Element label, MsdDrawingMode DrawMode)
        {
            if (DrawMode != MsdDrawingMode.Normal) return;

            SignsApp.microstation.ActiveModelReference.AddElement(label);

            // The panel id links the label to its panel, and the second argument is the name
            // setting written as the text "True" or "False".
            SignsItemTypeLibrary.AttachLabelItemType(label, TalsaNex.PanelLabelId.ToString(),
                Settings.Default.userLabelPanelName.ToString(), "PANEL");
            label.GraphicGroup = GraphicGroup;
            label.Rewrite();
        }

        /// <summary>
        /// Called after the label has been added, so labelid is the id the label received in the
        /// model, and the shape's item type points at that label.
        /// </summary>
        private void AddPanelLabelShapeToDrawing(Element shape, long labelid, MsdDrawingMode DrawMode)
        {
            if (DrawMode != MsdDrawingMode.Normal) return;
            if (shape == null) return;

            SignsApp.microstation.ActiveModelReference.AddElement(shape);

            SignsItemTypeLibrary.AttachShapeItemType(shape, labelid.ToString());
            shape.GraphicGroup = GraphicGroup;
            shape.Rewrite();
        }

        /// <summary>
        /// Returns the first enabled option in the order name, size, state, pay item, station, or
        /// an empty string when none is on. It is reached only when exactly one option is on.
        /// </summary>
        private string PanelTextElementString
        {
            get
            {
                if (Settings.Default.userLabelPanelName) return TalsaNex.PanelLabelName;
                if (Settings.Default.userLabelPanelSize) return TalsaNex.PanelLabelSize;
                if (Settings.Default.userLabelPanelState) return TalsaNex.PanelLabelState;
                if (Settings.Default.userLabelPanelOnlyPayItem) return TalsaNex.PanelLabelPayItem;
                if (Settings.Default.userLabelPanelOnlyStation) return TalsaNex.PanelLabelStation;
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Lets the user pick an assembly cell, reads the clicked panel's label data into TalsaNex, and
    /// starts DrawSignPanelLabel.
    /// </summary>
    public class DrawPanelLabelLocate : ILocateCommandEvents
    {
        public void Accept(Element e, ref Point3d Point, View View)
        {
            // Runs on the click only; the filter below also runs while the cursor passes over
            // elements, so it must not start anything.
            if (SignsItemTypeLibrary.IsAssemblyElement(e))
            {
                GetPanelStartLabelPrimitive(e, ref Point);
            }
        }

        public void LocateFailed()
        {
            // A failed pick restarts this same locate object, so the user can try again.
            SignsApp.microstation.CommandState.StartLocate(this);
        }

        public void LocateFilter(Element e, ref Point3d Point, ref bool Accepted)
        {
            if (e.IsCellElement())
            {
                if (SignsItemTypeLibrary.IsAssemblyElement(e))
                {
                    Accepted = true;
                }
                else
                    Accepted = false;
            }
        }

        public void LocateReset()
        {
        }

        public void Cleanup()
        {
        }

        public void Start()
        {
            var locateCriteria = SignsApp.microstation.CommandState.CreateLocateCriteria(false);
            SignsApp.microstation.CommandState.SetLocateCriteria(locateCriteria);

            // Clearing every panel label field keeps values from an earlier panel from appearing
            // on the next label.
            TalsaNex.PanelLabelName = "";
            TalsaNex.PanelLabelState = "";
            TalsaNex.PanelLabelSize = "";
            TalsaNex.PanelLabelPayItem = "";
            TalsaNex.PanelLabelStation = "";
            TalsaNex.PanelLabelId = 0;

            SignsApp.microstation.CommandState.EnableAccuSnap();
            SignsApp.microstation.ShowCommand("Place Label");
            SignsApp.microstation.ShowPrompt("Select Panel");
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
        }

        /// <summary>
        /// Walks the assembly's sub-elements twice: once to count them, then to read the sub-cells.
        /// With more than one sub-element, a sub-cell is read only when its range holds the click.
        /// For example, for a post plus two panels the count is 3, and only the clicked panel is
        /// read.
        /// </summary>
        private void GetPanelStartLabelPrimitive(Element e, ref Point3d Point)
        {
            if (e.IsCellElement())
            {
                var paramCells = e.AsCellElement().GetSubElements();
                var iSubCells = 0;
                //set to first position
                paramCells.Reset();
                // The count includes every sub-element, cells or not, so one panel cell beside one
                // non-cell element still takes the range-test branch.
                while (paramCells.MoveNext())
                    iSubCells++;

                //read panel label attributes
                var iCell = 0;
                //reset position
                paramCells.Reset();
                while (paramCells.MoveNext())
                {

                    if (paramCells.Current.IsCellElement())
                    {
                        if (iSubCells > 1)
                        {
                            // The accepted point is tested against the sub-cell's 3D range, so the
                            // click must fall inside that panel's range box.
                            if (SignsApp.microstation.Range3dContainsPoint3d(paramCells.Current.AsCellElement().Range, Point))
                                ReadPanelLabelAttr(paramCells.Current.AsCellElement().ID64, e.AsCellElement().ID64, false);
                            iCell++;
                        }
                        else
                        {
                            // With a single sub-element, attributes still come from the sub-cell,
                            // but the label is tied to the parent assembly's id.
                            ReadPanelLabelAttr(paramCells.Current.AsCellElement().ID64, e.AsCellElement().ID64, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attributes are always read from eId, while the stored label id is eId or, when useParent
        /// is set, parentId. That stored id is what the warning check and the later delete use.
        /// </summary>
        private void ReadPanelLabelAttr(long eId, long parentId, bool useParent)
        {
            var labelId = eId;
            if (useParent)
                labelId = parentId;

            TalsaNex.PanelLabelName = TalsaNex.GetPanelNameFromItemTypes(eId);
            TalsaNex.PanelLabelPayItem = TalsaNex.GetPanelPayItemFromItemTypes(eId);
            TalsaNex.PanelLabelStation = TalsaNex.GetPanelStationFromItemTypes(eId);
            TalsaNex.PanelLabelState = TalsaNex.GetPanelStateFromItemTypes(eId);
            TalsaNex.PanelLabelSize = TalsaNex.GetPanelSizeFromItemTypes(eId);
            TalsaNex.PanelLabelId = labelId;

            // Cancel returns without a primitive, leaving the fields filled and the locate command
            // active.
            if (TalsaNex.GetLabelIdsFromDrawing().Contains(labelId) && Settings.Default.userLabelWarning)
            {
                if (MessageBox.Show("Placing label will delete existing label(s).  Continue?", "Warning", MessageBoxButtons.OKCancel) !=
                    DialogResult.OK)
                    return;
            }

            // The label primitive removes the existing label when it places the new one.  One label
            // per panel is preferred
            SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanelLabel(), false);
        }
    }

    /// <summary>
    /// Lets the user pick an alignment, resolves it to a Civil alignment, collects its chainable
    /// geometry, and starts DrawPostAlignment.
    /// </summary>
    public class DrawPostAlignmentLocate : ILocateCommandEvents
    {
        public void Accept(Element e, ref Point3d Point, View View)
        {
            // Runs on the click only; the filter below also runs while the cursor passes over
            // elements, so it must not start anything.
            GetElementsStartDSPPrimitive(e, ref Point);
        }

        public void LocateFailed()
        {
            SignsApp.microstation.CommandState.StartLocate(this);
        }

        public void LocateFilter(Element Element, ref Point3d Point, ref bool Accepted)
        {
            // Only construction-class elements are rejected. Any other element passes, and
            // Accept's later steps decide whether it yields an alignment.
            if (Element.Class == MsdElementClass.Construction)
            {
                Accepted = false;
                return;
            }
            Accepted = true;
        }

        public void LocateReset()
        {
        }

        public void Cleanup()
        {
        }

        public void Start()
        {
            var locateCriteria = SignsApp.microstation.CommandState.CreateLocateCriteria(false);
            SignsApp.microstation.CommandState.SetLocateCriteria(locateCriteria);

            SignsApp.microstation.CommandState.EnableAccuSnap();
            SignsApp.microstation.ShowCommand("Place Post");
            SignsApp.microstation.ShowPrompt("Select Alignment");
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
        }

        private void GetElementsStartDSPPrimitive(Element e, ref Point3d Point)
        {
            try
            {
                // The id is stored before any checks, so it stays set even when the lookups below
                // fail.
                TalsaNex.CurrentAlignmentElementId = e.ID64;

                var id64 = e.ID64;

                // ElementId wraps the interop 64-bit id so the DgnPlatformNET model can be
                // searched.
                ElementId nativeElementId = new ElementId(ref id64);

                // Ids are numbered per file, so an element picked in a reference is looked up only
                // in its own attachment, even when the active model holds the same id.
                Bentley.DgnPlatformNET.Elements.Element nativeElement = e.ModelReference.IsAttachment ? null : SignsApp.GetActiveDgnModel().FindElementById(nativeElementId);

                // The ID may belong to a referenced model. Attachments with missing files or
                // another logical name are skipped, and the search stops at the first match.
                if (nativeElement == null)
                {
                    // find the element in a reference...
                    foreach (DgnAttachment reference in SignsApp.GetActiveDgnModel().GetDgnAttachments())
                    {
                        // Only attachments whose file is present and whose logical name matches
                        // the picked element's attachment are searched.
                        if (!reference.IsMissingFile && reference.LogicalName == e.ModelReference.AsAttachment.LogicalName)
                        {
                            nativeElement = reference.GetDgnModel().FindElementById(nativeElementId);
                        }

                        if (nativeElement != null) { break; }
                    }

                    if (nativeElement == null)
                    {
                        // Fails when neither the active model nor any matching attachment holds
                        // the id; the user sees the message and nothing more is started.
                        string msg = $"Unable to locate the alignment. Halting Place Panel command.";
                        LogUtility.LogError(msg);
                        Active.InfoMessage(msg);
                        return;
                    }
                    else
                    {
                        string msg = $"Got an element so lets keep going...{nativeElement.ElementId.ToString()}";
                        LogUtility.LogError(msg);
                        Active.InfoMessage(msg);
                    }


                }

                ConsensusConnectionEdit connectionEdit = ConsensusConnectionEdit.GetActive();
                // The alignment is built from the native element's parent when it has one,
                // otherwise from the element itself, so picking a component leads to the object
                // that owns it.
                TalsaNex.CurrentAlignment = nativeElement.ParentElement != null ? Alignment.CreateFromElement(connectionEdit, nativeElement.ParentElement) : Alignment.CreateFromElement(connectionEdit, nativeElement);

                // When no alignment can be made, CurrentAlignment stays null, a message is shown
                // and logged, and no primitive starts.
                if ((Bentley.CifNET.SDK.ConsensusItem)TalsaNex.CurrentAlignment == null)
                {
                    SignsApp.microstation.MessageCenter.AddMessage("UNABLE TO CREATE ALIGNMENT", "", MsdMessageCenterPriority.Info, false);
                    LogUtility.LogError("UNABLE TO CREATE ALIGNMENT");
                    return;
                }
                // For a complex element, its chainable sub-elements are collected; otherwise the
                // element itself is collected if it is chainable. If neither applies, the list
                // stays empty and no primitive starts, though the alignment fields stay set.
                var chainList = new List<ChainableElement>();
                if (e.IsComplexElement())
                {
                    var subelements = e.AsComplexElement().GetSubElements();
                    subelements.Reset();
                    while (subelements.MoveNext())
                    {
                        if (subelements.Current.IsChainableElement())
                        {
                            chainList.Add(subelements.Current.AsChainableElement());
                        }

                    }
                }
                else if (e.IsChainableElement())
                {
                    chainList.Add(e.AsChainableElement());
                }

                if (chainList.Count > 0)
                {
                    // The selection is filled before the primitive starts, so it is in place when
                    // that primitive's dynamics begin.
                    TalsaNex.AlignmentSelection.SetElements(chainList, SignsApp.microstation);

                    SignsApp.microstation.CommandState.StartPrimitive(new DrawPostAlignment(), false);
                }
            }
            catch (Exception ex)
            {
                LogUtility.LogEx(ex);
            }
        }
    }

    /// <summary>
    /// Previews and places posts relative to the alignment chosen by DrawPostAlignmentLocate,
    /// through PlacementGuide.DrawPostAlignment. A click or reset returns to the default command
    /// without touching the shared placement flag.
    /// </summary>
    public class DrawPostAlignment : IPrimitiveCommandEvents
    {
        public void Keyin(string Keyin)
        {
        }

        public void DataPoint(ref Point3d Point, View View)
        {
            PlacementGuide.DrawPostAlignment(ref Point, View, MsdDrawingMode.Normal, SignsApp.microstation);
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Reset()
        {
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Cleanup()
        {
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
            PlacementGuide.DrawPostAlignment(ref Point, View, DrawMode, SignsApp.microstation);
        }

        public void Start()
        {
            // Snap lock is switched off before dynamics begin, as in DrawSignPanelsAlignment.
            SignsApp.microstation.ActiveSettings.SnapLockEnabled = false;

            SignsApp.microstation.ShowCommand("Place Post");
            SignsApp.microstation.ShowPrompt("Select Point");
            SignsApp.microstation.CommandState.StartDynamics();
        }
    }
}
