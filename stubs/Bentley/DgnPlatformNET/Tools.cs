// Stand-in for the CAD host's API (DgnPlatformNET tools and display): the element-set tool driven by host input, locate paths, agendas, redraw, views and notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
namespace Bentley.DgnPlatformNET
{
    public class DgnButtonEvent
    {
        internal DgnButtonEvent(DPoint3d point, int view) { Point = point; ViewNumber = view; }
        public DPoint3d Point { get; }
        public int ViewNumber { get; }
        public bool IsControlKey { get; internal set; }
    }
    public class DisplayPath
    {
        internal readonly List<Element> HostPath;
        private readonly int cursorIndex;
        internal DisplayPath(List<Element> path, int cursorIndex) { HostPath = path; this.cursorIndex = Math.Min(cursorIndex, path.Count - 1); }
        public int Count => HostPath.Count;
        public Element GetPathElement(int index) => index >= 0 && index < HostPath.Count ? HostPath[index] : null;
        public Element GetHeadElement() => HostPath[0];
        public Element GetCursorElement() => HostPath[cursorIndex];
    }
    public class HitPath : DisplayPath
    {
        internal HitPath(List<Element> path, int cursorIndex) : base(path, cursorIndex) { }
    }
    public class ElementAgenda
    {
        internal readonly List<Element> HostElements = new List<Element>();
        public int GetCount() => HostElements.Count;
        public void Insert(Element element, bool unused) { if (element != null) HostElements.Add(element); }
        public void Clear() { HostElements.Clear(); }
    }
    public class ElementAgendaDisplayable : ElementAgenda, IDisposable
    {
        public void Hilite() { foreach (Element e in HostElements) Host.Highlighted.Add(e.HostId); }
        public void ClearHilite() { foreach (Element e in HostElements) Host.Highlighted.Remove(e.HostId); }
        /// <summary>
        /// Dispose does nothing in this stub, while the host's displayable agenda is a wrapper that
        /// releases its native resources when disposed.
        /// </summary>
        public void Dispose() { }
    }
    public static class AccuSnap
    {
        public static bool LocateEnabled { get; set; }
        public static bool SnapEnabled { get; set; }
    }
    public abstract class DgnElementSetTool : IHostTool
    {
        public enum ElementSource { Pick }
        private bool dynamics;
        private DPoint3d lastPoint;
        protected DgnElementSetTool() { }
        /// <summary>
        /// The tool and prompt ids are ignored in this stub; in the host they identify the tool's
        /// name and prompt.
        /// </summary>
        protected DgnElementSetTool(int toolId, int promptId) { }
        protected ElementAgenda ElementAgenda { get; } = new ElementAgenda();
        internal ElementSource HostElementSource { get; private set; }
        internal bool HostLocateCursor { get; private set; }
        internal bool HostPicking { get; private set; }
        public void InstallTool()
        {
            if (!OnInstall()) return;
            Host.ActiveTool = this;
            OnPostInstall();
        }
        protected virtual bool OnInstall() => true;
        protected virtual void OnPostInstall() { SetupAndPromptForNextAction(); }
        protected virtual void ExitTool()
        {
            if (Host.ActiveTool == this) Host.ActiveTool = null;
        }
        protected abstract void OnRestartTool();
        public abstract StatusInt OnElementModify(Element element);
        protected virtual string GetToolName() => GetType().Name;
        protected virtual bool IsModifyOriginal() => true;
        public virtual bool WantMakeCopy() => !IsModifyOriginal();
        protected virtual bool WantDynamics() => false;
        protected virtual bool DoGroups() => false;
        protected virtual bool NeedAcceptPoint() => false;
        protected virtual bool NeedPointForSelection() => true;
        protected virtual bool WantAdditionalLocate(DgnButtonEvent ev) => false;
        protected virtual bool OnModifierKeyTransition(bool wentDown, int key) => false;
        protected virtual void SetupAndPromptForNextAction() { }
        protected virtual bool SetupForModify(DgnButtonEvent ev, bool isDynamics) => ElementAgenda.GetCount() > 0;
        protected virtual bool OnPostLocate(HitPath path, out string cantAcceptReason) { cantAcceptReason = ""; return true; }
        protected virtual void OnDynamicFrame(DgnButtonEvent ev) { }
        protected virtual bool OnResetButton(DgnButtonEvent ev)
        {
            OnRestartTool();
            return true;
        }
        protected virtual bool OnDataButton(DgnButtonEvent ev)
        {
            if (ElementAgenda.GetCount() == 0 || WantAdditionalLocate(ev))
            {
                HitPath path = DoLocate(ev, true, 0);
                if (path == null) return false;
                ElementAgenda.Insert(path.GetCursorElement(), true);
                if (WantDynamics()) BeginDynamics();
                if (NeedAcceptPoint())
                {
                    SetupAndPromptForNextAction();
                    return true;
                }
            }
            if (!SetupForModify(ev, false)) return false;
            foreach (Element e in ElementAgenda.HostElements)
            {
                Element copy = e.HostSnapshot();
                if (OnElementModify(copy) != StatusInt.Success) continue;
                if (IsModifyOriginal()) copy.ReplaceInModel(e);
                else if (WantMakeCopy()) { copy.HostId = 0; copy.AddToModel(); }
            }
            ElementAgenda.Clear();
            dynamics = false;
            OnRestartTool();
            return true;
        }
        protected void BeginPickElements() { HostPicking = true; }
        protected void BeginDynamics() { dynamics = true; }
        protected void SetElementSource(ElementSource source) { HostElementSource = source; }
        protected void SetLocateCursor(bool enableLocate) { HostLocateCursor = enableLocate; }
        protected HitPath DoLocate(DgnButtonEvent ev, bool plot, int complexComponent)
        {
            List<Element> path = LocatePath(ev.Point);
            if (path == null) return null;
            HitPath hit = new HitPath(path, complexComponent);
            if (OnPostLocate(hit, out string reason)) return hit;
            if (!string.IsNullOrEmpty(reason)) Host.Message("Locate: " + reason);
            return null;
        }
        private static List<Element> LocatePath(DPoint3d p)
        {
            double tol = Host.LocateTolerance;
            Element top = Host.Locate(p, tol)?.HostSnapshot(), placed = top;
            if (top == null && Host.ActiveModel != null)
                foreach (DgnAttachment a in Host.ActiveModel.HostAttachments.Where(a => !a.IsMissingFile))
                {
                    foreach (Element e in a.GetDgnModel().HostElements.Reverse())
                    {
                        placed = e.HostCopy(true);
                        placed.HostTransform(a.HostTransform);
                        if (placed.HostHit(p, tol)) { top = e.HostSnapshot(); break; }
                    }
                    if (top != null) break;
                }
            if (top == null) return null;
            List<Element> path = new List<Element> { top };
            for (int i; (i = placed.HostChildren.FindLastIndex(c => c.HostHit(p, tol))) >= 0; placed = placed.HostChildren[i])
                path.Add(path[path.Count - 1].HostChildren[i]);
            return path;
        }
        void IHostTool.DataPoint(DPoint3d point, int view)
        {
            lastPoint = point;
            DgnButtonEvent ev = new DgnButtonEvent(point, view);
            if (dynamics) OnDynamicFrame(ev);
            OnDataButton(ev);
        }
        void IHostTool.Reset() { OnResetButton(new DgnButtonEvent(lastPoint, 0)); }
        void IHostTool.Keyin(string text) { }
        void IHostTool.Cleanup()
        {
            dynamics = false;
            ElementAgenda.Clear();
        }
    }
    public enum DgnDrawMode { Normal, TempDraw }
    public enum DrawPurpose { NotSpecified, Dynamics, ForceRedraw, LocateLocked }
    public class Viewport
    {
        internal DMatrix3d HostRotation = DMatrix3d.Identity;
        public DMatrix3d GetRotation() => HostRotation;
    }
    public class RedrawElems
    {
        public DgnDrawMode DrawMode { get; set; }
        public DrawPurpose DrawPurpose { get; set; }
        public DTransform3d Transform { get; set; } = DTransform3d.Identity;
        /// <summary>
        /// Both methods have empty bodies here. The host's RedrawElems sets the views to draw in
        /// and then draws the element, so no redraw happens in this stub.
        /// </summary>
        public void SetDynamicsViewsFromActiveViewSet(Viewport viewport) { }
        public void DoRedraw(Element element) { }
    }
    public class ViewInformation
    {
        public DPoint3d Origin { get; private set; }
        public DPoint3d Delta { get; private set; }
        public DMatrix3d Rotation { get; private set; } = DMatrix3d.Identity;
        public void SetGeometry(DPoint3d origin, DPoint3d delta, DMatrix3d rotation) { Origin = origin; Delta = delta; Rotation = rotation; }
        internal ViewInformation Copy() => (ViewInformation)MemberwiseClone();
    }
    public class ViewGroupCopyOptions
    {
        public string NewName { get; set; }
    }
    public class ViewGroup
    {
        internal readonly Dictionary<int, ViewInformation> HostViews = new Dictionary<int, ViewInformation>();
        public ViewGroup(DgnModel model, bool transient, string name, bool unused) { Name = name; }
        public string Name { get; private set; }
        public void From(ViewGroup source, ViewGroupCopyOptions options)
        {
            foreach (var kv in source.HostViews) HostViews[kv.Key] = kv.Value.Copy();
            if (options?.NewName != null) Name = options.NewName;
        }
        public void SetViewInformation(ViewInformation info, int view) { HostViews[view] = info.Copy(); }
        /// <summary>
        /// SaveChanges stores nothing in this stub; in the host it writes the view group's changes
        /// to the design file.
        /// </summary>
        public void SaveChanges() { }
        internal ViewInformation HostView(int view) => HostViews.TryGetValue(view, out var v) ? v : HostViews[view] = new ViewInformation();
    }
    public class ViewGroupCollection
    {
        private ViewGroup active;
        internal ViewGroupCollection(DgnFile file) { active = new ViewGroup(file.HostModels[0], false, "Views", false); }
        public ViewGroup GetActive() => active;
        public ViewInformation GetActiveViewInformation(int view) => active.HostView(view).Copy();
        public void MakeActive(ViewGroup group, bool unused) { active = group; }
    }
    public enum OutputMessagePriority { None, Info }
    public enum OutputMessageAlert { None }
    public enum NotifyTextAttributes { None }
    public class NotifyMessageDetails
    {
        /// <summary>
        /// Only the priority and the brief text are kept. The detailed message, text attributes and
        /// alert that the host class also holds are dropped here.
        /// </summary>
        public NotifyMessageDetails(OutputMessagePriority priority, string brief, string detailed, NotifyTextAttributes attributes, OutputMessageAlert alert)
        {
            Priority = priority; BriefMessage = brief;
        }
        public OutputMessagePriority Priority { get; }
        public string BriefMessage { get; set; }
    }
    public static class NotificationManager
    {
        public static void OutputPrompt(string prompt) { Host.Message("Prompt: " + prompt); }
        public static void OutputMessage(NotifyMessageDetails details) { Host.Message(details.Priority + ": " + details.BriefMessage); }
    }
}
