// Stand-in for the CAD host's COM API (Bentley.Interop.MicroStationDGN): the Application object, its math, element factories, settings and messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
using E = Bentley.DgnPlatformNET.Elements;
namespace Bentley.Interop.MicroStationDGN
{
    /// <summary>
    /// Maps the COM application calls onto the static Host session. The active model and file are
    /// wrapped anew on each read. Key-ins are logged, and a "textstyle active" key-in switches the
    /// active text style. Graphic group numbers come from a per-file counter that starts at the
    /// highest group already in the file. Cells come from the attached libraries and are moved so
    /// that their origin lands on the requested point. The element factories build records in the
    /// active model and copy symbology from a template. The math helpers work on points, matrices
    /// and transforms, and Geometry's XY segment routines back the polygon and intersection tests.
    /// </summary>
    public class Application
    {
        static readonly ConditionalWeakTable<DgnFile, StrongBox<int>> graphicGroups = new ConditionalWeakTable<DgnFile, StrongBox<int>>();
        internal readonly Dictionary<string, object> CExpressions = new Dictionary<string, object> { ["userPrefsP->flags.useDarkTheme"] = 0 };
        internal readonly Views HostViews = new Views();
        public ActiveSettings ActiveSettings { get; } = new ActiveSettings();
        public CommandState CommandState { get; }
        public CadInputQueue CadInputQueue { get; }
        public MessageCenter MessageCenter { get; } = new MessageCenter();
        public Application() { CommandState = new CommandState(this); CadInputQueue = new CadInputQueue(this); }
        public ModelReference ActiveModelReference => Host.ActiveModel == null ? null : new ModelReference(Host.ActiveModel);
        public DesignFile ActiveDesignFile => Host.ActiveFile == null ? null : new DesignFile(Host.ActiveFile, this);
        public object GetCExpressionValue(string expression, object modelRef = null) => CExpressions.TryGetValue(expression.Trim(), out object v) ? v : 0;
        public object CreateObjectInMicroStation(string progId)
        {
            // Only the DataBlock ProgID is known here and any other throws, whereas the host
            // creates any registered class.
            if (progId == "MicroStationDGN.DataBlock") return new DataBlock();
            throw new ArgumentException("Class not registered: " + progId);
        }
        /// <summary>
        /// These only append to the message log, whereas the host shows the text in its status bar.
        /// </summary>
        public void ShowCommand(string text) => Host.Message("Command: " + text);
        public void ShowPrompt(string text) => Host.Message("Prompt: " + text);
        /// <summary>
        /// Only "textstyle active &lt;name&gt;" has an effect here, and every other key-in is just
        /// logged, whereas the host runs any key-in.
        /// </summary>
        internal void HostKeyin(string keyin)
        {
            Host.Message("Keyin: " + keyin);
            string[] words = keyin.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 3 && words[0].Equals("textstyle", StringComparison.OrdinalIgnoreCase) && words[1].Equals("active", StringComparison.OrdinalIgnoreCase))
            {
                DgnTextStyle style = Host.ActiveFile?.HostTextStyles.FirstOrDefault(s => s.Name == words[2].Trim('"'));
                if (style != null) ActiveSettings.TextStyle = new TextStyle(style);
            }
        }
        public int UpdateGraphicGroupNumber()
        {
            DgnFile file = Host.ActiveFile;
            StrongBox<int> counter = graphicGroups.GetValue(file, f => new StrongBox<int>((int)f.HostModels.SelectMany(m => m.HostElements).SelectMany(e => e.HostDescendants()).Select(e => e.HostGraphicGroup).DefaultIfEmpty(0u).Max()));
            return ++counter.Value;
        }
        public int ByLevelColor() => (int)SymbologyValue.ColorByLevel;
        public int ByLevelLineWeight() => (int)SymbologyValue.WeightByLevel;
        public int ByLevelLineStyle() => (int)SymbologyValue.StyleByLevel;
        // Cell libraries
        public bool IsCellLibraryAttached => Host.AttachedCellLibrary != null;
        /// <summary>
        /// The conversion mode is ignored and the library is read as an XML list of cells, whereas
        /// the host opens a real cell library file.
        /// </summary>
        public void AttachCellLibrary(string path, MsdConversionMode mode) => Host.AttachCellLibrary(path);
        public CellInformationEnumerator GetCellInformationEnumerator(bool includePointCells, bool includeGraphicCells) => new CellInformationEnumerator(Host.LibraryCells().Select(c => new CellInformation(c.HostName)).ToList());
        public CellElement CreateCellElement3(string cellName, Point3d origin, bool trueScale)
        {
            E.Element cell = Host.FindLibraryCell(cellName) ?? throw new ArgumentException("Cell not found in attached libraries: " + cellName);
            DPoint3d at = cell.HostPoints.Count > 0 ? cell.HostPoints[0] : DPoint3d.Zero;
            cell.HostTransform(new DTransform3d(DMatrix3d.Identity, new DVector3d(origin.X - at.X, origin.Y - at.Y, origin.Z - at.Z)));
            return (CellElement)Element.New(cell);
        }
        public CellElement CreateCellElement1(string cellName, Element[] elements, Point3d origin, bool isPointCell)
        {
            E.CellHeaderElement cell = E.CellHeaderElement.CreateOrphanCellElement(Host.ActiveModel, cellName, elements.Select(e => (e ?? throw new ArgumentNullException(nameof(elements))).Rec).ToList());
            cell.HostPoints[0] = origin.D;
            return (CellElement)Element.New(cell);
        }
        public DesignFile OpenDesignFileForProgram(string fileName, bool readOnly)
        {
            string full = Path.GetFullPath(fileName);
            DgnFile file = new[] { Host.ActiveFile }.Concat(Host.ActiveModel?.HostAttachments.Select(a => a.GetDgnFile()) ?? Enumerable.Empty<DgnFile>())
                .FirstOrDefault(f => f != null && string.Equals(Path.GetFullPath(f.GetFileName()), full, StringComparison.OrdinalIgnoreCase));
            if (file == null && !System.IO.File.Exists(full)) throw new FileNotFoundException("Design file not found", fileName);
            if (file == null)
            {
                file = new DgnFile(full);
                // The host gives a cell library's cells as the models of that file.
                if (string.Equals(Path.GetExtension(full), ".cel", StringComparison.OrdinalIgnoreCase))
                    foreach (XElement cell in XDocument.Load(full).Root.Elements("Cell")) file.HostAddModel((string)cell.Attribute("name"));
            }
            return new DesignFile(file, this);
        }
        // Element factories
        public LineElement CreateLineElement2(Element template, Point3d start, Point3d end) => (LineElement)Element.New(new E.LineElement(Host.ActiveModel, template?.Rec, new DSegment3d(start.D, end.D)));
        public LineElement CreateLineElement2(Element template, ref Point3d start, ref Point3d end) => CreateLineElement2(template, start, end);
        public ShapeElement CreateShapeElement1(Element template, Point3d[] vertices, MsdFillMode fillMode) => (ShapeElement)Element.New(new E.ShapeElement(Host.ActiveModel, template?.Rec, vertices.Select(v => v.D).ToArray()));
        public Element CreateArcElement3(Element template, Point3d start, Point3d middle, Point3d end)
        {
            double ax = start.X, ay = start.Y, bx = middle.X, by = middle.Y, cx = end.X, cy = end.Y;
            double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            if (Math.Abs(d) < 1e-12) return CreateLineElement2(template, start, end);
            double ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
            double uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
            double a0 = Math.Atan2(ay - uy, ax - ux), radius = Math.Sqrt((ax - ux) * (ax - ux) + (ay - uy) * (ay - uy));
            double Ccw(double x, double y) { double a = Math.Atan2(y - uy, x - ux) - a0; return a < 0 ? a + 2 * Math.PI : a; }
            double sweep = Ccw(cx, cy);
            if (Ccw(bx, by) > sweep) sweep -= 2 * Math.PI;
            return Element.New(new E.ArcElement(Host.ActiveModel, template?.Rec, new DPoint3d(ux, uy, start.Z), radius, radius, 0, a0, sweep));
        }
        public ComplexStringElement CreateComplexStringElement1(ChainableElement[] elements)
        {
            E.Element chain = E.Element.HostCreate(MSElementType.ComplexString);
            chain.HostModel = Host.ActiveModel;
            foreach (Element e in elements.Cast<Element>())
            {
                E.Element part = e.Rec.HostClone();
                part.HostParent = chain;
                chain.HostChildren.Add(part);
                chain.HostPoints.AddRange(part.HostPoints.Skip(chain.HostPoints.Count > 0 && chain.HostPoints.Last() == part.HostPoints.FirstOrDefault() ? 1 : 0));
            }
            return (ComplexStringElement)Element.New(chain);
        }
        public TextElement CreateTextElement1(Element template, string text, Point3d origin, Matrix3d rotation)
        {
            E.Element t = NewText(template, origin, rotation, MSElementType.Text);
            t.HostText = text;
            return (TextElement)Element.New(t);
        }
        public TextNodeElement CreateTextNodeElement1(Element template, Point3d origin, Matrix3d rotation)
        {
            TextNodeElement node = (TextNodeElement)Element.New(NewText(template, origin, rotation, MSElementType.TextNode));
            node.LineSpacing = ActiveSettings.TextStyle.NodeLineSpacing;
            return node;
        }
        E.Element NewText(Element template, Point3d origin, Matrix3d rotation, MSElementType type)
        {
            E.Element t = E.Element.HostCreate(type);
            t.HostModel = Host.ActiveModel;
            if (template != null) { t.HostLevel = template.Rec.HostLevel; t.HostColor = template.Rec.HostColor; t.HostWeight = template.Rec.HostWeight; }
            t.HostPoints.Add(origin.D);
            t.HostRotation = rotation.D;
            t.HostTextSize = ActiveSettings.TextStyle.Height;
            t.HostJustification = (int)ActiveSettings.TextStyle.Justification;
            return t;
        }
        // Point, matrix and transform math
        public Point3d Point3dZero() => new Point3d();
        public Point3d Point3dFromXYZ(double x, double y, double z) => new Point3d { X = x, Y = y, Z = z };
        public Point3d Point3dSubtract(ref Point3d a, ref Point3d b) => new Point3d { X = a.X - b.X, Y = a.Y - b.Y, Z = a.Z - b.Z };
        public Point3d Point3dSubtract(ref Point3d a, Point3d b) => Point3dSubtract(ref a, ref b);
        public Point3d Point3dAddScaled(ref Point3d a, ref Point3d b, double scale) => new Point3d { X = a.X + b.X * scale, Y = a.Y + b.Y * scale, Z = a.Z + b.Z * scale };
        public double Point3dCrossProductXY(ref Point3d a, ref Point3d b) => a.X * b.Y - a.Y * b.X;
        public Point3d Point3dFromTransform3d(ref Transform3d t) => new Point3d { X = t.TranslationX, Y = t.TranslationY, Z = t.TranslationZ };
        public bool Range3dContainsPoint3d(Range3d r, Point3d p) => p.X >= r.Low.X && p.X <= r.High.X && p.Y >= r.Low.Y && p.Y <= r.High.Y && p.Z >= r.Low.Z && p.Z <= r.High.Z;
        public int Point3dInPolygonXY(Point3d point, Point3d[] polygon, double tolerance)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Point3d a = polygon[j], b = polygon[i];
                if (Geometry.DistanceToSegmentXY(point, a, b) <= tolerance) return 0;
                if ((b.Y > point.Y) != (a.Y > point.Y) && point.X < (a.X - b.X) * (point.Y - b.Y) / (a.Y - b.Y) + b.X) inside = !inside;
            }
            return inside ? 1 : -1;
        }
        public Matrix3d Matrix3dIdentity() => Matrix3d.M(DMatrix3d.Identity);
        public Matrix3d Matrix3dFromScale(double scale) => new Matrix3d { RowX = new Point3d { X = scale }, RowY = new Point3d { Y = scale }, RowZ = new Point3d { Z = scale } };
        public Matrix3d Matrix3dFromVectorAndRotationAngle(Point3d axis, double radians)
        {
            double n = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z), x = axis.X / n, y = axis.Y / n, z = axis.Z / n;
            double c = Math.Cos(radians), s = Math.Sin(radians), t = 1 - c;
            return new Matrix3d
            {
                RowX = new Point3d { X = c + x * x * t, Y = x * y * t - z * s, Z = x * z * t + y * s },
                RowY = new Point3d { X = x * y * t + z * s, Y = c + y * y * t, Z = y * z * t - x * s },
                RowZ = new Point3d { X = x * z * t - y * s, Y = y * z * t + x * s, Z = c + z * z * t }
            };
        }
        public Matrix3d Matrix3dFromVectorAndRotationAngle(ref Point3d axis, double radians) => Matrix3dFromVectorAndRotationAngle(axis, radians);
        public bool Matrix3dIsXYRotation(ref Matrix3d m, ref double radians)
        {
            const double tol = 1e-9;
            bool xy = Math.Abs(m.RowX.Z) < tol && Math.Abs(m.RowY.Z) < tol && Math.Abs(m.RowZ.X) < tol && Math.Abs(m.RowZ.Y) < tol && Math.Abs(m.RowZ.Z - 1) < tol
                && Math.Abs(m.RowX.X - m.RowY.Y) < tol && Math.Abs(m.RowX.Y + m.RowY.X) < tol && Math.Abs(m.RowX.X * m.RowX.X + m.RowY.X * m.RowY.X - 1) < tol;
            if (xy) radians = Math.Atan2(m.RowY.X, m.RowX.X);
            return xy;
        }
        public Transform3d Transform3dIdentity() => Transform3dFromPoint3d(new Point3d());
        public Transform3d Transform3dFromPoint3d(Point3d p) => new Transform3d { RowX = new Point3d { X = 1 }, RowY = new Point3d { Y = 1 }, RowZ = new Point3d { Z = 1 }, TranslationX = p.X, TranslationY = p.Y, TranslationZ = p.Z };
        public Transform3d Transform3dFromPoint3d(ref Point3d p) => Transform3dFromPoint3d(p);
        public Transform3d Transform3dFromMatrix3dAndFixedPoint3d(Matrix3d m, Point3d p)
        {
            DVector3d mp = m.D.Multiply(p.V);
            return new Transform3d { RowX = m.RowX, RowY = m.RowY, RowZ = m.RowZ, TranslationX = p.X - mp.X, TranslationY = p.Y - mp.Y, TranslationZ = p.Z - mp.Z };
        }
        public Transform3d Transform3dFromMatrix3dAndFixedPoint3d(ref Matrix3d m, Point3d p) => Transform3dFromMatrix3dAndFixedPoint3d(m, p);
        public Transform3d Transform3dFromMatrix3dAndFixedPoint3d(ref Matrix3d m, ref Point3d p) => Transform3dFromMatrix3dAndFixedPoint3d(m, p);
    }
    public class ActiveSettings
    {
        public bool AnnotationScaleEnabled { get; set; }
        public bool SnapLockEnabled { get; set; } = true;
        public double Angle { get; set; }
        public TextStyle TextStyle { get; internal set; } = new TextStyle("Default", 1, 1, 0, MsdTextJustification.msdTextJustificationLeftBottom);
    }
    public class MessageCenter
    {
        /// <summary>
        /// openAlertBox is ignored and the message only goes to the log, whereas the host can also
        /// open an alert dialog.
        /// </summary>
        public void AddMessage(string message, string detail, MsdMessageCenterPriority priority, bool openAlertBox)
            => Host.Message((priority == MsdMessageCenterPriority.Error ? "Error" : priority == MsdMessageCenterPriority.Warning ? "Warning" : "Info") + ": " + message + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
    }
    public class CadInputQueue
    {
        readonly Application app;
        internal CadInputQueue(Application app) { this.app = app; }
        public void SendKeyin(string keyin) => app.HostKeyin(keyin);
    }
    internal static class Geometry
    {
        internal static Point3d ClosestOnSegmentXY(Point3d p, Point3d a, Point3d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
            double t = len == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len));
            return new Point3d { X = a.X + t * dx, Y = a.Y + t * dy, Z = a.Z + t * (b.Z - a.Z) };
        }
        internal static double DistanceToSegmentXY(Point3d p, Point3d a, Point3d b)
        {
            Point3d c = ClosestOnSegmentXY(p, a, b);
            return Math.Sqrt((p.X - c.X) * (p.X - c.X) + (p.Y - c.Y) * (p.Y - c.Y));
        }
        internal static bool SegmentsXY(Point3d a, Point3d b, Point3d c, Point3d d, out Point3d hit)
        {
            hit = default;
            double r = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
            if (Math.Abs(r) < 1e-12) return false;
            double t = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / r, u = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / r;
            if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return false;
            hit = new Point3d { X = a.X + t * (b.X - a.X), Y = a.Y + t * (b.Y - a.Y), Z = a.Z + t * (b.Z - a.Z) };
            return true;
        }
    }
}
