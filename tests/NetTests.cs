/*
 * Tests the client's HTTP layer against a throwaway HttpListener: ClientService's authentication
 * calls and the sync transport's binary post. Serve finds a free port, starts a listener there and
 * answers a fixed number of requests on a background task. Each test awaits that task at the end,
 * so an exception in the handler fails the test. The client side is set up through services
 * resolved from AppFixture.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Models;
using Velvobex.Portable.Net;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Serialization;
using Velvobex.Portable.Synchronization;
using Xunit;

namespace Velvobex.Tests
{
    [Collection("App")]
    public class NetTests
    {
        /// <summary>Answers the given number of requests on a free 127.0.0.1 port; gives the base url.</summary>
        private static string Serve(int requests, Func<HttpListenerContext, Task> answer, out Task served)
        {
            // Binding to port 0 makes the OS choose a free port, which is read back and released
            // for HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add(url + "/");
            http.Start();
            served = Task.Run(async () =>
            {
                for (var i = 0; i < requests; i++)
                {
                    var ctx = await http.GetContextAsync();
                    await answer(ctx);
                    // Closing the response sends it; once the given count is answered the listener
                    // stops.
                    ctx.Response.Close();
                }
                http.Stop();
            });
            return url;
        }

        [Fact]
        public async Task ClientServicePostsTheRequestToItsRouteAndReadsTheTypedResponse_401FailsAuthenticate()
        {
            // Two requests: the good credentials get 200 with a SessionId, anything else gets 401
            // with an empty body.
            var url = Serve(2, async ctx =>
            {
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var ok = ctx.Request.HttpMethod == "POST" && ctx.Request.Url.AbsolutePath == "/svc/auth/credentials" && body.Contains("\"UserName\":\"ann\"") && body.Contains("\"Password\":\"good\"");
                ctx.Response.StatusCode = ok ? 200 : 401;
                var bytes = Encoding.UTF8.GetBytes(ok ? "{\"SessionId\":\"s-1\"}" : "");
                await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }, out var served);
            // ClientService is given no URL, so it reaches the listener through the ServerUrl
            // stored in the app settings here.
            AppFixture.Resolve<IConfigurationRepository>().SetAppSettings(new AppSettings { ServerUrl = url });

            var client = new ClientService();
            var response = await client.PostAsync(new CredentialsAuthenticateRequest { UserName = "ann", Password = "good" });
            Assert.Equal("s-1", response.SessionId);
            // Authenticate turns the 401 answer into false rather than throwing.
            Assert.False(await client.Authenticate("ann", "bad"));
            await served;
        }

        [Fact]
        public async Task TransportPostsSyncDataAndReadsTheSyncResponse()
        {
            var batch = Guid.NewGuid();
            string contentType = null;
            var url = Serve(1, ctx =>
            {
                // Both sides use the BoisSerializer with the V2 tag; the answer echoes the table
                // name and batch id and adds one to InsertVersion, so 41 comes back as 42.
                var data = new BoisSerializer("V2").Deserialize<SyncData>(ctx.Request.InputStream);
                contentType = ctx.Request.ContentType;
                new BoisSerializer("V2").Serialize(new SyncResponse { Table = data.Table.TableName, InsertVersion = data.Table.InsertVersion + 1, Identifier = data.Info.BatchId }, ctx.Response.OutputStream);
                return Task.CompletedTask;
            }, out var served);

            using (var transport = AppFixture.Resolve<ITransport>())
            {
                var response = await transport.Post<SyncData, SyncResponse>(url + "/sync/changes",
                    new SyncData { Info = new SyncInfo { BatchId = batch, TableName = "Job" }, Table = new SyncTableData { TableName = "Job", InsertVersion = 41 } });
                Assert.Equal(("Job", 42L, batch), (response.Table, response.InsertVersion, response.Identifier));
            }
            await served;
            // The transport labels its body with a content type carrying the same V2 tag.
            Assert.Equal("application/velvobexV2", contentType);
        }
    }
}
