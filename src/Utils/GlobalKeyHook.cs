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
            monitor = NSEvent.AddGlobalMonitorForEventsMatchingMask(NSEventMask.KeyDown, OnKeyDown);
        }
        /// <summary>
        /// Cmd+C pressed twice in a row in another application asks for the window; any other key
        /// starts the count again.
        /// </summary>
        private void OnKeyDown(NSEvent aEvent)
        {
            bool isCopy = aEvent.ModifierFlags.HasFlag(NSEventModifierMask.CommandKeyMask) && aEvent.KeyCode == Globals.CVirtualKeyCode;
            if (isCopy && isCopiedFirst)
            {
                isCopiedFirst = false;
                RaiseShowRequiredEvent();
                return;
            }
            isCopiedFirst = isCopy;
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
