/*
 * Exercises the program end to end through its page. Each test starts a RunningApp, sets editor
 * text or form fields with JavaScript, clicks elements by id, and polls the page, the log, the
 * saved settings or the login file for the result. Checks are told apart by counting
 * removeSelection() entries in the log, so a wait can tell a new check from an earlier one. The
 * fixture's stub server supplies the accounts and the check answers. A few tests change the server
 * variable or the saved settings around a start.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using LorbeLia.Entities;

namespace LorbeLia.Tests
{
    /// <summary>
    /// The jobs of the program as a user runs them: each test acts on the page and reads it back.
    /// </summary>
    public class AppTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// A JavaScript condition that is true while the view whose name fills {0} is shown; View
        /// substitutes the name.
        /// </summary>
        const string Shown = "!document.getElementById('view-{0}').hidden";

        static string View(string aName)
        {
            return string.Format(Shown, aName);
        }

        [Fact]
        public void FirstStartWritesTheConfigAndALaterStartAppliesIt()
        {
            using (var app = new RunningApp())
            {
                // On a first start the program writes its settings file, and the page shows the
                // defaults: French, with solutions turned on.
                RunningApp.Until(() => File.Exists(AppConstants.SettingsPath));
                Assert.Equal("fr", app.Js("document.getElementById('language').value"));
                Assert.Equal("1", app.Js("document.getElementById('set-isShowSolutions').checked"));
            }
            // These settings are saved by the callback before the second start, which must come up
            // in English; British English shows as vocabulary 0.
            var settings = new AppSettings { Language = eLanguage.English, InterfaceLanguage = eLanguage.English, EnglishType = eEnglishType.BritishEnglish };
            using (var app = new RunningApp(() => settings.Save()))
            {
                app.UntilJs("document.documentElement.lang == 'en'");
                Assert.Equal("en", app.Js("document.getElementById('language').value"));
                Assert.Equal("0", app.Js("document.getElementById('set-vocabulary').value"));
            }
        }

        [Fact]
        public void VerifyMarksTheServersSolutions()
        {
            using (var app = new RunningApp())
            {
                // Verify marks the repeated word, the double space and the exclamation mark.
                // Clicking the first mark and then its first suggestion turns the doubled le into
                // a single one.
                Assert.Equal(new[] { "le le", "  ", "!" }, app.Check("Voici le le chat  noir!"));
                app.Js("document.querySelector('#editor mark').click()");
                app.UntilJs("!document.getElementById('solutions').hidden");
                app.Js("document.querySelector('#solutions .suggestion').click()");
                Assert.Equal("Voici le chat  noir!", app.Js("getText()"));
            }
        }

        [Fact]
        public void ALongTextGetsTheCharLimitMessage()
        {
            using (var app = new RunningApp())
            {
                CheckALongText(app);
            }
        }

        [Fact]
        public void AServerThatIsNotThereShowsTheConnectionProblem()
        {
            // The old value is restored in finally, so later tests in the class reach the
            // fixture's server again.
            string server = Environment.GetEnvironmentVariable("BRIMEVO_SERVER");
            using (var app = new RunningApp())
            {
                // The variable changes after the program has started and now names a port where
                // nothing listens; the next verify must end on the connection-problem view.
                Environment.SetEnvironmentVariable("BRIMEVO_SERVER", "http://127.0.0.1:" + ServerTests.FreePort());
                try
                {
                    app.SetText("Bonjour");
                    app.Click("verify");
                    app.UntilJs(View("ConnectionProblem"));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("BRIMEVO_SERVER", server);
                }
            }
        }

        [Fact]
        public void ChangingTheLanguageChecksAgainWithItsRules()
        {
            using (var app = new RunningApp())
            {
                // French rules mark the question mark. The change event starts a new check, seen
                // as one more removeSelection() in the log, and English rules then mark nothing.
                Assert.Equal(new[] { "?" }, app.Check("Vraiment?"));
                int checks = app.Count("removeSelection()");
                app.Js("const l = document.getElementById('language'); l.value = 'en'; l.dispatchEvent(new Event('change'))");
                RunningApp.Until(() => app.Count("removeSelection()") > checks);
                Assert.Empty(app.Marks());
            }
        }

        [Fact]
        public void AnAddedWordIsNoLongerMarked()
        {
            using (var app = new RunningApp())
            {
                Assert.Equal(new[] { "très très" }, app.Check("Il est très très grand."));
                // Clicking the mark selects the repeated words for add-to-dictionary; each poll
                // below runs a whole new check until nothing is marked.
                app.Js("document.querySelector('#editor mark').click()");
                app.Click("add-to-dictionary");
                RunningApp.Until(() => app.Check("Il est très très grand.").Length == 0);
            }
        }

        [Fact]
        public void SettingsChangedOnThePageAreSavedOnLeaving()
        {
            using (var app = new RunningApp())
            {
                OpenSettings(app);
                // The fields are set directly, and clicking back to Editor saves them. Vocabulary
                // 1 loads as American English, whose rules mark the space before the question
                // mark.
                app.Js("document.getElementById('set-correctionLanguage').value = 'en'; document.getElementById('set-vocabulary').value = '1'");
                app.Click("nav-Editor");
                app.UntilJs("document.getElementById('language').value == 'en'");
                var saved = new AppSettings();
                saved.Load();
                Assert.Equal(eLanguage.English, saved.Language);
                Assert.Equal(eEnglishType.AmericanEnglish, saved.EnglishType);
                Assert.Equal(new[] { " ?" }, app.Check("Really ?"));
            }
        }

        [Fact]
        public void LoginShowsTheAccountAndLogoutAsksFirst()
        {
            using (var app = new RunningApp())
            {
                app.Click("nav-AccountInfo");
                app.UntilJs(View("AccountLogin"));
                // A wrong password shows the invalid-identification message, which has to be
                // dismissed before the next attempt.
                LogIn(app, "paid@x.fr", "wrong");
                app.UntilMessage("account", "rs_IdentificationInvalid");
                app.Click("message-ok");

                LogIn(app, "paid@x.fr", "paid");
                app.UntilJs(View("AccountData"));
                Assert.Equal("Paid paid@x.fr", app.Js("document.getElementById('account-login').textContent + ' ' + document.getElementById('account-email').textContent"));
                Assert.Equal("1", app.Js("document.getElementById('account-text').textContent.startsWith(getResources('account').rs_Active)"));
                // A successful login leaves the login file, and confirming logout removes it.
                Assert.True(File.Exists(AppConstants.LoginPath));

                app.Click("logout-button");
                app.UntilJs("!document.getElementById('message-box').hidden");
                app.Click("message-ok");
                app.UntilJs(View("AccountLogin"));
                Assert.False(File.Exists(AppConstants.LoginPath));

                // The OK of a later plain message keeps the next sign-in.
                LogIn(app, "free@x.fr", "free");
                app.UntilJs(View("AccountData"));
                app.Click("nav-Editor");
                CheckALongText(app);
                app.Click("message-ok");
                app.Check("Bonjour");
                Assert.True(File.Exists(AppConstants.LoginPath));
                app.Click("nav-AccountInfo");
                app.UntilJs(View("AccountData"));
            }
        }

        [Fact]
        public void ATrialAnswerShowsTheNotificationWhosePremiumLinkOpensTheOffer()
        {
            using (var app = new RunningApp())
            {
                app.Click("nav-AccountInfo");
                app.UntilJs(View("AccountLogin"));
                LogIn(app, "trial@x.fr", "trial");
                app.UntilJs(View("AccountData"));
                app.Click("nav-Editor");
                app.SetText("Bonjour");
                // The trial account's answer shows the notification; links are seen opening as
                // Open URL lines on the console output.
                app.Click("verify");
                app.UntilJs("!document.getElementById('trial-notification').hidden");
                app.Click("premium-link");
                RunningApp.Until(() => app.Output.Contains("Open URL: https://fr.grammar-checker.example/?key=VersionPremium"));
                // A link of the product's site with no query string opens as it is.
                app.Js("document.getElementById('editor').innerHTML = '<a id=\"site\" href=\"https://www.brimevo.example/\">site</a>'");
                app.Click("site");
                RunningApp.Until(() => app.Output.Contains("Open URL: https://www.brimevo.example/"));
            }
        }

        /// <summary>
        /// Opens Settings and waits until the page shows the settings that the program sends.
        /// </summary>
        static void OpenSettings(RunningApp aApp)
        {
            // Clearing the field first keeps the wait from passing on a value left from before;
            // only the value the program fills in ends it.
            aApp.Js("document.getElementById('set-correctionLanguage').value = ''");
            aApp.Click("nav-Settings");
            aApp.UntilJs("document.getElementById('set-correctionLanguage').value != ''");
        }

        // Checks a text over the free limit and waits for the char-limit message.
        static void CheckALongText(RunningApp aApp)
        {
            // A 21-character sentence repeated 120 times gives 2520 characters, above the 2000
            // that ServerTests shows as the free limit.
            aApp.SetText(string.Concat(Enumerable.Repeat("Un texte assez long. ", 120)));
            aApp.Click("verify");
            aApp.UntilMessage("account", "rs_CharsLimitMessage");
        }

        static void LogIn(RunningApp aApp, string aEmail, string aPassword)
        {
            // Fills both login fields and submits; the caller waits for the resulting view or
            // message.
            aApp.Js("document.getElementById('login-email').value = '" + aEmail + "'; document.getElementById('login-password').value = '" + aPassword + "'");
            aApp.Click("login-button");
        }

        [Fact]
        public void StatisticsOfTheTextAreShown()
        {
            using (var app = new RunningApp())
            {
                app.SetText("Le chat dort. Le chat mange?\nUne phrase.");
                app.Click("nav-Statistics");
                // Waits until the sections are drawn. It then reads the first three first-column
                // values, the section count and how many sections are bordered with limited
                // height.
                app.UntilJs("document.querySelectorAll('#statistics .stat-section').length > 0");
                Assert.Equal("[\"8\",\"3\",\"2\"]", app.Js("JSON.stringify([...document.querySelectorAll('#statistics .stat-value1')].slice(0, 3).map(v => v.textContent))"));
                Assert.Equal("5", app.Js("document.querySelectorAll('#statistics .stat-section').length"));
                Assert.Equal("3", app.Js("document.querySelectorAll('#statistics .stat-section.bordered.limit-height').length"));
            }
        }

        [Fact]
        public void QuittingWithUnsavedSettingsSavesThem()
        {
            using (var app = new RunningApp())
            {
                OpenSettings(app);
                // The checkbox changes while Settings is still open; quit alone must save it, and
                // the file is read only after the program's thread has ended.
                app.Js("document.getElementById('set-isSpellingReform').checked = true");
                app.Type("quit");
                RunningApp.Until(() => !app.IsRunning);
                var saved = new AppSettings();
                saved.Load();
                Assert.True(saved.IsSpellingRefrom);
            }
        }
    }
}
