/*
 * An interactive tool that copies a whole sign assembly and places the copy with a second click.
 * The first data click locates an element, gathers every element of its assembly, sorts them into
 * panel, post and other lists, records their centres and their angles to the assembly's alignment,
 * and starts dynamics. While dynamics run, OnDynamicFrame passes the tool and cursor to
 * CopyAssemblyToolTransformations for the preview. A later click makes real copies through
 * CopyAssemblyOperation, moves them to the point, draws connectors, registers them with TalsaNex
 * and rebuilds post labels. All per-pick state lives in Data, which both clicks and the
 * transformation helpers share.
 */
using System;
using System.Collections.Generic;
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
using Point3d = Bentley.Interop.MicroStationDGN.Point3d;

namespace BraviLia
{
    public class CopyAssemblyTool : DgnElementSetTool
    {
        /// <summary>
        /// Shared state between the pick click, the preview frames and the placement click; the
        /// tool hands itself to CopyAssemblyToolTransformations, which is how that state leaves
        /// this class.
        /// </summary>
        public CopyAssemblyToolData Data { get; } = new CopyAssemblyToolData();

        public CopyAssemblyTool()
        {
        }

        protected override string GetToolName()
        {
            return "Copy assemby";
        }

        protected override bool IsModifyOriginal()
        {
            return false;
        }

        /// <summary>
        /// The base pipeline makes no copy; copies come only from CopyAssemblyOperation in
        /// PlaceTheAssemblyCopy.
        /// </summary>
        public override bool WantMakeCopy()
        {
            return false;
        }

        /// <summary>
        /// Enables OnDynamicFrame once BeginDynamics has been called after a pick.
        /// </summary>
        protected override bool WantDynamics()
        {
            return true;
        }

        protected override void OnPostInstall()
        {
            base.BeginPickElements();
            AccuSnap.LocateEnabled = true;
            AccuSnap.SnapEnabled = true;

            base.OnPostInstall();

            NotificationManager.OutputPrompt("Select an assembly");
        }

        /// <summary>
        /// Returning Error keeps the set-tool pipeline from writing the located elements; all
        /// changes are made in PlaceTheAssemblyCopy.
        /// </summary>
        public override StatusInt OnElementModify(Element element)
        {
            return StatusInt.Error;
        }

        protected override void OnRestartTool()
        {
            InstallNewInstance();
        }

        protected override bool OnResetButton(DgnButtonEvent ev)
        {
            TalsaNex.RemoveAllHighlightsFromDrawing();
            ExitTool();
            return true;
        }

        public static void InstallNewInstance()
        {
            CopyAssemblyTool tool = new CopyAssemblyTool();
            tool.InstallTool();
            Thread.Sleep(3000);
        }


        // tool methods

        private bool IsAlignmentAndElementValid()
        {
            // Both the alignment and its element must be present; otherwise every angle below
            // falls back to zero.
            return Data.AlignmentFromProperty != null && Data.AlignmentFromProperty.Element != null;
        }

        private Bentley.Interop.MicroStationDGN.Element GetAlignmentAsComElement()
        {
            if (!IsAlignmentAndElementValid())
                return null;

            // The alignment is fetched as a COM element by its ID so the interop
            // IntersectableElement projection can be used.
            return Common.ElementUtility.GetElementByID64((long)Data.AlignmentFromProperty.Element.ElementId, true);
        }

        private double ConvertMasterToUor(double numberInMeters)
        {
            // A value is first turned into master units, then scaled, so 2 master units at 10000
            // UORs per unit gives 20000.
            double uorsPerMasterUnit = SignsApp.microstation.ActiveModelReference.UORsPerMasterUnit;
            double masterUnits = Common.ObjectUtility.ConvertMeterToMaster(numberInMeters);
            return uorsPerMasterUnit * masterUnits;
        }

        /// <summary>
        /// Projects the point perpendicularly onto the alignment and returns the direction from
        /// that foot back to the point. For example, point (5,3) with foot (5,0) gives Atan2(3,0) =
        /// 90 degrees. A zero angle is also returned when there is no alignment or it is not
        /// intersectable, so zero does not prove the point lies along the X axis.
        /// </summary>
        public Angle GetAngleFromPointToAlignment(DPoint3d point)
        {
            Bentley.Interop.MicroStationDGN.Element alignmentElement = GetAlignmentAsComElement();
            if (alignmentElement == null)
            {
                return Angle.FromRadians(0.0);
            }
            

            IntersectableElement alignment = alignmentElement as IntersectableElement;
            if (alignment != null)
            {
                // The point goes through PlacementGuide.FromUor before the COM projection, so the
                // foot and the Atan2 differences are in the same units as extPosition.
                Point3d extPosition = Common.ObjectUtility.ConvertNetPoint3dToComPoint3d(PlacementGuide.FromUor(point));
                Point3d result = alignment.ProjectPointOnPerpendicular2(extPosition, SignsApp.microstation.Matrix3dIdentity());
                return Angle.FromRadians(Math.Atan2(extPosition.Y - result.Y, extPosition.X - result.X));
            }

            return Angle.FromRadians(0.0);


        }

        private void SetAlignmentFromAssemblyElement(Element assemblyElement)
        {
            AssemblyItemType assemblyItemType = new AssemblyItemType(assemblyElement);
            // When the item type is not valid the previous AlignmentFromProperty is kept.
            if (assemblyItemType.IsValid)
            {
                // May come back null when no alignment matches the name, which makes the angles
                // zero.
                Data.AlignmentFromProperty = AlignmentUtility.FindAlignmentByName(assemblyItemType.Alignment);
            }
        }

        /// <summary>
        /// Builds a temporary-draw redraw on the active viewport; DoCopyPreviewRedraw uses the
        /// object stored here, so this must run first.
        /// </summary>
        public void UpdateRedrawElemsForCopyPreview()
        {
            Data.RedrawElemsForCopyPreview = new RedrawElems();
            Data.RedrawElemsForCopyPreview.SetDynamicsViewsFromActiveViewSet(Session.GetActiveViewport());
            Data.RedrawElemsForCopyPreview.DrawMode = DgnDrawMode.TempDraw;
            Data.RedrawElemsForCopyPreview.DrawPurpose = DrawPurpose.ForceRedraw;
        }

        public void DoCopyPreviewRedraw(List<Element> elements)
        {
            elements.ForEach((Element elem) => Data.RedrawElemsForCopyPreview.DoRedraw(elem));
        }

        protected override void OnDynamicFrame(DgnButtonEvent ev)
        {
            CopyAssemblyToolTransformations.TransformAndRedrawDynamicElements(this, ev.Point);
        }

        private bool TryLocateAssemblyElement(DgnButtonEvent ev, out Element element)
        {
            element = null;
            HitPath locateResult = DoLocate(ev, true, 0);
            if (locateResult == null)
                return false;
            element = locateResult.GetCursorElement();
            if (element == null)
                return false;

            return true;
        }

        /// <summary>
        /// Each element lands in the first list whose predicate matches: FindIndex stops at the
        /// first true, so an element carrying both item types goes to the panel list only. Elements
        /// with neither go to the other list, input order is kept, and an empty input yields three
        /// empty lists.
        /// </summary>
        private void SortElementsIntoPanelAndPostLists(List<Element> elements,
            out List<Element> panelElemsOut, out List<Element> postElemsOut, out List<Element> otherElemsOut)
        {
            List<Element> panelElems = new List<Element>();
            List<Element> postElems = new List<Element>();
            List<Element> otherElems = new List<Element>();

            List<Predicate<Element>> predicates = new List<Predicate<Element>>
            {
                (Element e) => AddIfHasItemType(e, AssemblyItemType.StaticTypeName, panelElems),
                (Element e) => AddIfHasItemType(e, PostItemType.StaticTypeName, postElems)
            };

            foreach (var element in elements)
            {
                // The predicates add as a side effect, so a match both files the element and ends
                // the search.
                if (predicates.FindIndex((pred) => pred(element)) == -1)
                {
                    // add this to otherElems if none of the predicates add it
                    otherElems.Add(element);
                }
            }

            panelElemsOut = panelElems;
            postElemsOut = postElems;
            otherElemsOut = otherElems;
        }

        private void BeginDynamicsFromLocatedElement(Element element, DgnButtonEvent ev)
        {
            Data.DynamicElements = Common.ElementUtility.FindAssemblyElementsForElement(element);

            // If no assembly elements are found nothing starts, the count stays zero, and the next
            // click again tries to locate.
            if (Data.DynamicElements.Count > 0)
            {
                // Only the first element is used to look up the alignment name.
                SetAlignmentFromAssemblyElement(Data.DynamicElements[0]);

                SortElementsIntoPanelAndPostLists(Data.DynamicElements, 
                    out Data.PanelElements, out Data.PostElements, out Data.OtherElements);

                // The ID is kept because placement re-fetches the element by ID instead of using
                // the stored reference.
                Data.SelectedElementId = element.ElementId;
                Data.SelectedElement = element;
                Data.OriginStartPoint = Common.ElementUtility.FindCenterOfElements(Data.DynamicElements);
                Data.PanelCenterStartPoint = Common.ElementUtility.FindCenterOfElements(Data.PanelElements);
                Data.PostCenterStartPoint = Common.ElementUtility.FindCenterOfElements(Data.PostElements);
                // StartPoint begins at the centre of the whole set; the separate panel and post
                // centres and their angles let the groups be handled apart.
                Data.StartPoint = Data.OriginStartPoint;
                Data.OriginStartPointToAlignmentAngle = GetAngleFromPointToAlignment(Data.OriginStartPoint);
                Data.PanelCenterAngleToAlignment = GetAngleFromPointToAlignment(Data.PanelCenterStartPoint);
                Data.PostCenterAngleToAlignment = GetAngleFromPointToAlignment(Data.PostCenterStartPoint);
                BeginDynamics();
                NotificationManager.OutputPrompt("Select placement data point.");
            }
        }

        private void PlaceTheAssemblyCopy(DgnButtonEvent ev)
        {
            // Element event handling is suspended for the whole copy, move and registration, and
            // resumes when the using block ends, even on an exception.
            using (new SuspendElementEventHandler())
            {
                Data.SelectedElement = Common.ElementUtility.FindElementById((long)Data.SelectedElementId);
                CopyAssemblyOperation.Result res = CopyAssemblyOperation.CopyAssemblyElementsForElement(Data.SelectedElement);
                List<Element> panelElements;
                List<Element> postElements;
                List<Element> otherElements;
                // The copies are sorted with the same rules as the originals, so each group is
                // transformed like its preview.
                SortElementsIntoPanelAndPostLists(res.CopiedElements, out panelElements, out postElements, out otherElements);

                CopyAssemblyToolTransformations.TransformElements(this, new CopyAssemblyTransformParameters(
                    ev.Point, panelElements, postElements, otherElements));

                // Runs after the copies have been moved, so it works on their placed positions.
                res.UpdateElementsAndDrawConnectorLines();

                TalsaNex.ImportAssembly(res.AssemblyItemTypeCopy); // registers the copied elements with this application
                foreach (PostItemType copiedPostItemType in res.CopiedPostItemTypes)
                {
                    // Posts whose assembly name matches the copied assembly are already covered by
                    // the first import; only those belonging to another assembly are imported
                    // separately.
                    if (copiedPostItemType.AssemblyName != res.AssemblyItemTypeCopy.Name)
                    {
                        TalsaNex.ImportAssembly(copiedPostItemType); // register the post-only assemblies too
                    }
                }

                // Labels are rebuilt for the copied posts, not the originals.
                foreach (var item in postElements)
                {
                    LabelUtility.RecreatePostLabels(new PostItemType(item));
                }
            }
        }

        /// <summary>
        /// Data is not cleared after placing, so once an assembly is picked every further data
        /// click places another copy until reset. Any exception is logged and the click returns
        /// false.
        /// </summary>
        protected override bool OnDataButton(DgnButtonEvent ev)
        {
            try
            {
                if (Data.DynamicElements.Count == 0) // no elements have been selected
                {
                    // there's no real point in this check
                    // it's only here to make the ReSharper warning go away
                    if (ev == null)
                        return false;

                    Element element;

                    if (!TryLocateAssemblyElement(ev, out element))
                        return false;

                    BeginDynamicsFromLocatedElement(element, ev);
                }
                else // we already have the element, so this click represents the data point placement, so just place it here
                {
                    PlaceTheAssemblyCopy(ev);
                }

                return true;
            }
            catch (Exception ex)
            {
                Common.LogUtility.LogEx(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns whether the element was added, which lets it serve directly as a sorting
        /// predicate.
        /// </summary>
        internal static bool AddIfHasItemType(Element element, string itemTypeName, List<Element> listToAddTo)
        {
            var itemType = ItemTypeUtility.GetCustomItemFromElement(element, SignsItemTypeLibrary.LibraryName, itemTypeName);
            if (itemType == null)
                return false;

            listToAddTo.Add(element);
            return true;
        }
    }
}
