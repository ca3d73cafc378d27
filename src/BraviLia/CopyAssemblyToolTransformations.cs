/*
 * Moves and turns copies of an assembly's panel, post and other elements so that a copy follows
 * the cursor and keeps its pose relative to an alignment. Transform runs three steps in a fixed
 * order. First it translates everything by the vector from the stored start point to the event
 * point. Next it shifts the panel group and the post group so that their centers swing around the
 * assembly's combined center. Last it rotates each group about its own center. The static entry
 * points bind a tool and its data; the preview path transforms clones of the stored panels and
 * posts and redraws them.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using System;
using System.Collections.Generic;

namespace BraviLia
{
    using Transform3d = Bentley.Interop.MicroStationDGN.Transform3d;
    using TransformInfo = Bentley.DgnPlatformNET.TransformInfo;

    public class CopyAssemblyToolTransformations
    {
        CopyAssemblyTool tool;
        CopyAssemblyToolData data;

        private CopyAssemblyToolTransformations(CopyAssemblyTool tool, CopyAssemblyToolData data)
        {
            this.tool = tool;
            this.data = data;
        }

        private void ApplyTransform(TransformInfo transform, List<Element> elements)
        {
            elements.ForEach(delegate (Element elem)
            {
                elem.ApplyTransform(transform);
            });
        }

        /// <summary>
        /// Text elements are transformed through the interop element found by their ID and then
        /// rewritten, while all other elements use the platform transform. An empty list returns
        /// before any conversion.
        /// </summary>
        private void ApplyTransformOtherElements(TransformInfo transform, List<Element> elements)
        {
            if (elements.Count == 0)
            {
                return;
            }
            Transform3d tf = Transforms.Convert(transform);
            foreach (Element elem in elements)
            {
                if (Common.ElementUtility.IsText(elem))
                {
                    var msElem = Common.ElementUtility.GetElementByID64((long)elem.ElementId);
                    // Each text element gets a fresh copy of tf, so a change made through the ref
                    // parameter does not carry over to the next element.
                    Transform3d elemTf = tf;
                    msElem.Transform(ref elemTf);
                    msElem.Rewrite();
                }
                else
                {
                    elem.ApplyTransform(transform);
                }
            }
        }

        private void TranslateFromInput(CopyAssemblyTransformParameters tmParams)
        {
            // For example, start (0,0) and event (5,2) shift every element by (5,2).
            TransformInfo tinfo = new TransformInfo(
                DTransform3d.FromTranslation(new DVector3d(data.StartPoint, tmParams.EventPoint))
            );
            ApplyTransform(tinfo, tmParams.TransformedPanelElements);
            ApplyTransform(tinfo, tmParams.TransformedPostElements);
            // Other elements are moved only here, because the later steps touch just panels and
            // posts.
            ApplyTransformOtherElements(tinfo, tmParams.TransformedOtherElements);
        }

        private void TranslateByRotatedCentersAroundOrigin(CopyAssemblyTransformParameters tmParams)
        {
            double Sqr(double v)
            {
                return v * v;
            }

            List<Element> assemblyElements = new List<Element>();
            assemblyElements.AddRange(tmParams.TransformedPanelElements);
            assemblyElements.AddRange(tmParams.TransformedPostElements);
            // The pivot is the combined center of the panels and posts after the translation.
            var origin = Common.ElementUtility.FindCenterOfElements(assemblyElements);
            // This is the stored angle minus the current angle from the pivot to the alignment.
            var originToAlignmentAngleOffset = data.OriginStartPointToAlignmentAngle - tool.GetAngleFromPointToAlignment(origin);
            TransformInfo GetTransformForCenter(DPoint3d center)
            {
                var radius = Math.Abs(Math.Sqrt(Sqr(origin.X - center.X) + Sqr(origin.Y - center.Y)));
                // For example, pivot (0,0), center (1,0) and an offset of 90° give ang = -90°,
                // target (0,-1) and a move of (-1,-1). The target takes the pivot's Z, so the
                // center also moves to the pivot's height.
                var ang = Angle.FromRadians(Math.Atan2(center.Y - origin.Y, center.X - origin.X)) - originToAlignmentAngleOffset;
                DPoint3d transformTargetCenter = origin;
                transformTargetCenter.X += Math.Cos(ang.Radians) * radius;
                transformTargetCenter.Y += Math.Sin(ang.Radians) * radius;
                return new TransformInfo(
                    DTransform3d.FromTranslation(new DVector3d(center, transformTargetCenter))
                );
            }

            var panelCenter = Common.ElementUtility.FindCenterOfElements(tmParams.TransformedPanelElements);
            var postCenter = Common.ElementUtility.FindCenterOfElements(tmParams.TransformedPostElements);

            // Each group moves as one block, so its own orientation is left to
            // RotatePanelsAndPosts.
            ApplyTransform(GetTransformForCenter(panelCenter), tmParams.TransformedPanelElements);
            ApplyTransform(GetTransformForCenter(postCenter), tmParams.TransformedPostElements);
        }

        private void RotatePanelsAndPosts(CopyAssemblyTransformParameters tmParams)
        {
            void RotateList(List<Element> transformedElements, Angle originalCenterAngleToAlignment)
            {
                var center = Common.ElementUtility.FindCenterOfElements(transformedElements);
                // Rotates about the group's own center by its current angle to the alignment minus
                // the stored angle.
                TransformInfo tinfo = new TransformInfo(
                    DTransform3d.FromMatrixAndFixedPoint(
                        DMatrix3d.XYRotation(tool.GetAngleFromPointToAlignment(center) - originalCenterAngleToAlignment),
                        center)
                    );
                ApplyTransform(tinfo, transformedElements);
            }

            RotateList(tmParams.TransformedPanelElements, data.PanelCenterAngleToAlignment);
            RotateList(tmParams.TransformedPostElements, data.PostCenterAngleToAlignment);
        }

        private void Transform(CopyAssemblyTransformParameters tmParams)
        {
            // The order matters: the angles in the later steps are measured from centers already
            // moved by the earlier steps.
            TranslateFromInput(tmParams);
            TranslateByRotatedCentersAroundOrigin(tmParams);
            RotatePanelsAndPosts(tmParams);
        }

        private void TransformAndRedrawDynamicElements(DPoint3d eventPoint)
        {
            if (data.DynamicElements.Count > 0)
            {
                // The preview only runs when there are dynamic elements to show.
                tool.UpdateRedrawElemsForCopyPreview();

                // Clones are transformed, so the stored panel and post elements stay unchanged.
                // The other list is left empty, so only panels and posts appear in the preview.
                List<Element> panelElements = data.PanelElements.ConvertAll(elem => PlacementGuide.Clone(elem));
                List<Element> postElements = data.PostElements.ConvertAll(elem => PlacementGuide.Clone(elem));
                List<Element> otherElements = new List<Element>();

                Transform(new CopyAssemblyTransformParameters(eventPoint, panelElements, postElements, otherElements));

                tool.DoCopyPreviewRedraw(panelElements);
                tool.DoCopyPreviewRedraw(postElements);
            }
        }

        public static void TransformElements(CopyAssemblyTool tool, CopyAssemblyTransformParameters tmParams)
        {
            new CopyAssemblyToolTransformations(tool, tool.Data).Transform(tmParams);
        }

        public static void TransformAndRedrawDynamicElements(CopyAssemblyTool tool, DPoint3d eventPoint)
        {
            new CopyAssemblyToolTransformations(tool, tool.Data).TransformAndRedrawDynamicElements(eventPoint);
        }
    }
}
