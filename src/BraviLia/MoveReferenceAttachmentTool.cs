/*
 * Interactive tool that moves a reference attachment by dragging one of its elements. Installation
 * starts element picking with AccuSnap; the first data point must hit an element from a referenced
 * file, which fixes the start point, the referenced model and that model's elements, and starts
 * dynamics drawing those elements between the start point and the cursor. Each later data point
 * translates the attachment by the distance moved, redraws the view, rebuilds connectors and post
 * and label stations, then makes that point the new start so the attachment can be moved again. A
 * reset clears the state and exits.
 */
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Common;
using BTransform3d = Bentley.Interop.MicroStationDGN.Transform3d;

namespace BraviLia
{
    class MoveReferenceAttachmentTool : DgnElementSetTool
    {
        /// <summary>
        /// Model of the picked reference; set on the first data point and used afterwards for the
        /// attachment lookup, the unit conversion and element reloads.
        /// </summary>
        private DgnModel SelectedModel { get; set; }
        private DPoint3d StartPoint { get; set; }
        private List<Element> SelectedElements { get; set; } = new List<Element>();

        #region Public Override Methods

        protected override string GetToolName()
        {
            return "Move reference attachment";
        }

        /// <summary>
        /// False because the tool changes the attachment through its transform rather than the
        /// located elements; OnElementModify likewise returns Error.
        /// </summary>
        protected override bool IsModifyOriginal()
        {
            return false;
        }

        protected override void OnPostInstall()
        {
            BeginPickElements();
            AccuSnap.LocateEnabled = true;
            AccuSnap.SnapEnabled = true;
            base.OnPostInstall();
            NotificationManager.OutputPrompt("Select an element from the referenced file you want to move.");
        }

        private void ReplaceConnectors()
        {
            var items = ElementUtility.FindPostItemTypesFromModel(SelectedModel);

            ElementUtility.ReplaceConnectors(items);
        }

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
            // State is cleared and highlights are removed before exiting, so a reset leaves no
            // selection behind.
            InitializeTool();
            ExitTool();
            return true;
        }

        #endregion

        #region Public Static Methods

        public static void InstallNewInstance()
        {
            var tool = new MoveReferenceAttachmentTool();
            tool.InstallTool();

            // Blocks the calling thread for 3000 ms after installing the tool.
            System.Threading.Thread.Sleep(3000); // 3 seconds
        }

        protected override void OnDynamicFrame(DgnButtonEvent ev)
        {
            // Dynamics are only drawn once the first data point has loaded elements.
            if (SelectedElements.Count > 0)
            {
                ElementUtility.DrawDynamicElements(SelectedElements, StartPoint, ev.Point);
            }
        }

        #endregion

        #region Private Methods

        private void ApplyTransformToSelectedElements()
        {
            // Applies the transform info obtained for the selected model to each loaded element;
            // each call's status is discarded, so one failure does not stop the rest.
            TransformInfo transformInfo = ElementUtility.GetDgnTransformInfo(SelectedModel);
            foreach (Element element in SelectedElements)
            {
                _ = element.ApplyTransform(transformInfo);
            }
        }

        private BTransform3d CalculateTransform(DPoint3d startPoint, DPoint3d endPoint)
        {
            _ = ElementUtility.GetModelReference(SelectedModel.ModelName);
            // Event points are in UORs and the attachment transform takes master units; e.g. with
            // 10000 UORs per master unit a drag of (25000, -5000, 0) becomes a translation of
            // (2.5, -0.5, 0).
            var uorPerMaster = SelectedModel.GetModelInfo().UorPerMaster;
            var d = endPoint - StartPoint;
            var translation = new Bentley.Interop.MicroStationDGN.Point3d
            {
                X = d.X / uorPerMaster,
                Y = d.Y / uorPerMaster,
                Z = d.Z / uorPerMaster
            };
            // Builds a translation-only transform from the converted offset through the
            // MicroStation COM interface.
            return SignsApp.microstation.Transform3dFromPoint3d(ref translation);
        }

        private void MoveReferenceAttachment(DPoint3d endPoint)
        {
            var modelReference = ElementUtility.GetModelReference(SelectedModel.ModelName);
            // If no attachment matches the model's name, nothing is moved.
            if (modelReference == null) { return; }

            var transform = CalculateTransform(StartPoint, endPoint);
            var attachment = modelReference.AsAttachment;
            // The translation is applied to the attachment itself and then rewritten so the change
            // is stored.
            attachment.Transform(ref transform, true);
            attachment.Rewrite();
        }

        private static void RedrawView(int viewNumber)
        {
            var activeViewInformation = SignsApp.GetActiveDgnFile().GetViewGroups().GetActiveViewInformation(viewNumber);
            // Copies the active view group into a new transient group, puts the given view's
            // current information into it and makes that group active.
            var viewGroup = new ViewGroup(SignsApp.GetActiveDgnModel(), transient: true, "Transient View Group", false);
            ViewGroupCopyOptions copyOptions = new ViewGroupCopyOptions
            {
                NewName = "Transient View Group"
            };
            viewGroup.From(SignsApp.GetActiveDgnFile().GetViewGroups().GetActive(), copyOptions);
            viewGroup.SetViewInformation(activeViewInformation, viewNumber);
            SignsApp.GetActiveDgnModel().GetDgnFile().GetViewGroups().MakeActive(viewGroup, false);
        }

        /// <summary>
        /// An element counts as active-model unless its instance id names another file, model or
        /// logical name; ids are numbered per file, so a referenced element's id may also exist in
        /// the active model.
        /// </summary>
        private static bool IsElementInActiveDgnModel(Element element)
        {
            return !ElementUtility.ElementIsInReferenceFile(element);
        }

        #endregion

        #region Input Methods

        protected override bool OnDataButton(DgnButtonEvent ev)
        {
            if (SelectedElements.Count == 0)
            {
                var path = DoLocate(ev, plot: true, 0);
                if (path == null) { return false; }
                var selectedElement = path.GetCursorElement();
                if (selectedElement == null) { return false; }

                // Picks in the active model are refused; only elements from another file start a
                // move.
                if (IsElementInActiveDgnModel(selectedElement)) { return false; }

                StartPoint = ev.Point;
                SelectedModel = selectedElement.DgnModelRef.GetDgnModel();
                // All elements of the referenced model are loaded, not only the picked one, so
                // dynamics show the whole attachment moving.
                SelectedElements = ElementUtility.GetElementsFromModel(SelectedModel);
                

                ApplyTransformToSelectedElements();

                if (SelectedElements.Count > 0) { BeginDynamics(); NotificationManager.OutputPrompt("Select new position data point."); }
            }
            else
            {
                // A second click on the start point is ignored, so no zero-length move is made.
                if (ev.Point == StartPoint) { return false; }
                // The placement flag is set while connectors and stations are rebuilt and cleared
                // afterwards, also when one of them throws.
                TalsaNex.IsPlacementCmd = true;
                try
                {
                    MoveReferenceAttachment(ev.Point);
                    RedrawView(ev.ViewNumber);
                    ReplaceConnectors();
                    ElementUtility.UpdatePostAndLabelStationFromActiveDgnModel();
                }
                finally
                {
                    TalsaNex.IsPlacementCmd = false;
                }
                // The new point becomes the start and the elements are reloaded and transformed
                // again, so the tool stays in dynamics for a further move.
                StartPoint = ev.Point;
                SelectedElements = ElementUtility.GetElementsFromModel(SelectedModel);
                ApplyTransformToSelectedElements();
                return true;
            }
            return true;
        }
        #endregion

        private void InitializeTool()
        {
            SelectedElements.Clear();
            SelectedModel = null;
            StartPoint = default;
            TalsaNex.RemoveAllHighlightsFromDrawing();
        }
    }
}
