/*
 * Provides a single-instance WPF dockable window showing the assembly-creation control, attached
 * to the app under a fixed key. OpenWindow creates and shows a window only when none is held.
 * CloseWindow closes the held one, and OnClosed detaches it and clears the static reference, so
 * the next OpenWindow builds a fresh window.
 */
using Bentley.Windowing;
using BraviLia;
using APP.TalsaNex.Forms;
using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace BraviLia
{
    class MyDockForm : Bentley.MstnPlatformNET.WPF.DockableWindow
    {
        /// <summary>
        /// The one live window; null means none is open.
        /// </summary>
        private static MyDockForm s_Window;

        public MyDockForm()
        {
            this.Content = new MainAssembly();

            this.Title = "Dockable Window";
            this.Attach(SignsApp.Instance(), "WPFSampleDock", new System.Drawing.Size(100, 100));
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            this.Detach();
            // Clearing the reference here rather than in CloseWindow also resets it when the user
            // closes the window directly.
            s_Window = null;
        }

        private void ContentCloseQueryHandler(object sender, ContentCloseEventArgs e)
        { 


        }
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
        }

        protected override void OnDocking(Bentley.MstnPlatformNET.WPF.DockEventArgs e)
        {
            base.OnDocking(e);
        }

        protected override void OnDocked(Bentley.MstnPlatformNET.WPF.DockEventArgs e)
        {
            base.OnDocked(e);
        }

        protected override void OnUndocking(EventArgs e)
        {
            base.OnUndocking(e);
        }

        protected override void OnUndocked(EventArgs e)
        {
            base.OnUndocked(e);
        }

        public static void OpenWindow()
        {
            if (null == s_Window)
            {
                s_Window = new MyDockForm();
                s_Window.Show();
            }
        }

        public static void CloseWindow()
        {
            if (null != s_Window)
            {
                // Leaves s_Window set; OnClosed clears it once the close completes.
                s_Window.Close();
            }
        }

    }
}
