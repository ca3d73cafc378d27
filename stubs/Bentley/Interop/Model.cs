// Stand-in for the CAD host's COM API (Bentley.Interop.MicroStationDGN): models, attachments, design files, views and the command state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
using E = Bentley.DgnPlatformNET.Elements;
namespace Bentley.Interop.MicroStationDGN
{
    public class ModelReference
    {
        internal readonly DgnModel Model;
        internal ModelReference(DgnModel model) { Model = model; }
        DgnModel Live => Model ?? throw new InvalidOperationException("The attached file is missing");
        public virtual string Name => Model?.ModelName ?? "";
        public string DefaultLogicalName => Model?.HostDefaultRefLogical ?? "";
        public double UORsPerMasterUnit => Live.HostUorPerMaster;
        public bool IsAttachment => this is Attachment;
        public Attachment AsAttachment => (Attachment)this;
        public DesignFile DesignFile => new DesignFile(Live.GetDgnFile(), MstnPlatformNET.InteropServices.Utilities.ComApp);
        public Attachments Attachments => new Attachments(Live.HostAttachments.Select(a => new Attachment(a)).ToList());
        public ElementCache GraphicalElementCache => new ElementCache(this);
        public Element GetElementByID64(long id)
        {
            E.Element stored = Live.HostFind(id) ?? throw new System.Runtime.InteropServices.COMException("Element " + id + " not found in model " + Name);
            return Element.New(stored.HostSnapshot(), this);
        }
        public Element GetElementByID(ref long id) => GetElementByID64(id);
        public void AddElement(Element element)
        {
            foreach (E.Element d in element.Rec.HostDescendants()) d.HostModel = Live;
            element.Rec.AddToModel();
            element.Ref = this;
        }
        public ElementEnumerator Scan(ElementScanCriteria criteria) => new ElementEnumerator(Live.HostElements.Where(e => criteria == null || criteria.Matches(e)).Select(e => Element.New(e.HostSnapshot(), this)).ToList());
        /// <summary>
        /// Does nothing in this stub, whereas the host updates annotation elements to the model's
        /// annotation scale.
        /// </summary>
        public void PropagateAnnotationScale() { }
        /// <summary>
        /// Does nothing here, whereas the host removes the model's elements from the selection set.
        /// </summary>
        public void UnselectAllElements() { }
    }
    public class Attachment : ModelReference
    {
        internal readonly DgnAttachment Handle;
        DTransform3d pending;
        internal Attachment(DgnAttachment handle) : base(handle.GetDgnModel()) { Handle = handle; pending = handle.HostTransform; }
        public string LogicalName => Handle.LogicalName;
        public Transform3d GetReferenceToMasterTransform() => Transform3d.T(Handle.HostTransform);
        /// <summary>
        /// transformClipElements is ignored here, so clip elements stay as they are; the host also
        /// transforms them when it is true.
        /// </summary>
        public void Transform(ref Transform3d transform, bool transformClipElements) => pending = transform.D * pending;
        public void Rewrite() => Handle.HostTransform = pending;
    }
    public class Attachments : IEnumerable<Attachment>
    {
        readonly List<Attachment> items;
        internal Attachments(List<Attachment> items) { this.items = items; }
        public IEnumerator<Attachment> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class ElementCache
    {
        readonly ModelReference model;
        internal ElementCache(ModelReference model) { this.model = model; }
        public ElementEnumerator Scan(ElementScanCriteria criteria) => model.Scan(criteria);
    }
    public class DesignFile
    {
        readonly DgnFile file;
        readonly Application app;
        internal DesignFile(DgnFile file, Application app) { this.file = file; this.app = app; }
        public string FullName => file.GetFileName();
        public string Name => Path.GetFileName(file.GetFileName());
        public Levels Levels => new Levels(file);
        public Views Views => app.HostViews;
        public IEnumerable<ModelReference> Models => file.HostModels.Select(m => new ModelReference(m)).ToList();
        public IEnumerable<TextStyle> TextStyles => file.HostTextStyles.Select(s => new TextStyle(s)).ToList();
        /// <summary>
        /// Does nothing here, whereas the host closes the design file.
        /// </summary>
        public void Close() { }
    }
    public class Levels : IEnumerable<Level>
    {
        readonly DgnFile file;
        internal Levels(DgnFile file) { this.file = file; }
        public IEnumerator<Level> GetEnumerator() => file.HostLevels.Select(l => new Level(l)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// An unknown name throws here, whereas the COM Levels.Find returns Nothing.
        /// </summary>
        public Level Find(string name, object parent = null) => new Level(file.HostLevels.FirstOrDefault(l => l.Name == name) ?? throw new ArgumentException("Level not found: " + name));
        public Level FindByNumber(int number) => new Level(file.HostLevels.FirstOrDefault(l => (int)l.LevelId == number) ?? throw new ArgumentException("Level not found: " + number));
    }
    public class Views
    {
        readonly View[] views = Enumerable.Range(1, 8).Select(i => new View()).ToArray();
        public View this[int number] => views[number - 1];
    }
    public class View
    {
        internal Point3d Center;
        internal double Zoom = 1;
        /// <summary>
        /// Every view gives the active viewport's rotation here, whereas in the host each view has
        /// its own rotation.
        /// </summary>
        public Matrix3d Rotation => Matrix3d.M(Host.ActiveViewport.HostRotation);
        public void ZoomAboutPoint(ref Point3d center, double factor) { Center = center; Zoom *= factor; }
        /// <summary>
        /// Does nothing here, whereas the host redraws the view.
        /// </summary>
        public void Redraw() { }
    }
    public class CellInformation
    {
        internal CellInformation(string name) { Name = name; }
        public string Name { get; }
    }
    public class CellInformationEnumerator
    {
        readonly List<CellInformation> items;
        int at = -1;
        internal CellInformationEnumerator(List<CellInformation> items) { this.items = items; }
        public CellInformation Current => items[at];
        public bool MoveNext() => ++at < items.Count;
    }
    public class LocateCriteria
    {
        internal readonly bool IncludeAll;
        internal LocateCriteria(bool includeAll) { IncludeAll = includeAll; }
    }
    // Installs the add-in's COM commands as the host's active tool: data points, resets and key-ins reach them through Host.
    public class CommandState
    {
        readonly Application app;
        internal LocateCriteria Criteria;
        internal bool AccuSnap;
        internal CommandState(Application app) { this.app = app; }
        public void StartPrimitive(IPrimitiveCommandEvents command, bool isIdle) => Install(new Tool(app, command, null), command.Start);
        public void StartLocate(ILocateCommandEvents command) => Install(new Tool(app, null, command), command.Start);
        public void StartDefaultCommand() => Host.ActiveTool = null;
        /// <summary>
        /// Only sets a flag. The stub then calls Dynamics once before each data point, whereas the
        /// host calls it as the cursor moves.
        /// </summary>
        public void StartDynamics() { if (Host.ActiveTool is Tool t) t.Dynamics = true; }
        public LocateCriteria CreateLocateCriteria(bool includeAll) => new LocateCriteria(includeAll);
        public void SetLocateCriteria(LocateCriteria criteria) => Criteria = criteria;
        /// <summary>
        /// Only records the request, whereas the host turns on AccuSnap snapping while the command
        /// runs.
        /// </summary>
        public void EnableAccuSnap() => AccuSnap = true;
        void Install(Tool tool, Action start)
        {
            Host.ActiveTool = tool;
            start();
        }
        sealed class Tool : IHostTool
        {
            readonly Application app;
            readonly IPrimitiveCommandEvents primitive;
            readonly ILocateCommandEvents locate;
            internal bool Dynamics;
            internal Tool(Application app, IPrimitiveCommandEvents primitive, ILocateCommandEvents locate) { this.app = app; this.primitive = primitive; this.locate = locate; }
            public void DataPoint(DPoint3d point, int view)
            {
                Point3d p = Point3d.P(point);
                View v = app.HostViews[Math.Max(0, Math.Min(7, view)) + 1];
                if (Dynamics)
                {
                    Point3d moved = p;
                    if (primitive != null) primitive.Dynamics(ref moved, v, MsdDrawingMode.msdDrawingModeTemporary); else locate.Dynamics(ref moved, v, MsdDrawingMode.msdDrawingModeTemporary);
                    if (Host.ActiveTool != this) return;
                }
                if (primitive != null) { primitive.DataPoint(ref p, v); return; }
                E.Element found = Host.Locate(point, Host.LocateTolerance);
                // As the host's locate, a point on nothing of the active model finds an element of a loaded
                // reference where its attachment places it; the element belongs to that attachment.
                DgnAttachment attachment = found != null || Host.ActiveModel == null ? null : Host.ActiveModel.HostAttachments.Where(a => !a.IsMissingFile)
                    .FirstOrDefault(a => (found = a.GetDgnModel().HostElements.Reverse().FirstOrDefault(r => { E.Element placed = r.HostCopy(true); placed.HostTransform(a.HostTransform); return placed.HostHit(point, Host.LocateTolerance); })) != null);
                if (found == null) { locate.LocateFailed(); return; }
                Element e = Element.New(found.HostSnapshot(), attachment == null ? app.ActiveModelReference : new Attachment(attachment));
                bool accepted = true;
                locate.LocateFilter(e, ref p, ref accepted);
                if (!accepted) locate.LocateFailed();
                else if (Host.ActiveTool == this) locate.Accept(e, ref p, v);
            }
            public void Reset() { if (primitive != null) primitive.Reset(); else locate.LocateReset(); }
            public void Keyin(string text) => primitive?.Keyin(text);
            public void Cleanup() { if (primitive != null) primitive.Cleanup(); else locate.Cleanup(); }
        }
    }
}
