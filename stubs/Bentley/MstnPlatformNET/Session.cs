// Stand-in for the CAD host's API (Bentley.MstnPlatformNET): the add-in base class, the session with its file events, cell library lists and the COM bridge.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.HostStandIn;
using E = Bentley.DgnPlatformNET.Elements;
namespace Bentley.MstnPlatformNET
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public string MdlTaskID { get; set; }
    }
    public abstract class AddIn
    {
        /// <summary>
        /// mdlDesc is not used here; the host's AddIn uses it to tie the add-in to its loaded
        /// application.
        /// </summary>
        protected AddIn(IntPtr mdlDesc) { Host.ElementChanged += RaiseElementChanged; }
        protected abstract int Run(string[] commandLine);
        // Host side: the host calls Run once after creating the add-in.
        public int HostRun(params string[] commandLine) => Run(commandLine);
        public event EventHandler<ElementChangedEventArgs> ElementChangedEvent;
        void RaiseElementChanged(ChangeTrackKind change, E.Element newElement, E.Element oldElement)
            => ElementChangedEvent?.Invoke(this, new ElementChangedEventArgs(change, newElement, oldElement == null ? IntPtr.Zero : E.Element.HostRefOf(oldElement)));
        public class ElementChangedEventArgs : EventArgs
        {
            internal ElementChangedEventArgs(ChangeTrackKind change, E.Element newElement, IntPtr oldElementRef) { Change = change; NewElement = newElement; OldElementRef = oldElementRef; }
            public ChangeTrackKind Change { get; }
            public E.Element NewElement { get; }
            public IntPtr OldElementRef { get; }
        }
    }
    public class Session
    {
        public delegate void MasterFileEventHandler(DgnFile file);
        public static Session Instance { get; } = new Session();
        public event MasterFileEventHandler OnMasterFileStart, OnMasterFileChanging;
        public DgnModel GetActiveDgnModel() => Host.ActiveModel;
        public DgnModelRef GetActiveDgnModelRef() => Host.ActiveModel;
        public DgnFile GetActiveDgnFile() => Host.ActiveFile;
        public static Viewport GetActiveViewport() => Host.ActiveViewport;
        public void Keyin(string keyin) => InteropServices.Utilities.ComApp.HostKeyin(keyin);
        // Host side: opening a design file ends the running command, tells the add-ins the old file is going and the new one has started.
        public static DgnFile HostOpenDesignFile(string fileName)
        {
            Host.ActiveTool = null;
            if (Host.ActiveFile != null) Instance.OnMasterFileChanging?.Invoke(Host.ActiveFile);
            DgnFile file = Host.OpenDesignFile(fileName);
            Instance.OnMasterFileStart?.Invoke(file);
            return file;
        }
    }
    public enum CellLibraryOptions { Default = 0 }
    public class CellLibraryInfo
    {
        internal CellLibraryInfo(string name) { Name = name; }
        public string Name { get; }
    }
    public class CellLibraryCollection : IEnumerable<CellLibraryInfo>
    {
        readonly List<CellLibraryInfo> cells;
        public CellLibraryCollection(CellLibraryOptions options) { cells = Host.LibraryCells().Select(c => new CellLibraryInfo(c.HostName)).ToList(); }
        public IEnumerator<CellLibraryInfo> GetEnumerator() => cells.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
namespace Bentley.MstnPlatformNET.InteropServices
{
    public static class Utilities
    {
        public static Bentley.Interop.MicroStationDGN.Application ComApp { get; } = new Bentley.Interop.MicroStationDGN.Application();
    }
}
