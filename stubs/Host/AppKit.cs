// Stand-in for Apple's AppKit framework (Xamarin.Mac shapes): application, main loop, windows, host console.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
    // The main loop: callbacks posted to it run one by one on the thread that called NSApplication.Main.
    sealed class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        volatile bool stopped;
        internal readonly List<IDisposable> Owned = new List<IDisposable>();

        public override void Post(SendOrPostCallback aCallback, object aState)
        {
            try { queue.Add((aCallback, aState)); } catch (InvalidOperationException) { }
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Run()
        {
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                if (stopped)
                {
                    break;
                }
                callback(state);
            }
        }

        internal void Stop()
        {
            stopped = true;
            queue.CompleteAdding();
        }
    }

    public enum NSApplicationTerminateReply : ulong { Cancel, Now, Later }

    public class NSResponder : NSObject
    {
        public NSResponder() { }
        public NSResponder(IntPtr aHandle) { }
    }

    public class NSApplication : NSResponder
    {
        MainLoop loop;
        BlockingCollection<string> lines;

        public static NSApplication SharedApplication { get; private set; }
        internal static MainLoop Loop => SharedApplication?.loop;
        internal static BlockingCollection<string> Lines => SharedApplication?.lines;
        public NSApplicationDelegate Delegate { get; set; }
        public NSWindow MainWindow { get; private set; }

        /// <summary>
        /// Does nothing here; in Xamarin.Mac, Init must run before other AppKit use because it sets
        /// up the native runtime.
        /// </summary>
        public static void Init() { }

        /// <summary>
        /// In Xamarin.Mac, Main loads the main storyboard and runs the Cocoa event loop. This stub
        /// reads the storyboard file named in Info.plist itself, builds only the delegate and the
        /// first window with its content controller by reflection, and then runs host-console lines
        /// as commands on this thread until quit.
        /// </summary>
        public static void Main(string[] aArgs)
        {
            var app = SharedApplication = new NSApplication { loop = new MainLoop(), lines = new BlockingCollection<string>() };
            TextReader input = Console.In;
            NSEvent.Monitors.Clear();
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(app.loop);
            try
            {
                var board = XDocument.Load(Path.Combine(AppContext.BaseDirectory, NSBundle.Info()["NSMainStoryboardFile"] + ".storyboard"));
                var all = board.Descendants().ToList();
                string outlet = all.First(e => e.Name == "outlet" && (string)e.Attribute("property") == "delegate" && e.Ancestors("application").Any()).Attribute("destination").Value;
                string segue = all.First(e => e.Name == "segue" && (string)e.Attribute("relationship") == "window.shadowedContentViewController").Attribute("destination").Value;
                XElement window = all.First(e => e.Name == "window"), rect = window.Elements("rect").First(e => (string)e.Attribute("key") == "contentRect");
                Func<string, double> size = n => double.Parse(rect.Attribute(n).Value, System.Globalization.CultureInfo.InvariantCulture);

                app.Delegate = (NSApplicationDelegate)Activator.CreateInstance(FindClass(all, outlet));
                var controller = (NSViewController)Activator.CreateInstance(FindClass(all, segue), IntPtr.Zero);
                var win = new NSWindow { Title = (string)window.Attribute("title"), Frame = new CGRect(size("x"), size("y"), size("width"), size("height")) };
                win.WindowController = new NSWindowController { Window = win };
                win.ContentViewController = controller;
                app.MainWindow = win;
                controller.ViewDidLoad();
                win.MakeKeyAndOrderFront(app);
                app.Delegate.DidFinishLaunching(new NSNotification(app));

                var console = new Thread(() =>
                {
                    try
                    {
                        string line;
                        while ((line = input.ReadLine()) != null)
                        {
                            app.lines.Add(line);
                            app.loop.Post(_ => { if (app.lines.TryTake(out string l)) app.Command(l); }, null);
                        }
                    }
                    catch (Exception) { }
                    app.lines.CompleteAdding();
                }) { IsBackground = true };
                console.Start();
                app.loop.Run();
            }
            finally
            {
                app.loop.Stop();
                app.loop.Owned.ForEach(o => o.Dispose());
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // The class that an element of the storyboard names, found by its [Register] name.
        static Type FindClass(List<XElement> aAll, string aId)
        {
            string name = aAll.First(e => (string)e.Attribute("id") == aId).Attribute("customClass").Value;
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
            {
                try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            }).First(t => t.GetCustomAttribute<RegisterAttribute>(false)?.Name == name);
        }

        void Command(string aLine)
        {
            var m = Regex.Match(aLine, @"^\s*(\S*) ?(.*)$");
            string arg = m.Groups[2].Value;
            var board = NSPasteboard.GeneralPasteboard;
            switch (m.Groups[1].Value)
            {
                case "quit":
                    Terminate(this);
                    break;
                case "hide":
                    Delegate?.WillHide(new NSNotification(this));
                    break;
                case "minimize":
                    MainWindow.IsVisible = false;
                    (MainWindow.WeakDelegate as NSWindowDelegate)?.WillMiniaturize(new NSNotification(MainWindow));
                    break;
                case "close":
                    MainWindow.Close();
                    break;
                case "reopen":
                    Delegate?.ApplicationShouldHandleReopen(this, MainWindow.IsVisible);
                    break;
                case "copy":
                    board.ClearContents();
                    board.WriteObjects(new NSObject[] { new NSString(arg) });
                    break;
                case "paste":
                    Console.WriteLine(string.Join("\n", board.ReadObjectsForClasses(new[] { new Class("NSString") }, null).Select(o => o.ToString())));
                    break;
                case "key":
                    var key = Regex.Match(arg, @"^(?:cmd|ctrl)\+([a-zA-Z])$");
                    if (key.Success)
                    {
                        NSEvent.Monitors.ToList().ForEach(h => h(NSEvent.ForKey(key.Groups[1].Value)));
                    }
                    break;
            }
        }

        /// <summary>
        /// Real Terminate ends the process and never returns, and a Later reply waits for the
        /// delegate's answer; here a Now reply only stops the main loop so that Main returns, while
        /// Cancel or Later leave the app running with nothing more done.
        /// </summary>
        public void Terminate(NSObject aSender)
        {
            if ((Delegate?.ApplicationShouldTerminate(this) ?? NSApplicationTerminateReply.Now) == NSApplicationTerminateReply.Now)
            {
                loop.Stop();
            }
        }
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification aNotification) { }
        public virtual NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication aSender) => NSApplicationTerminateReply.Now;
        public virtual void WillHide(NSNotification aNotification) { }
        public virtual bool ApplicationShouldHandleReopen(NSApplication aSender, bool aHasVisibleWindows) => true;
    }

    public class NSWindow : NSResponder
    {
        NSViewController content;

        public string Title { get; set; }
        public CGRect Frame { get; set; }
        public NSObject WeakDelegate { get; set; }
        public NSWindowController WindowController { get; set; }
        public bool IsVisible { get; internal set; }

        public NSViewController ContentViewController
        {
            get { return content; }
            set
            {
                content = value;
                value.View.Frame = new CGRect(0, 0, Frame.Width, Frame.Height);
                value.View.window = this;
            }
        }

        public void OrderFrontRegardless() { IsVisible = true; }
        public void MakeKeyAndOrderFront(NSObject aSender) { IsVisible = true; }

        public void Close()
        {
            IsVisible = false;
            (WeakDelegate as NSWindowDelegate)?.WillClose(new NSNotification(this));
        }
    }

    public class NSWindowDelegate : NSObject
    {
        public virtual void WillClose(NSNotification aNotification) { }
        public virtual void WillMiniaturize(NSNotification aNotification) { }
    }

    public class NSWindowController : NSResponder
    {
        public NSWindow Window { get; set; }
        public void ShowWindow(NSObject aSender) { Window.MakeKeyAndOrderFront(aSender); }
    }

    [Flags]
    public enum NSViewResizingMask : ulong { NotSizable = 0, MinXMargin = 1, WidthSizable = 2, MaxXMargin = 4, MinYMargin = 8, HeightSizable = 16, MaxYMargin = 32 }

    public class NSView : NSResponder
    {
        readonly List<NSView> subviews = new List<NSView>();
        NSView superview;
        internal NSWindow window;

        public NSView() { }
        public NSView(CGRect aFrame) { Frame = aFrame; }
        public NSView(NSCoder aCoder) { }

        public CGRect Frame { get; set; }
        public NSWindow Window => window ?? superview?.Window;
        public NSView[] Subviews => subviews.ToArray();
        /// <summary>
        /// Always empty here, whereas AppKit returns the constraints held by the view.
        /// </summary>
        public NSLayoutConstraint[] Constraints => new NSLayoutConstraint[0];
        public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;
        public NSViewResizingMask AutoresizingMask { get; set; }
        public NSMenu Menu { get; set; }

        public void AddSubview(NSView aView)
        {
            subviews.Add(aView);
            aView.superview = this;
        }

        /// <summary>
        /// AppKit's default passes the key equivalent to the subviews and returns true when one
        /// handles it; this stub asks no subview and returns false.
        /// </summary>
        public virtual bool PerformKeyEquivalent(NSEvent aEvent) => false;
    }

    public class NSViewController : NSResponder
    {
        NSView view;

        public NSViewController() { }
        public NSViewController(IntPtr aHandle) : base(aHandle) { }

        public NSView View
        {
            get { return view ?? (view = new NSView()); }
            set { view = value; }
        }

        public virtual NSObject RepresentedObject { get; set; }
        public virtual void ViewDidLoad() { }
    }

    public enum NSLayoutAttribute : long { NoAttribute, Left, Right, Top, Bottom, Leading, Trailing, Width, Height, CenterX, CenterY, Baseline }
    public enum NSLayoutRelation : long { LessThanOrEqual = -1, Equal, GreaterThanOrEqual }

    public class NSLayoutConstraint : NSObject
    {
        public bool Active { get; set; }

        /// <summary>
        /// Every argument is ignored and the constraint relates nothing, unlike AppKit, which
        /// builds a constraint between the two items.
        /// </summary>
        public static NSLayoutConstraint Create(NSObject aView1, NSLayoutAttribute aAttribute1, NSLayoutRelation aRelation, NSObject aView2, NSLayoutAttribute aAttribute2, double aMultiplier, double aConstant)
        {
            return new NSLayoutConstraint();
        }

        public static void DeactivateConstraints(NSLayoutConstraint[] aConstraints)
        {
            foreach (var c in aConstraints)
            {
                c.Active = false;
            }
        }
    }

    public class NSMenu : NSObject { }

    [Flags]
    public enum NSEventModifierMask : ulong
    {
        AlphaShiftKeyMask = 1 << 16, ShiftKeyMask = 1 << 17, ControlKeyMask = 1 << 18, AlternateKeyMask = 1 << 19,
        CommandKeyMask = 1 << 20, NumericPadKeyMask = 1 << 21, HelpKeyMask = 1 << 22, FunctionKeyMask = 1 << 23,
        DeviceIndependentModifierFlagsMask = 0xffff0000
    }

    [Flags]
    public enum NSEventMask : ulong { KeyDown = 1 << 10, KeyUp = 1 << 11 }

    public delegate void GlobalEventHandler(NSEvent theEvent);

    public class NSEvent : NSObject
    {
        // The letters at their macOS virtual key codes.
        const string KeyCodes = "asdfhgzxcv_bqweryt_____________ou_ip_lj_k____nm";
        internal static readonly List<GlobalEventHandler> Monitors = new List<GlobalEventHandler>();

        public NSEventModifierMask ModifierFlags { get; set; }
        public ushort KeyCode { get; set; }
        public string Characters { get; set; }

        /// <summary>
        /// The mask is ignored and the handler gets only the console's key commands. A real global
        /// monitor sees events sent to other apps, and the object it returns removes the monitor;
        /// the one here is not tied to the handler.
        /// </summary>
        public static NSObject AddGlobalMonitorForEventsMatchingMask(NSEventMask aMask, GlobalEventHandler aHandler)
        {
            Monitors.Add(aHandler);
            return new NSObject();
        }

        // Command (or Ctrl) with a letter.
        internal static NSEvent ForKey(string aLetter)
        {
            return new NSEvent { ModifierFlags = NSEventModifierMask.CommandKeyMask, KeyCode = (ushort)KeyCodes.IndexOf(char.ToLowerInvariant(aLetter[0])), Characters = aLetter };
        }
    }

    public class NSRunningApplication : NSObject
    {
        public string BundleIdentifier { get; set; }
    }

    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();
        /// <summary>
        /// Always empty, unlike AppKit, which lists the apps running for the user.
        /// </summary>
        public NSRunningApplication[] RunningApplications => new NSRunningApplication[0];

        /// <summary>
        /// Prints the URL instead of opening it in its default app, and always reports success.
        /// </summary>
        public bool OpenUrl(NSUrl aUrl)
        {
            Console.WriteLine("Open URL: " + aUrl.AbsoluteString);
            return true;
        }
    }

    /// <summary>
    /// An in-process list instead of the system-wide pasteboard. Reads match a Class only by the
    /// managed type's short name.
    /// </summary>
    public class NSPasteboard : NSObject
    {
        readonly List<NSObject> items = new List<NSObject>();

        public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

        public void ClearContents() { lock (items) items.Clear(); }
        public bool WriteObjects(NSObject[] aObjects) { lock (items) items.AddRange(aObjects); return true; }
        public bool CanReadObjectForClasses(Class[] aClasses, NSDictionary aOptions) => ReadObjectsForClasses(aClasses, aOptions).Length > 0;

        public NSObject[] ReadObjectsForClasses(Class[] aClasses, NSDictionary aOptions)
        {
            lock (items) return items.Where(i => aClasses.Any(c => c.Name == i.GetType().Name)).ToArray();
        }
    }

    public class NSSavePanel : NSObject
    {
        public bool ShowsResizeIndicator { get; set; }
        public bool ShowsHiddenFiles { get; set; }
        public bool CanCreateDirectories { get; set; }
        public string[] AllowedFileTypes { get; set; }
        public NSUrl Url { get; private set; }

        // Asks the host console for a path: an empty line (or the end of input) cancels.
        public nint RunModal()
        {
            Console.WriteLine(this is NSOpenPanel ? "Open file path:" : "Save file path:");
            string line = null;
            NSApplication.Lines?.TryTake(out line, Timeout.Infinite);
            if (string.IsNullOrEmpty(line))
            {
                return 0;
            }
            // A save panel adds the first allowed type's extension to a name that has none of them.
            if (!(this is NSOpenPanel) && AllowedFileTypes?.Length > 0 && !AllowedFileTypes.Any(t => line.EndsWith("." + t, StringComparison.OrdinalIgnoreCase)))
            {
                line += "." + AllowedFileTypes[0];
            }
            Url = new NSUrl(line, false);
            return 1;
        }
    }

    public class NSOpenPanel : NSSavePanel
    {
        public bool CanChooseDirectories { get; set; }
        public bool CanChooseFiles { get; set; }
        public bool AllowsMultipleSelection { get; set; }
        /// <summary>
        /// At most one URL, even with AllowsMultipleSelection, whereas AppKit can return several.
        /// </summary>
        public NSUrl[] Urls => Url == null ? new NSUrl[0] : new[] { Url };
    }

    public class NSPrintOperation : NSObject { }

    public class NSDocument : NSObject
    {
        /// <summary>
        /// The URL and type are ignored and the error is always null; AppKit reads the document's
        /// contents from the URL.
        /// </summary>
        public NSDocument(NSUrl aUrl, string aTypeName, out NSError aError) { aError = null; }
        /// <summary>
        /// Empty: no print panel is shown and no print job runs.
        /// </summary>
        public void RunModalPrintOperation(NSPrintOperation aOperation, NSObject aDelegate, Selector aSelector, IntPtr aContextInfo) { }
    }
}
