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
	/// <summary>
	/// Tool that picks a sign panel, shows a label following the cursor, then places it on the next
	/// data point. CellElement being null or set is the only state: null means the next data point
	/// locates a panel, set means it places the label.
	/// </summary>
	public class PlaceLabelPanel : DgnElementSetTool
	{
		#region Properties
		private bool UserFinishedSelectingElements { get; set; }
		private CellHeaderElement CellElement { get; set; }
		private PanelItemType PanelItemType { get; set; }
		private Element PanelElement { get; set; }
		private Element AssemblyElement { get; set; }
		#endregion

		#region Constructor
		/// <summary>
		/// Both arguments are zero, so the tool is built with no command id or prompt id of its
		/// own.
		/// </summary>
		public PlaceLabelPanel() : base(0, 0)
		{
			//Initialize the variables
			UserFinishedSelectingElements = false;
		}
		#endregion

		#region Override methods
		protected override bool OnResetButton(DgnButtonEvent ev)
		{
			// Reset does not clear the fields; it installs a fresh instance, which drops any label
			// in dynamics and starts again at panel selection.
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

		/// <summary>
		/// Only a key value of 8 re-prompts, and only once the agenda holds at least one element;
		/// every other key is left to the base tool.
		/// </summary>
		protected override bool OnModifierKeyTransition(bool wentDown, int key)
		{
			//8 is the shift key mask
			if (8 != key)
			{
				return false;
			}
			if (ElementAgenda.GetCount() < 1)
			{
				return false;
			}

			SetupForLocate();
			return true;
		}

		/// <summary>
		/// A null event counts as a request for more locates; otherwise extra elements are located
		/// only while Ctrl is held.
		/// </summary>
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
		/// Reads the graphic group through the interop element, so PanelElement must already be set
		/// by a locate before this runs.
		/// </summary>
		private int GetGGNumberFromPanelElement()
		{
			BD.Element element = ElementUtility.GetElementByID64((long)PanelElement.ElementId);
			return element.GraphicGroup;
		}

		/// <summary>
		/// Must run after AddToModel: CellElement has no element id in the design until then, so
		/// the lookup by id would not find the label.
		/// </summary>
		private BD.Element ApplyGGToNetElement()
		{
			//Grab the physical element by ID from the design
			BD.Element element = ElementUtility.GetElementByID64((long)CellElement.ElementId);

			//Attach the graphic group number of the panel to the label element
			element.GraphicGroup = GetGGNumberFromPanelElement();
			// Rewrite writes the new graphic group back to the design, tying the label to the
			// panel's group.
			element.Rewrite();
			return element;
		}

		protected override bool OnDataButton(Bentley.DgnPlatformNET.DgnButtonEvent ev)
		{
			//If no element selected then break out
			if (CellElement == null)
			{

				// First data point: locate a panel. The hit path runs from the top element down,
				// and the first entry carrying panel data wins.
				DisplayPath hitPath = DoLocate(ev, true, 0);
				if (hitPath == null)
				{
					return false;
				}

				//The depth is given inside the locate. Top element should be sign item type
				for (int iItem = 0; iItem < hitPath.Count; iItem++)
				{
					Element currentElement = hitPath.GetPathElement(iItem);
					var candidate = new PanelItemType(currentElement);
					if (candidate.IsValid)
					{
						PanelElement = currentElement;
						break;
					}
				}

				// PanelElement keeps its value from an earlier pick, so this test only fails on
				// the first pick of a tool instance.
				if (PanelElement == null)
				{
					return false;
				}

				// Entry 0 of the path is the outermost element, kept as the assembly whether or
				// not it carries assembly data.
				AssemblyElement = hitPath.GetPathElement(0);

				PanelItemType = new PanelItemType(PanelElement);
				if (PanelItemType.HasLabel())
				{
					// The confirmation can be turned off in settings; when it is off, existing
					// labels are deleted without asking.
					if (Settings.Default.userLabelWarning)
					{
						if (MessageBox.Show("Placing label will delete existing label(s).  Continue?", "Warning", MessageBoxButtons.OKCancel) != System.Windows.Forms.DialogResult.OK)
						{
							// Cancelling clears the picked panel so the next data point starts a
							// new locate.
							PanelElement = null;
							PanelItemType = null;
							AssemblyElement = null;
							return false;
						}
					}
				} //if panel has label

				//Create a copy of the not yet selected element and transform
				CellElement = LabelUtility.CreateLabelPanel(PanelItemType);

				//rotate the label to match the active view
				TransformInfo cellTransform = new TransformInfo(new DTransform3d(LabelUtility.ActiveViewPortalRotation()));
				// Rotation is applied once, here, around the origin; the later translation to the
				// picked point then keeps that rotation.
				CellElement.ApplyTransform(cellTransform);

				BeginDynamics();

				NotificationManager.OutputPrompt(@"Select placement data point.");
			}
			else
			{
				//Move the label to the data point
				TransformInfo translation = new TransformInfo(DTransform3d.FromTranslation(new DVector3d(new DPoint3d() { X = 0, Y = 0, Z = 0 }, ev.Point)));
				// The label was built around the origin, so translating by the vector from the
				// origin to the point puts its origin at the data point. For example, a point at
				// (100, 50, 0) moves it by exactly (100, 50, 0).
				CellElement.ApplyTransform(translation);
				// Existing labels are deleted only when the new one is placed, so a reset before
				// placement keeps them.
				TalsaNex.DeleteLabelIdsFromDrawing((long)PanelElement.ElementId);
				CellElement.AddToModel();

				// Graphic group and item data are attached only after the label is in the model,
				// because both need its element id.
				ApplyGGToNetElement();
				AttachItemType();

				// Clearing the label returns the tool to panel selection for the next data point;
				// PanelElement is not cleared here.
				CellElement = null;
				PanelItemType = null;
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
			//A valid element is anything containing a PanelItemType
			int iElement = hitPath.Count;
			for (int iItem = 0; iItem < iElement; iItem++)
			{
				Element currentElement = hitPath.GetPathElement(iItem);
				var candidate = new PanelItemType(currentElement);
				if (candidate.IsValid)
				{
					return true;
				}
			}
			cantAcceptReason = @"This is not a panel.";
			return false;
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

		protected override void OnDynamicFrame(DgnButtonEvent ev)
		{
			if (CellElement != null)
			{
				// Dynamics draw the label shifted by the same origin-to-cursor vector used on
				// placement, so the preview lines up with the final position.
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
		/// Sets the prompt and the locate cursor. When elements are selected, the flag is set to
		/// true just before it is tested, so the "Select next panel or accept" branch never runs.
		/// </summary>
		protected void SetupForLocate()
		{
			string elemPromptString = String.Empty;
			bool doAccuSnap = true;

			//if we haven't yet selected any elements, then we need to prompt for a new element
			if (ElementAgenda.GetCount() < 1)
			{
				elemPromptString = "Select panel";
				doAccuSnap = true; //turn off accusnap
			}
			else
			{
				UserFinishedSelectingElements = true;

				//prompt for additional inputs depending on where we are in the logic
				if (UserFinishedSelectingElements)
				{
					elemPromptString = "Accept panel";
					doAccuSnap = false; //turn on accusnap
				}
				else
				{
					//prompt for the next action
					elemPromptString = "Select next panel or accept";
					doAccuSnap = true;
				}
			}

			//appropriate prompt for current operation
			AccuSnap.SnapEnabled = !doAccuSnap;
			SetLocateCursor(doAccuSnap);
			NotificationManager.OutputPrompt(elemPromptString);
		}

		/// <summary>
		/// Item data is made editable, written to the label, then made read-only again. The label
		/// records the panel's element id, "True" and the type "PANEL".
		/// </summary>
		private void AttachItemType()
		{
			var props = new PanelItemType();
			props.SetPropertiesIsReadOnly(false);

			var labelProperties = new LabelItemType();
			labelProperties.SetPropertiesIsReadOnly(false);

			//Attach label data to the placed label element
			var labelItem = new LabelItemType(CellElement);
			labelItem.Attach(PanelItemType.Element.ElementId.ToString(),
						"True",
						"PANEL");

			new PanelItemType().SetPropertiesIsReadOnly(true);
			new LabelItemType().SetPropertiesIsReadOnly(true);
		}

		public static void InstallNewInstance()
		{
			PlaceLabelPanel tool = new PlaceLabelPanel();
			tool.InstallTool();
		}
		#endregion
	}
}
