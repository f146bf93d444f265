/*
 * Drives the running program the way a user would, through toolbar buttons, editor key presses,
 * host-console commands and window commands. It then polls the page, the console output, the log
 * or files on disk for the effect. Each test starts its own RunningApp, so every case gets a fresh
 * home folder, while the class fixture keeps the stub server up for all of them. The helpers share
 * one pattern: take a count or state first, act, then wait with RunningApp.Until for the expected
 * change.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AppKit;
using Xunit;

namespace LorbeLia.Tests
{
    /// <summary>
    /// The toolbar's actions, the editor's shortcuts, the global shortcut and the window events, run as a user runs them.
    /// </summary>
    public class ActionTests : IClassFixture<ServerFixture>
    {
        // Prints the pasteboard on the host console until it holds the text.
        static void UntilPasteboard(RunningApp aApp, string aText)
        {
            // Each poll queues one more paste line, and the output only grows, so text printed in
            // answer to an earlier line also ends the wait.
            RunningApp.Until(() => { aApp.Type("paste"); return aApp.Output.Contains(aText); });
        }

        /// <summary>
        /// Waits until the editor holds exactly aText and the marks equal aMarks in order, where an
        /// empty aMarks means no marks at all. It then waits for the please-wait overlay to hide,
        /// so the next step does not act in the middle of a check.
        /// </summary>
        static void UntilChecked(RunningApp aApp, string aText, params string[] aMarks)
        {
            RunningApp.Until(() => aApp.Js("getText()") == aText && aApp.Marks().SequenceEqual(aMarks));
            aApp.UntilJs("document.getElementById('please-wait').hidden");
        }

        // Clicks a toolbar button that opens a panel, and answers the panel's question.
        static void Answer(RunningApp aApp, string aAction, string aLine)
        {
            // Only Download waits for the save prompt; Import and every other action wait for the
            // open prompt.
            string prompt = aAction == "Download" ? "Save file path:" : "Open file path:";
            // Prompts already printed are counted first, so the wait below needs a new one;
            // without the count, an earlier prompt would let the answer go out before the panel
            // asks.
            int asked = Regex.Matches(aApp.Output, prompt).Count;
            aApp.Click("action-" + aAction);
            RunningApp.Until(() => Regex.Matches(aApp.Output, prompt).Count > asked);
            aApp.Type(aLine);
        }

        static void Key(RunningApp aApp, string aKey)
        {
            // The synthetic keydown carries ctrlKey and bubbles, so handlers above the editor see
            // Ctrl plus aKey.
            aApp.Js("document.getElementById('editor').dispatchEvent(new KeyboardEvent('keydown', {key: '" + aKey + "', ctrlKey: true, bubbles: true}))");
        }

        [Fact]
        public void CopyAndPasteGoThroughThePasteboard()
        {
            using (var app = new RunningApp())
            {
                app.SetText("Copié depuis l'éditeur");
                app.Click("action-Copy");
                UntilPasteboard(app, "Copié depuis l'éditeur");
                // The host command puts a second text on the pasteboard, which Paste must bring
                // into the editor and check, marking the repeated word.
                app.Type("copy Il est très très grand.");
                UntilPasteboard(app, "Il est très très grand.");
                app.Click("action-Paste");
                UntilChecked(app, "Il est très très grand.", "très très");
            }
        }

        [Fact]
        public void ImportReadsATextFileADocxAndAnHtmAndRefusesAMissingFile()
        {
            string folder = Directory.CreateTempSubdirectory("lorbelia-import-").FullName;
            string txt = Path.Combine(folder, "a.txt"), docx = ServerTests.Docx("Il est très très grand."), htm = Path.Combine(folder, "b.htm");
            File.WriteAllText(txt, "Voici le le chat.");
            File.WriteAllText(htm, "<h1>Titre</h1><p>Un paragraphe.</p>");
            using (var app = new RunningApp())
            {
                Answer(app, "Import", txt);
                UntilChecked(app, "Voici le le chat.", "le le");
                Answer(app, "Import", docx);
                UntilChecked(app, "Il est très très grand.", "très très");
                Answer(app, "Import", htm);
                // The heading and the paragraph come back as two blocks separated by a blank line,
                // and nothing is marked.
                UntilChecked(app, "Titre\n\nUn paragraphe.");
                Answer(app, "Import", Path.Combine(folder, "missing.txt"));
                app.UntilMessage("general", "rs_WrongFileMessage");
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DownloadWritesTheTextToTheChosenFile()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory("lorbelia-download-").FullName, "text.txt");
            using (var app = new RunningApp())
            {
                app.SetText("Texte à garder.");
                // The answer has no extension, while the wait below expects text.txt, so saving
                // adds .txt to the chosen path.
                Answer(app, "Download", Path.ChangeExtension(file, null));
                RunningApp.Until(() => File.Exists(file) && File.ReadAllText(file) == "Texte à garder.");
            }
            Directory.Delete(Path.GetDirectoryName(file), true);
        }

        [Fact]
        public void PrintHandsTheTextToThePrinter()
        {
            using (var app = new RunningApp())
            {
                // LPR_SPOOL was set under the app's home, and the first print job is expected
                // there as job1.txt.
                string job = Path.Combine(app.Home, "spool", "job1.txt");
                app.SetText("Texte à imprimer.");
                app.Click("action-Print");
                RunningApp.Until(() => File.Exists(job) && File.ReadAllText(job) == "Texte à imprimer.");
            }
        }

        [Fact]
        public void CtrlCCopiesTheSelectionAndCtrlVInsertsThePasteboard()
        {
            using (var app = new RunningApp())
            {
                app.SetText("Bonjour à tous");
                // Ctrl+A selects the whole text and Ctrl+C copies it; the cursor then moves to the
                // end so Ctrl+V appends, giving the text twice.
                Key(app, "a");
                Key(app, "c");
                UntilPasteboard(app, "Bonjour à tous");
                app.Js("setCursorToEnd()");
                Key(app, "v");
                RunningApp.Until(() => app.Js("getText()") == "Bonjour à tousBonjour à tous");
            }
        }

        [Fact]
        public void CmdCTwiceInAnotherApplicationChecksThePasteboard()
        {
            using (var app = new RunningApp())
            {
                app.Type("copy Vraiment?");
                // The cmd+x between the two copies keeps them from being consecutive, so none of
                // these presses may trigger OnShowRequired.
                foreach (string key in new[] { "cmd+c", "cmd+x", "cmd+c" })
                {
                    app.Type("key " + key);
                }
                UntilPasteboard(app, "Vraiment?");
                Assert.DoesNotContain("OnShowRequired", app.Log);
                // This cmd+c directly follows the previous one, so the program checks the
                // pasteboard text and marks its question mark.
                app.Type("key cmd+c");
                UntilChecked(app, "Vraiment?", "?");
            }
        }

        [Fact]
        public void HidingMinimizingOrClosingResetsTheEditorAndReopenShowsTheWindow()
        {
            using (var app = new RunningApp())
            {
                // Each command runs after putting text in the editor and switching to Statistics,
                // and each must leave an empty editor with the Editor view shown.
                foreach (string command in new[] { "hide", "minimize", "close" })
                {
                    app.SetText("Un texte");
                    app.Js("changeView('Statistics')");
                    app.Type(command);
                    app.UntilJs("getText() == '' && !document.getElementById('view-Editor').hidden");
                }
                // After close, the main window must be invisible, and reopen must make it visible
                // again.
                Assert.False(NSApplication.SharedApplication.MainWindow.IsVisible);
                app.Type("reopen");
                RunningApp.Until(() => NSApplication.SharedApplication.MainWindow.IsVisible);
            }
        }
    }
}
