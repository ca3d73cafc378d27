// Stand-in for the CAD host's API (GeometryNET): points, vectors, matrices, transforms, ranges and simple curves that compute for real.
using System;
using System.Collections;
using System.Collections.Generic;
namespace Bentley.GeometryNET
{
    public struct Angle
    {
        public double Radians;
        public double Degrees => Radians * 180.0 / Math.PI;
        public static Angle FromRadians(double radians) => new Angle { Radians = radians };
        public static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static Angle operator -(Angle a, Angle b) => FromRadians(a.Radians - b.Radians);
    }
    public struct DPoint2d
    {
        public double X, Y;
        public DPoint2d(double x, double y) { X = x; Y = y; }
        public void ScaleInPlace(double s) { X *= s; Y *= s; }
    }
    public struct DPoint3d
    {
        public double X, Y, Z;
        public DPoint3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static DPoint3d Zero => new DPoint3d(0, 0, 0);
        public static DPoint3d Add(DPoint3d a, DPoint3d b) => new DPoint3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DPoint3d Multiply(DPoint3d a, double s) => new DPoint3d(a.X * s, a.Y * s, a.Z * s);
        public static DPoint3d operator +(DPoint3d a, DVector3d v) => new DPoint3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static DVector3d operator -(DPoint3d a, DPoint3d b) => new DVector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(DPoint3d a, DPoint3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(DPoint3d a, DPoint3d b) => !(a == b);
        public double Distance(DPoint3d o) => (o - this).Magnitude;
        public double DistanceXY(DPoint3d o) => Math.Sqrt((o.X - X) * (o.X - X) + (o.Y - Y) * (o.Y - Y));
        public override bool Equals(object o) => o is DPoint3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() * 7 ^ Z.GetHashCode() * 13;
        public override string ToString() => $"{X},{Y},{Z}";
    }
    public struct DVector3d
    {
        public double X, Y, Z;
        public DVector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public DVector3d(DPoint3d from, DPoint3d to) { X = to.X - from.X; Y = to.Y - from.Y; Z = to.Z - from.Z; }
        public Angle AngleXY => Angle.FromRadians(Math.Atan2(Y, X));
        public double Magnitude => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DotProduct(DVector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    }
    public struct DSegment3d
    {
        public DPoint3d StartPoint, EndPoint;
        public DSegment3d(DPoint3d start, DPoint3d end) { StartPoint = start; EndPoint = end; }
        public double Length => StartPoint.Distance(EndPoint);
    }
    public struct DRange3d
    {
        public DPoint3d Low, High;
        public DRange3d()
        {
            Low = new DPoint3d(double.MaxValue, double.MaxValue, double.MaxValue);
            High = new DPoint3d(double.MinValue, double.MinValue, double.MinValue);
        }
        public bool IsNull => Low.X > High.X;
        public double YSize => IsNull ? 0 : High.Y - Low.Y;
        public void Extend(DPoint3d p)
        {
            if (IsNull) { Low = p; High = p; return; }
            Low = new DPoint3d(Math.Min(Low.X, p.X), Math.Min(Low.Y, p.Y), Math.Min(Low.Z, p.Z));
            High = new DPoint3d(Math.Max(High.X, p.X), Math.Max(High.Y, p.Y), Math.Max(High.Z, p.Z));
        }
        public void Extend(DRange3d r)
        {
            if (!r.IsNull) { Extend(r.Low); Extend(r.High); }
        }
    }
    public struct DMatrix3d
    {
        public DVector3d RowX, RowY, RowZ;
        public DMatrix3d(DVector3d rowX, DVector3d rowY, DVector3d rowZ) { RowX = rowX; RowY = rowY; RowZ = rowZ; }
        public static DMatrix3d Identity => new DMatrix3d(new DVector3d(1, 0, 0), new DVector3d(0, 1, 0), new DVector3d(0, 0, 1));
        public static DMatrix3d XYRotation(Angle a) => Rotation(2, a);
        public static DMatrix3d Rotation(int axis, Angle a)
        {
            double c = Math.Cos(a.Radians), s = Math.Sin(a.Radians);
            switch (axis)
            {
                case 0: return new DMatrix3d(new DVector3d(1, 0, 0), new DVector3d(0, c, -s), new DVector3d(0, s, c));
                case 1: return new DMatrix3d(new DVector3d(c, 0, s), new DVector3d(0, 1, 0), new DVector3d(-s, 0, c));
                default: return new DMatrix3d(new DVector3d(c, -s, 0), new DVector3d(s, c, 0), new DVector3d(0, 0, 1));
            }
        }
        public static DMatrix3d Scale(double s) => new DMatrix3d(new DVector3d(s, 0, 0), new DVector3d(0, s, 0), new DVector3d(0, 0, s));
        public bool IsXYRotation(out Angle angle)
        {
            const double tol = 1e-9;
            angle = Angle.FromRadians(Math.Atan2(RowY.X, RowX.X));
            return Math.Abs(RowX.Z) < tol && Math.Abs(RowY.Z) < tol && Math.Abs(RowZ.X) < tol && Math.Abs(RowZ.Y) < tol && Math.Abs(RowZ.Z - 1) < tol
                && Math.Abs(RowX.X - RowY.Y) < tol && Math.Abs(RowX.Y + RowY.X) < tol && Math.Abs(RowX.X * RowX.X + RowY.X * RowY.X - 1) < tol;
        }
        public DVector3d Multiply(DVector3d v) => new DVector3d(RowX.DotProduct(v), RowY.DotProduct(v), RowZ.DotProduct(v));
        public DVector3d Column(int i) => i == 0 ? new DVector3d(RowX.X, RowY.X, RowZ.X) : i == 1 ? new DVector3d(RowX.Y, RowY.Y, RowZ.Y) : new DVector3d(RowX.Z, RowY.Z, RowZ.Z);
        public static DMatrix3d operator *(DMatrix3d a, DMatrix3d b)
        {
            DVector3d c0 = b.Column(0), c1 = b.Column(1), c2 = b.Column(2);
            DVector3d Row(DVector3d r) => new DVector3d(r.DotProduct(c0), r.DotProduct(c1), r.DotProduct(c2));
            return new DMatrix3d(Row(a.RowX), Row(a.RowY), Row(a.RowZ));
        }
    }
    public struct DTransform3d
    {
        public DMatrix3d Matrix;
        public DVector3d Translation;
        public DTransform3d(DMatrix3d matrix) { Matrix = matrix; Translation = new DVector3d(); }
        public DTransform3d(DMatrix3d matrix, DVector3d translation) { Matrix = matrix; Translation = translation; }
        public DVector3d RowX => Matrix.RowX;
        public DVector3d RowY => Matrix.RowY;
        public DVector3d RowZ => Matrix.RowZ;
        public static DTransform3d Identity => new DTransform3d(DMatrix3d.Identity);
        public static DTransform3d FromTranslation(DVector3d v) => new DTransform3d(DMatrix3d.Identity, v);
        public static DTransform3d FromTranslation(double x, double y, double z) => FromTranslation(new DVector3d(x, y, z));
        public static DTransform3d FromMatrixAndFixedPoint(DMatrix3d m, DPoint3d fixedPoint)
        {
            DVector3d p = new DVector3d(fixedPoint.X, fixedPoint.Y, fixedPoint.Z), mp = m.Multiply(p);
            return new DTransform3d(m, new DVector3d(p.X - mp.X, p.Y - mp.Y, p.Z - mp.Z));
        }
        public static DTransform3d FromUniformScaleAndFixedPoint(DPoint3d fixedPoint, double scale) => FromMatrixAndFixedPoint(DMatrix3d.Scale(scale), fixedPoint);
        public DPoint3d Multiply(DPoint3d p)
        {
            DVector3d r = Matrix.Multiply(new DVector3d(p.X, p.Y, p.Z));
            return new DPoint3d(r.X + Translation.X, r.Y + Translation.Y, r.Z + Translation.Z);
        }
        public static DTransform3d operator *(DTransform3d a, DTransform3d b)
        {
            DVector3d t = a.Matrix.Multiply(b.Translation);
            return new DTransform3d(a.Matrix * b.Matrix, new DVector3d(t.X + a.Translation.X, t.Y + a.Translation.Y, t.Z + a.Translation.Z));
        }
    }
    /// <summary>
    /// A primitive here is always a chain of points with no curve kind, whereas the library's
    /// primitives also include arcs and splines.
    /// </summary>
    public class CurvePrimitive
    {
        public List<DPoint3d> Points;
        public CurvePrimitive(IEnumerable<DPoint3d> points) { Points = new List<DPoint3d>(points); }
        public void GetStartPoint(out DPoint3d p) { p = Points[0]; }
        public void FractionToPoint(double f, out DPoint3d p)
        {
            double total = 0;
            for (int i = 1; i < Points.Count; i++) total += Points[i - 1].Distance(Points[i]);
            double want = total * f;
            for (int i = 1; i < Points.Count; i++)
            {
                double len = Points[i - 1].Distance(Points[i]);
                if (want <= len || i == Points.Count - 1)
                {
                    double t = len == 0 ? 0 : want / len;
                    p = DPoint3d.Add(Points[i - 1], DPoint3d.Multiply(new DPoint3d(Points[i].X - Points[i - 1].X, Points[i].Y - Points[i - 1].Y, Points[i].Z - Points[i - 1].Z), t));
                    return;
                }
                want -= len;
            }
            p = Points[0];
        }
    }
    public class CurveVector : IEnumerable<CurvePrimitive>
    {
        public enum BoundaryType { None, Open, Outer }
        private readonly List<CurvePrimitive> primitives = new List<CurvePrimitive>();
        public BoundaryType Type { get; }
        public CurveVector(BoundaryType type) { Type = type; }
        public void Add(CurvePrimitive p) { primitives.Add(p); }
        public CurvePrimitive GetPrimitive(int index) => index >= 0 && index < primitives.Count ? primitives[index] : null;
        public IEnumerator<CurvePrimitive> GetEnumerator() => primitives.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public static class CurveCurve
    {
        /// <summary>
        /// Only straight segments between consecutive points are tested, and parallel segments,
        /// which have a zero denominator, give no intersection. The library also intersects arcs
        /// and other curve kinds.
        /// </summary>
        public static void IntersectionsXY(CurveVector intersectionsA, CurveVector intersectionsB, CurvePrimitive curveA, CurvePrimitive curveB)
        {
            for (int i = 1; i < curveA.Points.Count; i++)
                for (int j = 1; j < curveB.Points.Count; j++)
                {
                    DPoint3d a0 = curveA.Points[i - 1], a1 = curveA.Points[i], b0 = curveB.Points[j - 1], b1 = curveB.Points[j];
                    double dax = a1.X - a0.X, day = a1.Y - a0.Y, dbx = b1.X - b0.X, dby = b1.Y - b0.Y;
                    double den = dax * dby - day * dbx;
                    if (Math.Abs(den) < 1e-12) continue;
                    double s = ((b0.X - a0.X) * dby - (b0.Y - a0.Y) * dbx) / den, t = ((b0.X - a0.X) * day - (b0.Y - a0.Y) * dax) / den;
                    if (s < -1e-12 || s > 1 + 1e-12 || t < -1e-12 || t > 1 + 1e-12) continue;
                    DPoint3d pa = new DPoint3d(a0.X + s * dax, a0.Y + s * day, a0.Z + s * (a1.Z - a0.Z));
                    DPoint3d pb = new DPoint3d(b0.X + t * dbx, b0.Y + t * dby, b0.Z + t * (b1.Z - b0.Z));
                    intersectionsA.Add(new CurvePrimitive(new[] { pa }));
                    intersectionsB.Add(new CurvePrimitive(new[] { pb }));
                }
        }
    }
}
namespace Bentley.GeometryNET.Common { internal static class NamespaceMarker { } }
namespace Bentley.GeometryNET.Construction { internal static class NamespaceMarker { } }
namespace Bentley.GeometryNET.Operation { internal static class NamespaceMarker { } }
