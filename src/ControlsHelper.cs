using System;
using System.Windows.Forms;

namespace Agilent.SA.Utils
{
    /// <summary>
    /// Helpers for calling into controls from any thread.
    /// </summary>
    public static class ControlsHelper
    {
        /// <summary>
        /// Queues the delegate on the control's UI thread with BeginInvoke, so no caller blocks;
        /// does nothing, and throws nothing, when the control is null, disposed, or has no window
        /// handle.
        /// </summary>
        public static void SafeBeginInvoke(Control control, Delegate method)
        {
            if (control == null || control.IsDisposed || !control.IsHandleCreated)
            {
                return;
            }
            try
            {
                control.BeginInvoke(method);
            }
            catch (InvalidOperationException)
            {
                // the handle went away between the check and the call
            }
        }
    }
}
