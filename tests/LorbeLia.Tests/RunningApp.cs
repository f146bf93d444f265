/*
 * Runs the program's entry point on a thread of the test process and gives tests a handle on it.
 * Before the start, it points the environment at a fresh temporary home and print spool and puts
 * the stub tools first on PATH. It also swaps Console.In and Console.Out, so lines queued by Type
 * become the host's console input and everything the host prints collects in Output. Tests reach
 * the page through the window's WKWebView and wait through Until's polling. Dispose quits the
 * program if it is still running, restores the console output and deletes the home.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AppKit;
using Foundation;
using Newtonsoft.Json;
using WebKit;
using Xunit;
using LorbeLia.Entities;

namespace LorbeLia.Tests
{
    /// <summary>
    /// The program as stubs/start runs it, in this process: its own home folder, the server stand-in that
    /// BRIMEVO_SERVER names, stubs/bin on PATH, the host console fed from the test and its output kept.
    /// </summary>
    public sealed class RunningApp : IDisposable
    {
        readonly BlockingCollection<string> input = new BlockingCollection<string>();
        readonly StringWriter output = new StringWriter();
        /// <summary>
        /// The field initializer captures this before the constructor replaces Console.Out, so
        /// Dispose can put it back.
        /// </summary>
        readonly TextWriter oldOut = Console.Out;
        readonly Thread thread;
        public readonly string Home = Path.Combine(Path.GetTempPath(), "lorbelia-app-" + Guid.NewGuid());
        public WKWebView Web { get; private set; }

        public RunningApp(Action aBeforeStart = null)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
            Environment.SetEnvironmentVariable("LPR_SPOOL", Path.Combine(Home, "spool"));
            string bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
            // Prefixing only when PATH does not already start with the folder keeps repeated
            // starts in one process from stacking it.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin))
            {
                Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            }
            // Runs once the environment is set and before the entry point, so anything it writes
            // exists when the program starts.
            aBeforeStart?.Invoke();
            Console.SetIn(new LineReader(input));
            Console.SetOut(TextWriter.Synchronized(output));
            // The flag is static and stays true after an earlier instance, so it is reset before
            // the wait below relies on it.
            AppDelegate.IsLoaded = false;
            thread = new Thread(() => typeof(AppDelegate).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-FullLog" } }));
            thread.Start();
            Until(() => AppDelegate.IsLoaded);
            // The web view is taken as the first subview of the main window's content view.
            Web = (WKWebView)NSApplication.SharedApplication.MainWindow.ContentViewController.View.Subviews[0];
            // The constructor returns only once the log shows setCursorToEnd(), which the tests
            // treat as the page being ready.
            Until(() => Log.Contains("setCursorToEnd()"));
        }

        public string Log => File.Exists(AppConstants.GetLogPath()) ? File.ReadAllText(AppConstants.GetLogPath()) : "";
        public string Output => output.ToString();
        public bool IsRunning => thread.IsAlive;

        public string Js(string aScript)
        {
            // Blocks until the script result arrives; booleans come back as numbers, so true reads
            // as 1, and a null result gives null.
            return Web.EvaluateJavaScriptAsync(aScript).GetAwaiter().GetResult()?.ToString();
        }

        public void UntilJs(string aCondition)
        {
            // The double negation turns any value into a boolean, so comparing with 1 is enough.
            Until(() => Js("!!(" + aCondition + ")") == "1");
        }

        public void Click(string aId)
        {
            Js("document.getElementById('" + aId + "').click()");
        }

        /// <summary>
        /// Types a text into the editor and checks it, as a user presses Verify; returns the marked texts.
        /// </summary>
        public string[] Check(string aText)
        {
            // Counting removeSelection() entries before verify lets the wait end on this check's
            // completion rather than on an earlier one.
            int checks = Count("removeSelection()");
            SetText(aText);
            Click("verify");
            Until(() => Count("removeSelection()") > checks);
            return Marks();
        }

        public void SetText(string aText)
        {
            // JsonConvert.ToString quotes and escapes the text as a string literal, so quotes and
            // newlines reach the editor as given.
            Js("document.getElementById('editor').textContent = " + JsonConvert.ToString(aText));
        }

        /// <summary>
        /// Waits for the message box and asserts that it shows the page's resource aKey of aSection.
        /// </summary>
        public void UntilMessage(string aSection, string aKey)
        {
            UntilJs("!document.getElementById('message-box').hidden");
            Assert.Equal("1", Js("document.getElementById('message-text').textContent == getResources('" + aSection + "')." + aKey));
        }

        public string[] Marks()
        {
            return JsonConvert.DeserializeObject<string[]>(Js("JSON.stringify([...document.querySelectorAll('#editor mark')].map(m => m.textContent))"));
        }

        public int Count(string aText)
        {
            // The text is escaped, so parentheses in entries such as removeSelection() match
            // literally.
            return Regex.Matches(Log, Regex.Escape(aText)).Count;
        }

        /// <summary>
        /// A line on the host console; a panel's answer waits for its question.
        /// </summary>
        public void Type(string aLine, string aAfterPrompt = null)
        {
            if (aAfterPrompt != null)
            {
                Until(() => Output.Contains(aAfterPrompt));
            }
            input.Add(aLine);
        }

        public static void Until(Func<bool> aCondition)
        {
            // Tries at most 300 times, 100 ms apart, which is about 30 seconds; the assert
            // evaluates once more, so a timeout fails the test.
            for (int i = 0; i < 300 && !aCondition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(aCondition());
        }

        public void Dispose()
        {
            if (thread.IsAlive)
            {
                // Sends quit only if the program is still running, since a test may already have
                // quit it.
                input.Add("quit");
                Until(() => !thread.IsAlive);
            }
            // Completing the queue makes any later ReadLine return null instead of blocking.
            input.CompleteAdding();
            Console.SetOut(oldOut);
            Directory.Delete(Home, true);
        }

        class LineReader : TextReader
        {
            readonly BlockingCollection<string> lines;
            public LineReader(BlockingCollection<string> aLines) { lines = aLines; }
            /// <summary>
            /// With an infinite timeout, TryTake waits for the next line and returns false only
            /// once the queue is completed and empty.
            /// </summary>
            public override string ReadLine() => lines.TryTake(out string line, Timeout.Infinite) ? line : null;
        }
    }
}
