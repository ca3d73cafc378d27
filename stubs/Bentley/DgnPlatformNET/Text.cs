// Stand-in for the CAD host's API (DgnPlatformNET text): text styles, text blocks and the text elements made from them.
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
namespace Bentley.DgnPlatformNET
{
    /// <summary>
    /// Only five text-style properties exist in this stub; the host's enumeration has many more.
    /// </summary>
    public enum TextStyleProperty { Height, Width, LineSpacing, Justification, OverlineEnabled }
    public class DgnTextStyle
    {
        private Dictionary<TextStyleProperty, object> properties = new Dictionary<TextStyleProperty, object>();
        private readonly DgnFile file;
        public DgnTextStyle(string name, DgnFile file)
        {
            Name = name; this.file = file;
            properties[TextStyleProperty.Height] = 1.0;
            properties[TextStyleProperty.Width] = 1.0;
            properties[TextStyleProperty.LineSpacing] = 0.0;
            properties[TextStyleProperty.Justification] = 0u;
        }
        public string Name { get; }
        internal DgnTextStyle HostCopy() => new DgnTextStyle(Name, file) { properties = new Dictionary<TextStyleProperty, object>(properties) };
        internal double HostDouble(TextStyleProperty p) => properties.TryGetValue(p, out object v) ? System.Convert.ToDouble(v) : 0;
        public static DgnTextStyle GetByName(string name, DgnFile file) => file?.HostTextStyles.FirstOrDefault(s => s.Name == name)?.HostCopy();
        public void GetProperty(TextStyleProperty property, out double value) { value = HostDouble(property); }
        public void SetProperty(TextStyleProperty property, double value) { properties[property] = value; }
        public void SetProperty(TextStyleProperty property, uint value) { properties[property] = value; }
        public void SetProperty(TextStyleProperty property, bool value) { properties[property] = value; }
    }
    public class RunProperties
    {
        public DPoint2d FontSize { get; set; }
    }
    public class TextPartId
    {
        internal readonly int Index;
        internal TextPartId(int index) { Index = index; }
    }
    public class TextQueryOptions { }
    public static class TextQuery
    {
        public static DisplayableElement GetAsTextQuery(Element element) =>
            element.HostType == MSElementType.CellHeader || element.HostType == MSElementType.Text || element.HostType == MSElementType.TextNode ? element as DisplayableElement : null;
    }
    public class TextBlock
    {
        private readonly DgnTextStyle style;
        private readonly DgnModel model;
        private readonly List<string> lines = new List<string> { "" };
        private DPoint3d origin;
        private RunProperties runProperties;
        public TextBlock(DgnTextStyle style, DgnModel model) { this.style = style; this.model = model; }
        internal static TextBlock HostFromText(string text, DgnModel model)
        {
            TextBlock b = new TextBlock(null, model);
            b.AppendText(text);
            return b;
        }
        public void AppendText(string text) { lines[lines.Count - 1] += text; }
        public void AppendLineBreak() { lines.Add(""); }
        public void SetUserOrigin(DPoint3d origin) { this.origin = origin; }
        public RunProperties GetRunPropertiesForAdd() => runProperties ?? (runProperties = new RunProperties());
        public override string ToString() => string.Join("\n", UsedLines());
        private List<string> UsedLines() => lines.Count > 1 && lines[lines.Count - 1] == "" ? lines.Take(lines.Count - 1).ToList() : lines;
        internal TextHandlerBase HostCreateElement(Element template)
        {
            double height = runProperties != null && runProperties.FontSize.Y > 0 ? runProperties.FontSize.Y : style?.HostDouble(TextStyleProperty.Height) ?? 1;
            double pitch = height * (1 + (style?.HostDouble(TextStyleProperty.LineSpacing) ?? 0));
            List<string> used = UsedLines();
            TextElement Line(string text, int index)
            {
                TextElement t = (TextElement)Element.HostCreate(MSElementType.Text);
                t.HostSetup(model, template);
                t.HostText = text;
                t.HostTextSize = height;
                t.HostPoints.Add(new DPoint3d(origin.X, origin.Y - index * pitch, origin.Z));
                return t;
            }
            if (used.Count == 1) return Line(used[0], 0);
            TextNodeElement node = (TextNodeElement)Element.HostCreate(MSElementType.TextNode);
            node.HostSetup(model, template);
            node.HostTextSize = height;
            node.HostPoints.Add(origin);
            for (int i = 0; i < used.Count; i++)
            {
                TextElement t = Line(used[i], i);
                t.HostParent = node;
                node.HostChildren.Add(t);
            }
            return node;
        }
    }
}
