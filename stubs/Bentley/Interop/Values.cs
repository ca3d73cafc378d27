// Stand-in for the CAD host's COM API (Bentley.Interop.MicroStationDGN): value structs, enums and the command interfaces.
using Bentley.GeometryNET;
namespace Bentley.Interop.MicroStationDGN
{
    public struct Point3d
    {
        public double X, Y, Z;
        internal DPoint3d D => new DPoint3d(X, Y, Z);
        internal static Point3d P(DPoint3d p) => new Point3d { X = p.X, Y = p.Y, Z = p.Z };
        internal static Point3d P(DVector3d p) => new Point3d { X = p.X, Y = p.Y, Z = p.Z };
        internal DVector3d V => new DVector3d(X, Y, Z);
    }
    public struct Range3d
    {
        public Point3d Low, High;
    }
    public struct Matrix3d
    {
        public Point3d RowX, RowY, RowZ;
        internal DMatrix3d D => new DMatrix3d(RowX.V, RowY.V, RowZ.V);
        internal static Matrix3d M(DMatrix3d m) => new Matrix3d { RowX = Point3d.P(m.RowX), RowY = Point3d.P(m.RowY), RowZ = Point3d.P(m.RowZ) };
    }
    public struct Transform3d
    {
        public Point3d RowX, RowY, RowZ;
        public double TranslationX, TranslationY, TranslationZ;
        internal DTransform3d D => new DTransform3d(new DMatrix3d(RowX.V, RowY.V, RowZ.V), new DVector3d(TranslationX, TranslationY, TranslationZ));
        internal static Transform3d T(DTransform3d t) => new Transform3d { RowX = Point3d.P(t.Matrix.RowX), RowY = Point3d.P(t.Matrix.RowY), RowZ = Point3d.P(t.Matrix.RowZ), TranslationX = t.Translation.X, TranslationY = t.Translation.Y, TranslationZ = t.Translation.Z };
    }
    public enum MsdConversionMode { msdConversionModeNone = 0, MsdConversionModeByFileName = 1 }
    public enum MsdDrawingMode { Normal = 0, msdDrawingModeNormal = 0, msdDrawingModeErase = 1, msdDrawingModeTemporary = 3 }
    public enum MsdElementClass { Primary = 0, Construction = 2 }
    /// <summary>
    /// MsdElementType here has only some of the host's element types; others, such as B-spline
    /// curves and surfaces, are absent, so they cannot be named.
    /// </summary>
    public enum MsdElementType { CellHeader = 2, Line = 3, LineString = 4, Shape = 6, TextNode = 7, ComplexString = 12, ComplexShape = 14, Ellipse = 15, Arc = 16, Text = 17 }
    public enum MsdFillMode { NotFilled = 0 }
    public enum MsdMessageCenterPriority { Error = 10, Warning = 11, Info = 12, msdMessageCenterPriorityError = 10, msdMessageCenterPriorityWarning = 11, msdMessageCenterPriorityInfo = 12 }
    public enum MsdTextJustification
    {
        msdTextJustificationLeftTop = 0, msdTextJustificationLeftCenter = 1, msdTextJustificationLeftBottom = 2,
        msdTextJustificationCenterTop = 6, msdTextJustificationCenterCenter = 7, msdTextJustificationCenterBottom = 8,
        msdTextJustificationRightTop = 12, msdTextJustificationRightCenter = 13, msdTextJustificationRightBottom = 14
    }
    public interface IPrimitiveCommandEvents
    {
        void Start();
        void DataPoint(ref Point3d Point, View View);
        void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode);
        void Keyin(string Keyin);
        void Reset();
        void Cleanup();
    }
    public interface ILocateCommandEvents
    {
        void Start();
        void LocateFilter(Element Element, ref Point3d Point, ref bool Accepted);
        void Accept(Element Element, ref Point3d Point, View View);
        void LocateFailed();
        void LocateReset();
        void Dynamics(ref Point3d Point, View View, MsdDrawingMode DrawMode);
        void Cleanup();
    }
}
