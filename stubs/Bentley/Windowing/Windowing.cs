// Stand-in for the CAD host's window manager (Bentley.Windowing): keeps the docked panels, closes them on request.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace Bentley.Windowing
{
    public enum DockLocation { Floating = 0, Left = 1, Right = 2, Top = 3, Bottom = 4 }
    public class ContentCloseEventArgs : EventArgs { }
    public class WindowContent
    {
        internal Form Form;
        internal string Name, Title;
        internal DockLocation Location;
        public void Close()
        {
            if (Form != null && !Form.IsDisposed) Form.Close();
            WindowManager.Docked.Remove(this);
        }
    }
    public class WindowManager
    {
        static readonly WindowManager manager = new WindowManager();
        internal static readonly List<WindowContent> Docked = new List<WindowContent>();
        public static WindowManager GetForMicroStation() => manager;
        /// <summary>
        /// Only records the form and its placement, whereas the host's DockPanel also shows it
        /// docked at that location.
        /// </summary>
        public WindowContent DockPanel(Form form, string name, string title, DockLocation location)
        {
            var content = new WindowContent { Form = form, Name = name, Title = title, Location = location };
            Docked.Add(content);
            return content;
        }
    }
}
