using System;
using Bentley.CifNET.Formatting;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using Point3d = Bentley.Interop.MicroStationDGN.Point3d;

namespace Common
{
    /// <summary>
    /// Conversions between the host's managed and COM point types and between meters and master
    /// units, and guards for host objects that may be missing.
    /// </summary>
    public static class ObjectUtility
    {
        public static double ConvertMeterToMaster(double meters) => meters / FormatSettingsConstants.GetMasterUnitsToMeters();
        public static DPoint3d ConvertNetPointMastertoMeter(DPoint3d p)
        {
            double toMeters = FormatSettingsConstants.GetMasterUnitsToMeters();
            return new DPoint3d(p.X * toMeters, p.Y * toMeters, p.Z * toMeters);
        }
        public static DPoint3d ConvertComPointToNetPoint(Point3d p) => new DPoint3d(p.X, p.Y, p.Z);
        public static Point3d ConvertNetPointToComPoint(DPoint3d p) => new Point3d { X = p.X, Y = p.Y, Z = p.Z };
        public static Point3d ConvertNetPoint3dToComPoint3d(DPoint3d p) => ConvertNetPointToComPoint(p);
        public static void DisposeIfValid(this IDisposable obj) => obj?.Dispose();
        public static void OnValidObject<T>(this T obj, Action action) where T : class
        {
            if (obj != null) action();
        }
    }
}
