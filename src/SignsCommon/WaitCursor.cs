/*
 * Shows a wait or app-starting cursor for the lifetime of a using block and restores the default
 * cursor on disposal.
 */
using System;
using System.Windows.Forms;

namespace SignsCommon
{
    public class WaitCursor : IDisposable
    {
        public WaitCursor(bool appStarting = false, bool applicationCursor = false)
        {
            // Show wait cursor
            Cursor.Current = appStarting ? Cursors.AppStarting : Cursors.WaitCursor;
            if (applicationCursor) System.Windows.Forms.Application.UseWaitCursor = true;
        }

        public void Dispose()
        {
            // Restore cursor
            Cursor.Current = Cursors.Default;
            // Reset every time, even when the constructor left it unset.
            System.Windows.Forms.Application.UseWaitCursor = false;
        }
    }
}
