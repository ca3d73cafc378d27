/*
 * Places a post label at a data point. The label is built from the TalsaNex post fields and the
 * user's label settings, and it is rotated to the view. Dynamics previews it under the cursor
 * through the same routine. DataPoint deletes the existing labels for the post, draws the label
 * for real, and then starts DrawPostLabelLocate for the next pick. When two or more label options
 * are on, a multi-line text node is built; one option gives a single text element; none gives
 * nothing. Placed elements are added to the active model, tagged with item types that link back to
 * the post, and joined to the post's graphic group.
 */
using System;
using Bentley.Interop.MicroStationDGN;
using SignsApp = BraviLia.SignsApp;
using static BraviLia.CM.Helpers.Helpers;
using Common;
using BraviLia.Properties;

namespace BraviLia
{
    public class DrawSignPostLabel : IPrimitiveCommandEvents
    {
        public void Keyin(string Keyin)
        {
        }

        public void DataPoint(ref Point3d Point, View View)
        {
            // Places the label for real, then hands control to a locate command for the next pick.
            // Existing labels are deleted only now, so a reset before placement keeps them.
            TalsaNex.DeleteLabelIdsFromDrawing(TalsaNex.PostLabelId);
            DSPostLabel(ref Point, View, MsdDrawingMode.Normal);
            SignsApp.microstation.CommandState.StartLocate(new DrawPostLabelLocate());
        }

        public void Reset()
        {
            // Restores the pay-item option saved when the command was created, undoing the
            // switch-off that Start makes when there is no pay item.
            Settings.Default.userLabelPostPayItem = UserLabelPostPayItem;
            SignsApp.microstation.CommandState.StartDefaultCommand();
        }

        public void Cleanup()
        {
            Settings.Default.userLabelPostPayItem = UserLabelPostPayItem;
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
            DSPostLabel(ref Point, View, DrawMode);
        }

        public void Start()
        {
            SignsApp.microstation.ShowCommand("Place Label");
            SignsApp.microstation.ShowPrompt("Select Point");
            SignsApp.microstation.CommandState.StartDynamics();

            // With no pay item to show, the pay-item line is turned off in the shared settings for
            // this command; Reset and Cleanup put the saved value back.
            if (String.IsNullOrEmpty(TalsaNex.PostLabelPayItem))
            {
                Settings.Default.userLabelPostPayItem = false;

            }
        }

        #region PROPERTIES
        /// <summary>
        /// Captured once when the command object is created, before Start can change the setting.
        /// </summary>
        bool UserLabelPostPayItem { get; set; } = Settings.Default.userLabelPostPayItem;
        /// <summary>
        /// Counts how many of the three options are on. For example, pay item and station on gives
        /// 2, which is more than 1, so the text-node path is used.
        /// </summary>
        bool selectedmultiplepostlabeloptions => CountTrue(new bool[]
        {
            Settings.Default.userLabelPostPayItem,
            Settings.Default.userLabelPostStation,
            Settings.Default.userLabelPostState
        }) > 1;

        /// <summary>
        /// All three options off gives 0, and DSPostLabel then draws nothing.
        /// </summary>
        bool selectedzeropostlabeloptions => CountTrue(new bool[]
        {
            Settings.Default.userLabelPostPayItem,
            Settings.Default.userLabelPostStation,
            Settings.Default.userLabelPostState
        }) == 0;

        /// <summary>
        /// Builds a fresh node on each read. The active NodeLineSpacing is set to
        /// userLabelPostSpacing divided by the annotation scale only while the node is created,
        /// then restored; a spacing of 2 at scale 4 gives 0.5. Lines come in the order pay item,
        /// station, state, and an empty value shows as "N/A".
        /// </summary>
        public TextNodeElement TextNodeElement
        {
            get
            {
                var currentsetting = SignsApp.microstation.ActiveSettings.TextStyle.NodeLineSpacing;
                SignsApp.microstation.ActiveSettings.TextStyle.NodeLineSpacing = Settings.Default.userLabelPostSpacing / TalsaNex.GetAnnoScale;

                TextNodeElement node = SignsApp.microstation.CreateTextNodeElement1(null, SignsApp.microstation.Point3dZero(), SignsApp.microstation.Matrix3dIdentity());

                if (Settings.Default.userLabelPostPayItem)
                {
                    node.AddTextLine(String.IsNullOrEmpty(TalsaNex.PostLabelPayItem) ? "N/A" : TalsaNex.PostLabelPayItem);
                }

                if (Settings.Default.userLabelPostStation)
                {
                    node.AddTextLine($"STA. {(String.IsNullOrEmpty(TalsaNex.PostLabelStation) ? "N/A" : TalsaNex.PostLabelStation)}");
                }

                if (Settings.Default.userLabelPostState)
                {
                    node.AddTextLine(String.IsNullOrEmpty(TalsaNex.PostLabelState) ? "N/A" : TalsaNex.PostLabelState);
                }

                node.Level = DrawingLevels.LevelFromName(Settings.Default.userLabelPostLayer);

                SignsApp.microstation.ActiveSettings.TextStyle.NodeLineSpacing = currentsetting;

                return node;
            }
        }

        /// <summary>
        /// A shape cell is built only when label shapes and the pay-item option are both on;
        /// otherwise the result is null and the callers skip every shape step.
        /// </summary>
        CellElement PostShapeCell(Element element)
        {
            LabelShapes shape = new LabelShapes(element, "POST");
            CellElement cell = null;

            if (Settings.Default.userAddLabelShapes && Settings.Default.userLabelPostPayItem)
            {
                cell = shape.LabelCell;
                cell.Level = DrawingLevels.LevelFromName(Settings.Default.userLabelPostLayer);
            }

            return cell;
        }

        /// <summary>
        /// Looks up the post by TalsaNex.PostLabelId; a post that is not found gives group 0.
        /// </summary>
        int GraphicGroup
        {
            get
            {
                Element post = Common.ElementUtility.GetElementByID64(TalsaNex.PostLabelId);
                if (post != null)
                {
                    return post.GraphicGroup;
                }
                else { return 0; }
            }
        }
        #endregion

        #region FUNCTIONS

        /// <summary>
        /// Shared by Dynamics and DataPoint; DrawMode alone decides whether the label is only
        /// redrawn or also written to the model.
        /// </summary>
        void DSPostLabel(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
            try
            {
                Transform3d rotationToView = Transforms.ViewRotation(View);

                if (selectedmultiplepostlabeloptions)
                {
                    TextNodeElement textNode = TextNodeElement;

                    // A node with no lines has nothing to draw, so neither a preview nor a
                    // placement happens.
                    if(textNode.TextLinesCount == 0)
                    {
                        return;
                    }

                    CellElement shape = PostShapeCell(textNode);

                    // Rotation is applied while the label still sits at the zero point where it
                    // was created, so it turns about its own origin; the later translation then
                    // moves it to the data point. Doing these in the other order would swing the
                    // label around the origin and away from the point.
                    textNode.Transform(ref rotationToView);
                    if (shape != null)
                    {
                        shape.Transform(ref rotationToView);
                    }

                    Transform3d transformationMatrix = SignsApp.microstation.Transform3dFromPoint3d(ref Point);


                    // apply translation to intersection point
                    textNode.Transform(ref transformationMatrix);
                    textNode.Redraw(DrawMode);

                    if (shape != null)
                    {
                        shape.Transform(ref transformationMatrix);
                        shape.Redraw(DrawMode);
                    }

                    // The label is added first, and its ID64 is read after that call so the shape
                    // can be linked to it.
                    AddPostLabelElementsToDrawing(textNode, DrawMode);
                    AddPostLabelShapeToDrawing(shape, textNode.ID64, DrawMode);
                }
                else if (selectedzeropostlabeloptions)
                {
                    return;
                }
                else
                {
                    // Exactly one option is on here, so a single text element carries that one
                    // value.
                    TextElement textElement = SignsApp.microstation.CreateTextElement1(null, PostTextElementString, SignsApp.microstation.Point3dZero(), SignsApp.microstation.Matrix3dIdentity());
                    textElement.Level = DrawingLevels.LevelFromName(Settings.Default.userLabelPostLayer);
                    CellElement shape = PostShapeCell(textElement);

                    textElement.Transform(ref rotationToView);
                    if (shape != null)
                    {
                        shape.Transform(ref rotationToView);
                    }

                    Transform3d transformationMatrix = SignsApp.microstation.Transform3dFromPoint3d(ref Point);


                    // apply translation to intersection point
                    textElement.Transform(ref transformationMatrix);
                    textElement.Redraw(DrawMode);

                    if (shape != null)
                    {
                        shape.Transform(ref transformationMatrix);
                        shape.Redraw(DrawMode);
                    }
                    AddPostLabelElementsToDrawing(textElement, DrawMode);
                    AddPostLabelShapeToDrawing(shape, textElement.ID64, DrawMode);
                }
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        void AddPostLabelElementsToDrawing(Element label, MsdDrawingMode DrawMode)
        {
            // Only the Normal mode used by DataPoint writes to the model; dynamics passes just
            // redraw the preview.
            if (DrawMode != MsdDrawingMode.Normal)
            {
                return;
            }

            SignsApp.microstation.ActiveModelReference.AddElement(label);

            // The item type records the post id, the pay-item option and the "POST" kind on the
            // label.
            SignsItemTypeLibrary.AttachLabelItemType(label, TalsaNex.PostLabelId.ToString(), Settings.Default.userLabelPostPayItem.ToString(), "POST");

            // Joining the post's graphic group changes the element after it was added, so Rewrite
            // is needed to store the change.
            label.GraphicGroup = GraphicGroup;
            label.Rewrite();
        }

        void AddPostLabelShapeToDrawing(Element shape, long labelid, MsdDrawingMode DrawMode)
        {
            if (DrawMode != MsdDrawingMode.Normal)
            {
                return;
            }

            if (shape == null)
            {
                return;
            }

            SignsApp.microstation.ActiveModelReference.AddElement(shape);

            SignsItemTypeLibrary.AttachShapeItemType(shape, labelid.ToString());

            shape.GraphicGroup = GraphicGroup;
            shape.Rewrite();
        }
        #endregion

        #region STRINGS
        /// <summary>
        /// Returns the first enabled option in the order pay item, station, state, without the
        /// "N/A" substitution that the text node uses, so an empty value gives an empty string.
        /// </summary>
        string PostTextElementString
        {
            get
            {
                if (Settings.Default.userLabelPostPayItem)
                {
                    return TalsaNex.PostLabelPayItem;
                }
                if (Settings.Default.userLabelPostStation)
                {
                    return "STA. " + TalsaNex.PostLabelStation;
                }
                if (Settings.Default.userLabelPostState)
                {
                    return TalsaNex.PostLabelState;
                }
                return String.Empty;
            }
        }

        #endregion
    }
}
