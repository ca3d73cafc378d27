// Stand-in for the CAD host's window adapters (Bentley.MstnPlatformNET.WPF / .WinForms): host-attached WPF and WinForms windows.
using System;
namespace Bentley.MstnPlatformNET.WPF
{
    public class DockEventArgs : EventArgs { }
    public class DockableWindow : System.Windows.Window
    {
        internal AddIn HostAddIn;
        internal string HostName;
        internal System.Drawing.Size HostSize;
        /// <summary>
        /// Only stores the add-in, name and size here, whereas the host's Attach registers the
        /// window with the host.
        /// </summary>
        public void Attach(AddIn addIn, string name, System.Drawing.Size initialSize)
        {
            HostAddIn = addIn;
            HostName = name;
            HostSize = initialSize;
        }
        public void Detach() => HostAddIn = null;
        protected virtual void OnDocking(DockEventArgs e) { }
        protected virtual void OnDocked(DockEventArgs e) { }
        protected virtual void OnUndocking(EventArgs e) { }
        protected virtual void OnUndocked(EventArgs e) { }
    }
}
namespace Bentley.MstnPlatformNET.WinForms
{
    public class Adapter : System.Windows.Forms.Form
    {
        internal AddIn HostAddIn;
        public bool NETDockable { get; set; }
        public bool AutoOpen { get; set; }
        public void AttachAsTopLevelForm(AddIn addIn, bool topLevel)
        {
            HostAddIn = addIn;
            TopLevel = topLevel;
        }
    }
}
