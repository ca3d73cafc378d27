/*
 * An interactive element-set tool that reassigns sign assembly components to a chosen alignment in
 * two stages. OnPostInstall opens a ConsensusConnection on the active model and starts picking.
 * The first data click that yields an alignment (built from the picked element or its parent
 * through that connection) stores its name. Each later click on an assembly component highlights
 * its graphic group and hands it to TalsaNex.ChangeAlignment. Reset clears highlights and exits,
 * which disposes the connection.
 */
using System;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.WinForms;
using Bentley.Internal.MicroStation.Elements;
using Bentley.MstnPlatformNET.InteropServices;
using System.Threading;
using Bentley.Internal.MicroStation.ElementHandler;
using Bentley.Internal.MicroStation;
using Element = Bentley.DgnPlatformNET.Elements.Element;

namespace BraviLia
{
    class ChangeAlignmentTool : DgnElementSetTool
    {
        /// <summary>
        /// Created in OnPostInstall and disposed and nulled in ExitTool;
        /// Alignment.CreateFromElement reads geometry through it, so it must exist before the first
        /// data click.
        /// </summary>
        private ConsensusConnection m_con;
        /// <summary>
        /// Empty until an alignment is successfully picked; its emptiness alone decides whether a
        /// click selects the alignment or a component.
        /// </summary>
        private string AlignmentName { get; set; }

        public ChangeAlignmentTool()
        {
        }
        protected override string GetToolName()
        {
            return "Change alignment";
        }
        protected override bool IsModifyOriginal()
        {
            return false;
        }
        /// <summary>
        /// Restarting installs a fresh instance, so AlignmentName starts empty again and the user
        /// must re-pick the alignment.
        /// </summary>
        protected override void OnRestartTool()
        {
            InstallNewInstance();
        }
        protected override void ExitTool()
        {
            if (m_con != null)
            {
                m_con.Dispose();
            }
            m_con = null;
            base.ExitTool();
        }
        protected override void OnPostInstall()
        {
            base.BeginPickElements();
            AccuSnap.LocateEnabled = true;
            AccuSnap.SnapEnabled = true;

            m_con = new ConsensusConnection(Session.Instance.GetActiveDgnModelRef());

            base.OnPostInstall();

            if (String.IsNullOrEmpty(AlignmentName))
                NotificationManager.OutputPrompt("Select target alignment");
        }
        protected override bool OnDataButton(DgnButtonEvent ev)
        {
            HitPath locateResult = DoLocate(ev, true, 1);
            if (locateResult == null)
                return false;
            Element element = locateResult.GetCursorElement();
            if (element == null)
                return false;

            if (String.IsNullOrEmpty(AlignmentName))
            {
                element.DgnModelRef.GetDgnModel();
                // Select an alignment if it hasn't yet been selected
                TalsaNex.CurrentAlignment = element.ParentElement == null ?
                    Alignment.CreateFromElement(m_con, element) :
                    Alignment.CreateFromElement(m_con, element.ParentElement);
                // On failure the name stays empty, so the next click again tries to pick an
                // alignment rather than a component.
                if (TalsaNex.CurrentAlignment == null)
                {
                    TalsaNex.RemoveAllHighlightsFromDrawing();
                    return false;
                }
                // The name comes from AlignmentUtility's current alignment rather than from CurrentAlignment,
                // so it depends on CreateFromElement setting that value.
                AlignmentName = AlignmentUtility.CurrentAlignmentName;
                TalsaNex.HighlightElement(element);
                NotificationManager.OutputPrompt("Select a sign assembly component");
            }
            else if (SignsItemTypeLibrary.IsAssemblyComponent(element) || SignsItemTypeLibrary.IsAssemblyComponent(element.ParentElement))
            {
                // Reached only once an alignment is chosen, and only when the element or its
                // parent is an assembly component; any other element is ignored, yet the click
                // still returns true.
                TalsaNex.HighlightGraphicGroup(element);
                TalsaNex.ChangeAlignment(AlignmentName, element);
            }
            return true;
        }

        /// <summary>
        /// Returning Error keeps the set-tool pipeline from writing anything itself; all changes go
        /// through TalsaNex.
        /// </summary>
        public override StatusInt OnElementModify(Element element)
        {
            return StatusInt.Error;
        }
        protected override bool OnResetButton(DgnButtonEvent ev)
        {
            TalsaNex.RemoveAllHighlightsFromDrawing();
            // Goes through this class's ExitTool, so the connection is disposed before the base
            // tool exits.
            ExitTool();
            return true;
        }

        public static void InstallNewInstance()
        {
            ChangeAlignmentTool tool = new ChangeAlignmentTool();
            tool.InstallTool();
            Thread.Sleep(3000);
        }
    }
}
