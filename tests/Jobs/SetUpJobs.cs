/*
 * Drives the client app end to end through AppSession against the shared server from
 * ServerFixture, covering provisioning, the site list, a failed initial sync, and the log-in,
 * sign-up, registration and password flows. Each test steers one session by typing into labeled
 * fields, tapping labeled buttons and waiting for text in the app's output, and disposes the
 * session when it ends. Two tests start their own server with Program.Start on port 0 so they can
 * stop it partway through without touching the shared one. Tests that change shared server state,
 * such as the OIDC flag or a user's password, put it back in a finally block. Some assertions
 * compare row counts in the app's local SQLite file with the server Store's tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using SQLite;
using Velvobex.Server;
using Xunit;

namespace Velvobex.Tests.Jobs
{
    /// <summary>
    /// xUnit runs tests of the same collection one after another, which keeps the tests that change
    /// shared server state from overlapping.
    /// </summary>
    [Collection("Jobs")]
    public class SetUpJobs
    {
        /// <summary>
        /// The app shows this text once log-in and sync have finished, so most tests wait for it to
        /// know the home page is up.
        /// </summary>
        private const string Welcome = "Welcome to Demo Field Services";
        private readonly ServerFixture _server;
        /// <summary>
        /// The shared server's port, used to build provision references that point the app at
        /// 127.0.0.1.
        /// </summary>
        private readonly int _port;

        public SetUpJobs(ServerFixture server)
        {
            _server = server;
            _port = new Uri(server.Url).Port;
        }

        /// <summary>
        /// Opens the app's local database file directly and counts a table's rows; the table name
        /// is joined into the SQL text, so it must be a plain table name.
        /// </summary>
        private static long Count(AppSession app, string table)
        {
            using (var db = new SQLiteConnection(app.Database))
                return db.ExecuteScalar<long>("SELECT COUNT(*) FROM " + table);
        }

        /// <summary>
        /// Settings hook for AppSession: an empty ProvisionReference together with a fixed
        /// CustomerId starts the app unprovisioned, so the tests using it expect log-in or sign-up
        /// to provision the device.
        /// </summary>
        private static void Unprovisioned(dynamic settings)
        {
            settings["ProvisionReference"] = "";
            settings["CustomerId"] = "11111111-0000-0000-0000-000000000001";
        }

        [Fact]
        public void Start_WithoutReference_AsksForOne_RefusesAnUnknownOne_ProvisionsATypedOne()
        {
            // An empty ProvisionReference makes the app prompt for one on start instead of
            // provisioning from settings.
            using (var app = new AppSession(_server, c => c["ProvisionReference"] = ""))
            {
                // The reference has three semicolon-separated parts: a name, the server's host and
                // port, and a trailing 0; this name is unknown to the server, so provisioning
                // fails.
                app.Type("Provision Reference", $"nope-0001;127.0.0.1:{_port};0");
                app.Tap("(PROVISION)");
                app.WaitFor("Could not provision, remote server returned error.");
                // Declining keeps the app on the reference prompt, where the known reference is
                // typed next.
                app.Tap("(NO)");
                app.Type("Provision Reference", $"demo-0001;127.0.0.1:{_port};0");
                app.Tap("(PROVISION)");
                // Provisioning includes the first sync, hence the longer timeout before the
                // sign-in screen appears.
                app.WaitFor("(SIGN IN)", 120);
            }
        }

        [Fact]
        public void ProvisionFromSettings_SyncsSystemThenCustomer_LogInGivesMessagesThenHome()
        {
            using (var app = new AppSession(_server))
            {
                // Reaching the sign-in screen means the system sync has finished, so the local
                // user table must already hold as many rows as the server's.
                app.WaitFor("(SIGN IN)", 120);
                Assert.Equal(_server.Get<Velvobex.Server.Store>().Get("velvobex_User").Rows.Count, Count(app, "velvobex_User"));
                app.Type("user name", "demo");
                // With only a user name typed, the sign-in button stays disabled until a password
                // is entered.
                app.WaitFor("(SIGN IN) disabled");
                app.Type("password", "wrong-one");
                app.Tap("(SIGN IN)");
                app.WaitFor("Login failed due to an incorrect username or password.");
                app.Tap("(Ok)");
                // After the failed attempt the default credentials succeed, and the customer sync
                // that follows must bring the local Job table to the server's row count.
                app.LogIn();
                app.WaitFor(Welcome, 120);
                Assert.Equal(_server.Get<Velvobex.Server.Store>().Get("Job").Rows.Count, Count(app, "Job"));
            }
        }

        [Fact]
        public void Sites_TheChosenSiteIsProvisioned_AfterARestartRefreshListsThemAgainOrSaysTheServerIsDown_DeleteCurrentAsksFirst()
        {
            // A separate server on port 0 gets a free port from the OS, and both ServerUrl and the
            // provision reference (built from its host:port authority) point at it.
            var sites = Velvobex.Server.Program.Start("http://127.0.0.1:0");
            var url = sites.Urls.First();
            using (var app = new AppSession(_server, c => { c["ServerUrl"] = url; c["ProvisionReference"] = $"demo-sites;{new Uri(url).Authority};0"; }))
            {
                // The app keeps its .cfg files here under the session's home folder.
                var folder = Path.Combine(app.Home, "Documents", "Velvobex");
                app.WaitFor("South Yard", 120);
                app.Pick("South Yard");
                app.WaitFor("(SIGN IN)", 120);
                // LastSite.cfg records the picked site; its text starts with the site's reference
                // followed by %.
                Assert.StartsWith("demo-south%", File.ReadAllText(Path.Combine(folder, "LastSite.cfg")));
                // Replaces the site list with a single entry in the app's ~-separated form, so
                // after the restart the list comes from this file.
                File.WriteAllText(Path.Combine(folder, "Sites.cfg"), "demo-north~North~N~North Depot");
                app.Restart();
                app.WaitFor("North Depot", 120);
                // Tapping this icon button asks the server for the sites again, which brings South
                // Yard back.
                app.Tap("(\ue600)");
                app.WaitFor("South Yard");
                // With the sites server stopped, the same tap has to fail with a server error.
                sites.StopAsync().Wait();
                app.Tap("(\ue600)");
                app.WaitFor("Error contacting server");
                app.Tap("(OK)");
                // After dismissing the error the earlier list is still shown and no busy text is
                // left in the output WaitFor returns.
                Assert.DoesNotContain("working ...", app.WaitFor("South Yard"));
                app.Tap("(\ue93c)");
                app.Tap("(Delete Current)");
                // Declining the first Delete Current must leave the local database in place, as
                // checked before the second attempt.
                app.Tap("(NO)");
                app.Tap("(\ue93c)");
                app.Tap("(Delete Current)");
                Assert.True(File.Exists(app.Database));
                app.Tap("(YES)");
                // Confirming deletes the current site's local database file, and the message names
                // the site's reference.
                Assert.Contains("demo-south%", app.WaitFor("local database deleted"));
                Assert.False(File.Exists(app.Database));
            }
        }

        [Fact]
        public void InitialSync_ServerDown_AsksToRetry_NoEndsTheProgram()
        {
            // The app is provisioned from this short-lived server, which is stopped after the
            // sign-in screen appears so the sync after log-in cannot reach it.
            var down = Velvobex.Server.Program.Start("http://127.0.0.1:0");
            using (var app = new AppSession(_server, c => c["ProvisionReference"] = $"demo-0001;127.0.0.1:{new Uri(down.Urls.First()).Port};0"))
            {
                app.WaitFor("(SIGN IN)", 120);
                down.StopAsync().Wait();
                app.LogIn();
                app.WaitFor("Retry?", 120);
                app.Tap("(NO)");
                // Polls up to 100 times at 200 ms, about 20 seconds, for the app to exit after
                // declining the retry.
                for (var i = 0; i < 100 && !app.Ended; i++) Thread.Sleep(200);
                Assert.True(app.Ended);
            }
        }

        [Fact]
        public void LogIn_TwoFactorCode()
        {
            using (var app = new AppSession(_server))
            {
                // The secure user needs a second factor, so the first attempt only reports that a
                // code is required.
                app.LogIn("secure", "secure1234");
                app.WaitFor("requires a 2FA code");
                app.Tap("(Ok)");
                // Totp.Code derives the time-based code from the user's shared key and the current
                // UTC time, matching what the server expects at that moment.
                app.Type("code:", Totp.Code("JBSWY3DPEHPK3PXP", DateTime.UtcNow));
                app.Tap("(SIGN IN)");
                app.WaitFor(Welcome, 120);
            }
        }

        [Fact]
        public void RememberMe_NextStartLogsInAutomatically()
        {
            using (var app = new AppSession(_server))
            {
                // Ticks the unchecked box on the sign-in page before logging in.
                app.Tap("[ ]");
                app.LogIn();
                app.WaitFor(Welcome, 120);
                app.Restart();
                app.WaitFor(Welcome, 120);
                // The second start must reach home without the login page's name appearing in the
                // session output.
                Assert.DoesNotContain("LoginPage", app.Output);
            }
        }

        [Fact]
        public void LogIn_ThroughOidc()
        {
            // OIDC is a flag on the shared server's security settings; it is switched on only for
            // this test and reset in finally so other tests see the normal sign-in.
            var security = _server.Get<ServiceApi>().Security;
            security.OidcEnabled = true;
            try
            {
                using (var app = new AppSession(_server))
                {
                    // The single sign-on button leads to a sign-in form where only a user name is
                    // typed.
                    app.Tap("(SINGLE SIGN ON)");
                    app.Type("User name", "field");
                    app.Tap("(Sign in)");
                    app.WaitFor(Welcome, 120);
                }
            }
            finally
            {
                security.OidcEnabled = false;
            }
        }

        [Fact]
        public void LogIn_OnANewDevice_ProvisionsItself()
        {
            // The device starts without a provision reference, so log-in alone has to provision it
            // before home appears.
            using (var app = new AppSession(_server, Unprovisioned))
            {
                app.LogIn();
                app.WaitFor(Welcome, 120);
            }
        }

        [Fact]
        public void ForgottenPassword_AndResendActivation()
        {
            // Creates a pending, not yet activated account by posting JSON to the server's
            // RequestAccount route; EnsureSuccessStatusCode throws on a non-success answer,
            // failing the test early.
            var request = "{\"Request\":{\"Email\":\"pat@example.test\",\"UserName\":\"Pat Pending\",\"Password\":\"pat12345\"}}";
            new HttpClient().PostAsync(_server.Url + "/svc/ServerSecurity/RequestAccount", new StringContent(request, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            using (var app = new AppSession(_server))
            {
                // With the user name field still empty, the reset is refused with a message.
                app.Tap("(FORGOT PASSWORD)");
                app.WaitFor("You must enter a User Name to reset a password.");
                app.Tap("(Ok)");
                app.Type("user name", "demo");
                app.Tap("(FORGOT PASSWORD)");
                app.WaitFor("Password reset link has been sent.");
                app.Tap("(Ok)");
                // Logging in with the pending account reports that it awaits activation and offers
                // to resend the link.
                app.LogIn("pat@example.test", "pat12345");
                app.WaitFor("awaiting activation");
                app.Tap("(Resend)");
                app.WaitFor("shortly receive a new activation link");
            }
        }

        [Fact]
        public void SignUp_ThenLogsInAutomatically()
        {
            // Sign-up runs from an unprovisioned app and must end logged in on the home page.
            using (var app = new AppSession(_server, Unprovisioned))
            {
                app.Tap("(SIGN UP)");
                app.Type("full name", "Nina New");
                app.Type("company name", "New Co");
                app.Type("email address", "nina@example.test");
                app.Type("password *", "nina12345");
                app.Type("confirm password", "nina12345");
                app.Tap("[ ]");
                app.Tap("(SIGN UP)");
                app.WaitFor("Your company is signed up.");
                app.Tap("(Ok)");
                app.WaitFor(Welcome, 120);
            }
        }

        [Fact]
        public void Register_ByMobileNumber_ConfirmWithTheCode_ThenLogIn()
        {
            using (var app = new AppSession(_server))
            {
                // The number is typed without country code; the server names the user +44 followed
                // by the number without its leading 0, so 44 and 07700900123 give +447700900123,
                // used both in the lookup below and in the prefilled user name.
                app.Tap("(REGISTER)");
                app.Type("int code", "44");
                app.Type("mobile number", "07700900123");
                app.Type("full name", "Rita Reg");
                app.Type("password", "rita12345");
                app.Type("confirm password", "rita12345");
                app.Tap("(REGISTER)");
                app.WaitFor("We have sent you an activation code.");
                app.Tap("(Ok)");
                app.Type("company PIN", "4321");
                // The code is read straight from the server's PendingAccounts; Single throws if no
                // pending account, or more than one, has that name.
                app.Type("activation code", _server.Get<ServiceApi>().PendingAccounts.Values.Single(p => (string)p.User["Name"] == "+447700900123").Code);
                app.Tap("(CONFIRM)");
                app.WaitFor("Your account is active");
                app.Tap("(Ok)");
                app.WaitFor("user name: +447700900123");
                app.Type("password", "rita12345");
                app.Tap("(SIGN IN)");
                app.WaitFor(Welcome, 120);
            }
        }

        [Fact]
        public void ChangePassword_ThenLogOut_TheNewOneWorks_CancelReturnsToHome()
        {
            var store = _server.Get<Velvobex.Server.Store>();
            // Keeps the stored password value of user field so the finally block can restore it
            // for later tests.
            var old = store.FindOne("velvobex_User", "Name", "field").Values["Password"];
            try
            {
                using (var app = new AppSession(_server))
                {
                    app.LogIn("field", "field1234");
                    app.Tap("(Change password)");
                    // A wrong current password is rejected first, then a new password shorter than
                    // 8 characters.
                    app.Type("current password", "wrong-one");
                    app.Type(". password", "field5678");
                    app.Type("confirm password", "field5678");
                    app.Tap("(SUBMIT)");
                    app.WaitFor("ensure your current password is correct");
                    app.Tap("(OK)");
                    app.Type("current password", "field1234");
                    app.Type(". password", "short");
                    app.Type("confirm password", "short");
                    app.Tap("(SUBMIT)");
                    app.WaitFor("at least 8 characters");
                    app.Tap("(OK)");
                    app.Type(". password", "field5678");
                    app.Type("confirm password", "field5678");
                    app.Tap("(SUBMIT)");
                    app.WaitFor("Your password has been changed successfully.");
                    app.Tap("(Ok)");
                    // Logging out keeps the user name, so only the new password is typed to sign
                    // in again.
                    app.Tap("(Log out)");
                    app.WaitFor("(SIGN IN)");
                    app.Type("password", "field5678");
                    app.Tap("(SIGN IN)");
                    app.WaitFor(Welcome, 120);
                    app.Tap("(Change password)");
                    // Cancelling the password change returns to the home page.
                    app.Tap("(CANCEL)");
                    app.WaitFor("(Change password)");
                    // Marks where the output ends now, so the check below only sees what the back
                    // press produced.
                    var home = app.Output.Length;
                    app.Send("back");
                    // Waits up to 50 times 200 ms for the next "== " marker in the output after
                    // that mark.
                    for (var i = 0; i < 50 && app.Output.IndexOf("== ", home, StringComparison.Ordinal) < 0; i++) Thread.Sleep(200);
                    // Going back from home must not reopen the change-password page.
                    Assert.DoesNotContain("ChangePasswordPage", app.Output.Substring(home));
                }
            }
            finally
            {
                // Writes the saved password into a copy of the current row's values, so the rest
                // of the row stays as the server now holds it.
                store.Upsert("velvobex_User", new Dictionary<string, object>(store.FindOne("velvobex_User", "Name", "field").Values) { ["Password"] = old });
            }
        }
    }
}
