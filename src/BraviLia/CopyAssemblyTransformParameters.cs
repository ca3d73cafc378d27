/*
 * Bundles an event point with the panel, post and other element lists to be transformed.
 */
using System.Collections.Generic;

using DE = Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace BraviLia
{
    public class CopyAssemblyTransformParameters
    {
        public DPoint3d EventPoint;
        public List<DE.Element> TransformedPanelElements;
        public List<DE.Element> TransformedPostElements;
        public List<DE.Element> TransformedOtherElements;

        /// <summary>
        /// The lists are stored by reference, so changes made through these fields are seen by
        /// whoever passed them in.
        /// </summary>
        public CopyAssemblyTransformParameters(DPoint3d eventPoint,
                                               List<DE.Element> panelElementsToTransform,
                                               List<DE.Element> postElementsToTransform,
                                               List<DE.Element> otherElementsToTransform)
        {
            EventPoint = eventPoint;
            TransformedPanelElements = panelElementsToTransform;
            TransformedPostElements = postElementsToTransform;
            TransformedOtherElements = otherElementsToTransform;
        }
    }
}
