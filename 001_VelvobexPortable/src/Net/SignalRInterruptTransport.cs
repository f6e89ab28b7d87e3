/*
 * Keeps a SignalR hub connection to the provisioned host open and turns messages pushed by the
 * server into local work. Connect builds a connection tagged with the device identifier, wires its
 * lifecycle events and the Signal and Command handlers, then starts it on a background task.
 * Connection_Closed schedules a reconnect, and Reset reconnects when no ping has been seen within
 * a timeout. Signal starts a table synchronization, while Command runs PIN-checked SQL, starts
 * synchronizations or uploads the database, replying through the hub's onCommandResult method.
 * _connecting and _lastPing are shared between these paths to decide whether another connection
 * should be started.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Velvobex.Portable.Database;
using System.Threading.Tasks;
using Autofac;
using System.IO;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Synchronization;
using Microsoft.AspNet.SignalR.Client;
using Velvobex.Portable.Services;
using System.Net.Http;
using Velvobex.Portable.Models;
using Velvobex.Portable.Helpers.TwoFactorAuthentication;

namespace Velvobex.Portable.Net
{
    /// <summary>
    /// The container scope is kept so that the sync engine, database factory and upload service are
    /// resolved each time a message arrives rather than injected once.
    /// </summary>
    public class SignalRInterruptTransport : IInterruptTransport
    {
        private static readonly Logger Logger = Logger.GetLogger(typeof(SignalRInterruptTransport));
        private readonly IProvisioningService _provisioningService;
        private readonly IDeviceService _deviceService;
        private readonly ILifetimeScope _lifetime;
        /// <summary>
        /// Replaced together with _connection on every Connect; the command handlers send their
        /// replies through it, so replies go out over whichever connection is current.
        /// </summary>
        private IHubProxy _proxy;
        private HubConnection _connection;
        /// <summary>
        /// Time of the last Signal or of the last move to Connected, compared against the timeout
        /// in Reset. It starts at DateTime.MinValue, so the first Reset with any ordinary timeout
        /// counts as inactive.
        /// </summary>
        private DateTime _lastPing;
        /// <summary>
        /// Set from the start of Connect until the Start task ends or Disconnect runs; Reset does
        /// not reconnect while it is set.
        /// </summary>
        private bool _connecting;
        /// <summary>
        /// Guards the teardown and rebuild of the connection in Connect and the second _connecting
        /// check in Reset.
        /// </summary>
        private readonly object _syncRoot = new object();

        public SignalRInterruptTransport(ILifetimeScope lifetime, IProvisioningService provisioningService, IDeviceService deviceService)
        {
            _provisioningService = provisioningService;
            _deviceService = deviceService;
            _lifetime = lifetime;
        }

        public event EventHandler<ConnectionStateChanged> StateChanged;

        /// <summary>
        /// Updated from the SignalR state callback; until the first transition arrives it holds the
        /// enum's default value.
        /// </summary>
        public ConnectionState CurrentState { get; private set; }

        public void Connect()
        {
            var deviceInfo = _deviceService.GetDeviceInfo();
            var provisioningInfo = _provisioningService.GetProvisioningInfo();
            // Without provisioning info Connect does nothing, so no connection exists until the
            // device is provisioned.
            if (provisioningInfo != null)
            {
                // Set before the lock is taken so that a concurrent Reset already sees an attempt
                // in progress.
                _connecting = true;
                var values = new Dictionary<string, string>();
                // The device identifier is sent as a query-string value on the connection, so the
                // server can tell devices apart.
                values.Add("DeviceIdentifier", deviceInfo.Identifier.ToString());
                var url = provisioningInfo.GetHostUrl();
                Logger.Info("Initializing SignalRInterruptTransport, using url: {0}", url);
                lock (_syncRoot)
                {
                    // The previous connection is unsubscribed, stopped and disposed first, so its
                    // Closed event cannot start another reconnect.
                    this.Disconnect();
                    _connection = new HubConnection(url, values);
                    _connection.Closed += Connection_Closed;
                    _connection.StateChanged += Connection_StateChanged;
                    _connection.Error += Connection_Error;
                    // The hub name and both client methods are registered before Start is called.
                    _proxy = _connection.CreateHubProxy("ServerSyncHub");
                    _proxy.On<string[]>("Signal", OnSignal);
                    _proxy.On<string, string, string[]>("Command", OnCommand);
                }

                // Start runs on a pool thread, so Connect returns before the connection is up;
                // failures are logged here and not rethrown.
                Task.Run(async () =>
                {
                    try
                    {
                        await _connection.Start();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "SignalR initialisation error.");
                    }
                    finally
                    {
                        // Cleared whether Start succeeds or throws, which allows Reset to act
                        // again.
                        _connecting = false;
                    }
                });
            }
        }
        private void Connection_Error(Exception obj)
        {
            // Connection errors are only logged; state changes arrive separately through
            // Connection_StateChanged.
            Logger.Error(obj, "SignalR operation error.");
        }
        protected virtual void OnStateChanged(ConnectionState oldState, ConnectionState newState)
        {
            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the call cannot cause a null invocation.
            EventHandler<ConnectionStateChanged> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new ConnectionStateChanged(oldState, newState));
            }
        }
        private void Connection_StateChanged(Microsoft.AspNet.SignalR.Client.StateChange obj)
        {
            Logger.Info("Connection state changed from {0} to {1}", obj.OldState, obj.NewState);
            // The mapper throws for any SignalR state it has no case for, and that would propagate
            // out of this callback.
            CurrentState = GetConnectionStateForSignalRConnectionState(obj.NewState);
            OnStateChanged(GetConnectionStateForSignalRConnectionState(obj.OldState), GetConnectionStateForSignalRConnectionState(obj.NewState));
            if (obj.NewState == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected)
            {
                _lastPing = DateTime.Now; // as we are connected, pretend we have received a ping, so the inactivity timeout will work for future disconnects.
            }
        }

        /// <summary>
        /// Maps each of the four SignalR states to the transport's member of the same name; for
        /// example, Reconnecting becomes ConnectionState.Reconnecting.
        /// </summary>
        private ConnectionState GetConnectionStateForSignalRConnectionState(global::Microsoft.AspNet.SignalR.Client.ConnectionState state)
        {
            if (state == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected)
            {
                return ConnectionState.Connected;
            }
            if (state == Microsoft.AspNet.SignalR.Client.ConnectionState.Connecting)
            {
                return ConnectionState.Connecting;
            }
            if (state == Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected)
            {
                return ConnectionState.Disconnected;
            }
            if (state == Microsoft.AspNet.SignalR.Client.ConnectionState.Reconnecting)
            {
                return ConnectionState.Reconnecting;
            }
            throw new NotImplementedException("No implementation defined for " + state.ToString());
        }

        private void Connection_Closed()
        {
            Logger.Info("Lost connection to ServerSyncHub will reconnect in 5 seconds");
            // Disconnect detaches and disposes the closed connection. The delayed Connect then
            // builds a fresh one, and this repeats every 5 seconds for as long as connections keep
            // closing and provisioning info is available.
            Disconnect();
            Task.Delay(5 * 1000).ContinueWith((task) =>
            {
                Logger.Info("Attempting connection");
                Connect();
            });
        }

        private void OnSignal(string[] tables)
        {
            // The server pushes the names of changed tables. Recording _lastPing here also serves
            // as the keep-alive that Reset checks.
            var syncEngine = _lifetime.Resolve<ISyncEngine>();
            syncEngine.BeginSynchronize(tables);
            _lastPing = DateTime.Now;
        }

        private void OnCommand(string connectionId, string command, string[] parameters)
        {
            // For SQL commands, parameters[0] holds the script and parameters[1] the one-time PIN.
            // Every reply goes to onCommandResult with the caller's connectionId, a type tag
            // (String, Csv or Json) and the payload.
            if (command == "SQL" || command == "SQLDownload")
            {
                using (var conn = _lifetime.Resolve<IDatabaseFactory>().GetConnection())
                {
                    // The transaction is opened before the PIN is checked, so a rejected PIN rolls
                    // it back before any SQL runs.
                    conn.BeginTransaction();
                    var otp = parameters[1];
                    TwoFactorAuthenticator authenticator = new TwoFactorAuthenticator();
                    // The device identifier string is the secret key against which the PIN is
                    // validated.
                    var isValidOTP = authenticator.ValidateTwoFactorPIN(_deviceService.GetDeviceInfo().Identifier.ToString(), otp);
                    if (isValidOTP)
                    {
                        _proxy.Invoke("onCommandResult", connectionId, "String", $"OTP valid.");
                    }
                    else
                    {
                        conn.Rollback();
                        _proxy.Invoke("onCommandResult", connectionId, "String", $"OTP invalid.");
                        return;
                    }
                    try
                    {
                        // Appending a newline and "--" makes the last batch flush. For example,
                        // "SELECT 1" is read as the lines "SELECT 1" and "--", and the second line
                        // runs the first. Any line starting with "--" ends a batch, so comment
                        // lines act as separators and are never sent to the database.
                        using (var reader = new StringReader(parameters[0] + Environment.NewLine + "--"))
                        {
                            var sb = new StringBuilder();
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                if (line.StartsWith("--"))
                                {
                                    // Consecutive separators with nothing between them run
                                    // nothing.
                                    if (sb.Length > 0)
                                    {
                                        _proxy.Invoke("onCommandResult", connectionId, "String", $"Executing SQL");
                                        // SQLDownload returns the rows as CSV; plain SQL goes
                                        // through the device service and the result is tagged
                                        // Json.
                                        if (command == "SQLDownload")
                                        {
                                            _proxy.Invoke("onCommandResult", connectionId, "Csv", conn.ExecuteEntities(sb.ToString()).ToCsv());
                                        }
                                        else
                                        {
                                            _proxy.Invoke("onCommandResult", connectionId, "Json", _deviceService.QueryDeviceDatabase(conn, sb.ToString()));
                                        }
                                        sb.Clear();
                                    }
                                }
                                else
                                {
                                    sb.AppendLine(line);
                                }
                            }
                        }

                        if (isValidOTP)
                        {
                            // All batches share one transaction, so the script's changes are
                            // committed together after the last batch.
                            conn.Commit();
                        }
                        else
                        {
                            conn.Rollback();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in any batch rolls back the whole script, including batches
                        // that already ran and reported results; the exception message is sent to
                        // the caller.
                        conn.Rollback();
                        _proxy.Invoke("onCommandResult", connectionId, "String", ex.Message);
                    }
                }
            }

            if (command.StartsWith("Sync"))
            {
                // An exception thrown while starting a synchronization is returned to the caller
                // as text instead of escaping the handler.
                var syncEngine = _lifetime.Resolve<ISyncEngine>();
                try
                {
                    if (command == "SyncAll")
                    {
                        syncEngine.BeginFullSynchronize();
                    } if (command == "SyncSystem")
                    {
                        syncEngine.BeginSystemSynchronize();
                    }
                    else if (command == "SyncData")
                    {
                        syncEngine.BeginSynchronize();
                    }
                    else if (command == "SyncTable")
                    {
                        // For SyncTable, parameters[0] is the table name.
                        syncEngine.BeginSynchronize(parameters[0]);
                    }
                    // Sent once the Begin call returns, so it reports that synchronization
                    // started, not that it finished.
                    _proxy.Invoke("onCommandResult", connectionId, "String", "Synchronization started.");
                }
                catch (Exception ex)
                {
                    _proxy.Invoke("onCommandResult", connectionId, "String", ex.Message);
                }
            }
            if (command == "DatabaseUpload")
            {
                // The four handlers below share these captured locals: a finished upload sets
                // complete, while a failed or canceled upload sets both.
                bool failed = false;
                bool complete = false;
                EventHandler<UploadProgressEventArgs> uploadProgress = (object o, UploadProgressEventArgs args) =>
                {
                    _proxy.Invoke("onCommandResult", connectionId, "String", $"Uploading {args.Progress}%.");
                };
                EventHandler<UploadFinishedEventArgs> uploadFinished = (object o, UploadFinishedEventArgs args) =>
                {
                    complete = true;
                };
                EventHandler<UploadFailedEventArgs> uploadFailed = (object o, UploadFailedEventArgs args) =>
                {
                    complete = true;
                    failed = true;
                };
                EventHandler<EventArgs> uploadCanceled = (object o, EventArgs args) =>
                {
                    complete = true;
                    failed = true;
                };
                try
                {
                    var uploadService = _lifetime.Resolve<IUploadService>();
                    uploadService.UploadProgress += uploadProgress;
                    uploadService.UploadFinished += uploadFinished;
                    uploadService.UploadFailed += uploadFailed;
                    uploadService.UploadCanceled += uploadCanceled;
                    try
                    {
                        _proxy.Invoke("onCommandResult", connectionId, "String", "Starting database upload.");
                        uploadService.BeginUploadDatabase();
                        // Polls every 2.5 seconds, blocking this handler's thread until one of the
                        // finishing events fires; meanwhile the progress handler keeps sending
                        // percentages to the caller.
                        while (!complete)
                        {
                            Task.Delay(2500).GetAwaiter().GetResult();
                        }
                        _proxy.Invoke("onCommandResult", connectionId, "String", "Finished database upload " + (failed ? "failed" : "complete") + ".");
                    }
                    catch (Exception ex)
                    {
                        _proxy.Invoke("onCommandResult", connectionId, "String", ex.Message);
                    }
                    finally
                    {
                        // The handlers are detached in finally so that a later upload does not
                        // report to this caller.
                        uploadService.UploadProgress -= uploadProgress;
                        uploadService.UploadFinished -= uploadFinished;
                        uploadService.UploadFailed -= uploadFailed;
                        uploadService.UploadCanceled -= uploadCanceled;
                    }
                }
                catch (Exception ex)
                {
                    _proxy.Invoke("onCommandResult", connectionId, "String", ex.Message);
                }
            }
        }

        public void Disconnect()
        {
            if (_connection != null)
            {
                try
                {
                    // Handlers are removed before Stop so that closing this connection on purpose
                    // does not trigger the Closed reconnect.
                    _connection.Closed -= Connection_Closed;
                    _connection.StateChanged -= Connection_StateChanged;
                    _connection.Error -= Connection_Error;
                    try
                    {
                        _connection.Stop();
                    }
                    catch { }
                    finally
                    {
                        _connecting = false;
                    }
                    _connection.Dispose();
                    // Exceptions from Stop and from the whole teardown are swallowed, and nulling
                    // _connection makes a second call do nothing.
                    _connection = null;
                }
                catch { }
            }
        }

        public void Reset(TimeSpan inactivityTimeout)
        {
            // For example, with a 5-minute timeout and a last ping 6 minutes ago, inactive is 6
            // minutes, which exceeds the timeout, so a reconnect is queued.
            if (_connecting)
            {
                // let current attempt keep trying before resetting the whole connection
                return;
            }
            var inactive = DateTime.Now.Subtract(_lastPing);
            if (inactive > inactivityTimeout)
            {
                lock (_syncRoot)
                {
                    // Second check under the lock, because Connect sets _connecting before it
                    // takes this same lock.
                    if (_connecting)
                    {
                        return;
                    }
                }
                // Connect runs on a background task and disconnects the current connection itself
                // before building a new one.
                Task.Run(() =>
                {
                    Logger.Info("Resetting signalR connection after inactivity timeout ", inactive);
                    Connect();
                });
            }
        }
    }
}
