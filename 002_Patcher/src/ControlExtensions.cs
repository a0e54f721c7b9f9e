using System;
using System.Windows.Forms;

namespace Patcher
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Runs the action on the control's UI thread and waits for it.
        /// </summary>
        public static void Invoke(this Control control, Action action)
        {
            control.Invoke((Delegate)action);
        }
    }
}
