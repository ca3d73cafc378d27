// Stand-in for the CAD host's API (DgnPlatformNET.Elements): the element records the in-memory models store.
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
namespace Bentley.DgnPlatformNET.Elements
{
    public class Element
    {
        internal MSElementType HostType;
        internal List<DPoint3d> HostPoints = new List<DPoint3d>();
        internal DMatrix3d HostRotation = DMatrix3d.Identity;
        internal string HostName, HostText, HostDescription, HostAlignmentName, HostFeatureName;
        internal double HostTextSize = 1;
        internal int HostJustification = 2;
        internal List<Element> HostChildren = new List<Element>();
        internal Element HostParent;
        internal Dictionary<int, string> HostDataEntries = new Dictionary<int, string>();
        internal uint HostGraphicGroup;
        internal bool HostHole;
        internal int HostLevel, HostColor, HostWeight, HostStyle;
        internal DgnModel HostModel;
        internal long HostId;
        internal List<ItemData> HostItems = new List<ItemData>();
        private static readonly List<Element> elementRefs = new List<Element>();
        internal Element() { }
        internal static Element HostCreate(MSElementType type)
        {
            Element e;
            switch (type)
            {
                case MSElementType.CellHeader: e = new CellHeaderElement(); break;
                case MSElementType.Line: case MSElementType.LineString: e = new LineElement(); break;
                case MSElementType.Shape: e = new ShapeElement(); break;
                case MSElementType.ComplexShape: e = new ComplexShapeElement(); break;
                case MSElementType.TextNode: e = new TextNodeElement(); break;
                case MSElementType.Text: e = new TextElement(); break;
                case MSElementType.Arc: case MSElementType.Ellipse: e = new ArcElement(); break;
                default: e = new DisplayableElement(); break;
            }
            e.HostType = type;
            return e;
        }
        internal Element HostCopy(bool keepIds)
        {
            Element c = (Element)MemberwiseClone();
            c.HostPoints = new List<DPoint3d>(HostPoints);
            c.HostDataEntries = new Dictionary<int, string>(HostDataEntries);
            c.HostItems = HostItems.Select(i => i.Clone()).ToList();
            c.HostChildren = HostChildren.Select(ch => { Element cc = ch.HostCopy(keepIds); cc.HostParent = c; return cc; }).ToList();
            if (!keepIds) c.HostId = 0;
            return c;
        }
        internal Element HostClone() { Element c = HostCopy(false); c.HostParent = null; return c; }
        internal Element HostSnapshot()
        {
            if (HostParent == null) return HostCopy(true);
            Element parent = HostParent.HostSnapshot();
            return parent.HostChildren[HostParent.HostChildren.IndexOf(this)];
        }
        internal IEnumerable<Element> HostDescendants()
        {
            yield return this;
            foreach (Element c in HostChildren)
                foreach (Element d in c.HostDescendants()) yield return d;
        }
        internal void HostTransform(DTransform3d t)
        {
            for (int i = 0; i < HostPoints.Count; i++) HostPoints[i] = t.Multiply(HostPoints[i]);
            HostRotation = t.Matrix * HostRotation;
            foreach (Element c in HostChildren) c.HostTransform(t);
        }
        internal DRange3d HostRange()
        {
            DRange3d r = new DRange3d();
            if (HostType == MSElementType.Text && HostPoints.Count > 0)
            {
                string[] lines = (HostText ?? "").Split('\n');
                double w = HostTextSize * 0.6 * Math.Max(1, lines.Max(l => l.Length)), h = HostTextSize * lines.Length;
                DTransform3d local = new DTransform3d(HostRotation, new DVector3d(HostPoints[0].X, HostPoints[0].Y, HostPoints[0].Z));
                foreach (DPoint3d p in new[] { new DPoint3d(0, 0, 0), new DPoint3d(w, 0, 0), new DPoint3d(w, h, 0), new DPoint3d(0, h, 0) })
                    r.Extend(local.Multiply(p));
                return r;
            }
            if (HostChildren.Count == 0 || (HostType != MSElementType.CellHeader && HostType != MSElementType.TextNode))
                foreach (DPoint3d p in HostPoints) r.Extend(p);
            foreach (Element c in HostChildren) r.Extend(c.HostRange());
            if (r.IsNull && HostPoints.Count > 0) r.Extend(HostPoints[0]);
            return r;
        }
        internal bool HostHit(DPoint3d p, double tol)
        {
            DRange3d r = HostRange();
            if (r.IsNull || p.X < r.Low.X - tol || p.X > r.High.X + tol || p.Y < r.Low.Y - tol || p.Y > r.High.Y + tol) return false;
            if (HostType == MSElementType.Text) return true;
            if (HostChildren.Any(c => c.HostHit(p, tol))) return true;
            bool inside = false;
            for (int i = 1; i < HostPoints.Count; i++)
            {
                DPoint3d a = HostPoints[i - 1], b = HostPoints[i];
                double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
                if (new DPoint3d(a.X + t * dx, a.Y + t * dy, 0).DistanceXY(p) <= tol) return true;
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * dx / dy) inside = !inside;
            }
            return inside && (HostType == MSElementType.Shape || HostType == MSElementType.ComplexShape);
        }
        internal static IntPtr HostRefOf(Element stored)
        {
            elementRefs.Add(stored);
            return new IntPtr(elementRefs.Count);
        }
        public ElementId ElementId => new ElementId(HostId);
        public MSElementType ElementType => HostType;
        public Element ParentElement => HostParent;
        public DgnModelRef DgnModelRef => HostModel;
        public bool IsValid => HostModel == null || HostId == 0 || HostModel.HostFind(HostId) != null;
        public IEnumerable<Element> GetChildren() => HostChildren.ToList();
        public IntPtr GetNativeElementRef() => HostRefOf(HostModel?.HostFind(HostId) ?? this);
        public static Element GetFromElementRef(IntPtr elementRef)
        {
            int index = elementRef.ToInt32() - 1;
            return index >= 0 && index < elementRefs.Count ? elementRefs[index].HostSnapshot() : null;
        }
        public StatusInt ApplyTransform(TransformInfo transform)
        {
            HostTransform(transform.GetTransform());
            return StatusInt.Success;
        }
        public StatusInt AddToModel()
        {
            if (HostModel == null) return StatusInt.Error;
            Element stored = HostCopy(true);
            stored.HostParent = null;
            HostModel.HostAdd(stored);
            HostId = stored.HostId;
            var mine = HostDescendants().ToList();
            var theirs = stored.HostDescendants().ToList();
            for (int i = 0; i < mine.Count; i++) mine[i].HostId = theirs[i].HostId;
            return StatusInt.Success;
        }
        public StatusInt ReplaceInModel(Element oldElement)
        {
            DgnModel model = HostModel ?? oldElement?.HostModel;
            long id = HostId != 0 ? HostId : oldElement?.HostId ?? 0;
            Element stored = model?.HostFind(id);
            if (stored == null) return StatusInt.Error;
            Element copy = HostCopy(true);
            copy.HostId = id;
            copy.HostParent = stored.HostParent;
            copy.HostModel = model;
            model.HostReplace(copy);
            return StatusInt.Success;
        }
        public StatusInt DeleteFromModel()
        {
            Element stored = HostModel?.HostFind(HostId);
            if (stored == null) return StatusInt.Error;
            HostModel.HostDelete(stored);
            return StatusInt.Success;
        }
        internal void HostSetup(DgnModel model, Element template)
        {
            HostModel = model;
            if (template == null) return;
            HostLevel = template.HostLevel; HostColor = template.HostColor; HostWeight = template.HostWeight; HostStyle = template.HostStyle;
            HostGraphicGroup = template.HostGraphicGroup;
        }
    }
    public class DisplayableElement : Element
    {
        internal DisplayableElement() { }
        public void GetSnapOrigin(out DPoint3d origin)
        {
            origin = HostPoints.Count > 0 ? HostPoints[0] : HostRange().Low;
        }
        public void CalcElementRange(out DRange3d range) { range = HostRange(); }
        internal CurveVector HostCurveVector(bool closed)
        {
            CurveVector cv = new CurveVector(closed ? CurveVector.BoundaryType.Outer : CurveVector.BoundaryType.Open);
            List<DPoint3d> pts = new List<DPoint3d>(HostPoints);
            if (closed && pts.Count > 1 && pts[0] != pts[pts.Count - 1]) pts.Add(pts[0]);
            cv.Add(new CurvePrimitive(pts));
            return cv;
        }
    }
    public class LineElement : DisplayableElement
    {
        internal LineElement() { HostType = MSElementType.Line; }
        public LineElement(DgnModel model, Element template, DSegment3d segment) : this()
        {
            HostSetup(model, template);
            HostPoints.Add(segment.StartPoint);
            HostPoints.Add(segment.EndPoint);
        }
        public CurveVector GetCurveVector() => HostCurveVector(false);
    }
    public class ShapeElement : DisplayableElement
    {
        internal ShapeElement() { HostType = MSElementType.Shape; }
        public ShapeElement(DgnModel model, Element template, DPoint3d[] points) : this()
        {
            HostSetup(model, template);
            HostPoints.AddRange(points);
            if (points.Length > 1 && points[0] != points[points.Length - 1]) HostPoints.Add(points[0]);
        }
        public CurveVector GetCurveVector() => HostCurveVector(true);
    }
    public class ArcElement : DisplayableElement
    {
        internal ArcElement() { HostType = MSElementType.Arc; }
        public ArcElement(DgnModel model, Element template, DPoint3d center, double axis1, double axis2, double rotation, double start, double sweep) : this()
        {
            HostSetup(model, template);
            const int steps = 16;
            double c = Math.Cos(rotation), s = Math.Sin(rotation);
            for (int i = 0; i <= steps; i++)
            {
                double a = start + sweep * i / steps, x = axis1 * Math.Cos(a), y = axis2 * Math.Sin(a);
                HostPoints.Add(new DPoint3d(center.X + x * c - y * s, center.Y + x * s + y * c, center.Z));
            }
        }
    }
    public class ComplexShapeElement : DisplayableElement
    {
        internal ComplexShapeElement() { HostType = MSElementType.ComplexShape; }
        public ComplexShapeElement(DgnModel model, Element template) : this() { HostSetup(model, template); }
        public BentleyStatus AddComponentElement(Element component)
        {
            if (component == null || component is CellHeaderElement || component is TextHandlerBase) return BentleyStatus.Error;
            Element c = component.HostClone();
            c.HostParent = this;
            HostChildren.Add(c);
            return BentleyStatus.Success;
        }
        public BentleyStatus AddComponentComplete()
        {
            if (HostChildren.Count == 0) return BentleyStatus.Error;
            HostPoints = HostChildren.SelectMany(c => c.HostPoints).ToList();
            if (HostPoints.Count > 1 && HostPoints[0] != HostPoints[HostPoints.Count - 1]) HostPoints.Add(HostPoints[0]);
            return BentleyStatus.Success;
        }
    }
    public class CellHeaderElement : DisplayableElement
    {
        internal CellHeaderElement() { HostType = MSElementType.CellHeader; }
        public string CellName => HostName;
        public DVector3d Scale => new DVector3d(HostRotation.Column(0).Magnitude, HostRotation.Column(1).Magnitude, HostRotation.Column(2).Magnitude);
        public void GetTransformOrigin(out DPoint3d origin) { GetSnapOrigin(out origin); }
        public CellQuery AsCellQuery() => new CellQuery(this);
        public static CellHeaderElement CreateOrphanCellElement(DgnModel model, string cellName, IList<Element> children)
        {
            CellHeaderElement cell = new CellHeaderElement { HostName = cellName };
            cell.HostSetup(model, null);
            foreach (Element child in children)
            {
                Element c = child.HostClone();
                c.HostParent = cell;
                cell.HostChildren.Add(c);
            }
            DRange3d r = cell.HostRange();
            cell.HostPoints.Add(r.IsNull ? DPoint3d.Zero : new DPoint3d((r.Low.X + r.High.X) / 2, (r.Low.Y + r.High.Y) / 2, r.Low.Z));
            return cell;
        }
    }
    public class TextHandlerBase : DisplayableElement
    {
        internal TextHandlerBase() { }
        public static TextHandlerBase CreateElement(Element template, TextBlock textBlock) => textBlock.HostCreateElement(template);
    }
    public class TextElement : TextHandlerBase
    {
        internal TextElement() { HostType = MSElementType.Text; }
    }
    public class TextNodeElement : TextHandlerBase
    {
        internal TextNodeElement() { HostType = MSElementType.TextNode; }
        public IEnumerable<TextPartId> GetTextPartIds(TextQueryOptions options) => HostChildren.Select((c, i) => new TextPartId(i)).ToList();
        public TextBlock GetTextPart(TextPartId id) => TextBlock.HostFromText(HostChildren[id.Index].HostText, HostModel);
    }
}
