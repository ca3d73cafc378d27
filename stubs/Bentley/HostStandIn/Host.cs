// Stand-in for the CAD host's session: the open design file, host messages, tool input, locate and cell libraries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
namespace Bentley.HostStandIn
{
    /// <summary>
    /// Holds the simulated host session as static state: the active design file and model, a
    /// message log that also raises a callback, the active tool (replacing it calls Cleanup on the
    /// previous tool) and the input routed to it, and a locate that tests the model's elements
    /// newest first. Cell libraries are read from XML into cell header records with nested shapes,
    /// lines and text, stored per path. FindLibraryCell searches the attached library first and
    /// returns a clone. The remaining helpers add levels, units, models, text styles, reference
    /// attachments and alignment line strings to a file or model.
    /// </summary>
    public interface IHostTool
    {
        void DataPoint(DPoint3d point, int view);
        void Reset();
        void Keyin(string text);
        void Cleanup();
    }
    public static class Host
    {
        private static IHostTool activeTool;
        private static readonly Dictionary<string, List<Element>> cellLibraries = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
        public static DgnFile ActiveFile { get; set; }
        public static DgnModel ActiveModel { get; set; }
        public static List<string> Messages { get; } = new List<string>();
        public static Action<string> MessageWritten;
        public static Action<ChangeTrackKind, Element, Element> ElementChanged;
        public static List<DgnFile> StandardsLibraries { get; } = new List<DgnFile>();
        public static string AttachedCellLibrary { get; private set; }
        public static double LocateTolerance { get; set; } = 0.5;
        public static HashSet<long> Highlighted { get; } = new HashSet<long>();
        public static Viewport ActiveViewport { get; } = new Viewport();
        public static DgnFile OpenDesignFile(string fileName)
        {
            DgnFile file = new DgnFile(fileName);
            ActiveFile = file;
            ActiveModel = file.HostModels[0];
            return file;
        }
        public static void Message(string text)
        {
            Messages.Add(text);
            MessageWritten?.Invoke(text);
        }
        public static IHostTool ActiveTool
        {
            get => activeTool;
            set
            {
                IHostTool old = activeTool;
                activeTool = value;
                if (old != null && old != value) old.Cleanup();
            }
        }
        public static void SendDataPoint(DPoint3d p, int view = 0) => activeTool?.DataPoint(p, view);
        public static void SendReset() => activeTool?.Reset();
        public static void SendKeyin(string text)
        {
            Message("Keyin: " + text);
            activeTool?.Keyin(text);
        }
        public static Element Locate(DPoint3d p, double tolerance)
        {
            if (ActiveModel == null) return null;
            return ActiveModel.HostElements.Reverse().FirstOrDefault(e => e.HostHit(p, tolerance));
        }
        public static void AttachCellLibrary(string path)
        {
            cellLibraries[path] = XDocument.Load(path).Root.Elements("Cell").Select(ReadCell).ToList();
            AttachedCellLibrary = path;
        }
        public static IReadOnlyList<Element> LibraryCells(string path = null)
        {
            string key = path ?? AttachedCellLibrary;
            return key != null && cellLibraries.TryGetValue(key, out var cells) ? cells : new List<Element>();
        }
        public static Element FindLibraryCell(string name)
        {
            IEnumerable<string> order = cellLibraries.Keys.OrderBy(k => k == AttachedCellLibrary ? 0 : 1);
            foreach (string key in order)
            {
                Element cell = cellLibraries[key].FirstOrDefault(c => string.Equals(c.HostName, name, StringComparison.OrdinalIgnoreCase));
                if (cell != null) return cell.HostClone();
            }
            return null;
        }
        private static Element ReadCell(XElement x)
        {
            Element cell = Element.HostCreate(MSElementType.CellHeader);
            cell.HostName = (string)x.Attribute("name");
            cell.HostDescription = (string)x.Attribute("description") ?? "";
            cell.HostPoints.Add(x.Attribute("origin") != null ? ParsePoints((string)x.Attribute("origin"))[0] : DPoint3d.Zero);
            foreach (XElement c in x.Elements())
            {
                Element child;
                switch (c.Name.LocalName)
                {
                    case "Cell": child = ReadCell(c); break;
                    case "Shape":
                        child = Element.HostCreate(MSElementType.Shape);
                        child.HostPoints.AddRange(ParsePoints((string)c.Attribute("points")));
                        if (child.HostPoints.Count > 1 && child.HostPoints[0] != child.HostPoints[child.HostPoints.Count - 1]) child.HostPoints.Add(child.HostPoints[0]);
                        break;
                    case "ComplexShape":
                        child = Element.HostCreate(MSElementType.ComplexShape);
                        child.HostPoints.AddRange(ParsePoints((string)c.Attribute("points")));
                        child.HostHole = (bool?)c.Attribute("hole") ?? false;
                        for (int i = 1; i < child.HostPoints.Count; i++)
                        {
                            Element segment = Element.HostCreate(MSElementType.Line);
                            segment.HostPoints.AddRange(new[] { child.HostPoints[i - 1], child.HostPoints[i] });
                            segment.HostParent = child;
                            child.HostChildren.Add(segment);
                        }
                        break;
                    case "Line":
                        List<DPoint3d> pts = ParsePoints((string)c.Attribute("points"));
                        child = Element.HostCreate(pts.Count > 2 ? MSElementType.LineString : MSElementType.Line);
                        child.HostPoints.AddRange(pts);
                        break;
                    case "Text":
                        child = Element.HostCreate(MSElementType.Text);
                        child.HostPoints.Add(ParsePoints((string)c.Attribute("origin"))[0]);
                        child.HostText = (string)c.Attribute("text") ?? "";
                        if (c.Attribute("height") != null) child.HostTextSize = double.Parse((string)c.Attribute("height"), CultureInfo.InvariantCulture);
                        if (c.Attribute("field") != null) child.HostDataEntries[1] = (string)c.Attribute("field");
                        if (c.Attribute("field2") != null) child.HostDataEntries[2] = (string)c.Attribute("field2");
                        break;
                    default: continue;
                }
                SetSymbology(child, c);
                child.HostParent = cell;
                cell.HostChildren.Add(child);
            }
            return cell;
        }
        private static void SetSymbology(Element e, XElement x)
        {
            if (x.Attribute("level") != null) e.HostLevel = (int)x.Attribute("level");
            if (x.Attribute("color") != null) e.HostColor = (int)x.Attribute("color");
            if (x.Attribute("weight") != null) e.HostWeight = (int)x.Attribute("weight");
        }
        private static List<DPoint3d> ParsePoints(string text)
        {
            return (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t =>
            {
                double[] v = t.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                return new DPoint3d(v[0], v.Length > 1 ? v[1] : 0, v.Length > 2 ? v[2] : 0);
            }).ToList();
        }
        public static LevelHandle AddLevel(DgnFile file, string name) => file.HostAddLevel(name);
        public static void SetUnits(DgnModel model, double uorPerMaster, DPoint3d globalOrigin) { model.HostUorPerMaster = uorPerMaster; model.HostGlobalOrigin = globalOrigin; }
        public static DgnModel AddModel(DgnFile file, string name) => file.HostAddModel(name);
        public static DgnTextStyle AddTextStyle(DgnFile file, string name, double height)
        {
            DgnTextStyle style = new DgnTextStyle(name, file);
            style.SetProperty(TextStyleProperty.Height, height);
            file.HostTextStyles.RemoveAll(s => s.Name == name);
            file.HostTextStyles.Add(style);
            return style;
        }
        public static DgnAttachment AttachReference(DgnModel master, DgnModel reference, string logicalName, string fileName = null)
        {
            DgnAttachment a = new DgnAttachment(master, reference, logicalName, fileName ?? reference?.GetDgnFile().GetFileName());
            master.HostAttachments.Add(a);
            return a;
        }
        public static Element AddAlignment(DgnModel model, string name, params DPoint3d[] points) => AddAlignment(model, name, "Alignment\\Centerline", points);
        public static Element AddAlignment(DgnModel model, string name, string featureName, params DPoint3d[] points)
        {
            Element e = Element.HostCreate(MSElementType.LineString);
            e.HostModel = model;
            e.HostPoints.AddRange(points);
            e.HostAlignmentName = name;
            e.HostFeatureName = featureName;
            model.HostAdd(e);
            return e.HostSnapshot();
        }
    }
}
