/*
 * Places a label cell for a sign post in two data clicks. The first click locates a post, with
 * OnPostLocate accepting only elements that carry a valid PostItemType. It can ask before
 * replacing an existing label, then builds the label cell, rotates it to the active view and
 * starts dynamics, and OnDynamicFrame previews the label under the cursor. The second click moves
 * the label to the point, deletes the post's old labels, adds the label to the model, copies the
 * post's graphic group onto it and attaches label item data. CellElement, PostItemType and
 * postElement carry state between the two clicks, and a reset installs a fresh tool.
 */
using Common;
using BraviLia.Properties;
using System;
using System.Windows.Forms;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using BD = Bentley.Interop.MicroStationDGN;

namespace BraviLia
{
    public class PlaceLabelPost : DgnElementSetTool
    {
        #region Properties

        /// <summary>
        /// Holds the label being placed. When it is null the next data button locates a post;
        /// otherwise the next data button places this label.
        /// </summary>
        private CellHeaderElement CellElement { get; set; }

        /// <summary>
        /// Item data of the located post, used to build the label and to attach label data to it.
        /// </summary>
        private PostItemType PostItemType { get; set; }

        /// <summary>
        /// The located post. Its element id selects which old labels are deleted, and its graphic
        /// group is copied onto the new label.
        /// </summary>
        private Element postElement { get; set; }
        #endregion

        #region Constructor

        public PlaceLabelPost()
			: base(0, 0)
        {
        }

        #endregion

        #region Override methods

        protected override bool OnResetButton(DgnButtonEvent ev)
        {
            // Installing a new instance drops the unplaced label and all state kept between
            // clicks, so the next click starts again by locating a post.
            OnRestartTool();
            return true;
        }

        protected override bool DoGroups()
        {
            return false;
        }

        protected override bool NeedAcceptPoint()
        {
            return true;
        }

        protected override bool NeedPointForSelection()
        {
            return false;
        }

        public override StatusInt OnElementModify(Element element) { return StatusInt.Error; }

        protected override bool WantDynamics()
        {
            return true;
        }

        protected override bool OnModifierKeyTransition(bool wentDown, int key)
        {
            //8 is the shift key mask
            if (8 != key)
            {
                return false;
            }
            // With an empty agenda the key is reported as not handled and the prompt is left
            // unchanged.
            if (ElementAgenda.GetCount() < 1)
            {
                return false;
            }

            SetupForLocate();
            return true;
        }

        protected override bool WantAdditionalLocate(DgnButtonEvent ev)
        {
            if (null == ev)
            {
                return true;
            }
            return ev.IsControlKey;
        }

        protected override void SetupAndPromptForNextAction()
        {
            SetupForLocate();
        }

        protected override bool SetupForModify(DgnButtonEvent ev, bool isDynamics)
        {
            if (ElementAgenda.GetCount() < 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the graphic group through the interop element, which is looked up by the post's
        /// element id.
        /// </summary>
        private int GetGGNumberFromPostElement()
        {
            BD.Element element = ElementUtility.GetElementByID64((long)postElement.ElementId);
            return element.GraphicGroup;
        }

        /// <summary>
        /// Looks the label up by its own element id, so it works only after CellElement.AddToModel
        /// in OnDataButton. Rewrite stores the changed graphic group in the design, which puts the
        /// label in the same graphic group as the post.
        /// </summary>
        private BD.Element ApplyGGToNetElement()
        {
            //Grab the physical element by ID from the design
            BD.Element element = ElementUtility.GetElementByID64((long)CellElement.ElementId);

            //Attach the graphic group number of the post to the label element
            element.GraphicGroup = GetGGNumberFromPostElement();
            element.Rewrite();
            return element;
        }

        /// <summary>
        /// Handles two phases, chosen by CellElement: when it is null the click locates a post,
        /// otherwise the click places the label. Returning false in the locate phase leaves the
        /// tool waiting for another pick, with no label built.
        /// </summary>
        protected override bool OnDataButton(DgnButtonEvent ev)
        {
            //If no element selected then break out
            if (CellElement == null)
            {

                DisplayPath hitPath = DoLocate(ev, true, 0);
                if (hitPath == null)
                {
                    return false;
                }

                //The depth is given inside the locate. Top element should be sign item type
                Element cursorElement = hitPath.GetCursorElement();
                if (cursorElement == null)
                {
                    return false;
                }

                postElement = cursorElement;

                // There is no IsValid check here because OnPostLocate already rejected elements
                // without a valid PostItemType during DoLocate.
                PostItemType = new PostItemType(cursorElement);
                if (PostItemType.HasLabel())
                {
                    if (Settings.Default.userLabelWarning)
                    {
                        if (MessageBox.Show("Placing label will delete existing label(s).  Continue?", "Warning", MessageBoxButtons.OKCancel) != System.Windows.Forms.DialogResult.OK)
                        {
                            // Cancelling clears only PostItemType. CellElement stays null, so the
                            // next click locates again and the existing labels are left untouched.
                            PostItemType = null;
                            return false;
                        }
                    }

                    // The old post's pay item, station and state are stored in shared static
                    // fields. This happens only when a label already existed.
                    TalsaNex.PostLabelPayItem = PostItemType.PayItemNumber;
                    TalsaNex.PostLabelStation = PostItemType.Station;
                    TalsaNex.PostLabelState = PostItemType.State;
                } //if post has label

                //Create a copy of the not yet selected element and transform
                CellElement = LabelUtility.CreateLabelPost(PostItemType);

                //rotate the label to match the active view
                TransformInfo cellTransform = new TransformInfo(new DTransform3d(LabelUtility.ActiveViewPortalRotation()));
                CellElement.ApplyTransform(cellTransform);

                BeginDynamics();

                NotificationManager.OutputPrompt(@"Select placement data point.");
            }
            else
            {
                //Move the label to the data point
                TransformInfo translation = new TransformInfo(DTransform3d.FromTranslation(new DVector3d(new DPoint3d() { X = 0, Y = 0, Z = 0 }, ev.Point)));
                // The vector runs from the origin to ev.Point, so a point of (100, 50, 0) shifts
                // the label by (100, 50, 0). This is the same offset OnDynamicFrame used for the
                // preview.
                CellElement.ApplyTransform(translation);
                // Existing labels are deleted only when the new one is placed, so a reset before
                // placement keeps them.
                TalsaNex.DeleteLabelIdsFromDrawing((long)postElement.ElementId);
                CellElement.AddToModel();

                // Both steps need the element id that AddToModel assigns, so they must come after
                // it.
                ApplyGGToNetElement();
                AttachItemType();
                // Clearing CellElement sends the next data button back to the locate phase for
                // another post.
                CellElement = null;
                PostItemType = null;
            }
            return true;
        }

        protected override bool OnPostLocate(HitPath hitPath, out string cantAcceptReason)
        {
            cantAcceptReason = String.Empty;

            if (hitPath == null)
            {
                cantAcceptReason = @"HitPath is null.";
                return false;
            }

            Element cursorElement = hitPath.GetCursorElement();
            if (cursorElement == null)
            {
                cantAcceptReason = @"There is no element at cursor.";
                return false;
            }

            PostItemType candidate = new PostItemType(cursorElement);
            if (!candidate.IsValid)
            {
                cantAcceptReason = @"This is not a post.";
                return false;
            }

            // A post that already has a label is still accepted. The reason text is set but true
            // is returned, so the replace warning in OnDataButton is where the user decides.
            if (candidate.HasLabel())
            {
                cantAcceptReason = @"Post already has a label.";
            }

            return true;
        }

        protected override bool OnInstall()
        {
            SetElementSource(ElementSource.Pick);
            return true;
        }

        protected override void OnRestartTool()
        {
            InstallNewInstance();
        }

        /// <summary>
        /// Draws the label temporarily, shifted from the origin to the cursor, without changing
        /// CellElement. Only the placement click applies the translation to the element itself.
        /// </summary>
        protected override void OnDynamicFrame(DgnButtonEvent ev)
        {
            if (CellElement != null)
            {
                DVector3d delta = new DVector3d(new DPoint3d() { X = 0, Y = 0, Z = 0 }, ev.Point);
                //Re-Draw the temp element
                RedrawElems redrawElements = new RedrawElems();
                redrawElements.SetDynamicsViewsFromActiveViewSet(Session.GetActiveViewport());
                redrawElements.DrawMode = DgnDrawMode.TempDraw;
                redrawElements.DrawPurpose = DrawPurpose.Dynamics;
                redrawElements.Transform = DTransform3d.FromTranslation(delta);
                redrawElements.DoRedraw(CellElement);
            }
        }
		#endregion

		#region Class methods
		/// <summary>
		/// Sets the prompt and cursor from the agenda size. SnapEnabled is always the opposite of
		/// the flag passed to SetLocateCursor: with an empty agenda the locate cursor is on and
		/// AccuSnap is off, otherwise AccuSnap is on and the locate cursor is off.
		/// </summary>
		protected void SetupForLocate()
        {
            string elemPromptString = String.Empty;
            bool doAccuSnap = true;

            //if we haven't yet selected any elements, then we need to prompt for a new element
            if (ElementAgenda.GetCount() < 1)
            {
                elemPromptString = "Select post";
                doAccuSnap = true; //turn off accusnap
            }
			else
			{
				elemPromptString = "Accept signal";
				doAccuSnap = false; //turn on accusnap
			}

            //appropriate prompt for current operation
            AccuSnap.SnapEnabled = !doAccuSnap;
            SetLocateCursor(doAccuSnap);
            NotificationManager.OutputPrompt(elemPromptString);
        }

        /// <summary>
        /// Lifts read-only on the post and label item types, attaches the label data, then sets
        /// read-only again, so Attach runs while the properties are editable. The label data is the
        /// post's element id as text, the pay item from user settings, and POST.
        /// </summary>
        private void AttachItemType()
        {
			var props = new PostItemType();
			props.SetPropertiesIsReadOnly(false);

            var labelProperties = new LabelItemType();
            labelProperties.SetPropertiesIsReadOnly(false);

            //Attach label data to the placed label element
            var labelItem = new LabelItemType(CellElement);
			labelItem.Attach(PostItemType.Element.ElementId.ToString(),
                        Settings.Default.userLabelPostPayItem.ToString(),
                        @"POST");

			new PostItemType().SetPropertiesIsReadOnly(true);
            new LabelItemType().SetPropertiesIsReadOnly(true);
        }

        /// <summary>
        /// Each call builds a tool with no located post and no label, then installs it.
        /// </summary>
        public static void InstallNewInstance()
        {
            PlaceLabelPost tool = new PlaceLabelPost();
            tool.InstallTool();
        }
		#endregion
	}
}
