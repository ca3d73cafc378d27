// Stand-in for the CAD host's API (DgnPlatformNET): in-memory design files, models, attachments, ids and levels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.HostStandIn;
namespace Bentley.DgnPlatformNET
{
    public enum MSElementType { CellHeader = 2, Line = 3, LineString = 4, Shape = 6, TextNode = 7, ComplexString = 12, ComplexShape = 14, Ellipse = 15, Arc = 16, Text = 17 }
    public enum StatusInt { Success = 0, Error = 32768 }
    public enum BentleyStatus { Success = 0, Error = 32768 }
    public enum ChangeTrackKind { CHANGETRACK_ADD = 1, CHANGETRACK_DELETE = 2, CHANGETRACK_MODIFY = 3 }
    public struct ElementId
    {
        private readonly long value;
        public ElementId(ref long id) { value = id; }
        internal ElementId(long id) { value = id; }
        public static implicit operator long(ElementId id) => id.value;
        public static explicit operator ElementId(long id) => new ElementId(id);
        public static bool operator ==(ElementId a, ElementId b) => a.value == b.value;
        public static bool operator !=(ElementId a, ElementId b) => a.value != b.value;
        public override bool Equals(object o) => o is ElementId e && e.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }
    public struct LevelId
    {
        internal readonly int Value;
        internal LevelId(int value) { Value = value; }
        public static explicit operator LevelId(int id) => new LevelId(id);
        public static explicit operator int(LevelId id) => id.Value;
        public static bool operator ==(LevelId a, LevelId b) => a.Value == b.Value;
        public static bool operator !=(LevelId a, LevelId b) => a.Value != b.Value;
        public override bool Equals(object o) => o is LevelId l && l.Value == Value;
        public override int GetHashCode() => Value;
    }
    public class LevelHandle
    {
        internal LevelHandle(int id, string name) { LevelId = new LevelId(id); Name = name; }
        public LevelId LevelId { get; }
        public string Name { get; internal set; }
    }
    public class LevelCache
    {
        private readonly DgnFile file;
        internal LevelCache(DgnFile file) { this.file = file; }
        public LevelHandle GetLevelByName(string name) => file.HostLevels.FirstOrDefault(l => l.Name == name);
    }
    public class ModelInfo
    {
        private readonly DgnModel model;
        internal ModelInfo(DgnModel model) { this.model = model; }
        public double UorPerMaster => model.HostUorPerMaster;
        public DPoint3d GlobalOrigin => model.HostGlobalOrigin;
        public double AnnotationScaleFactor => model.HostAnnotationScale;
        public string Name => model.ModelName;
        public string DefaultRefLogical => model.HostDefaultRefLogical;
    }
    public abstract class DgnModelRef
    {
        public abstract DgnModel GetDgnModel();
        public abstract DgnFile GetDgnFile();
        public virtual ModelInfo GetModelInfo() => GetDgnModel()?.GetModelInfo();
        public virtual bool IsDgnAttachment => false;
        public virtual DgnAttachment AsDgnAttachment() => this as DgnAttachment;
    }
    public class DgnAttachment : DgnModelRef
    {
        private readonly DgnModel reference;
        internal readonly DgnModel HostMaster;
        internal string HostFileName;
        internal DTransform3d HostTransform = DTransform3d.Identity;
        internal DgnAttachment(DgnModel master, DgnModel reference, string logicalName, string fileName)
        {
            HostMaster = master; this.reference = reference; LogicalName = logicalName ?? ""; HostFileName = fileName;
        }
        public string LogicalName { get; internal set; }
        public bool IsMissingFile => reference == null;
        public override bool IsDgnAttachment => true;
        public override DgnModel GetDgnModel() => reference;
        public override DgnFile GetDgnFile() => reference?.GetDgnFile();
    }
    public class DgnAttachmentCollection : IEnumerable<DgnAttachment>
    {
        private readonly List<DgnAttachment> items;
        internal DgnAttachmentCollection(IEnumerable<DgnAttachment> items) { this.items = items.ToList(); }
        public IEnumerator<DgnAttachment> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class ModelElementsCollection : IEnumerable<Element>
    {
        private readonly List<Element> items;
        internal ModelElementsCollection(IEnumerable<Element> items) { this.items = items.ToList(); }
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class DgnModel : DgnModelRef
    {
        private readonly List<Element> elements = new List<Element>();
        internal readonly DgnFile HostFile;
        internal readonly List<DgnAttachment> HostAttachments = new List<DgnAttachment>();
        internal double HostUorPerMaster = 1, HostAnnotationScale = 1, HostMasterUnitsToMeters = 1;
        internal DPoint3d HostGlobalOrigin;
        internal string HostDefaultRefLogical = "";
        internal DgnModel(DgnFile file, string name) { HostFile = file; ModelName = name; }
        public string ModelName { get; internal set; }
        public override DgnModel GetDgnModel() => this;
        public override DgnFile GetDgnFile() => HostFile;
        public override ModelInfo GetModelInfo() => new ModelInfo(this);
        internal IEnumerable<Element> HostElements => elements.ToList();
        internal Element HostFind(long id) => id == 0 ? null : elements.SelectMany(e => e.HostDescendants()).FirstOrDefault(e => e.HostId == id);
        internal long HostAdd(Element e)
        {
            foreach (Element d in e.HostDescendants())
            {
                if (d.HostId == 0 || HostFind(d.HostId) != null) d.HostId = ++HostFile.HostNextId;
                else HostFile.HostNextId = Math.Max(HostFile.HostNextId, d.HostId);
                d.HostModel = this;
            }
            e.HostParent = null;
            elements.Add(e);
            Host.ElementChanged?.Invoke(ChangeTrackKind.CHANGETRACK_ADD, e.HostSnapshot(), null);
            return e.HostId;
        }
        internal void HostReplace(Element e)
        {
            Element old = HostFind(e.HostId);
            if (old == null) return;
            foreach (Element d in e.HostDescendants())
            {
                d.HostModel = this;
                if (d.HostId == 0) d.HostId = ++HostFile.HostNextId;
            }
            Element oldSnapshot = old.HostSnapshot();
            if (old.HostParent == null) elements[elements.IndexOf(old)] = e;
            else
            {
                List<Element> siblings = old.HostParent.HostChildren;
                siblings[siblings.IndexOf(old)] = e;
                e.HostParent = old.HostParent;
            }
            Host.ElementChanged?.Invoke(ChangeTrackKind.CHANGETRACK_MODIFY, e.HostSnapshot(), oldSnapshot);
        }
        internal void HostDelete(Element e)
        {
            Element old = HostFind(e.HostId);
            if (old == null) return;
            Element oldSnapshot = old.HostSnapshot();
            if (old.HostParent == null) elements.Remove(old);
            else old.HostParent.HostChildren.Remove(old);
            Host.ElementChanged?.Invoke(ChangeTrackKind.CHANGETRACK_DELETE, null, oldSnapshot);
        }
        public Element FindElementById(ElementId id) => HostFind(id)?.HostSnapshot();
        public ModelElementsCollection GetGraphicElements() => new ModelElementsCollection(elements.Select(e => e.HostSnapshot()));
        /// <summary>
        /// GetElements gives the same list as GetGraphicElements in this stub, whereas the host's
        /// GetElements also includes the model's control (non-graphic) elements.
        /// </summary>
        public ModelElementsCollection GetElements() => GetGraphicElements();
        public DgnAttachmentCollection GetDgnAttachments() => new DgnAttachmentCollection(HostAttachments);
    }
    public class DgnFile
    {
        internal string HostFileName;
        internal long HostNextId;
        internal readonly List<DgnModel> HostModels = new List<DgnModel>();
        internal readonly List<LevelHandle> HostLevels = new List<LevelHandle>();
        internal readonly List<DgnTextStyle> HostTextStyles = new List<DgnTextStyle>();
        internal readonly List<ItemTypeLibrary> HostItemLibraries = new List<ItemTypeLibrary>();
        internal readonly ViewGroupCollection HostViewGroups;
        internal DgnFile(string fileName)
        {
            HostFileName = fileName;
            HostAddModel("Default");
            HostLevels.Add(new LevelHandle(0, "Default"));
            HostViewGroups = new ViewGroupCollection(this);
        }
        internal DgnModel HostAddModel(string name)
        {
            DgnModel m = new DgnModel(this, name);
            HostModels.Add(m);
            return m;
        }
        internal LevelHandle HostAddLevel(string name)
        {
            LevelHandle l = HostLevels.FirstOrDefault(h => h.Name == name);
            if (l != null) return l;
            l = new LevelHandle(HostLevels.Max(h => (int)h.LevelId) + 1, name);
            HostLevels.Add(l);
            return l;
        }
        public string GetFileName() => HostFileName;
        public IEnumerable<ModelIndex> GetModelIndexCollection() => HostModels.Select((m, i) => new ModelIndex(i, m.ModelName)).ToList();
        /// <summary>
        /// fillCache, loadRefs and includeUndisplayedRefs are ignored in this stub, which only
        /// picks the model at that list position; the host loads the model and, when loadRefs is
        /// set, its reference attachments too.
        /// </summary>
        public DgnModel LoadRootModelById(out StatusInt status, int modelId, bool fillCache, bool loadRefs, bool includeUndisplayedRefs)
        {
            DgnModel m = modelId >= 0 && modelId < HostModels.Count ? HostModels[modelId] : null;
            status = m == null ? StatusInt.Error : StatusInt.Success;
            return m;
        }
        public LevelCache GetLevelCache() => new LevelCache(this);
        public IEnumerable<DgnTextStyle> GetTextStyles() => HostTextStyles.Select(s => s.HostCopy()).ToList();
        public ViewGroupCollection GetViewGroups() => HostViewGroups;
    }
    public class ModelIndex
    {
        internal ModelIndex(int id, string name) { Id = id; Name = name; }
        public int Id { get; }
        public string Name { get; }
    }
    public enum DgnLibSelector { Standards }
    public class DgnLibIterator : IEnumerable<DgnFile>
    {
        /// <summary>
        /// The selector is ignored in this stub, which always yields Host.StandardsLibraries; the
        /// host enumerates the DgnLibs configured for the given selector.
        /// </summary>
        public DgnLibIterator(DgnLibSelector selector) { }
        public IEnumerator<DgnFile> GetEnumerator() => Host.StandardsLibraries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public static class ConfigurationManager
    {
        /// <summary>
        /// This stub reads process environment variables, whereas the host's ConfigurationManager
        /// resolves its own configuration variables, which are defined in configuration files.
        /// </summary>
        public static bool IsVariableDefined(string name) => Environment.GetEnvironmentVariable(name) != null;
        /// <summary>
        /// An undefined variable gives an empty string here, as does GetVariable in the host.
        /// </summary>
        public static string GetVariable(string name) => Environment.GetEnvironmentVariable(name) ?? "";
    }
    public class TransformInfo
    {
        private readonly DTransform3d transform;
        public TransformInfo(DTransform3d transform) { this.transform = transform; }
        public DTransform3d GetTransform() => transform;
    }
    public class CellQuery
    {
        private readonly CellHeaderElement cell;
        internal CellQuery(CellHeaderElement cell) { this.cell = cell; }
        public void CalcElementRange(out DRange3d range) { range = cell.HostRange(); }
        public void GetOrientation(out DMatrix3d rotation) { rotation = cell.HostRotation; }
    }
    public class ElementCopyContext : IDisposable
    {
        private readonly DgnModel target;
        public ElementCopyContext(DgnModel target) { this.target = target; WriteElements = true; }
        public bool WriteElements { get; set; }
        public bool DisableAnnotationScaling { get; set; }
        public bool PreserveElementIds { get; set; }
        /// <summary>
        /// DisableAnnotationScaling is stored but never read in this stub, so the copy keeps its
        /// source geometry, whereas the host applies the target model's annotation scale to copied
        /// annotations unless this flag is set.
        /// </summary>
        public Element DoCopy(Element source)
        {
            Element copy = source.HostCopy(PreserveElementIds);
            copy.HostParent = null;
            foreach (Element d in copy.HostDescendants()) d.HostModel = target;
            if (WriteElements) copy.AddToModel();
            return copy;
        }
        public void Dispose() { }
    }
    public enum SymbologyValue { ColorByLevel = -1, WeightByLevel = -1, StyleByLevel = -1 }
    public class ElementPropertiesGetter
    {
        private readonly Element element;
        public ElementPropertiesGetter(Element element) { this.element = element; }
        public uint GraphicGroup => element.HostGraphicGroup;
    }
    public class ElementPropertiesSetter
    {
        private int? level, color, weight, style;
        public void SetLevel(LevelId id) { level = id.Value; }
        public void SetColor(uint value) { color = (int)value; }
        public void SetColor(SymbologyValue value) { color = (int)value; }
        public void SetWeight(uint value) { weight = (int)value; }
        public void SetWeight(SymbologyValue value) { weight = (int)value; }
        /// <summary>
        /// The parameters argument is ignored in this stub and only the style number is kept; the
        /// host also applies the given line style parameters.
        /// </summary>
        public void SetLinestyle(int value, object parameters) { style = value; }
        public void Apply(Element element)
        {
            foreach (Element e in element.HostDescendants())
            {
                if (level.HasValue) e.HostLevel = level.Value;
                if (color.HasValue) e.HostColor = color.Value;
                if (weight.HasValue) e.HostWeight = weight.Value;
                if (style.HasValue) e.HostStyle = style.Value;
            }
        }
    }
}
namespace Bentley.DgnPlatformNET.AccuDraw { internal static class NamespaceMarker { } }
namespace Bentley.DgnPlatformNET.Geometry { internal static class NamespaceMarker { } }
