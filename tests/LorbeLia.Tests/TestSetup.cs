/*
 * Points the app's per-user folder at a temporary directory before any test runs, and supplies a
 * page double for controller tests. Parallel execution is off because the tests share one settings
 * file and global state.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorbeLia.Tests
{
    static class TestSetup
    {
        // The app keeps its settings and login under the user's application-data folder: a temporary one here.
        [ModuleInitializer]
        internal static void Init()
        {
            // The process id keeps concurrent test runs from sharing one folder.
            string home = Path.Combine(Path.GetTempPath(), "lorbelia-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(Path.Combine(home, "LorbeLia"));
            // On Linux, .NET resolves the application-data folder from XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        }
    }
}

namespace LorbeLia.Tests
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Foundation;
    using LorbeLia.Interfaces;
    using WebKit;

    /// <summary>
    /// The page as the controllers see it: records each script call and answers it with Answer.
    /// </summary>
    class PageDouble : IScriptMessageNotificator
    {
        public readonly List<(string Name, object[] Args)> Calls = new List<(string, object[])>();
        public Func<string, NSObject> Answer = aName => null;
        public event EventHandler<ScriptMessage> MessageEvent;

        public Task<NSObject> InvokeScriptAsync(string aScriptName, params object[] args)
        {
            Calls.Add((aScriptName, args));
            return Task.FromResult(Answer(aScriptName));
        }

        public void InvokeScript(string aScript, WKJavascriptEvaluationResult aCallBack, params object[] args)
        {
            Calls.Add((aScript, args));
            // The callback runs at once, with the Answer result and no error.
            aCallBack?.Invoke(Answer(aScript), null);
        }

        public Task SetIsBusy(bool aIsBusy)
        {
            return Task.CompletedTask;
        }

        public string ArgOf(string aName)
        {
            // Returns the first argument of the latest call with that name as text, so at least
            // one such call must have been recorded.
            return Calls.FindLast(c => c.Name == aName).Args[0]?.ToString();
        }
    }
}
