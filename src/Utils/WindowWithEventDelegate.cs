/*
 * Window delegate that turns AppKit close and miniaturize notifications into WillCloseEvent and
 * WillHideEvent. Handlers are stored in WeakEventSource instances, so subscribing does not keep
 * the subscriber alive. Each event is raised with the notification's object as the sender.
 */
using System;
using AppKit;
using Foundation;
using WeakEvent;

namespace LorbeLia.Utils
{
    public class WindowWithEventDelegate : NSWindowDelegate
    {
        private readonly WeakEventSource<EventArgs> willClose;
        private readonly WeakEventSource<EventArgs> willHide;

        public WindowWithEventDelegate()
        {
            willClose = new WeakEventSource<EventArgs>();
            willHide = new WeakEventSource<EventArgs>();
        }

        public override void WillClose(NSNotification notification)
        {
            willClose?.Raise(notification.Object, EventArgs.Empty);
        }
        /// <summary>
        /// Miniaturizing is reported as WillHideEvent. No separate hide notification is handled.
        /// </summary>
        public override void WillMiniaturize(NSNotification notification)
        {
            willHide?.Raise(notification.Object, EventArgs.Empty);
        }

        public event EventHandler<EventArgs> WillCloseEvent
        {
            add { willClose.Subscribe(value); }
            remove { willClose.Unsubscribe(value); }
        }
        public event EventHandler<EventArgs> WillHideEvent
        {
            add { willHide.Subscribe(value); }
            remove { willHide.Unsubscribe(value); }
        }
    }
}
