using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.Windowing;
using System;
using System.Collections.Generic;
using Bentley.MicroStation.General;
using Bentley.ECObjects;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.XML;
using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation.WinForms.Elements;
using Bentley.MicroStation.Elements;
using Bentley;
using Element = Bentley.Interop.MicroStationDGN.Element;
using Point3d = Bentley.Interop.MicroStationDGN.Point3d;
using View = Bentley.Interop.MicroStationDGN.View;
using LocateCriteria = Bentley.Interop.MicroStationDGN.LocateCriteria;

namespace BraviLia
{
    /// <summary>
    /// Locate handler for the post count label. Clicking a panel or a post starts the label
    /// placement command for that panel.
    /// </summary>
    class DrawPostCountLabelLocate : ILocateCommandEvents
    {
        public void Accept(Element e, ref Bentley.Interop.MicroStationDGN.Point3d Point, View View)
        {
            // Runs on the click only; the filter below also runs while the cursor passes over
            // elements, so it must not start anything.
            if (SignsItemTypeLibrary.IsAssemblyElement(e))
            {
                // For a panel, the new command is started before the old label is removed, and
                // PanelLabelId is set first because DrawPostCountLabel reads it.
                GetPostCountStartLabelPrimitive(e, ref Point);
                TalsaNex.RemovePostCountLabel(e);
            }
            else if (SignsItemTypeLibrary.IsPostElement(e))
            {
                GetPostLabelId(e, ref Point);
            }
        }

        public void LocateFailed()
        {
            // Make sure locate Event is still running
            SignsApp.microstation.CommandState.StartLocate(this);
        }

        public void LocateFilter(Element element, ref Point3d point, ref bool accepted)
        {
            // Fires with each element that is located in the screen
            if (element.IsCellElement())
            {
                if (SignsItemTypeLibrary.IsAssemblyElement(element))
                {
                    accepted = true;
                }
                else if (SignsItemTypeLibrary.IsPostElement(element))
                {
                    accepted = true;
                }
                else
                accepted = false;
            }
        }

        public void LocateReset()
        {
            // Empty function with required code to make C# compatible with events
        }

        public void Cleanup()
        {
            // Fires when the command ends
        }

        public void Start()
        {
            // Will fire when locate event starts
            LocateCriteria locateCriteria = SignsApp.microstation.CommandState.CreateLocateCriteria(false);
            SignsApp.microstation.CommandState.SetLocateCriteria(locateCriteria);
            // The shared label state is cleared so nothing from an earlier label carries over into
            // this command.
            TalsaNex.PanelLabelName = "";
            TalsaNex.PanelLabelState = "";
            TalsaNex.PanelLabelSize = "";
            TalsaNex.PanelLabelPayItem = "";
            TalsaNex.PanelLabelStation = "";
            TalsaNex.PanelLabelId = 0;
            SignsApp.microstation.CommandState.EnableAccuSnap();
            SignsApp.microstation.ShowCommand("Place Label");
            SignsApp.microstation.ShowPrompt("Select Panel or Post");
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
            // Empty function with required code to make C# compatible with events
        }

        private void GetPostCountStartLabelPrimitive(Element element, ref Point3d point)
        {
            try
            {
                TalsaNex.PanelLabelId = element.ID64;
                SignsApp.microstation.CommandState.StartPrimitive(new DrawPostCountLabel(), false);
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }
        }

        private void GetPostLabelId(Element post, ref Point3d point)
        {
            long postId = post.ID64;
            IEnumerable<ConnectorItemType> connectorItemTypes = TalsaNex.FindConnectorItemTypeInActiveDgnModel();
            foreach (ConnectorItemType connectorItemType in connectorItemTypes)
            {
                // The only time a ConnectorItemeType is made is between a post and a panel
                // Connectors with an empty target or source are skipped before conversion, since
                // Convert.ToInt64 would fail on an empty string.
                if (!string.IsNullOrEmpty(connectorItemType.TargetItemId) && Convert.ToInt64(connectorItemType.TargetItemId) == postId &&
                    !string.IsNullOrEmpty(connectorItemType.SourceItemId))
                {
                    TalsaNex.PanelLabelId = Convert.ToInt64(connectorItemType.SourceItemId);
                    // If the post has several matching connectors, the label is replaced and the
                    // primitive restarted once for each, and the last one wins.
                    TalsaNex.RemovePostCountLabel(SignsApp.microstation.ActiveModelReference.GetElementByID64(TalsaNex.PanelLabelId));
                    SignsApp.microstation.CommandState.StartPrimitive(new DrawPostCountLabel(), false);
                }
            }
        }
    }
}
