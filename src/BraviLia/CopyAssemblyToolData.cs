/*
 * Holds mutable per-selection state for an interactive copy-assembly tool: the picked element and
 * its id, the alignment read from its properties, start points and angles to the alignment,
 * element lists grouped as panels, posts, others and dynamic, and a RedrawElems used for preview.
 * Only the lists and RedrawElems are initialised; the other fields start at their defaults.
 */
using System.Collections.Generic;

using Bentley.CifNET.GeometryModel.SDK;
using DB = Bentley.DgnPlatformNET;
using DE = Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace BraviLia
{
    public class CopyAssemblyToolData
    {
        public DB.ElementId SelectedElementId;
        public DE.Element SelectedElement;
        public Alignment AlignmentFromProperty;
        public DPoint3d StartPoint;
        public DPoint3d OriginStartPoint;
        public DPoint3d PanelCenterStartPoint;
        public DPoint3d PostCenterStartPoint;
        public Angle OriginStartPointToAlignmentAngle;
        public Angle PanelCenterAngleToAlignment;
        public Angle PostCenterAngleToAlignment;
        public List<DE.Element> PanelElements = new List<DE.Element>();
        public List<DE.Element> PostElements = new List<DE.Element>();
        public List<DE.Element> OtherElements = new List<DE.Element>();
        public List<DE.Element> DynamicElements = new List<DE.Element>();
        public DB.RedrawElems RedrawElemsForCopyPreview = new DB.RedrawElems();
    }
}
