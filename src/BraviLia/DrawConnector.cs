/*
 * Interactive command that joins a sign panel to a post with a connector line. Start caches the
 * connector items TalsaNex finds in the active model and prompts for a panel. Accept moves
 * activeStage from LocatePanel to LocatePost when an assembly cell is picked, then to
 * PanelAndPostLocated when a post cell is picked. At that point the cached connectors whose source
 * or target id is the post are deleted, PlacementGuide draws the new line, and the stage returns
 * to LocatePanel for the next pair.
 */
using System.Collections.Generic;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.MstnPlatformNET;
using ECSchemaIOHelpers;
using Bentley.ExpressionParserNET;
using Bentley.ECObjects.Schema;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.XML;
using Bentley.ECObjects.Formatting;
using System.Reflection;
using Bentley.Interop.MicroStationDGN;
using Bentley.Windowing;
using System.Windows.Forms;
using System.Windows.Interop;
using Bentley.GeometryNET;
using Point3d = Bentley.Interop.MicroStationDGN.Point3d;
using View = Bentley.Interop.MicroStationDGN.View;
using Bentley.DgnPlatformNET.AccuDraw;
using Bentley.GeometryNET.Operation;

namespace BraviLia
{
    class DrawConnector : ILocateCommandEvents
    {

        AssemblyItemType assemblyItemType;
        PostItemType postItemType;
        CellElement assemblyCellElement;
        CellElement postCellElement;
        
        #region Helpers
        Stage activeStage;

        /// <summary>
        /// Filled once by Start and searched by FindConnectorsForPost; it is not refreshed while
        /// the command runs.
        /// </summary>
        List<ConnectorItemType> connectorItemTypeCache;
        /// <summary>
        /// Connectors found for the current post, rebuilt on each completed pair before they are
        /// deleted.
        /// </summary>
        List<ConnectorItemType> connectorsForPost;
        
        private enum Stage
        {
            LocatePanel,
            LocatePost,
            PanelAndPostLocated
        }

        private void RemoveExistingConnectorsForPost()
        {
            foreach (ConnectorItemType conn in connectorsForPost)
            {
                // Each connector's element is removed from the model; the list is cleared
                // afterwards so it holds no deleted elements.
                conn.Element.DeleteFromModel();
            }
            connectorsForPost.Clear();
        }

        private void PromptForPanel()
        {
            SignsApp.microstation.ShowPrompt("Select Panel");
            activeStage = Stage.LocatePanel;
        }

        private void PromptForPost()
        {
            SignsApp.microstation.ShowPrompt("Select Post");
            activeStage = Stage.LocatePost;
        }


        private void DrawConnectorLine()
        {
            // The line runs between the panel cell and the post cell, takes the post's
            // AssemblyName and is passed the panel cell's graphic group.
            PlacementGuide.DrawConnectorLine(assemblyCellElement, postCellElement, postItemType.AssemblyName, true, assemblyCellElement.GraphicGroup);
        }

        #endregion

        #region Data Button
        public void Accept(Bentley.Interop.MicroStationDGN.Element e, ref Point3d Point, View View)
        {
            // Runs on the click only; the filter below also runs while the cursor passes over
            // elements, so it must not pick anything. Only cell elements can advance the stages.
            if (e.IsCellElement())
            {
                if (activeStage == Stage.LocatePanel)
                {
                    // A cell that is not an assembly leaves the stage at LocatePanel, so the user
                    // simply picks again.
                    if (SignsItemTypeLibrary.IsAssemblyElement(e))
                    {
                        //Add ECInstance variables
                        assemblyCellElement = e.AsCellElement();
                        assemblyItemType = new AssemblyItemType(assemblyCellElement);
                        PromptForPost();
                    }
                }
                else if (activeStage == Stage.LocatePost)
                {
                    if (SignsItemTypeLibrary.IsPostElement(e))
                    {
                        postItemType = new PostItemType(e);
                        postCellElement = e.AsCellElement();
                        activeStage = Stage.PanelAndPostLocated;
                    }
                }
            }
            using (new SuspendElementEventHandler())
            {
                // Checked after the stage switches above, so the same pick that finds the post
                // also draws the connector.
                if (activeStage == Stage.PanelAndPostLocated)
                {
                    connectorsForPost = FindConnectorsForPost(postItemType);

                    // Removing first and drawing afterwards keeps the new line out of the
                    // deletion, which acts only on the list just built from the cache.
                    RemoveExistingConnectorsForPost();

                    DrawConnectorLine();

                    activeStage = Stage.LocatePanel;
                }
            }
        }


        public void LocateFailed()
        {
            // Restarts locating with this object so picks keep coming to LocateFilter and Accept.
            SignsApp.microstation.CommandState.StartLocate(this);
        }


        private List<ConnectorItemType> FindConnectorsForPost(PostItemType postElem)
        {
            List<ConnectorItemType> returnList = new List<ConnectorItemType>();
            // An invalid post gives an empty list, so nothing is deleted.
            if (postElem.IsValid)
            {
                // Matching is on text: the post id's ToString() result is compared with the stored
                // strings, and a connector counts when either of its ends equals it.
                string postElementId = postElem.Element.ElementId.ToString();

                foreach (ConnectorItemType con in connectorItemTypeCache)
                {
                    if (con.TargetItemId == postElementId || con.SourceItemId == postElementId)
                        returnList.Add(con);
                }
            }


            return returnList;
        }
        #endregion


        public void LocateFilter(Bentley.Interop.MicroStationDGN.Element Element, ref Point3d Point, ref bool Accepted)
        {
            // Cell elements are accepted; the stages advance on the click, in Accept, and
            // anything else is silently ignored.
            if (Element.IsCellElement())
            {
                Accepted = true;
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
            // Default criteria from CreateLocateCriteria(false) are installed; LocateFilter then
            // narrows picks to cells.
            LocateCriteria criteria = SignsApp.microstation.CommandState.CreateLocateCriteria(false);

            SignsApp.microstation.CommandState.SetLocateCriteria(criteria);


            connectorItemTypeCache = TalsaNex.FindConnectorItemTypeInActiveDgnModel();

            SignsApp.microstation.ShowCommand("Draw Connector");
            PromptForPanel();
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
        }




    }
}
