/*
 * Lets the user pick an alignment and then starts placing sign panels along it. Start installs
 * fresh locate criteria and shows the prompts. LocateFilter turns away construction-class
 * elements. Accept resolves the picked element in the active model or in a matching reference
 * attachment, then builds an alignment from it, or from its parent, through the active consensus
 * connection and stores it in TalsaNex.CurrentAlignment. The chainable curves of the pick go into
 * TalsaNex.AlignmentSelection before the DrawSignPanelsAlignment primitive starts. LocateReset and
 * Cleanup both clear the shared TalsaNex.IsPlacementCmd flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.Interop.MicroStationDGN;
using SignsApp = BraviLia.SignsApp;
using Bentley.CifNET.SDK.Edit;

namespace BraviLia
{
    public class DSPAlignmentLocate : ILocateCommandEvents
    {
        public DSPAlignmentLocate()
        {
        }

        public void Accept(Element e, ref Point3d Point, View View)
        {
            // Runs on the click only; the filter below also runs while the cursor passes over
            // elements, so it must not start anything.
            GetElementsStartDSPPrimitive(e, ref Point);
        }

        public void LocateFailed()
        {
        }

        public void LocateFilter(Element Element, ref Point3d Point, ref bool Accepted)
        {
            // Construction-class geometry is rejected, so only ordinary elements can be picked as
            // the alignment.
            if (Element.Class == MsdElementClass.Construction)
            {
                Accepted = false;
                return;
            }
            // Every other element is accepted; the panel command starts on the click, in Accept.
            Accepted = true;
        }

        public void LocateReset()
        {
            TalsaNex.IsPlacementCmd = false;
        }
        public void Cleanup() { TalsaNex.IsPlacementCmd = false; }
        public void Start()
        {
            // Criteria are created and applied before the prompts are shown, so they are in force
            // from the first pick.
            LocateCriteria criteria = SignsApp.microstation.CommandState.CreateLocateCriteria(false);
            SignsApp.microstation.CommandState.SetLocateCriteria(criteria);
            SignsApp.microstation.ShowCommand("Place Assembly");
            SignsApp.microstation.ShowPrompt("Select Alignment");
        }

        public void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode)
        {
        }

        /// <summary>
        /// Finds the picked element in the active model or, when it was picked in a reference, in
        /// the loaded attachment of that logical name, since an alignment can live in a reference
        /// file and ids are numbered per file.
        /// </summary>
        void GetElementsStartDSPPrimitive(Element e, ref Point3d Point)
        {
            try
            {
                long id64 = e.ID64;
                var elementId = new Bentley.DgnPlatformNET.ElementId(ref id64);
                // An element picked in an attachment skips the active-model lookup, because its id
                // is numbered in the reference file; element stays null and the attachment search
                // below runs.
                var element = e.ModelReference.IsAttachment ? null : SignsApp.GetActiveDgnModel().FindElementById(elementId);

                
                if (element == null)
                {
                    foreach (var attachment in SignsApp.GetActiveDgnModel().GetDgnAttachments())
                    {
                        // Attachments whose file is missing are skipped, and only an attachment
                        // with the picked element's logical name is searched; the loop stops at
                        // the first one that yields the element.
                        if (!attachment.IsMissingFile && attachment.LogicalName == e.ModelReference.AsAttachment.LogicalName)
                        {
                            element = attachment.GetDgnModel().FindElementById(elementId);
                            
                        }

                        if (element != null) break;
                    }

                    if (element == null)
                    {
                        
                        // Without a resolved element no alignment can be built, so the command
                        // logs, tells the user and stops here.
                        string msg = "Unable to locate the alignment. Halting Place Panel command.";
                        Common.LogUtility.LogError(msg);
                        Active.InfoMessage(msg);
                        return;
                    }

                    string msg2 = @"Got an element so lets keep going..." + element.ElementId.ToString();
                    Common.LogUtility.LogError(msg2);
                    Active.InfoMessage(msg2);
                }

                ConsensusConnectionEdit connection = ConsensusConnectionEdit.GetActive();

                if (connection == null)
                {
                    Common.LogUtility.LogError(@"con is null");
                }

                // An element with a parent builds the alignment from that parent; a standalone
                // element builds it from itself.
                TalsaNex.CurrentAlignment = element.ParentElement == null ? Bentley.CifNET.GeometryModel.SDK.Alignment.CreateFromElement(connection, element) : Bentley.CifNET.GeometryModel.SDK.Alignment.CreateFromElement(connection, element.ParentElement);

                
                
                if (TalsaNex.CurrentAlignment as Bentley.CifNET.SDK.ConsensusItem == null)
                {
                    Common.LogUtility.LogError("CurrentAlignment is null");
                }

                // A result that is not a ConsensusItem means the pick is not an alignment, so the
                // user is told and no primitive starts.
                if (TalsaNex.CurrentAlignment as Bentley.CifNET.SDK.ConsensusItem == null)
                {
                    SignsApp.microstation.MessageCenter.AddMessage("NOT AN ALIGNMENT", "", MsdMessageCenterPriority.Info, false);
                    Common.LogUtility.LogError("NOT AN ALIGNMENT");
                    return;
                }

                // The curves come from the interop element e that was picked, not from the
                // resolved element; a complex element contributes each of its chainable
                // sub-elements and a plain chainable element contributes itself.
                List<ChainableElement> curves = new List<ChainableElement>();
                if (e.IsComplexElement())
                {
                    ElementEnumerator enumerator = e.AsComplexElement().GetSubElements();
                    enumerator.Reset();

                    while (enumerator.MoveNext())
                    {
                        if (enumerator.Current.IsChainableElement())
                        {
                            Element curve = enumerator.Current;
                            curves.Add(curve.AsChainableElement());
                        }
                    }
                }
                else if (e.IsChainableElement())
                {
                    curves.Add(e.AsChainableElement());
                }

                // With no chainable curves nothing starts and the locate command stays active.
                if (curves.Count() > 0)
                {
                    TalsaNex.AlignmentSelection.SetElements(curves, SignsApp.microstation);
                    // The primitive takes over from this locate command and reads the selection
                    // and alignment stored in TalsaNex.
                    SignsApp.microstation.CommandState.StartPrimitive(new DrawSignPanelsAlignment(), false);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the pick quietly after being logged, leaving the shared
                // alignment state as it stood when the failure happened.
                Common.LogUtility.LogEx(ex);
            }

        }

    }
}
