using System;
using System.Windows.Forms;

namespace BraviLia
{
    /// <summary>
    /// Represents a wait cursor that changes to a wait cursor when instantiated
    /// and back to the default cursor when disposed.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the WaitCursor class and sets the cursor to a wait cursor.
        /// </summary>
        /// <param name="appStarting">If true, sets the cursor to AppStarting; otherwise, sets it to WaitCursor.</param>
        public WaitCursor(bool appStarting = false, bool applicationCursor = false)
        {
            // Cursor.Current only lasts until the next message loop pass; the application flag
            // below keeps the wait cursor across forms.
            Cursor.Current = appStarting ? Cursors.AppStarting : Cursors.WaitCursor;
            if (applicationCursor)
            {
                Application.UseWaitCursor = true;
            }
        }

        /// <summary>
        /// Restores the cursor to the default cursor when the WaitCursor is disposed.
        /// </summary>
        public void Dispose()
        {
            Cursor.Current = Cursors.Default;
            // Cleared even when the constructor did not set it, so disposing any instance turns
            // off an application-wide wait cursor.
            Application.UseWaitCursor = false;
        }
    }
}
