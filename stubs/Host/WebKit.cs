// Stand-in for Apple's WebKit framework (Xamarin.Mac shapes): the page runs in Debian's chromium, driven over the DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using CoreGraphics;
using Foundation;

namespace WebKit
{
    public delegate void WKJavascriptEvaluationResult(NSObject result, NSError error);

    public enum WKNavigationType : long { LinkActivated, FormSubmitted, BackForward, Reload, FormResubmitted, Other = -1 }
    public enum WKNavigationActionPolicy : long { Cancel, Allow }

    public interface IWKScriptMessageHandler
    {
        void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
    }

    public class WKPreferences : NSObject
    {
        /// <summary>
        /// JavaScriptEnabled is never read in this stub, so setting it to false leaves page scripts
        /// running, unlike WebKit, which turns them off.
        /// </summary>
        public bool JavaScriptEnabled { get; set; } = true;
    }

    public class WKUserContentController : NSObject
    {
        internal readonly Dictionary<string, IWKScriptMessageHandler> Handlers = new Dictionary<string, IWKScriptMessageHandler>();

        /// <summary>
        /// A name that is already taken replaces its handler here, where WebKit throws. A handler
        /// added after the view first loads or evaluates never reaches the page, because the
        /// injected script lists the names only once.
        /// </summary>
        public void AddScriptMessageHandler(IWKScriptMessageHandler aHandler, string aName) { Handlers[aName] = aHandler; }
    }

    public class WKWebViewConfiguration : NSObject
    {
        public WKUserContentController UserContentController { get; set; } = new WKUserContentController();
        public WKPreferences Preferences { get; set; } = new WKPreferences();
    }

    public class WKScriptMessage : NSObject
    {
        public NSObject Body { get; set; }
        public string Name { get; set; }
    }

    public class WKNavigationAction : NSObject
    {
        public WKNavigationType NavigationType { get; set; }
        public NSUrlRequest Request { get; set; }
    }

    public class WKNavigationDelegate : NSObject
    {
        public virtual void DecidePolicy(WKWebView aWebView, WKNavigationAction aAction, Action<WKNavigationActionPolicy> aDecisionHandler)
        {
            aDecisionHandler(WKNavigationActionPolicy.Allow);
        }
    }

    public class WKWebView : NSView
    {
        readonly Lazy<Chrome> chrome;
        readonly MainLoop loop;

        /// <summary>
        /// The coder is ignored, so the view gets an empty frame and a new configuration rather
        /// than the archived ones.
        /// </summary>
        public WKWebView(NSCoder aCoder) : this(new CGRect(), new WKWebViewConfiguration()) { }

        public WKWebView(CGRect aFrame, WKWebViewConfiguration aConfiguration) : base(aFrame)
        {
            Configuration = aConfiguration;
            loop = NSApplication.Loop;
            chrome = new Lazy<Chrome>(() => new Chrome(Script(), loop, OnCalled));
        }

        public WKWebViewConfiguration Configuration { get; }
        /// <summary>
        /// Held strongly here and used only when it derives from WKNavigationDelegate. Xamarin.Mac
        /// keeps it weakly and accepts any object that adopts the navigation delegate protocol.
        /// </summary>
        public NSObject WeakNavigationDelegate { get; set; }

        /// <summary>
        /// Only this call (as Other) and link clicks caught by the injected script (as
        /// LinkActivated) reach the navigation delegate here. Reloads, back/forward, form
        /// submissions and navigations started from script go ahead without a policy decision,
        /// whereas WebKit asks for each one.
        /// </summary>
        public void LoadRequest(NSUrlRequest aRequest) { Decide(WKNavigationType.Other, aRequest); }

        public async void EvaluateJavaScript(string aScript, WKJavascriptEvaluationResult aCallback)
        {
            var (result, error) = await Evaluate(aScript).ConfigureAwait(false);
            Post(() => aCallback?.Invoke(result, error));
        }

        public async Task<NSObject> EvaluateJavaScriptAsync(string aScript)
        {
            var (result, error) = await Evaluate(aScript);
            if (error != null)
            {
                throw new NSErrorException(error);
            }
            return result;
        }

        /// <summary>
        /// Each evaluation here first waits for the page's load event and then runs in chromium.
        /// WebKit evaluates in the current document at once, so a page that never finishes loading
        /// would leave this call waiting.
        /// </summary>
        Task<(NSObject, NSError)> Evaluate(string aScript)
        {
            return Task.Run(async () =>
            {
                try
                {
                    var c = chrome.Value;
                    await c.Loaded.Task;
                    var r = await c.Send("Runtime.evaluate", new { expression = aScript, returnByValue = true, awaitPromise = true });
                    if (r.TryGetProperty("exceptionDetails", out JsonElement ex))
                    {
                        string text = ex.TryGetProperty("exception", out JsonElement e) && e.TryGetProperty("description", out JsonElement d) ? d.GetString() : ex.GetProperty("text").GetString();
                        return ((NSObject)null, new NSError(text));
                    }
                    return (r.GetProperty("result").TryGetProperty("value", out JsonElement v) ? NSObject.FromJson(v) : null, (NSError)null);
                }
                catch (Exception e)
                {
                    return (null, new NSError(e.Message));
                }
            });
        }

        void Post(Action aAction)
        {
            if (loop == null)
            {
                aAction();
            }
            else
            {
                loop.Post(_ => aAction(), null);
            }
        }

        void Decide(WKNavigationType aType, NSUrlRequest aRequest)
        {
            var action = new WKNavigationAction { NavigationType = aType, Request = aRequest };
            Action<WKNavigationActionPolicy> decided = p =>
            {
                if (p == WKNavigationActionPolicy.Allow)
                {
                    var c = chrome.Value;
                    c.Loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _ = c.Send("Page.navigate", new { url = aRequest.Url.AbsoluteString });
                }
            };
            if (WeakNavigationDelegate is WKNavigationDelegate d)
            {
                d.DecidePolicy(this, action, decided);
            }
            else
            {
                decided(WKNavigationActionPolicy.Allow);
            }
        }

        // A report of the injected script: a posted message, a clicked link or a Command/Ctrl key.
        void OnCalled(string aPayload)
        {
            var m = JsonSerializer.Deserialize<JsonElement>(aPayload);
            string value = m.GetProperty("v").GetString();
            Post(() =>
            {
                switch (m.GetProperty("k").GetString())
                {
                    case "m":
                        var controller = Configuration.UserContentController;
                        if (controller.Handlers.TryGetValue(value, out IWKScriptMessageHandler handler))
                        {
                            handler.DidReceiveScriptMessage(controller, new WKScriptMessage { Body = NSObject.FromJson(m.GetProperty("b")), Name = value });
                        }
                        break;
                    case "l":
                        Decide(WKNavigationType.LinkActivated, new NSUrlRequest(new NSUrl(value)));
                        break;
                    case "k":
                        PerformKeyEquivalent(NSEvent.ForKey(value));
                        break;
                }
            });
        }

        string Script()
        {
            return "(function(){var h=window.__host,w=window.webkit=window.webkit||{},s=function(o){h(JSON.stringify(o));};w.messageHandlers={};"
                + JsonSerializer.Serialize(Configuration.UserContentController.Handlers.Keys)
                + ".forEach(function(n){w.messageHandlers[n]={postMessage:function(b){s({k:'m',v:n,b:b===undefined?null:b});}};});"
                + "document.addEventListener('click',function(e){var a=e.target.closest&&e.target.closest('a[href]');"
                + "if(a&&!/^javascript:/i.test(a.getAttribute('href'))){e.preventDefault();s({k:'l',v:a.href});}},true);"
                + "document.addEventListener('keydown',function(e){if((e.ctrlKey||e.metaKey)&&/^[a-z]$/i.test(e.key)){e.preventDefault();s({k:'k',v:e.key});}},true);})();";
        }
    }

    // One chromium process and its page target, reached over the DevTools protocol.
    sealed class Chrome : IDisposable
    {
        readonly Process process;
        readonly string folder = Directory.CreateTempSubdirectory("lorbelia-chromium-").FullName;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JsonElement>>();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        readonly Action<string> called;
        int lastId;
        internal TaskCompletionSource Loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Chrome(string aScript, MainLoop aLoop, Action<string> aCalled)
        {
            called = aCalled;
            var info = new ProcessStartInfo("chromium") { RedirectStandardOutput = true, RedirectStandardError = true };
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                info.ArgumentList.Add("--headless");
            }
            foreach (string a in "--no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0".Split(' '))
            {
                info.ArgumentList.Add(a);
            }
            info.ArgumentList.Add("--user-data-dir=" + folder);
            info.ArgumentList.Add("about:blank");
            info.Environment["XDG_CONFIG_HOME"] = folder;
            process = new Process { StartInfo = info, EnableRaisingEvents = true };
            process.Exited += (s, e) => aLoop?.Stop();
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            aLoop?.Owned.Add(this);
            Task.Run(() => Connect(aScript)).GetAwaiter().GetResult();
        }

        async Task Connect(string aScript)
        {
            string file = Path.Combine(folder, "DevToolsActivePort"), port = null, url = null;
            while (port == null)
            {
                if (process.HasExited)
                {
                    throw new Exception("chromium ended before it opened its DevTools port");
                }
                string[] lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
                port = lines.Length > 1 ? lines[0] : null;
                await Task.Delay(50);
            }
            using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }))
            {
                while (url == null)
                {
                    var list = JsonSerializer.Deserialize<JsonElement>(await http.GetStringAsync("http://127.0.0.1:" + port + "/json/list"));
                    url = list.EnumerateArray().Where(t => t.GetProperty("type").GetString() == "page").Select(t => t.GetProperty("webSocketDebuggerUrl").GetString()).FirstOrDefault();
                    await Task.Delay(50);
                }
            }
            socket.Options.Proxy = null;
            await socket.ConnectAsync(new Uri(url), CancellationToken.None);
            _ = Task.Run(Receive);
            await Send("Page.enable", new { });
            await Send("Runtime.enable", new { });
            await Send("Runtime.addBinding", new { name = "__host" });
            await Send("Page.addScriptToEvaluateOnNewDocument", new { source = aScript });
        }

        internal async Task<JsonElement> Send(string aMethod, object aParams)
        {
            int id = Interlocked.Increment(ref lastId);
            var answer = pending[id] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(new { id, method = aMethod, @params = aParams });
            await sending.WaitAsync();
            try
            {
                await socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
            return await answer.Task;
        }

        async Task Receive()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (r.EndOfMessage)
                    {
                        OnMessage(JsonSerializer.Deserialize<JsonElement>(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception) { }
            foreach (int id in pending.Keys)
            {
                if (pending.TryRemove(id, out var answer))
                {
                    answer.TrySetException(new Exception("chromium has closed the connection"));
                }
            }
        }

        void OnMessage(JsonElement aMessage)
        {
            if (aMessage.TryGetProperty("id", out JsonElement id))
            {
                if (pending.TryRemove(id.GetInt32(), out var answer))
                {
                    if (aMessage.TryGetProperty("error", out JsonElement error))
                    {
                        answer.SetException(new Exception(error.GetProperty("message").GetString()));
                    }
                    else
                    {
                        answer.SetResult(aMessage.GetProperty("result"));
                    }
                }
                return;
            }
            switch (aMessage.GetProperty("method").GetString())
            {
                case "Page.loadEventFired":
                    Loaded.TrySetResult();
                    break;
                case "Runtime.bindingCalled":
                    called(aMessage.GetProperty("params").GetProperty("payload").GetString());
                    break;
            }
        }

        public void Dispose()
        {
            try
            {
                process.Kill(true);
                process.WaitForExit();
            }
            catch (Exception) { }
            socket.Dispose();
            for (int i = 0; i < 3 && Directory.Exists(folder); i++)
            {
                try { Directory.Delete(folder, true); } catch (IOException) { Thread.Sleep(200); }
            }
        }
    }
}
