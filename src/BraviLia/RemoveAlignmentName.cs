/*
 * A MicroStation locate command that clears the alignment name on a picked sign cell. LocateFilter
 * lets only cells be picked. Accept finds the DgnPlatform element and empties the post's
 * Alignment, or otherwise the assembly's. Errors are logged.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.Interop.MicroStationDGN;
using System;

namespace BraviLia
{
    class RemoveAlignmentName:ILocateCommandEvents
    {

        public void Accept(Element e, ref Point3d Point, View View)
        {
            try
            {
                var id = e.ID64;
                var elementId = new ElementId(ref id);
                var dgnmodel = SignsApp.GetActiveDgnModel();
                // The located interop element is looked up by its ID in the active model so the
                // item-type wrappers can read it.
                var element = dgnmodel.FindElementById(elementId);
                SignsApp.microstation.MessageCenter.AddMessage("Remove Alignment Name ", "", MsdMessageCenterPriority.msdMessageCenterPriorityInfo, false);
                var postitem = new PostItemType(element);
                if (postitem.IsValid)
                {
                    SignsApp.microstation.MessageCenter.AddMessage("Remove Alignment Name From Post ", "", MsdMessageCenterPriority.msdMessageCenterPriorityInfo, false);
                    postitem.Alignment = string.Empty;
                    // An element that is a valid post is handled as a post only, and the assembly
                    // check is skipped.
                    return;
                }
                var assemblyitem = new AssemblyItemType(element);
                if(assemblyitem.IsValid)
                    assemblyitem.Alignment = string.Empty;
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
            }        }

        public void LocateFailed()
        {
            // Restarting the locate keeps the command active after a miss instead of ending it.
            SignsApp.microstation.CommandState.StartLocate(this);
        }

        public void LocateFilter(Element Element, ref Point3d Point, ref bool Accepted)
        {

            // Only cells can be picked.
            if (Element.IsCellElement())
            {
                Accepted = true;
            }
            else
            {
                Accepted = false;
            }
        }

        public void LocateReset()
        {/*intentionally left blank*/ }

        public void Cleanup()
        {/*intentionally left blank*/}

        public void Start()
        {
            SignsApp.microstation.ShowCommand("Convert Free");
            SignsApp.microstation.ShowPrompt("Select Panel/Post");

        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        { /*intentionally left blank*/}
    }
}
