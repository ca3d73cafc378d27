// Stand-in for the CAD host's COM API (Bentley.Interop.MicroStationDGN): COM element objects over the in-memory element records.
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
using E = Bentley.DgnPlatformNET.Elements;
namespace Bentley.Interop.MicroStationDGN
{
    /// <summary>
    /// Wraps in-memory element records in COM-style element objects. New picks the wrapper class
    /// from the record type. Symbology and level setters write to every descendant of the record.
    /// Rewrite writes a copy back over the stored element with the same id and carries item data
    /// over from stored descendants with matching ids. CellElement walks its descendants with a
    /// cursor so the current element can be copied or replaced. DataBlock packs typed values into
    /// strings that are kept in a cell's data entries under the attribute id.
    /// </summary>
    public interface ComplexElement { ElementEnumerator GetSubElements(); }
    public interface ChainableElement { }
    public interface IntersectableElement { Point3d ProjectPointOnPerpendicular2(Point3d point, Matrix3d view); }
    // A COM element holds its own copy of an element record; Rewrite writes it back to the model under the same id.
    public class Element
    {
        internal E.Element Rec;
        internal ModelReference Ref;
        internal Element() { }
        internal static Element New(E.Element rec, ModelReference modelRef = null)
        {
            Element e;
            switch (rec.HostType)
            {
                case MSElementType.CellHeader: e = new CellElement(); break;
                case MSElementType.Text: e = new TextElement(); break;
                case MSElementType.TextNode: e = new TextNodeElement(); break;
                case MSElementType.Line: case MSElementType.LineString: e = new LineElement(); break;
                case MSElementType.Shape: e = new ShapeElement(); break;
                case MSElementType.ComplexShape: e = new ComplexShapeElement(); break;
                case MSElementType.ComplexString: e = new ComplexStringElement(); break;
                case MSElementType.Arc: case MSElementType.Ellipse: e = new ArcElement(); break;
                default: e = new Element(); break;
            }
            e.Rec = rec;
            e.Ref = modelRef;
            return e;
        }
        public long ID64 => Rec.HostId;
        public long ID => Rec.HostId;
        public MsdElementType Type => (MsdElementType)(int)Rec.HostType;
        /// <summary>
        /// Always Primary here, whereas the host reports each element's actual class.
        /// </summary>
        public MsdElementClass Class => MsdElementClass.Primary;
        /// <summary>
        /// Always true here, whereas the host reports false for non-graphic elements.
        /// </summary>
        public bool IsGraphical => true;
        public Range3d Range { get { DRange3d r = Rec.HostRange(); return new Range3d { Low = Point3d.P(r.Low), High = Point3d.P(r.High) }; } }
        public ModelReference ModelReference => Ref ?? (Rec.HostModel == null ? null : new ModelReference(Rec.HostModel));
        public int GraphicGroup { get => (int)Rec.HostGraphicGroup; set { foreach (E.Element d in Rec.HostDescendants()) d.HostGraphicGroup = (uint)value; } }
        public int Color { get => Rec.HostColor; set { foreach (E.Element d in Rec.HostDescendants()) d.HostColor = value; } }
        public int LineWeight { get => Rec.HostWeight; set { foreach (E.Element d in Rec.HostDescendants()) d.HostWeight = value; } }
        public int LineStyle { get => Rec.HostStyle; set { foreach (E.Element d in Rec.HostDescendants()) d.HostStyle = value; } }
        public Level Level
        {
            get { LevelHandle l = Rec.HostModel?.GetDgnFile().HostLevels.FirstOrDefault(h => (int)h.LevelId == Rec.HostLevel); return l == null ? null : new Level(l); }
            set { foreach (E.Element d in Rec.HostDescendants()) d.HostLevel = (int)value.Handle.LevelId; }
        }
        public Element Clone() => New(Rec.HostClone());
        public void Transform(Transform3d transform) => Rec.HostTransform(transform.D);
        public void Transform(ref Transform3d transform) => Rec.HostTransform(transform.D);
        public void RotateAboutZ(ref Point3d pivot, double radians)
        {
            Application app = MstnPlatformNET.InteropServices.Utilities.ComApp;
            Transform(app.Transform3dFromMatrix3dAndFixedPoint3d(app.Matrix3dFromVectorAndRotationAngle(new Point3d { Z = 1 }, radians), pivot));
        }
        /// <summary>
        /// Does nothing here, whereas the host redraws the element in its views.
        /// </summary>
        public void Redraw(MsdDrawingMode mode) { }
        public void Rewrite()
        {
            DgnModel model = Rec.HostModel;
            E.Element stored = Rec.HostId == 0 ? null : model?.HostFind(Rec.HostId);
            if (stored == null) throw new InvalidOperationException("Element is not in a model");
            E.Element copy = Rec.HostCopy(true);
            Dictionary<long, E.Element> old = stored.HostDescendants().Where(d => d.HostId != 0).GroupBy(d => d.HostId).ToDictionary(g => g.Key, g => g.First());
            foreach (E.Element d in copy.HostDescendants())
                if (old.TryGetValue(d.HostId, out E.Element s)) d.HostItems = s.HostItems;
            model.HostReplace(copy);
        }
        public bool IsCellElement() => this is CellElement;
        public bool IsTextElement() => this is TextElement;
        public bool IsTextNodeElement() => this is TextNodeElement;
        public bool IsLineElement() => this is LineElement;
        public bool IsArcElement() => this is ArcElement;
        public bool IsComplexShapeElement() => this is ComplexShapeElement;
        public bool IsComplexElement() => this is ComplexElement;
        public bool IsChainableElement() => this is ChainableElement;
        public CellElement AsCellElement() => (CellElement)this;
        public TextElement AsTextElement() => (TextElement)this;
        public TextNodeElement AsTextNodeElement() => (TextNodeElement)this;
        public LineElement AsLineElement() => (LineElement)this;
        public ArcElement AsArcElement() => (ArcElement)this;
        public ComplexShapeElement AsComplexShapeElement() => (ComplexShapeElement)this;
        public ComplexElement AsComplexElement() => (ComplexElement)this;
        public ChainableElement AsChainableElement() => (ChainableElement)this;
        public ElementEnumerator GetSubElements() => new ElementEnumerator(Rec.HostChildren.Select(c => New(c, Ref)).ToList());
        internal List<Point3d> Points => Rec.HostPoints.Select(Point3d.P).ToList();
        public Point3d ProjectPointOnPerpendicular2(Point3d point, Matrix3d view)
        {
            List<Point3d> pts = Points;
            if (pts.Count == 1) return pts[0];
            return Enumerable.Range(1, pts.Count - 1).Select(i => Geometry.ClosestOnSegmentXY(point, pts[i - 1], pts[i]))
                .OrderBy(c => (c.X - point.X) * (c.X - point.X) + (c.Y - point.Y) * (c.Y - point.Y)).First();
        }
    }
    public class LineElement : Element, ChainableElement, IntersectableElement
    {
        public Point3d StartPoint => Points.First();
        public Point3d EndPoint => Points.Last();
        public Point3d PointAtDistance(double distance)
        {
            List<Point3d> pts = Points;
            for (int i = 1; i < pts.Count; i++)
            {
                Point3d a = pts[i - 1], b = pts[i];
                double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
                if (distance <= len || i == pts.Count - 1)
                {
                    double t = len == 0 ? 0 : distance / len;
                    return new Point3d { X = a.X + t * (b.X - a.X), Y = a.Y + t * (b.Y - a.Y), Z = a.Z + t * (b.Z - a.Z) };
                }
                distance -= len;
            }
            return pts[0];
        }
    }
    public class ArcElement : Element, ChainableElement, IntersectableElement
    {
        public Point3d StartPoint => Points.First();
    }
    public class ComplexStringElement : Element, ComplexElement, ChainableElement, IntersectableElement { }
    public class ShapeElement : Element, IntersectableElement
    {
        public Point3d[] GetIntersectionPoints(Element other, Matrix3d view)
        {
            List<Point3d> mine = Points, theirs = other.Points, hits = new List<Point3d>();
            for (int i = 1; i < mine.Count; i++)
                for (int j = 1; j < theirs.Count; j++)
                    if (Geometry.SegmentsXY(mine[i - 1], mine[i], theirs[j - 1], theirs[j], out Point3d hit)
                        && !hits.Any(h => Math.Abs(h.X - hit.X) < 1e-9 && Math.Abs(h.Y - hit.Y) < 1e-9)) hits.Add(hit);
            return hits.ToArray();
        }
    }
    public class ComplexShapeElement : Element, ComplexElement
    {
        public bool IsHole => Rec.HostHole;
        public bool IsClosedElement() => true;
        public double Area()
        {
            List<Point3d> p = Points;
            double a = 0;
            for (int i = 0; i < p.Count; i++) a += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
            return Math.Abs(a) / 2;
        }
    }
    public class CellElement : Element, ComplexElement
    {
        List<E.Element> walk;
        int walkAt = -1;
        public string Name { get => Rec.HostName; set => Rec.HostName = value; }
        public Point3d Origin => Rec.HostPoints.Count > 0 ? Point3d.P(Rec.HostPoints[0]) : new Point3d();
        public Matrix3d Rotation => Matrix3d.M(Rec.HostRotation);
        // Cells have no enter-data fields, so their user attribute data is kept in the same per-element map, serialised by attribute id.
        public void AddUserAttributeData(int attributeId, DataBlock data)
        {
            Rec.HostDataEntries.TryGetValue(attributeId, out string text);
            Rec.HostDataEntries[attributeId] = (text == null ? "" : text + DataBlock.BlockSeparator) + data.Serialize();
        }
        public DataBlock[] GetUserAttributeData(int attributeId)
            => Rec.HostDataEntries.TryGetValue(attributeId, out string text) ? text.Split(DataBlock.BlockSeparator).Select(DataBlock.Deserialize).ToArray() : null;
        public void ResetElementEnumeration()
        {
            walk = Rec.HostChildren.SelectMany(c => c.HostDescendants()).ToList();
            walkAt = -1;
        }
        public bool MoveToNextElement(bool wantNested, ref int nestLevel)
        {
            if (walk == null) ResetElementEnumeration();
            do walkAt++; while (walkAt < walk.Count && !wantNested && walk[walkAt].HostParent != Rec);
            if (walkAt >= walk.Count) return false;
            nestLevel = 0;
            for (E.Element p = walk[walkAt].HostParent; p != null && p != Rec; p = p.HostParent) nestLevel++;
            return true;
        }
        public Element CopyCurrentElement() => New(walk[walkAt].HostCopy(true), Ref);
        public void ReplaceCurrentElement(Element element)
        {
            E.Element current = walk[walkAt], parent = current.HostParent, copy = element.Rec.HostCopy(true);
            copy.HostParent = parent;
            parent.HostChildren[parent.HostChildren.IndexOf(current)] = copy;
            walk = Rec.HostChildren.SelectMany(c => c.HostDescendants()).ToList();
            walkAt = walk.IndexOf(copy) + copy.HostDescendants().Count() - 1;
        }
    }
    public class TextElement : Element
    {
        public string Text { get => Rec.HostText; set => Rec.HostText = value; }
        public int DataEntryRegionsCount => Rec.HostDataEntries.Count;
        public string get_DataEntryRegionText(int index) => Rec.HostDataEntries.TryGetValue(index, out string s) ? s : throw new ArgumentOutOfRangeException(nameof(index));
        public void set_DataEntryRegionText(int index, string text)
        {
            if (!Rec.HostDataEntries.ContainsKey(index)) throw new ArgumentOutOfRangeException(nameof(index));
            Rec.HostDataEntries[index] = text;
        }
        public TextStyle TextStyle => new TextStyle("", Rec.HostTextSize, Rec.HostTextSize, 0, (MsdTextJustification)Rec.HostJustification);
    }
    public class TextNodeElement : Element, ComplexElement
    {
        internal double LineSpacing;
        public int TextLinesCount => Rec.HostChildren.Count;
        public string get_TextLine(int line) => Rec.HostChildren[line - 1].HostText;
        public void set_TextLine(int line, string text) => Rec.HostChildren[line - 1].HostText = text;
        public void AddTextLine(string text)
        {
            E.Element t = E.Element.HostCreate(MSElementType.Text);
            t.HostModel = Rec.HostModel;
            t.HostLevel = Rec.HostLevel; t.HostColor = Rec.HostColor; t.HostWeight = Rec.HostWeight;
            t.HostText = text;
            t.HostTextSize = Rec.HostTextSize;
            t.HostRotation = Rec.HostRotation;
            DVector3d down = Rec.HostRotation.Multiply(new DVector3d(0, -Rec.HostChildren.Count * (Rec.HostTextSize + LineSpacing), 0));
            t.HostPoints.Add(Rec.HostPoints[0] + down);
            t.HostParent = Rec;
            Rec.HostChildren.Add(t);
        }
    }
    public class ElementEnumerator
    {
        readonly List<Element> items;
        int at = -1;
        internal ElementEnumerator(List<Element> items) { this.items = items; }
        public Element Current => at >= 0 && at < items.Count ? items[at] : null;
        public bool MoveNext()
        {
            if (at < items.Count) at++;
            return at < items.Count;
        }
        public void Reset() => at = -1;
    }
    public class ElementScanCriteria
    {
        int? graphicGroup;
        HashSet<MsdElementType> types;
        public void IncludeOnlyGraphicGroup(int graphicGroup) => this.graphicGroup = graphicGroup;
        public void ExcludeAllTypes() => types = new HashSet<MsdElementType>();
        public void IncludeType(MsdElementType type) => (types ??= new HashSet<MsdElementType>()).Add(type);
        internal bool Matches(E.Element e) => (graphicGroup == null || e.HostGraphicGroup == graphicGroup) && (types == null || types.Contains((MsdElementType)(int)e.HostType));
    }
    public class DataBlock
    {
        internal const char BlockSeparator = '\u001e';
        const char ItemSeparator = '\u001f';
        readonly List<object> items = new List<object>();
        public int Offset { get; set; }
        public void CopyString(ref string value, bool toDataBlock) => Copy(ref value, toDataBlock);
        public void CopyLong(ref int value, bool toDataBlock) => Copy(ref value, toDataBlock);
        void Copy<T>(ref T value, bool toDataBlock)
        {
            if (toDataBlock)
            {
                if (Offset < items.Count) items[Offset] = value; else items.Add(value);
            }
            else value = (T)items[Offset];
            Offset++;
        }
        internal string Serialize() => string.Join(ItemSeparator.ToString(), items.Select(i => (i is int ? "l" : "s") + i));
        internal static DataBlock Deserialize(string text)
        {
            DataBlock b = new DataBlock();
            if (text.Length > 0) b.items.AddRange(text.Split(ItemSeparator).Select(i => i[0] == 'l' ? (object)int.Parse(i.Substring(1)) : i.Substring(1)));
            return b;
        }
    }
    public class TextStyle
    {
        internal TextStyle(string name, double height, double width, double spacing, MsdTextJustification justification)
        {
            Name = name; Height = height; Width = width; NodeLineSpacing = spacing; Justification = justification;
        }
        internal TextStyle(DgnTextStyle s) : this(s.Name, s.HostDouble(TextStyleProperty.Height), s.HostDouble(TextStyleProperty.Width), s.HostDouble(TextStyleProperty.LineSpacing), (MsdTextJustification)(int)s.HostDouble(TextStyleProperty.Justification)) { }
        public string Name { get; }
        public double Height { get; }
        public double Width { get; }
        public MsdTextJustification Justification { get; }
        public double NodeLineSpacing { get; set; }
    }
    public class Level
    {
        internal readonly LevelHandle Handle;
        internal Level(LevelHandle handle) { Handle = handle; }
        public string Name => Handle.Name;
        /// <summary>
        /// Fixed at 0 here, whereas the host returns the level's own color.
        /// </summary>
        public int ElementColor => 0;
    }
}
