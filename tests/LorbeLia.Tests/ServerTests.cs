/*
 * Runs a local stub server and calls the account, grammar-checker and statistics code directly
 * against it. ServerFixture writes a temporary file of test accounts, starts the stub server on a
 * free loopback port and points the server environment variable at it, so every class using the
 * fixture shares that server. Tests sign in through AccountHandler, which saves or deletes the
 * stored login, and hand the handler to the checker, so each check carries that account's limits.
 * Answers are read back by parsing the raw JSON response.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Foundation;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using LorbeLia.Account;
using LorbeLia.Entities;
using LorbeLia.GrammarChecker;
using LorbeLia.Server;
using LorbeLia.ViewControllers;

namespace LorbeLia.Tests
{
    public class ServerFixture : IDisposable
    {
        readonly StubServer server;

        public ServerFixture()
        {
            // The test's own accounts: the only place where a paid plan may be.
            string file = Path.GetTempFileName();
            // Each line holds five |-separated fields; these four accounts are the ones the tests
            // sign in with, and the login theory expects a different status from each.
            File.WriteAllLines(file, new[] { "paid@x.fr|paid|Paid|P1A|2999-12-31", "free@x.fr|free|Free|NOT_AVAILABLE|",
                "old@x.fr|old|Old|P1M|2001-01-31", "trial@x.fr|trial|Trial|TRIAL_EXPIRED|2024-01-15" });
            int port = ServerTests.FreePort();
            server = new StubServer("127.0.0.1", port, file);
            // Set in the process environment, so both the program and the code called directly in
            // any test reach the stub server.
            Environment.SetEnvironmentVariable("BRIMEVO_SERVER", "http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener stops at once, so nothing
            // listens there afterwards, and tests use that port as a missing server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static async Task<AccountHandler> LogIn(string aEmail, string aPassword)
        {
            // Deleting the saved login first keeps one test's sign-in from carrying into the next;
            // a null email returns a handler that never logged in.
            LoginInfo.Delete();
            var handler = new AccountHandler();
            Assert.True(aEmail == null || await handler.Login(aEmail, aPassword));
            return handler;
        }

        static async Task Until(Func<bool> aCondition)
        {
            // Waits up to 600 times for 50 ms each, about 30 seconds, then asserts once more.
            for (int i = 0; i < 600 && !aCondition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(aCondition());
        }

        [Theory]
        [InlineData("paid@x.fr", "paid", IdentityStatus.True, true)]
        [InlineData("free@x.fr", "free", IdentityStatus.InscriptionSimple, true)]
        [InlineData("old@x.fr", "old", IdentityStatus.TimeExpired, true)]
        [InlineData("paid@x.fr", "wrong", IdentityStatus.InvalidPassword, false)]
        [InlineData("nobody@x.fr", "paid", IdentityStatus.NotExistingId, false)]
        public async Task LoginGivesTheAccountsStatusAndIsSavedUntilDisconnect(string aEmail, string aPassword, IdentityStatus aStatus, bool aIsLoggined)
        {
            // Only the paid account's status counts as premium. The free and expired accounts
            // still log in, and a failed login saves nothing under that email.
            var handler = await LogIn(aEmail, aPassword);
            Assert.Equal(aStatus, handler.CurrentAccount.Status);
            Assert.Equal(aIsLoggined, handler.IsLoggined);
            Assert.Equal(aStatus == IdentityStatus.True, handler.IsPremium);
            Assert.Equal(aIsLoggined, LoginInfo.Load().Username == aEmail);
            // Disconnect must remove the saved login and clear both flags.
            handler.Disconnect();
            Assert.Null(LoginInfo.Load());
            Assert.False(handler.IsLoggined || handler.IsPremium);
        }

        static async Task WithHost(string aHost, Func<Task> aTest)
        {
            // The previous value comes back in finally, even when the test throws.
            string saved = Environment.GetEnvironmentVariable("BRIMEVO_SERVER");
            Environment.SetEnvironmentVariable("BRIMEVO_SERVER", aHost);
            try
            {
                await aTest();
            }
            finally
            {
                Environment.SetEnvironmentVariable("BRIMEVO_SERVER", saved);
            }
        }

        [Fact]
        public async Task SettingsSentComeBackAtTheNextLogin()
        {
            LoginInfo.Save("free@x.fr", "free");
            // A saved login gives the default settings and signs in by itself.
            var handler = new AccountHandler();
            await Until(() => handler.IsLoggined);
            // The settings go to the server, and the next Login must raise NewAccountSettingsEvent
            // carrying them.
            await handler.UpdateAccountSettings(eEnglishType.AmericanEnglish, true, false);
            AccountSettingsEventArgs args = null;
            handler.NewAccountSettingsEvent += (s, e) => args = e;
            Assert.True(await handler.Login("free@x.fr", "free"));
            Assert.Equal(eEnglishType.AmericanEnglish, args.EnglishType);
            Assert.True(args.IsSpellingReform);
            Assert.False(args.IsUnknownProperNouns);
            handler.Disconnect();
            // A first sign-in, with nothing saved, sends its settings too.
            handler = await LogIn("paid@x.fr", "paid");
            await handler.UpdateAccountSettings(eEnglishType.BritishEnglish, false, true);
            handler.NewAccountSettingsEvent += (s, e) => args = e;
            Assert.True(await handler.Login("paid@x.fr", "paid"));
            Assert.Equal((eEnglishType.BritishEnglish, true), (args.EnglishType, args.IsUnknownProperNouns));
            handler.Disconnect();
        }

        [Fact]
        public async Task MissingServerGivesConnectionErrors()
        {
            await WithHost("http://127.0.0.1:" + FreePort(), async () =>
            {
                var handler = await LogIn(null, null);
                var checker = new BrimevoGrammarChecker(handler);
                int accountErrors = 0, checkerErrors = 0;
                handler.ConnectionErrorEvent += (s, e) => accountErrors++;
                checker.ConnectionErrorEvent += (s, e) => checkerErrors++;
                // A failed login raises one connection error on the handler and one on the checker
                // built from it; a check then adds a second checker error.
                Assert.False(await handler.Login("paid@x.fr", "paid"));
                Assert.Equal((1, 1), (accountErrors, checkerErrors));
                Assert.False((await checker.CheckAsync("Un texte.", false)).IsSuccessed);
                Assert.Equal(2, checkerErrors);
            });
        }

        static string Found(CheckerResponse aResponse)
        {
            // Each solution becomes Start=first suggestion, joined by semicolons; with no
            // solutions the result is empty.
            return string.Join(";", JObject.Parse(aResponse.RawResponse)["Solutions"].Select(s => s["Start"] + "=" + s["Suggestions"][0]));
        }

        /// <summary>
        /// In French, Le le at 0 becomes Le, the double space at 10 becomes one space, and the
        /// colon at 16 gets a space before it. In English the double space sits at 11 and the space
        /// at 19 before the colon is dropped.
        /// </summary>
        [Theory]
        [InlineData("fr", "Le le chat  dort: oui ; non", "0=Le;10= ;16= :")]
        [InlineData("en", "The the cat  sleeps : yes; no", "0=The;11= ;19=:")]
        public async Task CheckFindsTheThreeRules(string aLanguage, string aText, string aExpected)
        {
            var checker = new BrimevoGrammarChecker(await LogIn(null, null)) { Language = aLanguage };
            Assert.Equal(aExpected, Found(await checker.CheckAsync(aText, false)));
        }

        [Fact]
        public async Task AddedWordIsNoLongerReported()
        {
            var handler = await LogIn("paid@x.fr", "paid");
            var checker = new BrimevoGrammarChecker(handler);
            // The repeated word is reported at 0 regardless of case; once bora is in the account's
            // dictionary, the same text gives nothing.
            Assert.Equal("0=Bora", Found(await checker.CheckAsync("Bora bora", false)));
            await checker.AddWordToDictionary("bora");
            Assert.Equal("", Found(await checker.CheckAsync("Bora bora", false)));
            handler.Disconnect();
        }

        /// <summary>
        /// Without an account 2000 characters pass with no limit, while 2001 returns a limit of
        /// 2000 and no solutions, the same as for the free account. The paid account checks 5000
        /// freely, and only the trial answer is flagged.
        /// </summary>
        [Theory]
        [InlineData(null, null, 2000, 0, false)]
        [InlineData(null, null, 2001, 2000, false)]
        [InlineData("free@x.fr", "free", 2001, 2000, false)]
        [InlineData("paid@x.fr", "paid", 5000, 0, false)]
        [InlineData("trial@x.fr", "trial", 100, 0, true)]
        public async Task FreeUseIsLimitedAndTrialIsAnswered(string aEmail, string aPassword, int aLength, int aLimit, bool aIsTrial)
        {
            var handler = await LogIn(aEmail, aPassword);
            var response = await new BrimevoGrammarChecker(handler).CheckAsync(new string('a', aLength), false);
            Assert.Equal(aLimit, response.LimiteNbChar);
            Assert.Equal(aIsTrial, response.IsTrial);
            Assert.Equal(aLimit == 0, JObject.Parse(response.RawResponse).ContainsKey("Solutions"));
            handler.Disconnect();
        }

        [Fact]
        public async Task StatisticsAreCountedFromTheText()
        {
            var page = new PageDouble();
            // The page double answers getText with the text and every other call with an empty
            // dictionary. Statistics are finished once hidePleaseWait is called, and
            // updateStatistics carries the sections as JSON.
            page.Answer = name => name == "getText" ? new NSString("Le chat dort. Le chat mange une souris grise ce soir.\nEst-ce que le chat dort bien ce soir ?")
                : new NSDictionary();
            new StatisticViewController(page, new BrimevoGrammarChecker(await LogIn(null, null))).Load();
            await Until(() => page.Calls.Any(c => c.Name == "hidePleaseWait"));
            var sections = JArray.Parse(page.ArgOf("updateStatistics"));
            // Joins one field of every item in section i, Value1 unless another key is given.
            string Values(int i, string key = "Value1") => string.Join(",", sections[i]["Items"].Select(item => (string)item[key]));
            Assert.Equal(6, sections.Count);
            Assert.StartsWith("19,3,2,92,73,6.33,1.26,", Values(0));
            Assert.EndsWith(" 4s, 7s", Values(0));
            Assert.Equal("0,1,1", Values(1));
            // Sections 2 to 4 list, by title, the single words, word pairs and word triple that
            // each occur at least twice in the text.
            Assert.Equal("le,chat,dort,ce,soir|le chat,chat dort,ce soir|le chat dort", Values(2, "Title") + "|" + Values(3, "Title") + "|" + Values(4, "Title"));
            Assert.Equal("14,5,0,0", Values(5, "Value2"));
        }

        internal static string Docx(params string[] aParagraphs)
        {
            // Only word/document.xml is written, with each paragraph put unescaped into its own
            // w:p, so markup in a paragraph stays markup in the XML.
            string path = Path.ChangeExtension(Path.GetTempFileName(), ".docx");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            {
                writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + string.Concat(aParagraphs.Select(p => "<w:p><w:r><w:t>" + p + "</w:t></w:r></w:p>")) + "</w:body></w:document>");
            }
            return path;
        }

        [Fact]
        public async Task FilesAreImportedWithinTheFreeLimit()
        {
            var checker = new BrimevoGrammarChecker(await LogIn(null, null));
            var docx = await checker.GetDataFromFile(new FileToLoadInfo(Docx("Un &amp; deux.", "Trois.")));
            Assert.True(docx.IsSuccessed);
            // Paragraphs come back joined by <br>, and the ampersand that the XML entity stands
            // for comes back HTML-escaped.
            Assert.Equal("Un &amp; deux.<br>Trois.", docx.Text);

            var builder = new PdfDocumentBuilder();
            // A one-page A4 PDF holding Hello PDF in Helvetica must import as exactly that text.
            builder.AddPage(PageSize.A4).AddText("Hello PDF", 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
            string pdf = Path.ChangeExtension(Path.GetTempFileName(), ".pdf");
            File.WriteAllBytes(pdf, builder.Build());
            Assert.Equal("Hello PDF", (await checker.GetDataFromFile(new FileToLoadInfo(pdf))).Text);

            // Two 1500-character paragraphs make 3000 characters, over the 2000 allowed without an
            // account, so the import fails with the char-limit flag set.
            var tooLong = await checker.GetDataFromFile(new FileToLoadInfo(Docx(new string('a', 1500), new string('b', 1500))));
            Assert.False(tooLong.IsSuccessed);
            Assert.True(tooLong.IsCharLimit);
        }
    }
}
