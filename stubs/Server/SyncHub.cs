// The stand-in for the app's backend: the ServerSyncHub of classic SignalR 2 at /signalr, server-sent events only, written by hand.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Velvobex.Server
{
    public class SyncHub
    {
        private readonly ConcurrentDictionary<string, (Guid Device, Channel<string> Queue)> _connections = new ConcurrentDictionary<string, (Guid, Channel<string>)>();
        private static readonly JsonSerializerOptions Pascal = new JsonSerializerOptions();
        private long _messageId;

        /// <summary>
        /// What devices answered with onCommandResult: (connectionId of the asker, type, payload).
        /// </summary>
        public ConcurrentQueue<string[]> CommandResults { get; } = new ConcurrentQueue<string[]>();

        public void Map(WebApplication app)
        {
            app.MapGet("/signalr/negotiate", (HttpContext ctx) =>
            {
                var id = Guid.NewGuid().ToString();
                Guid.TryParse(ctx.Request.Query["DeviceIdentifier"], out var device);
                _connections[id] = (device, Channel.CreateUnbounded<string>());
                // Sends no keep-alive timeout and no WebSockets offer, so clients use server-sent
                // events with keep-alive checks off; a classic SignalR 2 server reports a
                // keep-alive timeout and offers WebSockets where the host supports them.
                return Results.Json(new
                {
                    Url = "/signalr", ConnectionToken = id, ConnectionId = id, KeepAliveTimeout = (double?)null, DisconnectTimeout = 30.0, ConnectionTimeout = 110.0,
                    TryWebSockets = false, ProtocolVersion = ctx.Request.Query["clientProtocol"].ToString(), TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                }, Pascal);
            });
            app.MapGet("/signalr/connect", Connect);
            app.MapGet("/signalr/reconnect", Connect);
            app.MapGet("/signalr/start", () => Results.Json(new { Response = "started" }, Pascal));
            app.MapPost("/signalr/abort", (HttpContext ctx) => { _connections.TryRemove(ctx.Request.Query["connectionToken"].ToString(), out _); return Results.Ok(); });
            app.MapPost("/signalr/send", async (HttpContext ctx) =>
            {
                var form = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(await new System.IO.StreamReader(ctx.Request.Body).ReadToEndAsync());
                var invocation = JsonDocument.Parse(form["data"].ToString()).RootElement;
                var args = invocation.GetProperty("A").EnumerateArray().Select(a => a.ValueKind == JsonValueKind.String ? a.GetString() : a.GetRawText()).ToArray();
                if (invocation.GetProperty("M").GetString().Equals("onCommandResult", StringComparison.OrdinalIgnoreCase))
                    CommandResults.Enqueue(args);
                return Results.Json(new { I = invocation.GetProperty("I").ToString() }, Pascal);
            });
            app.MapPost("/signalr/trigger/signal", (Guid device, string tables) => Results.Json(new { Sent = Signal(device, tables.Split(',')) }, Pascal));
            app.MapPost("/signalr/trigger/command", (Guid device, string command, string parameters) =>
                Results.Json(new { Asker = Command(device, command, (parameters ?? "").Split('|')) }, Pascal));
            app.MapGet("/signalr/trigger/results", () => Results.Json(CommandResults.ToArray(), Pascal));
        }

        /// <summary>
        /// Tells the device to sync these tables; returns how many of its connections were told.
        /// </summary>
        public int Signal(Guid device, string[] tables) => Send(device, "Signal", new object[] { tables });

        /// <summary>
        /// Sends the device a support command; its results come back under the returned asker's connection id.
        /// </summary>
        public string Command(Guid device, string command, string[] parameters)
        {
            var asker = Guid.NewGuid().ToString();
            Send(device, "Command", new object[] { asker, command, parameters });
            return asker;
        }

        private int Send(Guid device, string method, object[] args)
        {
            var targets = _connections.Values.Where(c => c.Device == device).ToList();
            foreach (var connection in targets)
                connection.Queue.Writer.TryWrite(Message(new[] { new { H = "ServerSyncHub", M = method, A = args } }, false));
            return targets.Count;
        }

        private string Message(object messages, bool initialize)
        {
            var id = System.Threading.Interlocked.Increment(ref _messageId).ToString();
            return JsonSerializer.Serialize(initialize ? (object)new { C = id, S = 1, M = messages } : new { C = id, M = messages });
        }

        private async Task Connect(HttpContext ctx)
        {
            if (!_connections.TryGetValue(ctx.Request.Query["connectionToken"].ToString(), out var connection))
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            ctx.Response.ContentType = "text/event-stream";
            await ctx.Response.WriteAsync("data: initialized\n\n");
            await ctx.Response.WriteAsync("data: " + Message(new object[0], true) + "\n\n");
            await ctx.Response.Body.FlushAsync();
            try
            {
                await foreach (var message in connection.Queue.Reader.ReadAllAsync(ctx.RequestAborted))
                {
                    await ctx.Response.WriteAsync("data: " + message + "\n\n");
                    await ctx.Response.Body.FlushAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
