/*
 * Runs a macOS app that hosts a web-page grammar editor inside a WKWebView and connects that page
 * to native services. Main reads the command-line arguments, loads settings and starts the AppKit
 * loop. AppDelegate then takes the main window, installs a window delegate and passes itself to
 * ViewController, which subscribes to hide and close events. ViewController loads the bundled
 * index.html and receives the messages the page posts. To check text, it reads the page text by
 * script, sends it to the checker and writes the escaped reply back by script, with a busy overlay
 * around each run. UrlNavigationWatcher cancels every navigation except those of type Other, and
 * ImprovedWebView sends Command-key shortcuts to page scripts and the system clipboard.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using LorbeLia.Account;
using LorbeLia.Entities;
using LorbeLia.GrammarChecker;
using LorbeLia.Interfaces;
using LorbeLia.Native;
using LorbeLia.Utils;
using LorbeLia.ViewControllers;
using WebKit;
using WeakEvent;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Net;

namespace LorbeLia {
    static class MainClass {
        /// <summary>
        /// The arguments are scanned before anything else, so full logging is already on for the
        /// rest of startup. Only the exact, case-sensitive "-FullLog" turns it on. Every other
        /// argument is logged and otherwise ignored.
        /// </summary>
        static void Main (string [] args)
		{
			foreach(string arg in args) //this lines checks if any args are in console line, and apply if exists
			{
				Logger.Log("Procced argument: " + arg);
				if (arg == "-FullLog")
				{
					Globals.SetFullLog();
				}
			}

			// Builds one line listing every argument in order; for example, args "-FullLog" and
			// "x" give "Main starts with args: -FullLog x".
			if (Globals.DoFullLog)
			{
				string mainlog = "Main starts with args:";
				foreach (string arg in args)
				{
					mainlog += " " + arg;
				}
				Utils.Logger.Log(mainlog);
			}
			
			// This runs before NSApplication.Main, which does not return while the app runs and
			// during which the delegate and controllers that read Globals.GetSettings() are
			// created.
			Globals.InitSettings(); //This initialization should be done firstly after any other things
			NSApplication.Init ();
			NSApplication.Main (args);

			
        }
    }

    [Register ("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate {
        /// <summary>
        /// Set only at the end of a DidFinishLaunching that found the application. OnWindowHide
        /// checks it, so hide events that arrive before setup finishes run no scripts.
        /// </summary>
        public static bool IsLoaded;
        private NSWindow mainWindow;
        private NSWindowController windowsController;
        private ViewController viewController;
        /// <summary>
        /// WeakEventSource keeps subscribers by weak reference, so subscribing ViewController here
        /// does not by itself keep it alive.
        /// </summary>
        readonly WeakEventSource<EventArgs> willHide;

        public NSWindow MainWindow
        {
            get {return mainWindow;}
        }

        public AppDelegate()
        {
            willHide = new WeakEventSource<EventArgs>();
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
			NSDistributedNotificationCenter defNotCenter = NSDistributedNotificationCenter.DefaultCenter as NSDistributedNotificationCenter;
			bool isLuncherWorking = false;
			// Looks for the launcher among running apps by an exact bundle identifier match and
			// stops at the first hit.
			foreach (NSRunningApplication app in NSWorkspace.SharedWorkspace.RunningApplications)
				{
					if (app.BundleIdentifier == "S675K64A97.com.Brimevo.BrimevoLauncher")
					{
						isLuncherWorking = true;
						break;
					}
				}
			
			//kill the launcher if the app is started, in case of we have two instances of the programm
			if (isLuncherWorking == true)
			{
				// The distributed center reaches other processes. The object is this app's own
				// bundle identifier, and DeliverImmediately delivers the notification even if the
				// receiver is suspended.
				defNotCenter.PostNotificationName("KillBrimevoLauncher", NSBundle.MainBundle.BundleIdentifier, null, NSNotificationFlags.DeliverImmediately);
			}
			
			// These set process-wide ServicePointManager defaults, so they affect only connections
			// opened after this point; assigning Tls12 replaces any other enabled protocol set.
			ServicePointManager.Expect100Continue = true;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
						
            NSApplication application = notification.Object as NSApplication;
	    	// Returning here leaves IsLoaded false and leaves no controller connected to the
	    	// window.
	    	if (application == null) 
		    {
				if (Globals.DoFullLog) 
                {
			        Logger.Log("AppDelegate:  Did finish launching cant find application");
		        }
				
				return;
			}
			
			mainWindow = application.MainWindow;
            // The window delegate must be installed before SetAppDelegate, because SetAppDelegate
            // reads it back from MainWindow.WeakDelegate to subscribe to its close and hide
            // events.
            mainWindow.WeakDelegate = new WindowWithEventDelegate();
            windowsController = mainWindow.WindowController as NSWindowController;
            viewController = mainWindow.ContentViewController as ViewController;
            viewController.SetAppDelegate(this);
  
            IsLoaded = true;
        }

		/// <summary>
		/// OnExit returns false while it starts saving unsaved settings; Later postpones quitting
		/// in that case, and Now lets AppKit quit.
		/// </summary>
		public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
		{
			if (viewController.OnExit() == false)
				return NSApplicationTerminateReply.Later;
			
			return NSApplicationTerminateReply.Now;
		}

        public event EventHandler<EventArgs> WillHideEvent
        {
            add { willHide.Subscribe(value); }
            remove { willHide.Unsubscribe(value); }
        }

        /// <summary>
        /// The notification's object is passed on as the sender to every weakly held subscriber,
        /// which in this code is ViewController.OnWindowHide.
        /// </summary>
        public override void WillHide (NSNotification notification)
        {
            willHide?.Raise(notification.Object, EventArgs.Empty);
        }

        /// <summary>
        /// Called when the app is reopened, for example from the Dock; returning true tells AppKit
        /// the reopen was handled here.
        /// </summary>
        public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
        {
            Show();
            return true;
        }

        /// <summary>
        /// Does nothing until DidFinishLaunching has assigned the view controller.
        /// </summary>
        public void Show()
        {
            if (viewController != null)
            {
                windowsController.ShowWindow(this);
            }
        }
    }
    
    /// <summary>
    /// Owns the web view and every controller behind it, turns page messages into native actions,
    /// and runs checks. Page work is done through named scripts from ScriptUtilities.
    /// </summary>
    [Register("ViewController")]
    public class ViewController : NSViewController, IWKScriptMessageHandler, IScriptMessageNotificator {
        /// <summary>
        /// Set only by SetIsBusy. While it is true, DidReceiveScriptMessage drops every page
        /// message, so clicks during a check are ignored, not queued.
        /// </summary>
        private bool isBusy = false;
        private ImprovedWebView webView;
        private readonly BrimevoGrammarChecker checker;
        private readonly SettingsViewController settigns;
        private readonly AccountViewController account; 
        private readonly StatisticViewController statistic;
        private readonly AccountHandler accountHandler;
        private readonly ActionController actions;
        private readonly GlobalKeyHook keyHook;
        private bool isSettingsShownOnFirstStart;
        #pragma warning disable
        private AppDelegate appDelegate;
        /// <summary>
        /// Set from each PageChanged message; OnExit compares it with "Settings" to decide whether
        /// unsaved settings block quitting.
        /// </summary>
        private string currentPage;
        public event EventHandler<ScriptMessage> MessageEvent;

        /// <summary>
        /// accountHandler is created before the account view and the checker because both take it.
        /// Every handler subscribed here runs on events raised later by these objects.
        /// </summary>
        public ViewController (IntPtr handle) : base (handle) {
            settigns = new SettingsViewController(this);
            settigns.SettingsChanged += OnSettingsChanged;
            accountHandler = new AccountHandler();
            accountHandler.NewAccountSettingsEvent += OnNewAccountSettings;
            account = new AccountViewController(this, accountHandler);
            checker = new BrimevoGrammarChecker(accountHandler);
            checker.ConnectionErrorEvent += OnConnectionError;
            statistic = new StatisticViewController(this, checker);
            actions = new ActionController(this);
            actions.PasteRequiredEvent += OnPaste;
            actions.ImportRequiredEvent += OnImportRequired;
            keyHook = new GlobalKeyHook();
            keyHook.ShowRequiredEvent += OnShowRequired;
        }

        public override void ViewDidLoad () 
        {
			base.ViewDidLoad ();

            // Registers this controller under the name "native", so the page posts through
            // window.webkit.messageHandlers.native and each post arrives in
            // DidReceiveScriptMessage.
            WKUserContentController cntr = new WKUserContentController();
            cntr.AddScriptMessageHandler(this, "native");
            WKWebViewConfiguration cfg = new WKWebViewConfiguration
            {
                UserContentController = cntr
            };
            isSettingsShownOnFirstStart = !Globals.IsFirstRun();
            // The watcher decides every navigation of the page; its premium request is forwarded
            // to ProlongPremium.
            var watcher = new UrlNavigationWatcher();

            webView = new ImprovedWebView(View.Frame, cfg, this)
            {
                WeakNavigationDelegate = watcher
    	    };

            watcher.ProlongPremiumRequestEvent += OnProlongPremiumRequest;

            // Set by key-value coding with a string key; false keeps the developer extras, such as
            // the element inspector, turned off.
            NSObject value = NSObject.FromObject(false);
            webView.Configuration.Preferences.SetValueForKey(value, new NSString("developerExtrasEnabled"));
  
            webView.Configuration.Preferences.JavaScriptEnabled = true;
            webView.Menu = null;
            
            // With this false, the autoresizing mask on the next line is not turned into
            // constraints; layout comes only from the four constraints below.
            webView.TranslatesAutoresizingMaskIntoConstraints = false;
            webView.AutoresizingMask = NSViewResizingMask.MaxXMargin | NSViewResizingMask.MinYMargin;
            View.AddSubview(webView);
            // Existing constraints on both views are turned off first so they cannot conflict with
            // the edge pinning that follows.
            NSLayoutConstraint.DeactivateConstraints(View.Constraints);
            NSLayoutConstraint.DeactivateConstraints(webView.Constraints);

			// All four edges are pinned with multiplier 1 and constant 0, so the web view always
			// fills the controller's view.
			NSLayoutConstraint.Create(webView, NSLayoutAttribute.Leading, NSLayoutRelation.Equal,
                View, NSLayoutAttribute.Leading, 1, 0).Active = true;

            NSLayoutConstraint.Create(View, NSLayoutAttribute.Trailing, NSLayoutRelation.Equal,
                webView, NSLayoutAttribute.Trailing, 1, 0).Active = true;

            NSLayoutConstraint.Create(View, NSLayoutAttribute.Bottom, NSLayoutRelation.Equal,
                webView, NSLayoutAttribute.Bottom, 1, 0).Active = true;

            NSLayoutConstraint.Create(webView, NSLayoutAttribute.Top, NSLayoutRelation.Equal,
                View, NSLayoutAttribute.Top, 1, 0).Active = true;

            // Builds a file URL to the bundled page; false marks it as a file, not a directory.
            // When the page later posts LoadingFinished, SetSettings runs.
            NSUrlRequest request = new NSUrlRequest(new NSUrl(System.IO.Path.Combine(NSBundle.MainBundle.ResourcePath,"html/index.html"), false));
            webView.LoadRequest(request);
        }

        /// <summary>
        /// A string body is a command and a dictionary body carries keyed events. Anything left
        /// unhandled goes out through MessageEvent to other subscribers. ProlongPremium,
        /// LoginRequired and JSError do not set isHandled, so they are also forwarded after being
        /// acted on here.
        /// </summary>
        public void DidReceiveScriptMessage (WKUserContentController userContentController, WKScriptMessage message)
        {
            if (isBusy)
            {
                if (Globals.DoFullLog)
                {
                    Logger.Log("ViewController: recive script message: " + message.ToString() + ",  but it is busy");
                }
                return;
            }

            // The "as" casts yield null for the other body type, so exactly one of the two
            // branches can act on a message.
            NSString nativeMessage = message.Body as NSString;
            bool isHandled = false;
            if (!String.IsNullOrEmpty(nativeMessage))
            {
                if (Globals.DoFullLog)
                {
                    Logger.Log("ViewController: recive message: " + nativeMessage);
                }
                switch (nativeMessage)
                {
                    case "VerifyClicked":
                        Verify();
                        isHandled = true;
                        break;
                    case "LoadingFinished":
                        SetSettings();
                        isHandled = true;
                        break;
                    case "ProlongPremium":
                        ProlongPremium();
                        break;
                    case "LoginRequired":
                        // Treated as a page change from an empty name to AccountInfo; because the
                        // old name is not "Settings", nothing is saved and only account.Load runs.
                        HandlePageChanged(new NSString(), new NSString("AccountInfo"));
                        break;
                }
            }

            // One dictionary can carry several keys and each is checked on its own, so a message
            // with both PageChanged and LanguageChanged runs both branches.
            NSDictionary nsDict = message.Body as NSDictionary;
            if (nsDict != null)
            {
                if (nsDict.ContainsKey("PageChanged".ToNSString()))
                {
                    // The PageChanged key only marks the message; the page names are read from
                    // OldValue and NewValue. A missing value becomes null and matches no page
                    // case.
                    NSString oldPage = nsDict["OldValue"] as NSString;
                    NSString newPage = nsDict["NewValue"] as NSString;
                    if (Globals.DoFullLog)
                    {
                        Logger.Log("ViewController: recive page changed. Old: " + oldPage + ", New: " + newPage);
                    }
                    HandlePageChanged(oldPage, newPage);
                    // HandlePageChanged returns void, so this assignment happens as soon as that
                    // method reaches its first await, not when it finishes.
                    currentPage = newPage;
                    isHandled = true;
                }
                if (nsDict.ContainsKey("LanguageChanged".ToNSString()))
                {
                    NSString language = nsDict["LanguageChanged"] as NSString;
                    if (Globals.DoFullLog)
                    {
                        Logger.Log("ViewController: recive language changed.  Lang: " + language);
                    }
                    // A language change sets the checker language first, then checks the whole
                    // editor text again in that language.
                    checker.Language = language;
                    Verify();
                    isHandled = true;
                }
                if (nsDict.ContainsKey("WordAdded".ToNSString()))
                {
                    NSString word = nsDict["WordAdded"] as NSString;
                    checker.AddWordToDictionary(word);
                    isHandled = true;
                }
                if (nsDict.ContainsKey("JSError".ToNSString()))
                {
                    Logger.Log(nsDict["JSError"].ToString());
                }
            }

            if (isHandled)
            {
                return;
            }

            RaiseMessageEvent(new ScriptMessage(userContentController, message));
        }

        public override NSObject RepresentedObject
        {
            get { return base.RepresentedObject; }
            set { base.RepresentedObject = value; }
        }

		/// <summary>
		/// The clipboard is read before Show, then its text is placed in the editor and checked
		/// under the busy overlay.
		/// </summary>
		private async void OnShowRequired(object sender, EventArgs e)
		{
			if (Globals.DoFullLog)
			{
				Logger.Log("ViewController  OnShowRequired");
			}
			
			string txt = ClipBoard.GetFromClipBoard();

			this.Show();
            
			await SetIsBusy(true);
			await VerifyPlainText(txt, false);
			await SetIsBusy(false);
		}

        /// <summary>
        /// Reads the current editor text with getText and checks it. The flag is set before the
        /// read, so page messages are dropped until the check finishes.
        /// </summary>
        private async void Verify()
        {
            await SetIsBusy(true);
            NSString source = await InvokeScriptAsync("getText") as NSString;
            await CheckAsync((string)source);
            await SetIsBusy(false);
        }

        /// <summary>
        /// An unsuccessful response changes nothing on the page. A trial response shows the trial
        /// notice even when a character limit is also set. A positive LimiteNbChar shows the limit
        /// message. Only the remaining case writes the server reply into the editor and clears the
        /// selection.
        /// </summary>
        private async Task CheckAsync(string aText)
        {
			if (Globals.DoFullLog)
			{
				Logger.Log($"Check async text: \r\n{aText}\r\n  End of incoming text.");
			}

			CheckerResponse response = await checker.CheckAsync(aText, false);

			if (response.IsSuccessed)
			{
				if (response.IsTrial)
				{
					await InvokeScriptAsync("showTrialNotification");
				}
				else if (response.LimiteNbChar > 0)
				{
					await ShowCharLimitation();
				}
				else
				{
					string textFromServer = response.RawResponse;
                    if (Globals.DoFullLog)
					{
						Logger.Log("Raw answer from server: \r\n" + textFromServer + "\r\n End of the answer.");
					}
					// For example, a line break becomes the two characters \n and "a.b" becomes
					// "a\.b"; how the escaped text is then placed inside the script is up to
					// ScriptUtilities.GetScript.
					textFromServer = Regex.Escape(textFromServer); //we need add backslash for characters, with special meaning, Baclslash is escape characher
					await InvokeScriptAsync("updateContent", textFromServer);
					await InvokeScriptAsync("removeSelection");
				}
			}
		}

        /// <summary>
        /// Called from DidFinishLaunching. OnWindowHide is attached to the app's hide event and to
        /// the window's close and hide events. If there is no window or the delegate is of another
        /// type, only the app hide subscription remains.
        /// </summary>
        public void SetAppDelegate(AppDelegate aAppDelegate)
        {
            appDelegate = aAppDelegate;
            appDelegate.WillHideEvent += OnWindowHide;

            if (appDelegate.MainWindow == null)
            {
                return;
            }

            var windowDelegate = appDelegate.MainWindow.WeakDelegate as WindowWithEventDelegate;
            if (windowDelegate == null)
            {
                return;
            }

            windowDelegate.WillCloseEvent += OnWindowHide;
            windowDelegate.WillHideEvent += OnWindowHide;
        }

        private void Hide()
        {
            View.Window.Close();
        }

        public void Show()
        {
            // OrderFrontRegardless brings the window to the front even while the app is not
            // active, which the global shortcut path needs.
            View.Window.OrderFrontRegardless();
        }

        private void OnHelpShown(NSObject aResult, NSError aError)
        {
        }

        /// <summary>
        /// Leaving Settings saves them and pushes the correction language before the new page
        /// loads. For example, Settings to AccountInfo saves, sets the language, then loads the
        /// account page.
        /// </summary>
        private async void HandlePageChanged(NSString aOld, NSString aNew)
        {
            if((string)aOld == "Settings")
            {
                await settigns.Save(false);
                await SetCorrectionLanguage();
            }

            switch ((string)aNew)
            {
                case "Settings":
                    await settigns.Load(false);
                    break;
                case "AccountInfo":
                    account.Load();
                    break;
                case "Statistics":
                    statistic.Load();
                    break;
            }
        }

        /// <summary>
        /// The flag changes before the overlay script is awaited, so messages that arrive while the
        /// overlay is still appearing are already dropped.
        /// </summary>
        public async Task SetIsBusy(bool aIsBusy)
        {
            isBusy = aIsBusy;
            string script = aIsBusy ? ScriptUtilities.GetScript("showPleaseWait") : ScriptUtilities.GetScript("hidePleaseWait");
            await webView.EvaluateJavaScriptAsync(script);
        }

        /// <summary>
        /// Any exception while building or running the script is logged and turned into null, so
        /// callers that cast the result with "as" get null, not an exception.
        /// </summary>
        public async Task<NSObject> InvokeScriptAsync(string aScriptName, params object[] args)
        {
            try
            {
				string script = ScriptUtilities.GetScript(aScriptName, args);
				if (Globals.DoFullLog)
					{
						Logger.Log("InvokeScriptAsync: " + script);
					}
                    return await webView.EvaluateJavaScriptAsync(script);
            }
            catch (Exception ex)
            {
                Logger.Log("JavaScript exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same as InvokeScriptAsync, except the result goes to aCallBack and the call does not
        /// wait for the script.
        /// </summary>
        public void InvokeScript(string aScript, WKJavascriptEvaluationResult aCallBack, params object[] args)
        {
            try
            {
                string script = ScriptUtilities.GetScript(aScript, args);
                if (Globals.DoFullLog)
                {
                    Logger.Log("InvokeScript: " + script);
                }
                webView.EvaluateJavaScript(script, aCallBack);
            }
            catch (Exception ex)
            {
                Logger.Log("JavaScript exception: " + ex.Message);
            }
        }

        private void RaiseMessageEvent(ScriptMessage aMsg)
        {
            MessageEvent?.Invoke(this, aMsg);
        }

        /// <summary>
        /// Reads the localized "account" resources from the page and shows their character-limit
        /// text.
        /// </summary>
        private async Task ShowCharLimitation()
        {
            NSDictionary resDict = await InvokeScriptAsync("getResources", "account") as NSDictionary;
            await InvokeScriptAsync("showMessage", resDict["rs_CharsLimitMessage"], false);
        }

        /// <summary>
        /// The premium page is chosen by interface language and opened in the default browser, not
        /// inside the web view.
        /// </summary>
        private void ProlongPremium()
        {
            string link = String.Empty;
            switch (Globals.GetSettings().InterfaceLanguage)
            {
                case eLanguage.French: 
                    link= $"https://fr.grammar-checker.example/?key=VersionPremium";
                    break;
                case eLanguage.English:
                    link = $"https://en.grammar-checker.example/?key=VersionPremium";
                    break;
            }
            NSUrl url = new NSUrl(link);
            NSWorkspace.SharedWorkspace.OpenUrl(url);
        }

        /// <summary>
        /// Every hide or close resets the page to an empty editor with the cursor at the end and no
        /// solutions shown, so the next show starts clean.
        /// </summary>
        private async void OnWindowHide(object sender, EventArgs e)
        {
            if (!AppDelegate.IsLoaded)
            {
                return;
            }

            await InvokeScriptAsync("changeView", "Editor");
            await InvokeScriptAsync("clearEditor");
            await InvokeScriptAsync("setCursorToEnd");
            await InvokeScriptAsync("hideSolutions");
        }

        /// <summary>
        /// Sends three local settings to the account. OnNewAccountSettings does the reverse, so the
        /// two sides stay in step.
        /// </summary>
        private async void OnSettingsChanged(object sender, EventArgs e)
        {
            AppSettings settings = Globals.GetSettings();
            await accountHandler.UpdateAccountSettings(settings.EnglishType, settings.IsSpellingRefrom, settings.IsUnknownProperNouns);
        }

        private void OnNewAccountSettings(object sender, AccountSettingsEventArgs e)
        {
            AppSettings settings = Globals.GetSettings();
            settings.IsSpellingRefrom = e.IsSpellingReform;
            settings.EnglishType = e.EnglishType;
            settings.IsUnknownProperNouns = e.IsUnknownProperNouns;
            settings.Save();
        }

        /// <summary>
        /// On the Settings page with unsaved changes, this starts a save and returns false so
        /// termination is postponed. Otherwise it detaches OnWindowHide from all three events and
        /// returns true.
        /// </summary>
        public bool OnExit()
        {
            if (currentPage == "Settings" && !settigns.IsSaved)
            {
                settigns.Save(true);
                return false;
            }

            appDelegate.WillHideEvent -= OnWindowHide;
            var windowDelegate = appDelegate.MainWindow.WeakDelegate as WindowWithEventDelegate;
            if (windowDelegate == null)
            {
                return true;
            }

            windowDelegate.WillCloseEvent -= OnWindowHide;
            windowDelegate.WillHideEvent -= OnWindowHide;
            return true;
        }

        private async void OnPaste(object sender, string e)
        {
            await SetIsBusy(true);
            await VerifyPlainText(e, false);
            await SetIsBusy(false);
        }

       /// <summary>
       /// Files that cannot be loaded show a localized message. An exact ".txt" extension is loaded
       /// as plain text and ".html" as HTML. Any other extension, including ".TXT", is sent to the
       /// checker for extraction and the result is loaded as HTML; a limit response shows the limit
       /// message and a failure clears the editor.
       /// </summary>
       private async void OnImportRequired(object sender, FileToLoadInfo e)
		{
			await SetIsBusy(true);

			if (e.CouldBeLoad == false)
			{
				NSDictionary resDict = await InvokeScriptAsync("getResources", "general") as NSDictionary;
				NSObject messageText = resDict["rs_WrongFileMessage"];
				await InvokeScriptAsync("showMessage", messageText, false);
				// The busy flag is cleared here because this early return skips the final
				// SetIsBusy(false).
				await SetIsBusy(false);
				return;
			}
			if (e.Extension == ".txt")
			{
				string source = await System.IO.File.ReadAllTextAsync(e.FilePath);
				await VerifyPlainText(source, false);
			}
			else if (e.Extension == ".html")
			{
				string source = await System.IO.File.ReadAllTextAsync(e.FilePath);
				await VerifyPlainText(source, true);
			}
			else
			{
				FileImportResponse fileResponse = await checker.GetDataFromFile(e);
				if(fileResponse.IsSuccessed)
				{
					await VerifyPlainText(fileResponse.Text, true);
				}
				else if (fileResponse.IsCharLimit)
				{
					await ShowCharLimitation();
				}
				else
				{
					await InvokeScriptAsync("clearEditor");
				}
			}
			await SetIsBusy(false);
		}

		/// <summary>
		/// The text is loaded into the editor and then read back, so the check runs on what getText
		/// returns, not on aSource itself; for HTML input that is whatever the page yields after
		/// setHTML.
		/// </summary>
		private async Task VerifyPlainText(string aSource, bool aIsHtml)
		{
			string textFromClipBoard = Regex.Escape(aSource);
			string scriptToExecute = aIsHtml ? "setHTML" : "setText";
			await InvokeScriptAsync(scriptToExecute, textFromClipBoard);
			NSString source = await InvokeScriptAsync("getText") as NSString;
			await CheckAsync((string)source);
		}

        private async void OnConnectionError(object sender, EventArgs e)
        {
            await InvokeScriptAsync("changeView", "ConnectionProblem");
        }

        private void OnProlongPremiumRequest(object sender, EventArgs e)
        {
            ProlongPremium();
        }

        /// <summary>
        /// Runs once the page reports LoadingFinished. Settings and language are awaited first;
        /// ApplyLocalization returns void, so the scripts after it may run before its
        /// interface-language change finishes.
        /// </summary>
        private async void SetSettings()
        {
            await settigns.Load(false);
            await SetCorrectionLanguage();
            ApplyLocalization();
            await InvokeScriptAsync("setIsPremium", accountHandler.IsPremium);
            await InvokeScriptAsync("clearEditor");
            await InvokeScriptAsync("setCursorToEnd");
        }
        
       /// <summary>
       /// The same language name goes to the page and to the checker, so both use one language.
       /// </summary>
       private async Task SetCorrectionLanguage()
        {
            AppSettings settings = Globals.GetSettings();
			string langId = settings.Language.GetLanguageName();
			await InvokeScriptAsync("setLanguage", langId);
			checker.Language = langId;
        }

        private async void ApplyLocalization()
        {
            AppSettings settings = Globals.GetSettings();
            eLanguage loc = settings.InterfaceLanguage;

            // Without an existing config, the interface language is also copied into the
            // correction language and saved, so a first run checks text in the interface language.
            if (settings.IsCfgExisted)
            {
                loc = settings.InterfaceLanguage;
                await InvokeScriptAsync("changeInterfaceLanguage", loc.GetLanguageName());
            }
            else
            {
                settings.InterfaceLanguage = loc;
                settings.Language = loc;
                settings.Save();
                await InvokeScriptAsync("changeInterfaceLanguage", loc.GetLanguageName());
            }
        }

        private void ReleaseDesignerOutlets()
        {
        }
    }

    public class UrlNavigationWatcher : WKNavigationDelegate
    {
        public event EventHandler ProlongPremiumRequestEvent;

        /// <summary>
        /// Only navigations of type Other, such as loading the bundled page, are allowed. Link
        /// clicks are cancelled and handled natively. Every other type, such as form submission or
        /// back and forward, is cancelled.
        /// </summary>
        public override void DecidePolicy(WKWebView webView, WKNavigationAction navigationAction, Action<WKNavigationActionPolicy> decisionHandler)
        {
            switch (navigationAction.NavigationType)
            {
               case WKNavigationType.Other:
                   decisionHandler?.Invoke(WKNavigationActionPolicy.Allow);
                   break;
                case WKNavigationType.LinkActivated:
                    ActivateLink(navigationAction.Request);
                    decisionHandler?.Invoke(WKNavigationActionPolicy.Cancel);
                    break;
                default:
                    decisionHandler?.Invoke(WKNavigationActionPolicy.Cancel);
                    break;
            }
        }

        /// <summary>
        /// A link whose host contains the fixed lowercase fragment and whose query contains
        /// VersionPremium raises the premium event. The same host without that query opens in the
        /// browser, and any other host does nothing.
        /// </summary>
        private void ActivateLink(NSUrlRequest aRequest)
        {
            if (aRequest.Url.Host?.Contains("Brimevo".ToLower()) == true
              && aRequest.Url.Query?.Contains("VersionPremium") == true)
            {
                ProlongPremiumRequestEvent?.Invoke(this, EventArgs.Empty);
            }
            else if (aRequest.Url.Host?.Contains("Brimevo".ToLower()) == true)
            {
                NSWorkspace.SharedWorkspace.OpenUrl(aRequest.Url);
            }
        }
    }

    /// <summary>
    /// With default Newtonsoft.Json settings, its lowercase property maps to a JSON field named
    /// exactly "text".
    /// </summary>
    public class SerializedTextSource
    {
        public string text { get; set; }
    }

    /// <summary>
    /// Handles Command-key shortcuts itself, because copy, cut, paste, select-all and undo are
    /// routed through page scripts and the native clipboard.
    /// </summary>
    public class ImprovedWebView : WKWebView
    {
        private readonly IScriptMessageNotificator scriptMessenger;

        public ImprovedWebView(NSCoder aCoder) :
        base(aCoder)
        {
        }

        public ImprovedWebView(CGRect aFrame, WKWebViewConfiguration aCfg, IScriptMessageNotificator aScriptMessenger) :
        base(aFrame, aCfg)
        {
            scriptMessenger = aScriptMessenger;
        }

        public override bool PerformKeyEquivalent(NSEvent aEvent)
        {
			// Masking with DeviceIndependentModifierFlagsMask drops device-specific bits, so only
			// the plain modifier keys are compared.
			NSEventModifierMask flags = aEvent.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask;
			if (Globals.DoFullLog)
			{
				Logger.Log("PerformKeyEquivalent Modifiers: " + aEvent.ModifierFlags.ToString());
			}
			
			if (flags.HasFlag(NSEventModifierMask.CommandKeyMask)) //this lines will execute if comand key is pressed in addition to charactes; e.g. Command+c
            {
				WKJavascriptEvaluationResult callback = (aResult, aError) =>
                {
                    return;
                };

				if (Globals.DoFullLog)
				{
					Logger.Log("KeyCode: " + aEvent.KeyCode.ToString());
				}
				// Either test is enough, so a key matches by virtual key code or, ignoring case,
				// by the character it types; for example, Command+Shift+C still counts as copy.
				if (aEvent.KeyCode == Globals.CVirtualKeyCode ||
					String.Compare(aEvent.Characters, "c", true) == 0)
				{
					if (Globals.DoFullLog)
					{
						Logger.Log("PerformKeyEquivalent with key: C ");
					}
					scriptMessenger.InvokeScript("getSelectedText", new WKJavascriptEvaluationResult(OnTextCopied));
					return true;
				}
			
				if (aEvent.KeyCode == Globals.AVirtualKeyCode ||
					String.Compare(aEvent.Characters, "a", true) == 0)
				{
					if(Globals.DoFullLog)
					{
						Logger.Log("PerformKeyEquivalent with key: A");
					}
					scriptMessenger.InvokeScript("selectAllText", callback);
					return true;
				}
			
				if (aEvent.KeyCode == Globals.XVirtualKeyCode ||
					String.Compare(aEvent.Characters, "x", true) == 0)
				{
					if(Globals.DoFullLog)
					{
						Logger.Log("PerformKeyEquivalent with key: X");
					}
					// Cut works like copy, but the page script also removes the selection before
					// the text reaches the clipboard.
					scriptMessenger.InvokeScript("getAndClearSelectedText", new WKJavascriptEvaluationResult(OnTextCopied));
					return true;
				}
			
				if (aEvent.KeyCode == Globals.VVirtualKeyCode ||
					String.Compare(aEvent.Characters, "v", true) == 0)
				{
					if(Globals.DoFullLog)
					{
						Logger.Log("PerformKeyEquivalent with key: V");
					}
					// The event is consumed even when the clipboard holds no text, so the web
					// view's own paste never runs.
					string txt = ClipBoard.GetFromClipBoard();
					if (!String.IsNullOrEmpty(txt))
					{
						scriptMessenger.InvokeScript("insertText", callback, txt);
					}
					return true;
				}
			
				if (aEvent.KeyCode == Globals.ZVirtualKeyCode ||
					String.Compare(aEvent.Characters, "z", true) == 0)
				{
					if(Globals.DoFullLog)
					{
						Logger.Log("PerformKeyEquivalent with key: Z");
					}
					// Because only the Command flag is checked and case is ignored,
					// Command+Shift+Z also sends makeUndo.
					scriptMessenger.InvokeScript("makeUndo", callback);
					return true;
				}
			}
				
            // Keys without Command, and Command with any other key, get the default WKWebView
            // handling.
            return base.PerformKeyEquivalent(aEvent);
        }

        /// <summary>
        /// A null or non-string script result leaves the clipboard unchanged.
        /// </summary>
        private void OnTextCopied(NSObject aResult, NSError aError)
        {
            NSString source = aResult as NSString;
            if (source == (NSString)null)
            {
                return;
            }

            ClipBoard.SetToClipBoard((string)source);
        }
    }

    public static class CollectionExtensions
    {
        /// <summary>
        /// Emits one pair for each value of each key, joined by "&amp;". Values pass through Encode
        /// but keys do not; for example, a with values 1 and 2 plus b with x gives
        /// "a=1&amp;a=2&amp;b=x".
        /// </summary>
        public static String ToQueryString(this NameValueCollection nameValueCollection)
        {
            var str =  string.Join("&", from string key in nameValueCollection.AllKeys
                                        from value in nameValueCollection.GetValues(key)
                                        select key + "=" + value.Encode());
            return str;
        }

        /// <summary>
        /// Returns a new array of the same length, converting each element in order.
        /// </summary>
        public static string [] ToStrings (this NSString [] source)
        {
            string[] retVal = new string[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                retVal[i] = (string)source[i];
            }

            return retVal;
        }
    }


}
