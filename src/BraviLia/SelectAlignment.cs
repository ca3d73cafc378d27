/*
 * Lets the user pick one alignment element and hands the resulting Alignment to a callback
 * supplied at install time, then exits. OnPostLocate accepts only elements that AlignmentUtility
 * can turn into an Alignment, and OnDataButton repeats that conversion on the picked element. A
 * reset clears highlights and exits without calling the callback.
 */
using Common;
using System;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.ECObjects.Instance;
using Bentley.GeometryNET;

namespace BraviLia
{
	public class SelectAlignment : DgnElementSetTool
	{
		#region Constructor
		public SelectAlignment()
			: base(0, 0)
		{

		}
		#endregion

		#region Override methods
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

		protected override bool IsModifyOriginal()
		{
			return false;
		}

		protected override bool OnResetButton(DgnButtonEvent ev)
		{
			ElementUtility.RemoveAllHighlightsFromDrawing();
			ExitTool();
			return true;
		}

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
		/// Returns false and stays active when nothing usable is picked. On success it calls the
		/// callback once and exits.
		/// </summary>
		protected override bool OnDataButton(DgnButtonEvent ev)
		{
			using (TimerManager.CreateTimer("SelectAlignment.OnDataButton"))
			{
				DisplayPath hitPath = DoLocate(ev, true, 0);
				if (hitPath == null)
				{
					return false;
				}

				Element cursorElement = hitPath.GetCursorElement();
				if (cursorElement == null)
				{
					return false;
				}
				Alignment alignment = AlignmentUtility.CreateFromElement(cursorElement);
				if (null == alignment)
				{
					return false;
				}

				// An alignment that fails validation is only logged; it is still passed to the
				// callback.
				if (!AlignmentUtility.ValidAlignment(alignment))
				{
					LogUtility.LogDebug(alignment.Name + "*** ***  alignment NOT valid");
				}

				OnAlignmentSelected(alignment);
				// Exiting right after the callback means each installation delivers at most one
				// alignment.
				ExitTool();
				return true;
			}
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
			if (null == AlignmentUtility.CreateFromElement(cursorElement))
			{
				cantAcceptReason = @"This is not an alignment element.";
				return false;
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
			// Reinstalls with the same callback, so a restart keeps delivering to the original
			// caller.
			InstallNewInstance(this.OnAlignmentSelected);
		}

		#endregion

		#region Class methods
		protected void SetupForLocate()
		{
			string elemPromptString = String.Empty;
			bool doAccuSnap = true;

			//if we haven't yet selected any elements, then we need to prompt for a new element
			if (ElementAgenda.GetCount() < 1)
			{
				elemPromptString = "Select alignment";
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
		/// The callback is stored before InstallTool because OnDataButton and OnRestartTool read
		/// it.
		/// </summary>
		public static void InstallNewInstance(AlignmentSelected onAlignmentSelected)
		{
			SelectAlignment tool = new SelectAlignment();
			tool.OnAlignmentSelected = onAlignmentSelected;
			tool.InstallTool();
		}

		#endregion

		#region Events
		/// <summary>
		/// Set only through InstallNewInstance.
		/// </summary>
		private AlignmentSelected OnAlignmentSelected;
		#endregion
	}
}
