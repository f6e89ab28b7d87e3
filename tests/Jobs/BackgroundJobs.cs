/*
 * End-to-end tests of work the server pushes to a running device: hub signals that start syncs,
 * support commands answered over the hub, post-sync commands and device flags that reset or clear
 * local tables, and log rows uploaded to the server. Each test starts an AppSession against the
 * shared ServerFixture and signs in through LogIn, which returns the device's Identifier. It then
 * writes rows or settings through the server's Store or SyncApi and calls Signal so the device
 * syncs. Results are awaited by polling: Until checks a condition up to 120 times, 500 ms apart,
 * and Answer re-sends a hub command until a matching result arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace Velvobex.Tests.Jobs
{
    [Collection("Jobs")]
    public class BackgroundJobs
    {
        /// <summary>
        /// JavaScript that ExecuteScriptPostSyncCommand runs on the device. It inserts a Job with a
        /// fixed Id and title through the program's own connection, disposes that connection, and
        /// starts a sync of Job; the test later finds that row on the server by its title.
        /// </summary>
        private const string Script = "var c = Home.vm.DatabaseFactory.GetConnection(); try { c.Execute('INSERT INTO [Job] ([Id], [Title]) VALUES (?, ?)', '"
            + "55555555-0000-0000-0000-0000000000cc', 'Added by a server script'); } finally { c.Dispose(); } Home.vm.SyncEngine.BeginSynchronize('Job');";
        private readonly ServerFixture _server;

        public BackgroundJobs(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void Hub_SignalSyncsTables_AndSupportCommandsAreAnswered()
        {
            using (var app = new AppSession(_server))
            {
                var device = LogIn(app);
                // The job is stored on the server with the Store's own CustomerId as __CustomerId;
                // Signal then asks the device to sync Job.
                _server.Get<Velvobex.Server.Store>().Upsert("Job", new Dictionary<string, object> { ["Id"] = Guid.NewGuid(), ["Title"] = "Inspect lift", ["__CustomerId"] = _server.Get<Velvobex.Server.Store>().CustomerId });
                Signal(device, "Job");
                // The device Identifier's text is used as the one-time-code secret, base32-encoded
                // here because Totp.Code decodes base32.
                var otp = Velvobex.Server.Totp.Code(Base32(Encoding.UTF8.GetBytes(device.ToString())), DateTime.UtcNow);
                // The parameters are split on '|' into the query and the code. A result row is
                // matched by asker id in its first field; here its second field must be "Json" and
                // its third must hold the job's title.
                Assert.Contains("Inspect lift", Answer(device, "SQL", "SELECT [Title] FROM [Job]|" + otp, r => r[1] == "Json" && r[2].Contains("Inspect lift")));
                // The fixed code 000000 is expected to be refused.
                Assert.Contains("OTP invalid.", Answer(device, "SQL", "SELECT 1|000000", r => r[2].StartsWith("OTP")));
                // Any result for this asker is accepted.
                Assert.Contains("Synchronization started.", Answer(device, "SyncTable", "Job", r => true));
                Assert.Contains("Finished database upload complete.", Answer(device, "DatabaseUpload", "", r => r[2].StartsWith("Finished")));
            }
        }

        [Fact]
        public void ServerCommandsAndDeviceFlags_RunOnTheDevice()
        {
            using (var app = new AppSession(_server))
            {
                var device = LogIn(app);
                var store = _server.Get<Velvobex.Server.Store>();
                var sync = _server.Get<Velvobex.Server.SyncApi>();
                // sites reads the device's SiteRaw names, sorted and joined with '|'. stray adds a
                // site only on the device, so the expected Sites value comes back only once the
                // local table holds the server's rows alone.
                Func<string> sites = () => { using (var c = app.OpenDatabase()) return c.ExecuteScalar<string>("SELECT group_concat([Name], '|') FROM (SELECT [Name] FROM [SiteRaw] ORDER BY [Name])"); };
                Action stray = () => { using (var c = app.OpenDatabase()) c.Execute("INSERT INTO [SiteRaw] ([Id], [Name]) VALUES (?, 'Stray yard')", Guid.NewGuid().ToString()); };
                const string Sites = "Harbour Yard|North Depot|Riverside Office";
                stray();
                // Two commands are queued for this device, each naming its command type by
                // assembly-qualified class name: reset the Site table, and run Script.
                foreach (var command in new[] { ("ResetTablePostSyncCommand", "Site"), ("ExecuteScriptPostSyncCommand", Script) })
                    store.Upsert("velvobex_Command", new Dictionary<string, object> { ["CommandId"] = Guid.NewGuid(), ["Created"] = DateTime.UtcNow, ["DeviceIdentifier"] = device,
                        ["Command"] = $"Velvobex.Portable.Model.Commands.{command.Item1}, Velvobex.Portable.Model", ["CommandData"] = command.Item2, ["CustomerId"] = store.CustomerId });
                // The device is signalled to sync velvobex_Command; the test then waits until the
                // script's job is on the server and Site holds only the three server names.
                Signal(device, "velvobex_Command");
                Until(() => store.FindOne("Job", "Title", "Added by a server script") != null && sites() == Sites);

                // ForceAllSync is written to the device's row on the server; Flags falling back to
                // 0 is taken as the sign that the device acted on it.
                sync.SetDevice(sync.Device(device), "Flags", (int)Velvobex.Portable.Synchronization.DeviceFlags.ForceAllSync);
                Signal(device, "Job");
                Until(() => Convert.ToInt32(sync.Device(device).Values["Flags"]) == 0);

                // The stray site is added again before ClearDataFromLocalTables is combined with
                // KeepDeviceSetting; the test waits for Flags to clear and for Site to hold the
                // three server names again.
                stray();
                sync.SetDevice(sync.Device(device), "Flags", (int)(Velvobex.Portable.Synchronization.SyncFlags.ClearDataFromLocalTables | Velvobex.Portable.Synchronization.SyncFlags.KeepDeviceSetting));
                Signal(device, "Job");
                Until(() => Convert.ToInt32(sync.Device(device).Values["Flags"]) == 0 && sites() == Sites);
                // After its local tables were cleared, the program must still reach its home page.
                app.WaitFor("Welcome to Demo Field Services");
            }
        }

        [Fact]
        public void LogsAndTelemetry_AreWrittenToTheLogTable_AndUploaded()
        {
            using (var app = new AppSession(_server))
            {
                var device = LogIn(app);
                var sync = _server.Get<Velvobex.Server.SyncApi>();
                // The setting log=Info is written to the device's row on the server and synced;
                // the test waits until the device's own velvobex_DeviceRaw row holds it.
                sync.SetDevice(sync.Device(device), "Configuration", "log=Info");
                Signal(device, "velvobex_Device");
                Until(() => { using (var c = app.OpenDatabase()) return c.ExecuteScalar<int>("SELECT count(*) FROM [velvobex_DeviceRaw] WHERE [Configuration] = ?", "log=Info") == 1; });
                // A crash log is placed in Documents/logs before the restart, and its text is then
                // expected on the server as a velvobex_Log row's Exception.
                var logs = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(app.Home, "Documents", "logs")).FullName;
                System.IO.File.WriteAllText(System.IO.Path.Combine(logs, "crashlog-last-run.log"), "Unhandled exception in the last run");

                app.Restart();
                // The test signs in again and opens Device and then Billing.
                app.LogIn();
                app.Tap("(Device)");
                app.Tap("(Billing)");
                var store = _server.Get<Velvobex.Server.Store>();
                // The test is done when the server's velvobex_Log holds both the log-on message
                // and the crash log's text.
                Until(() => store.Find("velvobex_Log", r => Convert.ToString(r.Values["Message"]) == "LogOn: User Dana Demo logged on.").Any()
                    && store.Find("velvobex_Log", r => Convert.ToString(r.Values["Exception"]) == "Unhandled exception in the last run").Any());
            }
        }

        private static void Until(Func<bool> done)
        {
            // The device may be building its database again while it is read.
            Func<bool> check = () => { try { return done(); } catch (SQLite.SQLiteException) { return false; } };
            // ok keeps the result of the last check: at most 120 checks, 500 ms apart (about a
            // minute), before the assertion fails.
            var ok = false;
            for (var i = 0; i < 120 && !(ok = check()); i++)
                Thread.Sleep(500);
            Assert.True(ok);
        }

        private Guid LogIn(AppSession app)
        {
            // Waiting for "(Device)" shows that the home page is up. The newest velvobex_Device
            // row on the server, by Inserted, is taken as this session's device.
            app.LogIn();
            app.WaitFor("(Device)");
            var store = _server.Get<Velvobex.Server.Store>();
            return (Guid)store.Find("velvobex_Device", r => true).OrderBy(r => r.Inserted).Last().Values["Identifier"];
        }

        /// <summary>Sends a support command over the hub (again, until the device has connected) and answers the asker's first result that is done.</summary>
        private string Answer(Guid device, string command, string parameters, Func<string[], bool> done)
        {
            var hub = _server.Get<Velvobex.Server.SyncHub>();
            string asker = null;
            // The command is sent at i = 0, 20, 40 and so on (every 10 seconds), each time
            // replacing the asker id. The results are searched for that asker and checked with
            // done; after 120 rounds, about 60 seconds, the method throws and lists every result.
            for (var i = 0; i < 120; i++)
            {
                if (i % 20 == 0)
                    asker = hub.Command(device, command, parameters.Split('|'));
                var result = hub.CommandResults.FirstOrDefault(r => r[0] == asker && done(r));
                if (result != null)
                    return result[2];
                Thread.Sleep(500);
            }

            throw new Xunit.Sdk.XunitException($"No answer to {command}: " + string.Join("\n", hub.CommandResults.Select(r => string.Join(" ", r))));
        }

        /// <summary>Signals the tables through the hub's trigger, again until the device has connected.</summary>
        private void Signal(Guid device, string tables) =>
            Until(() => new HttpClient().PostAsync($"{_server.Url}/signalr/trigger/signal?device={device}&tables={tables}", null).Result.Content.ReadAsStringAsync().Result != "{\"Sent\":0}");

        /// <summary>
        /// Standard base32 without padding. The bits are padded with zeros to a multiple of 5, so 2
        /// bytes (16 bits) become 20 bits and 4 characters; Totp's decoder reads them back as 2
        /// bytes and drops the 4 extra bits.
        /// </summary>
        private static string Base32(byte[] bytes)
        {
            var bits = string.Concat(bytes.Select(b => Convert.ToString(b, 2).PadLeft(8, '0')));
            bits = bits.PadRight((bits.Length + 4) / 5 * 5, '0');
            return string.Concat(Enumerable.Range(0, bits.Length / 5).Select(i => "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[Convert.ToInt32(bits.Substring(i * 5, 5), 2)]));
        }
    }
}
