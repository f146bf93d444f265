using System;
using AppKit;

namespace LorbeLia.Utils
{
    /// <summary>
    /// Raises ShowRequiredEvent when the app should be brought forward.
    /// </summary>
    public class GlobalKeyHook
    {
        bool isCopiedFirst = false;
        public event EventHandler ShowRequiredEvent;
        Foundation.NSObject monitor;
        public GlobalKeyHook()
        {
        }
        private void RaiseShowRequiredEvent()
        {
            // Checking for null avoids an exception when nobody has subscribed.
            if (ShowRequiredEvent != null)
            {
                ShowRequiredEvent(this, EventArgs.Empty);
            }
        }
    }
}
