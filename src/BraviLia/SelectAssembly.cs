/*
 * Lets the user pick any element that belongs to a sign assembly and passes that assembly's name
 * to a callback supplied at install time, then exits. OnPostLocate accepts elements that carry a
 * valid assembly, panel, connector or post item type. OnDataButton reads the name from the first
 * of those that is valid. If that name is empty the click is ignored and the tool stays active. A
 * reset clears highlights and exits without calling the callback.
 */
using Common;
using System;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.ECObjects.Instance;
using Bentley.GeometryNET;

namespace BraviLia
{
    public class SelectAssembly : DgnElementSetTool
    {
		#region Constructor
		public SelectAssembly() : base(0, 0)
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
        /// True if any of the four item types is valid on the element. Only validity is checked,
        /// not whether an assembly name is present.
        /// </summary>
        private bool IsAssembly(Element element)
        {
			AssemblyItemType assemblyItem = new AssemblyItemType(element);
			PanelItemType panelItem = new PanelItemType(element);
			ConnectorItemType connectorItem = new ConnectorItemType(element);
			PostItemType postItem = new PostItemType(element);

			return assemblyItem.IsValid || panelItem.IsValid || connectorItem.IsValid || postItem.IsValid;
		}

		/// <summary>
		/// Check the passed element for an associated item type (panel, post, etc) and returns its assembly name
		/// </summary>
		private bool GetAssemblyName(Element element, out string assemblyName)
		{
			assemblyName = string.Empty;
			AssemblyItemType assemblyItem = new AssemblyItemType(element);
			PanelItemType panelItem = new PanelItemType(element);
			ConnectorItemType connectorItem = new ConnectorItemType(element);
			PostItemType postItem = new PostItemType(element);

			// Checks in a fixed order and stops at the first valid type, so an element carrying
			// both a panel and a post item type yields the panel's AssemblyName. The assembly item
			// type supplies its own Name; the other three supply their AssemblyName.
			if (assemblyItem.IsValid)
			{
				assemblyName = assemblyItem.Name;
			}
			else if (panelItem.IsValid)
			{
				assemblyName = panelItem.AssemblyName;
			}
			else if (connectorItem.IsValid)
			{
				assemblyName = connectorItem.AssemblyName;
			}
			else if (postItem.IsValid)
			{
				assemblyName = postItem.AssemblyName;
			}
			// An empty or null name returns false even when an item type was valid, so
			// OnDataButton ignores that click.
			return !String.IsNullOrEmpty(assemblyName);
		}

		/// <summary>
		/// On success it calls the callback once with the assembly name and exits. Otherwise it
		/// returns false and keeps the tool running for another pick.
		/// </summary>
		protected override bool OnDataButton(DgnButtonEvent ev)
        {
            using (TimerManager.CreateTimer("SelectAssembly.OnDataButton"))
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
                string assemblyName;
                if (GetAssemblyName(cursorElement, out assemblyName))
                {
                    OnAssemblySelected(assemblyName);
					ExitTool();
					return true;
                }

                return false;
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

            {
                // Uses the same four item types as GetAssemblyName, so an element accepted here is
                // rejected later in OnDataButton only when its name is empty.
                if (!IsAssembly(cursorElement))
                {
                    cantAcceptReason = @"This is not an assembly element.";
                    return false;
                }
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
            // Reinstalls with the same callback, so a restart keeps delivering names to the
            // original caller.
            InstallNewInstance(this.OnAssemblySelected);
        }

		#endregion

		#region Class methods
        /// <summary>
        /// SnapEnabled is always set to the opposite of the locate cursor flag. With an empty
        /// agenda the locate cursor is on and AccuSnap is off; otherwise AccuSnap is on and the
        /// locate cursor is off.
        /// </summary>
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
        public static void InstallNewInstance(AssemblySelected onAssemblySelected)
        {
            SelectAssembly tool = new SelectAssembly();
            tool.OnAssemblySelected = onAssemblySelected;
            tool.InstallTool();
        }

		#endregion

		#region Events
		/// <summary>
		/// Set only through InstallNewInstance and called at most once per installation, from
		/// OnDataButton.
		/// </summary>
		private AssemblySelected OnAssemblySelected;
		#endregion
	}
}
