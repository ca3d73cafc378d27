// Stand-in for the CAD host's civil API (CifNET): alignments are line-string elements marked by Host.AddAlignment; stations are distances along them.
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.LinearGeometry;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
namespace Bentley.CifNET.SDK
{
    public class ConsensusItem { }
    public class ConsensusConnection : IDisposable
    {
        internal readonly DgnModel HostModel;
        // A connection on an attachment sees the referenced geometry where the attachment places it in the master.
        internal readonly DTransform3d HostTransform;
        public ConsensusConnection(DgnModelRef modelRef) { HostModel = modelRef?.GetDgnModel(); HostTransform = (modelRef as DgnAttachment)?.HostTransform ?? DTransform3d.Identity; }
        public IEnumerable<GeometricModel> GetAllGeometricModels() => HostModel == null ? new GeometricModel[0] : new[] { new GeometricModel(HostModel, HostTransform) };
        public void Dispose() { }
    }
}
namespace Bentley.CifNET.SDK.Edit
{
    public class ConsensusConnectionEdit : ConsensusConnection
    {
        private ConsensusConnectionEdit(DgnModel model) : base(model) { }
        public static ConsensusConnectionEdit GetActive() => new ConsensusConnectionEdit(Host.ActiveModel);
        public GeometricModel GetActiveGeometricModel() => HostModel != null && HostModel.HostElements.Any(e => e.HostAlignmentName != null) ? new GeometricModel(HostModel, HostTransform) : null;
    }
}
namespace Bentley.CifNET.GeometryModel.SDK
{
    public class GeometricModel
    {
        private readonly DgnModel model;
        private readonly DTransform3d transform;
        internal GeometricModel(DgnModel model, DTransform3d transform) { this.model = model; this.transform = transform; }
        public IEnumerable<Alignment> Alignments => model.HostElements.Where(e => e.HostAlignmentName != null).Select(e => new Alignment(model, e.HostSnapshot(), transform)).ToList();
    }
    public class Alignment : Bentley.CifNET.SDK.ConsensusItem
    {
        private readonly DTransform3d transform;
        internal Alignment(DgnModel model, Element element, DTransform3d transform) { DgnModel = model; Element = element; this.transform = transform; }
        public Element Element { get; }
        public DgnModel DgnModel { get; }
        public string Name => Element.HostAlignmentName;
        public string FeatureName => Element.HostFeatureName ?? "";
        public LinearElement LinearGeometry => new LinearElement(Element.HostPoints.Select(transform.Multiply));
        public static Alignment CreateFromElement(Bentley.CifNET.SDK.ConsensusConnection connection, Element element)
        {
            if (element == null || connection?.HostModel == null || element.HostModel != connection.HostModel) return null;
            Element stored = connection.HostModel.HostFind(element.HostId);
            return stored?.HostAlignmentName == null ? null : new Alignment(connection.HostModel, stored.HostSnapshot(), connection.HostTransform);
        }
    }
}
namespace Bentley.CifNET.GeometryModel.SDK.Edit
{
    public class FeatureDefinitionManager
    {
        public static FeatureDefinitionManager Instance { get; } = new FeatureDefinitionManager();
        public IEnumerable<string> GetFeatureDefinitions(Bentley.CifNET.SDK.Edit.ConsensusConnectionEdit connection, string category) =>
            (connection.GetActiveGeometricModel()?.Alignments ?? new Alignment[0]).Select(a => a.FeatureName)
                .Where(f => f.StartsWith(category + "\\", StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
    }
}
namespace Bentley.CifNET.LinearGeometry
{
    public class LinearPoint
    {
        internal LinearPoint(DPoint3d coordinates, double distanceAlong) { Coordinates = coordinates; DistanceAlong = distanceAlong; }
        public DPoint3d Coordinates { get; }
        public double DistanceAlong { get; }
    }
    public class LinearElement
    {
        private readonly List<DPoint3d> points;
        internal LinearElement(IEnumerable<DPoint3d> points) { this.points = points.ToList(); }
        public double Length => Enumerable.Range(1, Math.Max(0, points.Count - 1)).Sum(i => points[i - 1].Distance(points[i]));
        public LinearPoint StartPoint => new LinearPoint(points[0], 0);
        public LinearPoint EndPoint => new LinearPoint(points[points.Count - 1], Length);
        public LinearPoint ProjectPointOnPerpendicular(DPoint3d point, double tolerance)
        {
            LinearPoint best = null;
            double bestDistance = double.MaxValue, along = 0;
            for (int i = 1; i < points.Count; i++)
            {
                DPoint3d a = points[i - 1], b = points[i];
                double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy, len = a.Distance(b);
                double t = len2 < tolerance * tolerance ? 0 : Math.Max(0, Math.Min(1, ((point.X - a.X) * dx + (point.Y - a.Y) * dy) / len2));
                DPoint3d foot = new DPoint3d(a.X + t * dx, a.Y + t * dy, a.Z + t * (b.Z - a.Z));
                double d = foot.DistanceXY(point);
                if (d < bestDistance - tolerance) { bestDistance = d; best = new LinearPoint(foot, along + t * len); }
                along += len;
            }
            return best ?? (points.Count > 0 ? new LinearPoint(points[0], 0) : null);
        }
        public LinearPoint GetPointAtDistanceOffset(double distance, double offset)
        {
            double along = 0;
            for (int i = 1; i < points.Count; i++)
            {
                DPoint3d a = points[i - 1], b = points[i];
                double len = a.Distance(b);
                if (distance <= along + len || i == points.Count - 1)
                {
                    double t = len == 0 ? 0 : (distance - along) / len, lenXY = a.DistanceXY(b);
                    double nx = lenXY == 0 ? 0 : -(b.Y - a.Y) / lenXY, ny = lenXY == 0 ? 0 : (b.X - a.X) / lenXY;
                    return new LinearPoint(new DPoint3d(a.X + t * (b.X - a.X) + offset * nx, a.Y + t * (b.Y - a.Y) + offset * ny, a.Z + t * (b.Z - a.Z)), distance);
                }
                along += len;
            }
            return points.Count > 0 ? new LinearPoint(points[0], 0) : null;
        }
    }
    public class CircularArc : LinearElement
    {
        internal CircularArc(IEnumerable<DPoint3d> points) : base(points) { }
    }
}
namespace Bentley.CifNET.Formatting
{
    public static class FormatSettingsConstants
    {
        public static double GetMasterUnitsToMeters() => Host.ActiveModel?.HostMasterUnitsToMeters ?? 1.0;
    }
}
namespace Bentley.CifNET.GeometryModel.SDK.Extended { internal static class NamespaceMarker { } }
namespace Bentley.CifNET.SDK.CustomValues { internal static class NamespaceMarker { } }
namespace Bentley.CifNET.GeometryModel.SDK.Corridor { internal static class NamespaceMarker { } }
namespace Bentley.CifNET.GeometryModel.SDK.LinearEvaluatorExtension { internal static class NamespaceMarker { } }
