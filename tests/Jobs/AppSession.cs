/*
 * Harness for the end-to-end job tests. ServerFixture starts the replacement server once for the
 * Jobs collection. AppSession runs host/ as a child dotnet process with its own HOME and an
 * appsettings.json that points at that server. A test drives the program by writing command lines
 * to its standard input and reads what it shows from the captured output. Screen cuts that output
 * at the last marker, WaitFor polls Screen, and Number finds the numbered line that Tap, Pick and
 * Type address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Xunit;

namespace Velvobex.Tests.Jobs
{
    [CollectionDefinition("Jobs")]
    public class JobsCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>The replacement server, started in this process on a free port for all job tests.</summary>
    public class ServerFixture : IDisposable
    {
        public ServerFixture()
        {
            // Port 0 lets the operating system choose a free port; the first bound URL tells the
            // tests which port it chose.
            Server = Velvobex.Server.Program.Start("http://127.0.0.1:0");
            Url = Server.Urls.First();
        }

        public WebApplication Server { get; }

        public string Url { get; }

        /// <summary>
        /// Returns a service from the server's container, such as the Store, SyncApi or SyncHub
        /// that the tests seed and query; the result is null when the type is not registered.
        /// </summary>
        public T Get<T>() => (T)Server.Services.GetService(typeof(T));

        /// <summary>
        /// Blocks until the server has stopped.
        /// </summary>
        public void Dispose() => Server.StopAsync().Wait();
    }

    /// <summary>The program as a user runs it: host/ in its own process and home folder, driven through the screen stand-in.</summary>
    public class AppSession : IDisposable
    {
        private Process _process;
        /// <summary>
        /// Standard output and standard error are appended from reader threads, so every access
        /// locks on this builder.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        public AppSession(ServerFixture server, Action<dynamic> settings = null)
        {
            Home = Path.Combine(Path.GetTempPath(), "velvobex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            var port = new Uri(server.Url).Port;
            var config = new Newtonsoft.Json.Linq.JObject
            {
                ["ProvisionReference"] = $"demo-0001;127.0.0.1:{port};0",
                ["ServerUrl"] = server.Url,
                ["AllowSignUp"] = true
            };
            // A test's settings callback can change or add keys on the JObject before it is
            // written to disk.
            settings?.Invoke(config);
            File.WriteAllText(Path.Combine(Home, "appsettings.json"), config.ToString());
            Start();
        }

        /// <summary>Ends the program and starts it again in the same home folder.</summary>
        public void Restart()
        {
            // Kill(true) ends the whole process tree. The output is cleared so that Screen and
            // WaitFor cannot match text left from the previous run.
            _process.Kill(true);
            _process.WaitForExit();
            lock (_output) _output.Clear();
            Start();
        }

        private void Start()
        {
            var host = Path.Combine(AppContext.BaseDirectory, "Velvobex.Host.dll");
            // The path of the settings file is passed to the host as its argument; both paths are
            // quoted in case they contain spaces.
            var start = new ProcessStartInfo("dotnet", $"\"{host}\" \"{Path.Combine(Home, "appsettings.json")}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // HOME is set to Home so that each session keeps its own files; Database expects them
            // under Home/Documents.
            start.Environment["HOME"] = Home;
            _process = Process.Start(start);
            // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine start
            // the asynchronous reads, so every line reaches a handler.
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Home { get; }

        /// <summary>The program's local database.</summary>
        public string Database => Path.Combine(Home, "Documents", "Velvobex", "Velvobex.db");

        /// <summary>The test's own connection waits for the program's writes to end.</summary>
        public SQLite.SQLiteConnection OpenDatabase() => new SQLite.SQLiteConnection(Database) { BusyTimeout = TimeSpan.FromSeconds(5) };

        public bool Ended => _process.HasExited;

        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>The last page or alert the screen printed.</summary>
        public string Screen
        {
            get
            {
                var output = Output;
                // Takes whichever marker comes later. For output "== Home\n1. (Device)\n** Saved",
                // Screen is "** Saved"; with no marker at all it is empty.
                var start = Math.Max(output.LastIndexOf("== ", StringComparison.Ordinal), output.LastIndexOf("** ", StringComparison.Ordinal));
                return start < 0 ? "" : output.Substring(start);
            }
        }

        /// <summary>Waits until the screen shows the text, and answers the screen.</summary>
        public string WaitFor(string text, int seconds = 60)
        {
            // Polls every 200 ms; once the deadline passes, the assertion fails the test and
            // prints the whole output.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!Screen.Contains(text))
            {
                Assert.True(DateTime.UtcNow < until, $"'{text}' did not show. Output:\n{Output}");
                Thread.Sleep(200);
            }

            return Screen;
        }

        /// <summary>The number of the first line on the screen that shows the text.</summary>
        public int Number(string text)
        {
            // A matching line must start with a digit, and its number is the text before the first
            // '.'; "3. (SIGN IN)" gives 3. WaitFor starts its own wait on each round, while this
            // loop keeps its own 60-second limit.
            var until = DateTime.UtcNow.AddSeconds(60);
            string line;
            while ((line = WaitFor(text).Split('\n').FirstOrDefault(l => l.Contains(text) && l.Length > 0 && char.IsDigit(l[0]))) == null)
            {
                Assert.True(DateTime.UtcNow < until, $"No line '{text}' to use. Output:\n{Output}");
                Thread.Sleep(200);
            }

            return int.Parse(line.Substring(0, line.IndexOf('.')));
        }

        /// <summary>
        /// Writes one command line to the program's standard input.
        /// </summary>
        public void Send(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>
        /// Tap, Pick and Type each resolve a line number through Number first, so each of them
        /// waits until its text is shown.
        /// </summary>
        public void Tap(string text) => Send($"tap {Number(text)}");

        public void Pick(string text) => Send($"pick {Number(text)}");

        public void Type(string field, string value) => Send($"type {Number(field)} {value}");

        /// <summary>Provisions with the reference of the settings, syncs, and logs in.</summary>
        public void LogIn(string user = "demo", string password = "demo1234")
        {
            // The longer 120-second wait covers the program's start-up before the sign-in page
            // appears; the two fields are then found by the text of their lines.
            WaitFor("SIGN IN", 120);
            Type("user name", user);
            Type("password", password);
            Tap("(SIGN IN)");
        }

        public void Dispose()
        {
            // Only a process that is still running is killed; an IOException while deleting the
            // home folder is ignored so that cleanup cannot fail the test.
            if (!_process.HasExited)
            {
                _process.Kill(true);
            }

            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
