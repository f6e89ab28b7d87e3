/*
 * End-to-end tests that drive an app session against a shared server fixture. Each test logs in,
 * moves around by tapping labelled buttons or numbered targets read from the screen text, and
 * waits for expected text. Some tests then check the server store or the session's local database.
 * Until polls a condition and fails with a message if it times out. Target turns a screen label
 * into the number used by the "tap" and "type" commands.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SkiaSharp;
using Xunit;

namespace Velvobex.Tests.Jobs
{
    /// <summary>
    /// xUnit does not run tests in the same collection in parallel. This matters here because the
    /// map test sets a process-wide environment variable.
    /// </summary>
    [Collection("Jobs")]
    public class FormJobs
    {
        private readonly ServerFixture _server;

        public FormJobs(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// The condition is checked first, so a condition that is already true returns at once
        /// without sleeping. After each false check the 60-second deadline is asserted, so a
        /// timeout fails the test with `what` as its message.
        /// </summary>
        private static void Until(Func<bool> condition, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, what);
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Reads the number from the first regex group; for example, "Site name | 3." with the
        /// site-name pattern gives 3. If nothing matches, the group value is empty and int.Parse
        /// throws.
        /// </summary>
        private static int Target(string screen, string pattern) => int.Parse(Regex.Match(screen, pattern).Groups[1].Value);

        [Fact]
        public void Home_ServerDefinedForm_MenuOpensTheOtherForms()
        {
            using (var app = new AppSession(_server))
            {
                app.LogIn();
                app.WaitFor("Welcome to Demo Field Services", 120);
                // A form that is gone since the menu was shown fails alone: the next entries still open.
                using (var c = app.OpenDatabase())
                    c.Execute("DELETE FROM [velvobex_ResourceRaw] WHERE [Path] = 'DeviceTools.X'");
                app.Tap("(Device)");
                // Each pass taps one menu entry, waits for its page, then goes back and waits for
                // the welcome text, so the next tap starts from the home form.
                foreach (var (button, page) in new[] { ("(Jobs)", "== ListDialogPage"), ("(Site map)", "== MapDialogPage"), ("(Site survey)", "SiteSurvey") })
                {
                    app.Tap(button);
                    app.WaitFor(page);
                    app.Send("back");
                    app.WaitFor("Welcome to Demo Field Services");
                }
            }
        }

        [Fact]
        public void List_SearchNarrowsTheSyncedRows_ARowOpensItsDetail()
        {
            using (var app = new AppSession(_server))
            {
                app.LogIn();
                app.Tap("(Jobs)");
                app.WaitFor("Fire alarm test");
                app.Type("Search", "boiler");
                // Waits until the match is shown and the non-matching row has gone. On timeout,
                // the session output becomes the failure message.
                Until(() => app.Screen.Contains("Replace boiler valve") && !app.Screen.Contains("Fire alarm test"), app.Output);
                app.Pick("Replace boiler valve");
                Assert.Contains("North Depot", app.WaitFor("== DetailDialogPage"));
            }
        }

        [Fact]
        public void Detail_EditAndSave_TheServerHoldsTheChange()
        {
            using (var app = new AppSession(_server))
            {
                app.LogIn();
                app.Tap("(Jobs)");
                app.Pick("Fire alarm test");
                app.WaitFor("== DetailDialogPage");
                app.Type("Notes", "Alarm tested");
                app.Tap("(Save)");
                var store = _server.Get<Velvobex.Server.Store>();
                // The null-conditional operators turn a missing row or a null Notes value into a
                // failed check that keeps polling, rather than an exception.
                Until(() => store.FindOne("Job", "Id", Guid.Parse("55555555-0000-0000-0000-000000000002"))?.Values["Notes"]?.ToString() == "Alarm tested", app.Output);
            }
        }

        [Fact]
        public void Map_PinsFromTheScriptAroundTheCurrentLocation()
        {
            // This is set before the session starts. It is cleared in the finally block so other
            // tests in the process don't inherit it.
            Environment.SetEnvironmentVariable("VELVOBEX_LOCATION", "53.4,-3.0");
            try
            {
                using (var app = new AppSession(_server))
                {
                    app.LogIn();
                    app.Tap("(Site map)");
                    // The screen must be centred on the given location, and it must list Harbour
                    // Yard but not North Depot.
                    var screen = app.WaitFor("pin: Harbour Yard");
                    Assert.Contains("map: 53.4,-3", screen);
                    Assert.DoesNotContain("North Depot", screen);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("VELVOBEX_LOCATION", null);
            }
        }

        [Fact]
        public void Survey_AnswerTextChoiceAndPicture_TheScoreShowsQuestions_CompleteSendsTheAnswersToTheServer()
        {
            using (var app = new AppSession(_server))
            {
                // A 40×30 PNG is written into the session's home folder. Its width of 40 is what
                // identifies the uploaded picture on the server later.
                var picture = Path.Combine(app.Home, "site.png");
                using (var bitmap = new SKBitmap(40, 30))
                using (var file = File.Create(picture))
                {
                    bitmap.Erase(SKColors.Orange);
                    bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
                }

                app.LogIn();
                app.Tap("(Site survey)");
                var screen = app.WaitFor("Take Photo");
                // Every target here is read from the screen captured when the survey opened, so
                // these numbers assume the typed answers don't renumber the controls.
                app.Send($"type {Target(screen, @"Site name \| (\d+)\.")} Riverside");
                app.Send($"tap {Target(screen, @"(\d+)\. <Yes>")}");
                // 5 points show Fenced (a true answer, 1 point), whose 6 still hide Bonus (from 7).
                app.Send($"type {Target(screen, @"Points \| (\d+)\.")} 5");
                app.WaitFor("Fenced");
                using (var c = app.OpenDatabase())
                    Until(() => c.ExecuteScalar<double>("SELECT [ScoringValue] FROM [SurveyHeaderRaw] WHERE [SurveyNumber] = 'SI-0001'") == 6, "the survey's score");
                // This pattern picks the numbered item that shows an empty "()" on the same row as
                // Take Photo.
                app.Send($"tap {Target(screen, @"(\d+)\. \(\) \|[^|]*\| Take Photo")}");
                app.Type("Image file", picture);
                app.Tap("(Use)");
                app.WaitFor("Delete");
                app.Tap("(Complete)");
                app.WaitFor("Complete Audit");
                // Cancelling the confirmation must leave the survey open, so Complete can be
                // tapped again and confirmed with OK.
                app.Tap("(Cancel)");
                app.Tap("(Complete)");
                app.WaitFor("Complete Audit");
                app.Tap("(OK)");
                app.WaitFor("Welcome to Demo Field Services");
                var header = Guid.Parse("77777777-0000-0000-0000-000000000001");
                var store = _server.Get<Velvobex.Server.Store>();
                Until(() =>
                {
                    // The static Equals compares the boxed Guid by value.
                    var rows = store.Find("SurveyAnswer", r => Equals(r.Values["SurveyHeaderId"], header)).ToList();
                    var answers = rows.Select(r => r.Values["Value"]?.ToString()).ToList();
                    // This requires all three answers: the typed text, the choice stored as "Yes",
                    // and a binary value that decodes as an image 40 pixels wide. If decoding
                    // returns null, the ?. operator makes that check false.
                    return answers.Contains("Riverside") && answers.Contains("Yes") && rows.Any(r => r.Values["BinaryValue"] is byte[] b && SKBitmap.Decode(b)?.Width == 40);
                }, app.Output);
            }
        }

        [Fact]
        public void Links_BrowserAndJsonPages_DocumentUrlAndPhoneOpenFromTheForm()
        {
            using (var app = new AppSession(_server))
            {
                app.LogIn();
                app.Tap("(Links)");
                app.Tap("(Browser)");
                // The browser page must show the fixture's own URL with the JSON path appended.
                app.WaitFor("web: " + _server.Url + "/json/sites");
                app.Send("back");
                app.Tap("(Sites as JSON)");
                Assert.Contains("7 River Walk", app.WaitFor("Harbour Yard"));
                app.Send("back");
                // The button targets in the loop below are read from this one screen of the links
                // form.
                var screen = app.WaitFor("(Call the office)");
                foreach (var (button, shown) in new[] { ("Safety manual", "** open document SafetyManual.txt"), ("Help site", "** open http://fieldapp.example/help"), ("Call the office", "** calling Office: 01234 567890") })
                {
                    app.Send($"tap {Target(screen, $@"(\d+)\. \({button}\)")}");
                    app.WaitFor(shown);
                }
            }
        }
    }
}
