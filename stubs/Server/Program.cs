// The stand-in for the app's backend: the program and its in-process start for tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Velvobex.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Starts a server on the given url ("http://127.0.0.1:0" picks a free port; app.Urls then holds the bound one).
        /// </summary>
        public static WebApplication Start(string url, string seedPath = null)
        {
            var app = Build(new[] { "--urls", url }, seedPath);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public static WebApplication Build(string[] args, string seedPath = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var store = Store.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var sync = new SyncApi(store);
            var service = new ServiceApi(store);
            builder.Configuration.GetSection("SecurityConfiguration").Bind(service.Security);
            var hub = new SyncHub();
            builder.Services.AddSingleton(store).AddSingleton(sync).AddSingleton(service).AddSingleton(hub);
            var app = builder.Build();
            sync.Map(app);
            service.Map(app);
            hub.Map(app);
            app.MapGet("/json/sites", () => Results.Json(store.Find("Site", r => true).Select(r => new { label = r.Values["Name"], value = r.Values["Address"] })));
            app.MapPost("/signalr/trigger/alert", (Guid device, string message) =>
            {
                store.Upsert("velvobex_Alert", new Dictionary<string, object> { ["AlertId"] = Guid.NewGuid(), ["Created"] = DateTimeOffset.Now, ["Message"] = message, ["DeviceIdentifier"] = device });
                return Results.Json(new { Sent = hub.Signal(device, new[] { "velvobex_Alert" }) });
            });
            return app;
        }
    }
}
