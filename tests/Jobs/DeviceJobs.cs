/*
 * Drives whole app sessions against the shared test server and checks what each device feature
 * sends to the server. Each test logs in and taps pages by their labels. It then polls the
 * server's Store at fixed intervals until the expected row, file or mark appears, and fails after
 * a set number of tries. Pictures and QR codes are drawn with SkiaSharp and ZXing and saved as
 * temp files. Their paths are typed into the app's "Image file" field in place of a camera frame.
 * The constructor reopens the shared equipment survey so that the order the tests run in does not
 * matter.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SkiaSharp;

using Xunit;
using ZXing;
using ZXing.Rendering;

namespace Velvobex.Tests.Jobs
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, and they share the collection's
    /// fixture, which is why all of them reach the same server Store.
    /// </summary>
    [Collection("Jobs")]
    public class DeviceJobs
    {
        /// <summary>
        /// Used as the SurveyHeader row's Id in the constructor, and matched against SurveyHeaderId
        /// in WaitForAnswer.
        /// </summary>
        private const string Equipment = "77777777-0000-0000-0000-000000000002";
        private readonly ServerFixture _server;

        /// <summary>
        /// xUnit creates a new instance for each test, so this reset runs before every test.
        /// </summary>
        public DeviceJobs(ServerFixture server)
        {
            _server = server;
            // A survey another test completed is read-only on a fresh device, so each test starts with it open again.
            server.Get<Velvobex.Server.Store>().Upsert("SurveyHeader", new System.Collections.Generic.Dictionary<string, object> { ["Id"] = Equipment, ["Completed"] = null });
        }

        [Fact]
        public void Photo_TakenInAForm_IsStoredAsABlobAndUploaded()
        {
            // A plain 640×480 steel-blue JPEG stands in for the captured photo.
            var photo = Image(Bitmap(SKColors.SteelBlue, 640, 480), "photo.jpg");
            using (var app = new AppSession(_server))
            {
                OpenDeviceTools(app);
                app.Tap("(Equipment check)");
                app.Tap("(Capture)");
                app.Type("Image file", photo);
                app.Tap("(Use)");
                app.WaitFor("equipment\nPicture");
                Complete(app);
                // Waits for the picture question's answer to arrive with its BinaryValue as bytes,
                // then checks the uploaded bytes against the local database's row with the same
                // Id.
                var answer = WaitForAnswer(app, "66666666-0000-0000-0002-000000000001", a => a.Values["BinaryValue"] is byte[]);
                using (var db = new SQLite.SQLiteConnection(app.Database))
                    Assert.Equal(db.ExecuteScalar<byte[]>("SELECT [BinaryValue] FROM [SurveyAnswer] WHERE [Id] = ?", answer.Values["Id"]), answer.Values["BinaryValue"]);
            }
        }

        [Fact]
        public void Barcode_ProvisionsByScan_AndScansIntoAForm()
        {
            // Starts with an empty provision reference and sign-up off, and expects the app to
            // stop at the PROVISION page.
            using (var app = new AppSession(_server, s => { s.ProvisionReference = ""; s.AllowSignUp = false; }))
            {
                app.WaitFor("PROVISION", 120);
                app.Tap("(\uf02a)");
                app.Type("Image file", QrCode($"demo-0001;127.0.0.1:{new Uri(_server.Url).Port};0", "reference.png"));
                app.LogIn();
                app.Tap("(Device)");
                app.Tap("(Equipment check)");
                app.WaitFor("Asset tag");
                // Output lines look like "7. … (Capture)"; the number before the first dot is
                // parsed from every line containing (Capture), and the last one found is tapped.
                app.Send($"tap {app.WaitFor("Asset tag").Split('\n').Where(l => l.Contains("(Capture)")).Select(l => int.Parse(l.Substring(0, l.IndexOf('.')))).Last()}");
                app.Type("Image file", QrCode("ASSET-4711", "tag.png"));
                app.WaitFor("ASSET-4711");
                Complete(app);
                WaitForAnswer(app, "66666666-0000-0000-0002-000000000002", a => "ASSET-4711".Equals(a.Values["Value"]));
            }
        }

        [Fact]
        public void Nfc_TagPagesOpenAndCloseWithoutARadio()
        {
            // Each tag page is opened and then cancelled, so all that is checked is the "No tag
            // read" and "No tag written" results.
            using (var app = new AppSession(_server))
            {
                OpenDeviceTools(app);
                app.Tap("(Read tag)");
                app.WaitFor("Hold the tag near the device.");
                app.Tap("(Cancel)");
                app.WaitFor("No tag read");
                app.Tap("(Write tag)");
                app.WaitFor("Hold the tag near the device.");
                app.Tap("(Cancel)");
                app.WaitFor("No tag written");
            }
        }

        [Fact]
        public void Location_OfATrackedDevice_IsUploaded()
        {
            using (var app = new AppSession(_server))
            {
                OpenDeviceTools(app);
                var store = _server.Get<Velvobex.Server.Store>();
                // Polls up to 300 × 200 ms = 60 s for any position row; if none arrives, the
                // Contains check below fails.
                for (var i = 0; i < 300 && !store.Find("velvobex_GeoPosition", r => true).Any(); i++)
                    Thread.Sleep(200);
                Assert.Contains(store.Find("velvobex_GeoPosition", r => true), r => Convert.ToDouble(r.Values["Latitude"]) == 51.5014);
            }
        }

        [Fact]
        public void Billing_ShowsUnpaidDetails_AndOpensThePaymentMethodPage()
        {
            using (var app = new AppSession(_server))
            {
                OpenDeviceTools(app);
                app.Tap("(Billing)");
                // Only the payment method page is opened, never completed, so the store must still
                // show the account as unpaid.
                app.WaitFor("Total: £0.00+VAT per month");
                app.Tap("(Set up payment method)");
                app.WaitFor("== BillingPaymentMethodPage ==");
                Assert.False(_server.Get<Velvobex.Server.Store>().Paid);
            }
        }

        [Fact]
        public void Support_AuthenticatesAsDeviceManager_ARefusedResetKeepsTheDatabase_WhichUploads()
        {
            using (var app = new AppSession(_server))
            {
                OpenDeviceTools(app);
                app.Tap("(Support)");
                // The Reset Device prompt is cancelled, so the database must still be there for
                // the upload that follows.
                app.Type("Authenticate", "demo1234");
                app.Tap("(Authenticate)");
                app.Tap("(Update System)");
                app.Tap("(Reset Device)");
                app.WaitFor("All data will be destroyed.");
                app.Tap("(Cancel)");
                app.Tap("(Upload Database)");
                app.WaitFor("Upload complete.");
                // Searches every subfolder of the upload folder for a file name ending in
                // Velvobex.db.
                Assert.NotEmpty(Directory.GetFiles(_server.Get<Velvobex.Server.ServiceApi>().UploadFolder, "*Velvobex.db", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void Alert_FromTheServer_ShowsAsAToast_AndIsMarkedShownOnTheServer()
        {
            using (var app = new AppSession(_server))
            {
                OpenDeviceTools(app);
                var store = _server.Get<Velvobex.Server.Store>();
                // Takes the most recently inserted device row as this session's device.
                var device = (Guid)store.Find("velvobex_Device", r => true).OrderBy(r => r.Inserted).Last().Values["Identifier"];
                // Blocks on the request and throws if the trigger endpoint does not return a
                // success status.
                new System.Net.Http.HttpClient().PostAsync($"{_server.Url}/signalr/trigger/alert?device={device}&message=Boiler%20check%20due", null).Result.EnsureSuccessStatusCode();
                app.WaitFor("Boiler check due");
                Func<Velvobex.Server.Row> alert = () => store.FindOne("velvobex_Alert", "Message", "Boiler check due");
                // Polls up to 60 × 500 ms = 30 s; on passes 0, 10, … 50 (six in all) it sends the
                // device a sync signal for Job, while waiting for the server's alert row to get a
                // NotifiedLocal value.
                for (var i = 0; i < 60 && alert().Values["NotifiedLocal"] == null; i++)
                {
                    if (i % 10 == 0) _server.Get<Velvobex.Server.SyncHub>().Signal(device, new[] { "Job" });
                    Thread.Sleep(500);
                }

                Assert.NotNull(alert().Values["NotifiedLocal"]);
            }
        }

        /// <summary>
        /// Finishes the open survey through its confirmation dialog; the caller must be on a survey
        /// page.
        /// </summary>
        private static void Complete(AppSession app)
        {
            app.Tap("(Complete)");
            app.WaitFor("This will complete the audit");
            app.Tap("(OK)");
        }

        /// <summary>
        /// The (Read tag) button shows that the device tools page is up before a test goes on.
        /// </summary>
        private static void OpenDeviceTools(AppSession app)
        {
            app.LogIn();
            app.Tap("(Device)");
            app.WaitFor("(Read tag)");
        }

        /// <summary>
        /// Polls up to 300 × 200 ms = 60 s. Ids are compared as strings, so Guid and string column
        /// values both match. done picks the answer whose value has arrived, and the app's output
        /// goes into the failure message.
        /// </summary>
        private Velvobex.Server.Row WaitForAnswer(AppSession app, string questionId, Func<Velvobex.Server.Row, bool> done)
        {
            var store = _server.Get<Velvobex.Server.Store>();
            for (var i = 0; i < 300; i++)
            {
                var answer = store.Find("SurveyAnswer", r => r.Values["SurveyHeaderId"]?.ToString() == Equipment && r.Values["SurveyQuestionId"]?.ToString() == questionId).FirstOrDefault(done);
                if (answer != null)
                    return answer;
                Thread.Sleep(200);
            }

            throw new Xunit.Sdk.XunitException("The answer did not reach the server. Output:\n" + app.Output);
        }

        private static string QrCode(string text, string name)
        {
            // The pixel bytes are copied straight into a Bgra8888 bitmap of the same width and
            // height, so they must fill it exactly, four bytes per pixel.
            var pixels = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = { Width = 300, Height = 300, Margin = 2 } }.Write(text);
            var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888));
            System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            return Image(bitmap, name);
        }

        private static SKBitmap Bitmap(SKColor colour, int width, int height)
        {
            var bitmap = new SKBitmap(width, height);
            bitmap.Erase(colour);
            return bitmap;
        }

        private static string Image(SKBitmap bitmap, string name)
        {
            // A GUID in front of the name keeps repeated names such as tag.png from overwriting
            // each other, while the extension stays the same.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name);
            // Disposes the bitmap passed in, so callers hand it over and must not use it
            // afterwards.
            using (bitmap)
            using (var file = File.Create(path))
            {
                // The extension picks the format: .jpg gives JPEG at quality 90, and any other
                // name gives PNG.
                bitmap.Encode(file, name.EndsWith(".jpg") ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, 90);
            }

            return path;
        }
    }
}
