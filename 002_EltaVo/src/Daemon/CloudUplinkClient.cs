/*
 * Maintains one outgoing WebSocket link from this daemon to a cloud hub. It reports this node's
 * servers on connect and every few seconds, and runs the remote commands that arrive over the same
 * socket. Start checks configuration and launches ConnectionLoop on the thread pool. Each pass of
 * that loop opens a socket, sends a handshake, and then runs TelemetryLoop next to ReceiveLoop
 * until the link drops. Depending on how it dropped, the loop reconnects with growing backoff,
 * reconnects at once after a token rotation, or stops for good when the credential is refused.
 * Received frames are either consumed as token-rotation control frames or dispatched through
 * HandleIncomingCommand to ExecuteServerActionCoreAsync, and every reply leaves through
 * SendMessageAsync on the shared _ws field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EltaVo.Functions;

namespace EltaVo.Daemon
{
    /// <summary>
    /// Used mainly through the static Instance. Start, Stop and Restart control the background
    /// loop, and Status, StatusMessage and StatusChanged report its progress to the rest of the
    /// daemon.
    /// </summary>
    public class CloudUplinkClient
    {
        /// <summary>
        /// Per-connection facts written by ReceiveLoop and read by ConnectionLoop once that
        /// connection ends. A fresh instance on every pass keeps a rotation or close code from one
        /// connection from leaking into the next.
        /// </summary>
        private sealed class UplinkSessionState
        {
            /// <summary>
            /// Set when a rotation frame was applied successfully. It is volatile because it is
            /// written inside the receive path and read by the connection loop after awaits that
            /// may resume on other threads.
            /// </summary>
            public volatile bool TokenRotated;
            /// <summary>
            /// Close status from the hub's close frame. It stays null when the connection ended
            /// without a close frame or when the frame carried no status.
            /// </summary>
            public int? PeerCloseCode;
            /// <summary>
            /// Reason from the most recent rotation frame that was consumed but not applied. It is
            /// cleared again by a later successful rotation, and it replaces the hub's stop reason
            /// when the close code is the rotation code.
            /// </summary>
            public string? RotationFailureReason;
        }

        /// <summary>
        /// Process-wide instance. The public constructor does not stop other instances from being
        /// created, but each one keeps its own socket and loop state.
        /// </summary>
        public static CloudUplinkClient Instance { get; } = new CloudUplinkClient();

        /// <summary>
        /// Socket of the current connection, read by SendMessageAsync for every outgoing message.
        /// It is null between connections, so sends made then are dropped.
        /// </summary>
        private ClientWebSocket? _ws;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Guards Start against launching a second loop. ConnectionLoop also sets it to false when
        /// it stops after a refused credential, so a later Start can run again.
        /// </summary>
        private bool _isRunning;

        public CloudUplinkStatus Status { get; private set; } = CloudUplinkStatus.Disabled;

        /// <summary>
        /// Raised from SetStatus on whatever thread changes the status, which includes the
        /// background connection loop, so subscribers that touch UI state must marshal for
        /// themselves.
        /// </summary>
        public event Action<CloudUplinkStatus, string> StatusChanged;

        public DateTime? LastHeartbeat { get; private set; }

        /// <summary>
        /// When set, TelemetryLoop ends at its next check while the receive side stays connected.
        /// This makes it possible to exercise a link that is open but silent.
        /// </summary>
        public bool SimulateTelemetryFailure { get; set; } = false;

        public string StatusMessage { get; private set; } = "Disabled";

        public CloudUplinkClient() { }

        /// <summary>
        /// Returns without effect while a loop is already running. It then runs the configuration
        /// checks in order: sync enabled, node paired, hub URL present. The first check that fails
        /// sets the matching status and returns before any socket is created.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;

            // The Master Node database is initialized even when cloud sync is off, so local
            // permission and audit features work on their own. An initialization failure is logged
            // and does not block the uplink.
            if (AppConfig.MasterNodeEnabled)
            {
                try { MasterNodeDbService.Instance.Initialize(); }
                catch (Exception ex) { Logger.LogError("[TELROVEL-Cloud] Failed to initialize Master Node database", ex); }
            }

            if (!AppConfig.CloudSyncEnabled)
            {
                SetStatus(CloudUplinkStatus.Disabled, "Cloud Uplink disabled in settings");
                return;
            }

            if (!AppConfig.IsCloudPaired)
            {
                SetStatus(CloudUplinkStatus.Disabled, "Not paired. Use Settings > Pair Node with a code from the Cloud dashboard.");
                return;
            }

            if (string.IsNullOrWhiteSpace(AppConfig.CloudHubUrl))
            {
                SetStatus(CloudUplinkStatus.Error, "Missing TELROVEL-Cloud Hub URL");
                return;
            }

            // The running flag and the token source are set before the task is launched, so the
            // loop's first condition check sees them.
            _isRunning = true;
            _cts = new CancellationTokenSource();

            // Fire-and-forget: Start returns at once, and connection failures show up only through
            // Status and StatusChanged.
            Task.Run(() => ConnectionLoop(_cts.Token));
            Logger.Log("", $"[TELROVEL-Cloud] Uplink agent started -> targeting {AppConfig.CloudHubUrl}");
        }

        /// <summary>
        /// Clears the running flag, cancels the loop token, and aborts the current socket so a
        /// pending receive or send ends at once. Exceptions from an already disposed socket are
        /// ignored.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            try
            {
                _cts?.Cancel();
                // Abort is called before Dispose so that awaits inside ReceiveLoop and
                // TelemetryLoop fault immediately instead of waiting for a close handshake.
                _ws?.Abort();
                _ws?.Dispose();
                _ws = null;
            }
            catch { }

            SetStatus(CloudUplinkStatus.Disabled, "Cloud Uplink stopped");
        }

        /// <summary>
        /// Stop followed by Start. The old loop may still be unwinding when the new one begins,
        /// which is why each connection pass keeps its own socket variable.
        /// </summary>
        public void Restart()
        {
            Stop();
            Thread.Sleep(300);
            Start();
        }

        /// <summary>
        /// One pass per connection attempt. A pass builds the URL and socket, connects with a
        /// 10-second limit, runs telemetry and receive until the link ends, and then decides among
        /// three outcomes. A rotated token reconnects at once, a stop-worthy close code or HTTP
        /// 401/403 ends the loop with AuthenticationFailed, and anything else waits for the backoff
        /// and retries.
        /// </summary>
        private async Task ConnectionLoop(CancellationToken token)
        {
            // Retry delay in seconds. It doubles after every failed pass up to 30, giving 3, 6,
            // 12, 24, 30, 30. It is reset to 3 whenever a socket opens or a token rotates.
            int backoffSeconds = 3;
            bool stoppedOnAuthFailure = false;

            // Both conditions are checked because Stop clears the flag and also cancels the token,
            // and a refused credential clears only the flag.
            while (_isRunning && !token.IsCancellationRequested)
            {
                // The three catch blocks read this object, so it is created outside the try.
                var sessionState = new UplinkSessionState();
                // This connection's own socket: after a Restart, _ws may already hold the next one.
                ClientWebSocket? ws = null;

                try
                {
                    string url = AppConfig.CloudHubUrl.Trim();
                    if (!url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) &&
                        !url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                    {
                        url = url.Replace("http://", "ws://").Replace("https://", "wss://");
                        if (!url.StartsWith("ws://") && !url.StartsWith("wss://"))
                            url = "wss://" + url;
                    }

                    Uri serverUri = new Uri(url);
                    _ws = ws = new ClientWebSocket();
                    // Keeps the HTTP status code of a rejected handshake readable.
                    ws.Options.CollectHttpResponseDetails = true;

                    // The agent key is sent as a bearer token. When a node id is configured it
                    // identifies the node; otherwise the node name is sent instead, as when a node
                    // is not yet fully enrolled.
                    string key = AppConfig.CloudAgentKey.Trim();
                    string nodeId = AppConfig.CloudNodeId.Trim();
                    ws.Options.SetRequestHeader("Authorization", $"Bearer {key}");
                    if (nodeId.Length > 0)
                        ws.Options.SetRequestHeader("X-TELROVEL-Node-Id", nodeId);
                    else
                        ws.Options.SetRequestHeader("X-TELROVEL-Node-Name", AppConfig.CloudNodeName);

                    SetStatus(CloudUplinkStatus.Connecting, $"Connecting to {serverUri.Host}...");

                    // Linked source: Stop still cancels the connect, and the 10-second limit adds
                    // its own cancel. A timeout alone raises OperationCanceledException while the
                    // outer token is not cancelled, so the first catch's filter fails and the
                    // generic catch reports an error and retries.
                    using (CancellationTokenSource connectCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        connectCts.CancelAfter(TimeSpan.FromSeconds(10));
                        await ws.ConnectAsync(serverUri, connectCts.Token);
                    }

                    // ConnectAsync normally either opens the socket or throws. This check keeps
                    // the session code from running on any other state, and in that case the pass
                    // simply falls through to the backoff.
                    if (ws.State == WebSocketState.Open)
                    {
                        backoffSeconds = 3;
                        SetStatus(CloudUplinkStatus.Connected, $"Linked to TELROVEL-Cloud ({serverUri.Host})");

                        // The handshake is sent before telemetry starts, so it is the first
                        // message the hub receives on this connection.
                        await SendHandshakeAsync();

                        // Telemetry gets its own linked token so it can be stopped as soon as
                        // receiving ends, without cancelling the outer loop token.
                        using (CancellationTokenSource telemetryCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            Task telemetryTask = TelemetryLoop(ws, telemetryCts.Token);

                            // ReceiveLoop blocks until the hub closes the link, the socket leaves
                            // the Open state, or a post-rotation wait times out. Its return value
                            // is the close code, when one is known.
                            int? closeCode = await ReceiveLoop(ws, sessionState, token);
                            telemetryCts.Cancel();
                            // Awaiting the cancelled telemetry task makes sure no heartbeat is
                            // still being sent on this socket when it is disposed. Its
                            // cancellation exception is discarded.
                            try { await telemetryTask; } catch { }

                            // ReceiveLoop can return null when it exits because the socket state
                            // changed. The code recorded in the session state is used as a
                            // fallback in that case.
                            closeCode ??= sessionState.PeerCloseCode;

                            // A successful rotation takes priority over any close code. continue
                            // skips the backoff and the auth checks, the finally block still
                            // disposes this socket, and the next pass connects with the new
                            // credential.
                            if (sessionState.TokenRotated)
                            {
                                backoffSeconds = 3;
                                SetStatus(CloudUplinkStatus.Connecting, "Node token rotated; reconnecting to TELROVEL-Cloud...");
                                continue;
                            }

                            // CloudCloseCodes decides which close codes end the uplink instead of
                            // causing a retry. A normal close with no matching reason falls
                            // through to the usual backoff and reconnect.
                            if (closeCode.HasValue && CloudCloseCodes.TryGetStopReason(closeCode.Value, out string? stopReason))
                            {
                                // The hub closed with the rotation code, but the rotation frame
                                // was consumed without being applied. The hub's reason is replaced
                                // with the local failure reason, so the status tells the operator
                                // to pair again.
                                if (closeCode.Value == CloudCloseCodes.TokenRotated &&
                                    !string.IsNullOrWhiteSpace(sessionState.RotationFailureReason))
                                {
                                    stopReason = $"Node token rotation failed ({sessionState.RotationFailureReason}). Pair the node again with a new code from the Cloud dashboard.";
                                }
                                stoppedOnAuthFailure = true;
                                SetStatus(CloudUplinkStatus.AuthenticationFailed, stopReason!);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only a cancellation caused by Stop lands here. A connect timeout or any
                    // other cancellation goes to the generic handler below.
                    break;
                }
                catch (WebSocketException wsEx)
                {
                    // HttpStatusCode is readable after a failed handshake because response details
                    // are collected. It is 0 when the failure came before any socket was created.
                    int httpCode = ws != null ? (int)ws.HttpStatusCode : 0;
                    int? closeCode = sessionState.PeerCloseCode;

                    // A socket error that happens after a successful rotation still leads to an
                    // immediate reconnect, as in the normal path.
                    if (sessionState.TokenRotated)
                    {
                        backoffSeconds = 3;
                        SetStatus(CloudUplinkStatus.Connecting, "Node token rotated; reconnecting to TELROVEL-Cloud...");
                        continue;
                    }

                    if (closeCode.HasValue && CloudCloseCodes.TryGetStopReason(closeCode.Value, out string? stopReason))
                    {
                        if (closeCode.Value == CloudCloseCodes.TokenRotated &&
                            !string.IsNullOrWhiteSpace(sessionState.RotationFailureReason))
                        {
                            stopReason = $"Node token rotation failed ({sessionState.RotationFailureReason}). Pair the node again with a new code from the Cloud dashboard.";
                        }
                        stoppedOnAuthFailure = true;
                        SetStatus(CloudUplinkStatus.AuthenticationFailed, stopReason!);
                    }
                    else if (httpCode == 403)
                    {
                        // HTTP 403 during the handshake is treated as a revoked credential.
                        // Retrying would repeat the same refusal, so the loop is stopped.
                        stoppedOnAuthFailure = true;
                        SetStatus(CloudUplinkStatus.AuthenticationFailed,
                            "Cloud revoked this node's credential. Pair the node again with a new code from the Cloud dashboard.");
                    }
                    else if (httpCode == 401)
                    {
                        // HTTP 401 is treated as an unknown or invalid credential and also stops
                        // the loop. Any other WebSocket failure is retried with backoff.
                        stoppedOnAuthFailure = true;
                        SetStatus(CloudUplinkStatus.AuthenticationFailed,
                            "Cloud rejected this node's credential (not enrolled or invalid token). Pair the node again in Settings.");
                    }
                    else
                    {
                        // The message shows the delay that is about to be used. For example, on
                        // the third failure in a row it reads 12s, and the value is then doubled
                        // to 24.
                        SetStatus(CloudUplinkStatus.Disconnected, $"Connection failed: {wsEx.Message}. Retrying in {backoffSeconds}s...");
                    }
                }
                catch (Exception ex)
                {
                    // The generic handler covers the connect timeout, a malformed hub URL, and
                    // errors thrown while the session runs. It keeps the same rotation and
                    // close-code precedence as the other handlers, and everything else is reported
                    // as Error and retried.
                    int? closeCode = sessionState.PeerCloseCode;
                    if (sessionState.TokenRotated)
                    {
                        backoffSeconds = 3;
                        SetStatus(CloudUplinkStatus.Connecting, "Node token rotated; reconnecting to TELROVEL-Cloud...");
                        continue;
                    }

                    if (closeCode.HasValue && CloudCloseCodes.TryGetStopReason(closeCode.Value, out string? stopReason))
                    {
                        if (closeCode.Value == CloudCloseCodes.TokenRotated &&
                            !string.IsNullOrWhiteSpace(sessionState.RotationFailureReason))
                        {
                            stopReason = $"Node token rotation failed ({sessionState.RotationFailureReason}). Pair the node again with a new code from the Cloud dashboard.";
                        }
                        stoppedOnAuthFailure = true;
                        SetStatus(CloudUplinkStatus.AuthenticationFailed, stopReason!);
                    }
                    else
                    {
                        SetStatus(CloudUplinkStatus.Error, $"Uplink error: {ex.Message}. Retrying in {backoffSeconds}s...");
                    }
                }
                finally
                {
                    // Runs for every exit path, including the continue statements above. It
                    // disposes only this pass's socket, never a newer one created by a restart.
                    try { ws?.Dispose(); } catch { }
                    // _ws is cleared only if it still refers to this pass's socket. If a restart
                    // has already stored a newer socket there, that socket is left in place.
                    Interlocked.CompareExchange(ref _ws, null, ws);
                }

                // This check comes after the finally block, so the socket is already disposed when
                // the loop exits. Clearing the running flag here lets a later Start begin again.
                if (stoppedOnAuthFailure)
                {
                    _isRunning = false;
                    Logger.Log("", "[TELROVEL-Cloud] Uplink stopped: node credential was refused by Cloud.");
                    break;
                }

                // No delay follows a rotation, so the fresh credential is used right away.
                if (_isRunning && !token.IsCancellationRequested && !sessionState.TokenRotated)
                {
                    // The empty continuation absorbs the cancellation a Stop causes during the
                    // wait. The loop then exits through its own condition instead of an exception.
                    await Task.Delay(TimeSpan.FromSeconds(backoffSeconds), token).ContinueWith(_ => { });
                    // Doubling happens after the wait. With the cap, a long outage settles at one
                    // attempt every 30 seconds.
                    backoffSeconds = Math.Min(backoffSeconds * 2, 30);
                }
            }

            // An AuthenticationFailed status is left visible. Every other exit reports the uplink
            // as idle.
            if (!stoppedOnAuthFailure)
            {
                SetStatus(CloudUplinkStatus.Disabled, "Cloud Uplink idle");
            }
        }

        /// <summary>
        /// First message of each connection. It describes the host and lists this node's servers.
        /// An empty node id is sent as a JSON null rather than an empty string, and the leading "v"
        /// of the built-in version text is stripped.
        /// </summary>
        private async Task SendHandshakeAsync()
        {
            var handshake = new
            {
                type = "AGENT_HANDSHAKE",
                nodeName = AppConfig.CloudNodeName,
                nodeId = string.IsNullOrWhiteSpace(AppConfig.CloudNodeId) ? null : AppConfig.CloudNodeId,
                panelVersion = "v0.1.3".TrimStart('v'),
                os = Environment.OSVersion.ToString(),
                hostname = Environment.MachineName,
                cpuCores = Environment.ProcessorCount,
                timestamp = DateTime.UtcNow,
                servers = ApiServer.GetEnrichedServers()
            };
            await SendMessageAsync(handshake);
        }

        /// <summary>
        /// Sends one NODE_HEARTBEAT with system status and the server list, then records per-server
        /// telemetry in the local database when Master Node mode is on. Command handlers also call
        /// it after start, stop and update actions, so the hub sees the change without waiting for
        /// the next timer tick. Every exception is swallowed.
        /// </summary>
        private async Task SendImmediateHeartbeatAsync()
        {
            try
            {
                // Both snapshots are taken once and used for the message and for the database
                // rows, so the two describe the same moment.
                var enrichedServers = ApiServer.GetEnrichedServers();
                var systemStatus = ApiServer.GetSystemStatus();

                var heartbeat = new
                {
                    type = "NODE_HEARTBEAT",
                    nodeName = AppConfig.CloudNodeName,
                    timestamp = DateTime.UtcNow,
                    systemStatus,
                    servers = enrichedServers
                };
                await SendMessageAsync(heartbeat);
                // LastHeartbeat is updated only once SendMessageAsync has completed.
                LastHeartbeat = DateTime.UtcNow;

                // Record per-server telemetry into the local Master Node database.
                if (AppConfig.MasterNodeEnabled)
                {
                    try
                    {
                        // CPU load is a single node-wide value and is recorded against every
                        // server row.
                        double? currentLoad = null;
                        // The value is read through dynamic binding. A missing member or a failed
                        // conversion leaves the load null, and memory and player counts are still
                        // recorded.
                        try { currentLoad = Convert.ToDouble(((dynamic)systemStatus).cpu.percentUsed); } catch { }

                        foreach (var s in enrichedServers)
                        {
                            MasterNodeDbService.Instance.RecordTelemetry(
                                s.id,
                                currentLoad,
                                (long)s.memoryMB,
                                s.currentPlayers
                            );
                        }
                    }
                    catch { }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sends a heartbeat about every 4 seconds while this connection's socket is open. When the
        /// linked token is cancelled, the Task.Delay throws and ends the task, and ConnectionLoop
        /// discards that exception.
        /// </summary>
        private async Task TelemetryLoop(ClientWebSocket ws, CancellationToken token)
        {
            while (ws.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                // Checked before each send, so setting the flag stops heartbeats within one
                // interval.
                if (SimulateTelemetryFailure)
                {
                    Logger.Log("", "[TELROVEL-Cloud] Telemetry loop ended due to simulated failure.");
                    break;
                }

                try
                {
                    await SendImmediateHeartbeatAsync();
                }
                catch (Exception)
                {
                    break;
                }
                // The interval is counted after each send completes, so the real period is 4
                // seconds plus however long the heartbeat took.
                await Task.Delay(4000, token);
            }
        }

        /// <summary>
        /// Reads whole messages from this connection until it closes. A rotation frame only updates
        /// the session state. Every other message is handed to HandleIncomingCommand on the thread
        /// pool. The return value is the peer's close code, the rotation code after a post-rotation
        /// timeout, or whatever code the session state holds.
        /// </summary>
        private async Task<int?> ReceiveLoop(ClientWebSocket ws, UplinkSessionState sessionState, CancellationToken token)
        {
            // A 64 KiB receive buffer is reused for every fragment. Messages larger than this span
            // several receives and are joined in the memory stream.
            byte[] buffer = new byte[65536];

            while (ws.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                using (var ms = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    // After a successful rotation, each later receive gets only 2 seconds. The hub
                    // is expected to close the old session, and if it does not, the wait ends and
                    // the connection is recycled anyway.
                    using (CancellationTokenSource? postRotateCloseCts = sessionState.TokenRotated
                        ? CancellationTokenSource.CreateLinkedTokenSource(token)
                        : null)
                    {
                        postRotateCloseCts?.CancelAfter(TimeSpan.FromSeconds(2));
                        CancellationToken receiveToken = postRotateCloseCts?.Token ?? token;
                        do
                        {
                            try
                            {
                                // Several fragments of one message are read with the same token,
                                // so the 2-second limit covers the whole message and not each
                                // fragment.
                                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), receiveToken);
                            }
                            catch (OperationCanceledException) when (sessionState.TokenRotated && !token.IsCancellationRequested)
                            {
                                // The time limit after a rotation has expired while Stop has not
                                // been called. Returning the rotation code ends the session
                                // normally, and ConnectionLoop reconnects.
                                return CloudCloseCodes.TokenRotated;
                            }
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                // The code is stored in the session state before the close
                                // handshake is answered. If CloseOutputAsync throws something
                                // other than a WebSocketException, the exception leaves this
                                // method but ConnectionLoop's catch blocks can still read the
                                // code.
                                int? peerCloseCode = result.CloseStatus.HasValue ? (int)result.CloseStatus.Value : null;
                                sessionState.PeerCloseCode = peerCloseCode;
                                Logger.Log("", $"[TELROVEL-Cloud] Cloud closed the uplink (code {peerCloseCode?.ToString() ?? "none"}).");
                                try
                                {
                                    // Answering the close keeps the shutdown orderly on both
                                    // sides. A failed reply is only logged, because the hub's code
                                    // has already been captured.
                                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", token);
                                }
                                catch (WebSocketException closeEx)
                                {
                                    Logger.Log("", $"[TELROVEL-Cloud] Close handshake did not complete cleanly: {closeEx.Message}");
                                }
                                return peerCloseCode;
                            }

                            // Only the bytes actually received are copied. For example, a message
                            // split into fragments of 65536 and 1200 bytes gives a 66736-byte
                            // payload.
                            ms.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);
                    }

                    ms.Seek(0, SeekOrigin.Begin);
                    // The whole message is decoded as UTF-8 text, even if the hub sent a binary
                    // frame.
                    string jsonString = Encoding.UTF8.GetString(ms.ToArray());

                    // Rotation frames are handled inline, not on the thread pool. The session
                    // state is therefore set before the next receive, and the 2-second limit
                    // applies to that receive.
                    if (TryHandleRotateNodeTokenFrame(jsonString, out bool rotated, out string? rotationFailureReason))
                    {
                        if (rotated)
                        {
                            sessionState.TokenRotated = true;
                            sessionState.RotationFailureReason = null;
                        }
                        else
                        {
                            sessionState.TokenRotated = false;
                            sessionState.RotationFailureReason = rotationFailureReason;
                        }
                        // A consumed rotation frame never reaches the command handler, whether it
                        // was applied or rejected.
                        continue;
                    }

                    // Commands run in the background, so a slow action such as a backup does not
                    // stop this loop from reading. Commands can therefore run at the same time and
                    // finish in any order.
                    _ = Task.Run(() => HandleIncomingCommand(jsonString));
                }
            }

            // Reached when the socket leaves the Open state or the token is cancelled without a
            // close frame having been read.
            return sessionState.PeerCloseCode;
        }



        /// <summary>
        /// Handles the daemon-local ROTATE_NODE_TOKEN control frame when present.
        /// Returns whether the frame was consumed as a ROTATE_NODE_TOKEN frame; rotated tells
        /// whether the active session must be recycled.
        /// Malformed ROTATE_NODE_TOKEN frames are ignored without tearing down the session.
        /// </summary>
        public static bool TryHandleRotateNodeTokenFrame(string json, out bool rotated)
        {
            // Overload for callers that do not need the failure reason.
            return TryHandleRotateNodeTokenFrame(json, out rotated, out _);
        }

        /// <summary>
        /// Returns true when the frame counts as a rotation frame, whether or not the rotation
        /// succeeded. Returns false so the frame goes on to the command handler. For example, an
        /// object with action "rotate_node_token", version 1 and valid fields is applied, the same
        /// frame with version 2 is consumed with a failure reason, and an object with action "PING"
        /// returns false.
        /// </summary>
        public static bool TryHandleRotateNodeTokenFrame(string json, out bool rotated, out string? failureReason)
        {
            rotated = false;
            failureReason = null;

            // Empty or whitespace frames are never consumed. They go to the command handler, where
            // parsing fails.
            if (string.IsNullOrWhiteSpace(json))
                return false;

            // The raw-text check decides whether input that cannot be read as an object still
            // counts as a rotation attempt. Without it, a malformed rotation frame would reach the
            // command handler and get a generic error reply.
            bool looksLikeRotateFrame = json.Contains("ROTATE_NODE_TOKEN", StringComparison.OrdinalIgnoreCase);

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A JSON array or scalar is consumed only if its text mentions the action name, so
                // unrelated non-object input still reaches the command handler.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    if (looksLikeRotateFrame)
                    {
                        failureReason = "root element is not a JSON object";
                        return true;
                    }
                    return false;
                }

                // A missing or non-string action becomes empty, which never matches and returns
                // false.
                string action = root.TryGetProperty("action", out var actionEl) && actionEl.ValueKind == JsonValueKind.String
                    ? (actionEl.GetString() ?? string.Empty)
                    : string.Empty;

                // The action name is matched case-insensitively.
                if (!string.Equals(action, "ROTATE_NODE_TOKEN", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Only the integer 1 is accepted as the version. A missing value, a string "1", or
                // a fractional number is rejected, and the frame is consumed without changing the
                // credential.
                if (!root.TryGetProperty("version", out var versionEl) ||
                    versionEl.ValueKind != JsonValueKind.Number ||
                    !versionEl.TryGetInt32(out int version) ||
                    version != 1)
                {
                    failureReason = "unsupported or missing contract version";
                    Logger.Log("", "[TELROVEL-Cloud] Ignored ROTATE_NODE_TOKEN frame: unsupported or missing contract version.");
                    return true;
                }

                // Both fields are trimmed, and missing or non-string values become empty strings.
                // All validation of them is left to AppConfig.TryRotateCloudNodeToken, which also
                // supplies the failure reason.
                string nodeId = root.TryGetProperty("nodeId", out var nodeIdEl) && nodeIdEl.ValueKind == JsonValueKind.String
                    ? (nodeIdEl.GetString() ?? string.Empty).Trim()
                    : string.Empty;
                string newNodeToken = root.TryGetProperty("newNodeToken", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String
                    ? (tokenEl.GetString() ?? string.Empty).Trim()
                    : string.Empty;

                // The configuration is changed only through this call. When it fails, the session
                // continues with the current credential.
                if (!AppConfig.TryRotateCloudNodeToken(nodeId, newNodeToken, out failureReason))
                {
                    Logger.Log("", $"[TELROVEL-Cloud] Ignored ROTATE_NODE_TOKEN frame: {failureReason}.");
                    return true;
                }

                rotated = true;
                failureReason = null;
                Logger.Log("", $"[TELROVEL-Cloud] Rotated and verified DPAPI credential for node '{nodeId}'; reconnecting.");
                return true;
            }
            catch (JsonException)
            {
                // Parse errors count as a rotation attempt only when the raw text mentioned the
                // action. Other unparseable text goes to the command handler.
                if (looksLikeRotateFrame)
                {
                    failureReason = "malformed ROTATE_NODE_TOKEN JSON syntax";
                    Logger.Log("", "[TELROVEL-Cloud] Malformed ROTATE_NODE_TOKEN frame (invalid JSON syntax).");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any other error while applying a frame that already parsed as a rotation frame
                // is consumed. Only the exception type name goes into the reason and the log.
                failureReason = $"failed to process ROTATE_NODE_TOKEN frame ({ex.GetType().Name})";
                Logger.Log("", $"[TELROVEL-Cloud] Failed to process ROTATE_NODE_TOKEN frame ({ex.GetType().Name}).");
                return true;
            }
        }

        /// <summary>Invoked by SendMessageAsync before the WebSocket send.</summary>
        public Func<object, Task> OnSendMessageHook { get; set; }

        /// <summary>
        /// Parses a command, works out its ids, and sends it to one of three dedicated handlers or
        /// to the general path. The general path checks the sub-user's permission, runs the action,
        /// writes an audit entry and replies with a COMMAND_RESPONSE. Any exception, including a
        /// parse failure, still produces a failed COMMAND_RESPONSE carrying whatever ids were read
        /// before the failure.
        /// </summary>
        public async Task HandleIncomingCommand(string json)
        {
            string commandId = "", serverId = "";
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The command name comes from "action", or from "type" when "action" is absent.
                // GetString throws for non-string values, which sends the command to the error
                // reply.
                string action = root.TryGetProperty("action", out var act) ? (act.GetString() ?? "") : (root.TryGetProperty("type", out var typ) ? (typ.GetString() ?? "") : "");
                string requestId = root.TryGetProperty("requestId", out var rid) ? (rid.GetString() ?? "") : "";
                commandId = root.TryGetProperty("commandId", out var cid) ? (cid.GetString() ?? "") : (string.IsNullOrEmpty(requestId) ? Guid.NewGuid().ToString("N") : requestId);
                serverId = root.TryGetProperty("serverId", out var sid) ? (sid.GetString() ?? "") : "";

                // The dedicated handlers reply with requestId, so it must never be empty.
                if (string.IsNullOrEmpty(requestId)) requestId = commandId;

                Logger.Log(serverId, $"[TELROVEL-Cloud] Received remote command '{action}' (ID: {commandId})");

                string normalizedAction = action.ToUpperInvariant();
                // These three actions send their own typed responses, not COMMAND_RESPONSE.
                if (normalizedAction == "EXECUTE_SERVER_ACTION")
                {
                    await HandleExecuteServerActionAsync(root, requestId);
                }
                else if (normalizedAction == "QUERY_AUDIT_LOG")
                {
                    await HandleQueryAuditLogAsync(root, requestId);
                }
                else if (normalizedAction == "AUTH_USER_CHALLENGE")
                {
                    await HandleAuthUserChallengeAsync(root, requestId);
                }
                else
                {
                    // Sub-user fields are optional. Without a subUserId no permission check is
                    // made, and the audit entry is written as OWNER.
                    string subUserId = root.TryGetProperty("subUserId", out var subId) ? (subId.GetString() ?? "") : "";
                    string subUsername = root.TryGetProperty("subUsername", out var subUser) ? (subUser.GetString() ?? "") : "";
                    string actorIp = root.TryGetProperty("actorIp", out var ip) ? (ip.GetString() ?? "") : "";

                    // The permission check uses the upper-cased action name, and it applies only
                    // when Master Node mode is on and a sub-user is named.
                    if (AppConfig.MasterNodeEnabled && !string.IsNullOrWhiteSpace(subUserId))
                    {
                        if (!MasterNodeDbService.Instance.CheckPermission(subUserId, serverId, normalizedAction))
                        {
                            MasterNodeDbService.Instance.LogAudit(string.IsNullOrWhiteSpace(subUsername) ? subUserId : subUsername, actorIp, normalizedAction, serverId, "Permission denied: Insufficient privileges.");
                            await SendCommandResponseAsync(commandId, serverId, false, "Forbidden: Insufficient permissions.");
                            return;
                        }
                    }

                    // commandId is passed on, so CONSOLE_OUTPUT messages sent during the action
                    // can be matched to this command.
                    var result = await ExecuteServerActionCoreAsync(normalizedAction, serverId, root, commandId);
                    if (AppConfig.MasterNodeEnabled)
                    {
                        // The audit actor is the sub-user name, then the sub-user id, then OWNER.
                        // The entry is written for failed actions as well as successful ones, with
                        // the result message as its details.
                        string logUser = !string.IsNullOrWhiteSpace(subUsername) ? subUsername : (!string.IsNullOrWhiteSpace(subUserId) ? subUserId : "OWNER");
                        MasterNodeDbService.Instance.LogAudit(logUser, actorIp, normalizedAction, serverId, result.Message);
                    }
                    await SendCommandResponseAsync(commandId, serverId, result.Success, result.Message, result.Data);
                }
            }
            catch (Exception exCmd)
            {
                Logger.LogError($"Error handling cloud command", exCmd);
                // The requester learns that the command failed.
                await SendCommandResponseAsync(commandId, serverId, false, exCmd.Message);
            }
        }

        /// <summary>
        /// Checks a sub-user's credentials against the local Master Node database and answers with
        /// AUTH_USER_RESPONSE. An approval carries the user's role and per-server permission flags.
        /// Responses use the same value in type and action and echo requestId so the hub can match
        /// them to the challenge.
        /// </summary>
        private async Task HandleAuthUserChallengeAsync(JsonElement root, string requestId)
        {
            string username = root.TryGetProperty("username", out var uEl) ? (uEl.GetString() ?? "") : "";
            string authPayload = root.TryGetProperty("authPayload", out var ppEl) ? (ppEl.GetString() ?? "") : "";

            // Without Master Node mode there is no user database, so every challenge is denied and
            // nothing is audited.
            if (!AppConfig.MasterNodeEnabled)
            {
                await SendMessageAsync(new
                {
                    type = "AUTH_USER_RESPONSE",
                    action = "AUTH_USER_RESPONSE",
                    requestId = requestId,
                    status = "DENIED",
                    message = "Master Node Mode is disabled on this node."
                });
                return;
            }

            // A null result covers both wrong credentials and inactive accounts. The reply does
            // not say which one applied.
            var user = MasterNodeDbService.Instance.ValidateCredentials(username, authPayload);
            if (user == null)
            {
                await SendMessageAsync(new
                {
                    type = "AUTH_USER_RESPONSE",
                    action = "AUTH_USER_RESPONSE",
                    requestId = requestId,
                    status = "DENIED",
                    message = "Invalid credentials or inactive account."
                });
                // Failed and approved challenges are both audited against the server id "*", since
                // they concern no single server.
                MasterNodeDbService.Instance.LogAudit(username, null, "AUTH_FAILED", "*", "Authentication failed via Cloud challenge");
                return;
            }

            // Return user profile & permissions
            var perms = MasterNodeDbService.Instance.GetPermissionsForUser(user.Id).Select(perm => new
            {
                serverId = perm.ServerId,
                canStart = perm.CanStart,
                canStop = perm.CanStop,
                canRestart = perm.CanRestart,
                canConsoleRead = perm.CanConsoleRead,
                canConsoleSend = perm.CanConsoleSend,
                canFileBrowse = perm.CanFileBrowse,
                canFileEdit = perm.CanFileEdit,
                canInstallMods = perm.CanInstallMods
            }).ToList();

            // The permission list is built before this send, so a database error is raised before
            // any approval goes out.
            await SendMessageAsync(new
            {
                type = "AUTH_USER_RESPONSE",
                action = "AUTH_USER_RESPONSE",
                requestId = requestId,
                status = "APPROVED",
                user = new
                {
                    id = user.Id,
                    username = user.Username,
                    role = user.Role,
                    permissions = perms
                }
            });
            MasterNodeDbService.Instance.LogAudit(user.Username, null, "AUTH_APPROVED", "*", "Sub-user authenticated via Cloud challenge");
        }

        /// <summary>
        /// Runs an action that is wrapped in an EXECUTE_SERVER_ACTION frame, with the real action
        /// in subAction. The flow matches the general path in HandleIncomingCommand, but the reply
        /// is an EXECUTE_SERVER_ACTION_RESPONSE with status FORBIDDEN, SUCCESS or ERROR. requestId
        /// is sent back as both requestId and commandId.
        /// </summary>
        private async Task HandleExecuteServerActionAsync(JsonElement root, string requestId)
        {
            string subUserId = root.TryGetProperty("subUserId", out var subId) ? (subId.GetString() ?? "") : "";
            string subUsername = root.TryGetProperty("subUsername", out var subUser) ? (subUser.GetString() ?? "") : "";
            string serverId = root.TryGetProperty("serverId", out var sid) ? (sid.GetString() ?? "") : "";
            string subAction = root.TryGetProperty("subAction", out var saEl) ? (saEl.GetString() ?? "") : "";
            string actorIp = root.TryGetProperty("actorIp", out var ipEl) ? (ipEl.GetString() ?? "") : "";

            // Enforce sub-user permissions from the local Master Node database
            if (AppConfig.MasterNodeEnabled && !string.IsNullOrWhiteSpace(subUserId))
            {
                // Here the permission check gets subAction exactly as received, while the audit
                // entry below stores it upper-cased.
                if (!MasterNodeDbService.Instance.CheckPermission(subUserId, serverId, subAction))
                {
                    MasterNodeDbService.Instance.LogAudit(
                        string.IsNullOrWhiteSpace(subUsername) ? subUserId : subUsername,
                        actorIp, subAction, serverId,
                        "Permission denied: Insufficient privileges.");

                    await SendMessageAsync(new
                    {
                        type = "EXECUTE_SERVER_ACTION_RESPONSE",
                        action = "EXECUTE_SERVER_ACTION_RESPONSE",
                        requestId = requestId,
                        commandId = requestId,
                        serverId = serverId,
                        status = "FORBIDDEN",
                        message = "Insufficient permissions",
                        success = false
                    });
                    return;
                }
            }

            // requestId is passed as the command id, so console output from this action carries
            // the same id as the final response.
            var result = await ExecuteServerActionCoreAsync(subAction, serverId, root, requestId);

            if (AppConfig.MasterNodeEnabled)
            {
                string logUsername = !string.IsNullOrWhiteSpace(subUsername) ? subUsername : (!string.IsNullOrWhiteSpace(subUserId) ? subUserId : "OWNER");
                MasterNodeDbService.Instance.LogAudit(logUsername, actorIp, subAction.ToUpperInvariant(), serverId, result.Message);
            }

            // The response includes both a status string and a success flag, so the receiving side
            // can read either one.
            await SendMessageAsync(new
            {
                type = "EXECUTE_SERVER_ACTION_RESPONSE",
                action = "EXECUTE_SERVER_ACTION_RESPONSE",
                requestId = requestId,
                commandId = requestId,
                serverId = serverId,
                status = result.Success ? "SUCCESS" : "ERROR",
                success = result.Success,
                message = result.Message,
                data = result.Data
            });
        }

        /// <summary>
        /// Returns one page of the local audit log, optionally filtered to a single server. total
        /// counts every matching entry, not just this page, so the caller can page through with
        /// limit and offset.
        /// </summary>
        private async Task HandleQueryAuditLogAsync(JsonElement root, string requestId)
        {
            // A missing limit or offset falls back to 50 and 0. A value sent as a JSON string
            // makes TryGetInt32 throw, which ends in the error reply from HandleIncomingCommand.
            int limit = root.TryGetProperty("limit", out var lEl) && lEl.TryGetInt32(out int l) ? l : 50;
            int offset = root.TryGetProperty("offset", out var oEl) && oEl.TryGetInt32(out int o) ? o : 0;
            // A blank or missing serverId means no filter, so entries for all servers are
            // returned.
            string? filterServer = root.TryGetProperty("serverId", out var sEl) ? sEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(filterServer)) filterServer = null;

            if (!AppConfig.MasterNodeEnabled)
            {
                await SendMessageAsync(new
                {
                    type = "QUERY_AUDIT_LOG_RESPONSE",
                    action = "QUERY_AUDIT_LOG_RESPONSE",
                    requestId = requestId,
                    success = false,
                    message = "Master Node Mode is disabled on this node",
                    total = 0,
                    logs = Array.Empty<object>()
                });
                return;
            }

            var logs = MasterNodeDbService.Instance.GetAuditLogs(limit, offset, filterServer);
            // The count uses the same filter as the page query, and without limit or offset.
            int total = MasterNodeDbService.Instance.GetAuditLogCount(filterServer);

            await SendMessageAsync(new
            {
                type = "QUERY_AUDIT_LOG_RESPONSE",
                action = "QUERY_AUDIT_LOG_RESPONSE",
                requestId = requestId,
                success = true,
                total = total,
                limit = limit,
                offset = offset,
                logs = logs.Select(x => new
                {
                    id = x.Id,
                    timestamp = x.Timestamp,
                    actorUsername = x.ActorUsername,
                    actorIp = x.ActorIp,
                    action = x.Action,
                    serverId = x.ServerId,
                    details = x.Details
                })
            });
        }

        /// <summary>
        /// Common result of every action. Message is used both as the reply text and as the audit
        /// details, and Data is serialized into the reply as is.
        /// </summary>
        public class ActionExecutionResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } = string.Empty;
            public object? Data { get; set; }
        }

        /// <summary>
        /// Runs one action against one server and returns its result, so the caller can reply in
        /// its own envelope. Some branches also send their own messages directly, such as console
        /// output or PONG. Errors from GameManager, ApiServer or file access are not caught here
        /// and reach the caller's error handling.
        /// </summary>
        public async Task<ActionExecutionResult> ExecuteServerActionCoreAsync(string action, string serverId, JsonElement root, string commandId)
        {
            // The action name is matched case-insensitively. Both callers pass names in any case.
            switch (action.ToUpperInvariant())
            {
                case "START":
                    // Start, stop and restart are followed by an immediate heartbeat, so the hub
                    // sees the new state without waiting up to 4 seconds.
                    await GameManager.StartServer(serverId);
                    await SendImmediateHeartbeatAsync();
                    return new ActionExecutionResult { Success = true, Message = $"Server #{serverId} startup initiated." };

                case "STOP":
                    await GameManager.StopServer(serverId);
                    await SendImmediateHeartbeatAsync();
                    return new ActionExecutionResult { Success = true, Message = $"Server #{serverId} shutdown initiated." };

                case "RESTART":
                    await GameManager.RestartServer(serverId);
                    await SendImmediateHeartbeatAsync();
                    return new ActionExecutionResult { Success = true, Message = $"Server #{serverId} restart initiated." };

                case "KILL":
                    await GameManager.StopServer(serverId);
                    await SendImmediateHeartbeatAsync();
                    return new ActionExecutionResult { Success = true, Message = $"Server #{serverId} process killed." };

                case "UPDATE":
                    // Validation defaults to true. Only a JSON boolean overrides it, and a string
                    // such as "false" is ignored.
                    bool validate = true;
                    if (root.TryGetProperty("validate", out var valEl) && (valEl.ValueKind == JsonValueKind.True || valEl.ValueKind == JsonValueKind.False))
                        validate = valEl.GetBoolean();
                    // The update runs in the background and its errors are discarded, so success
                    // here means only that the update was started.
                    _ = Task.Run(async () =>
                    {
                        try { await GameManager.UpdateServer(serverId, validate); }
                        catch { }
                    });
                    // This heartbeat goes out right after the background update is queued, so it
                    // may not yet show the update.
                    await SendImmediateHeartbeatAsync();
                    return new ActionExecutionResult { Success = true, Message = $"Server #{serverId} update routine initiated." };

                case "RCON":
                case "EXECUTE_COMMAND":
                case "CONSOLE_COMMAND":
                case "SEND_COMMAND":
                    {
                        // Four action names share this branch. The command goes over RCON when
                        // possible and otherwise into the process's console input.
                        string cmdLine = root.TryGetProperty("command", out var cEl) ? (cEl.GetString() ?? "") : "";
                        // A non-numeric server id or an empty command skips execution and returns
                        // the not-found failure.
                        if (int.TryParse(serverId, out int numericId) && !string.IsNullOrWhiteSpace(cmdLine))
                        {
                            ServerMetadata serverMeta = GameManager.GetServerMetadata(numericId);
                            if (serverMeta?.Process != null && !serverMeta.Process.HasExited)
                            {
                                // If RCON succeeds, the command and its reply are added to the
                                // server console and also pushed to the hub as a CONSOLE_OUTPUT
                                // chunk, ahead of the final response.
                                var (rconSucceeded, rconResponse) = await EltaVo.Functions.Rcon.RconManager.Instance.ExecuteAsync(numericId, cmdLine);
                                if (rconSucceeded)
                                {
                                    serverMeta.ServerConsole?.Add($"> {cmdLine}\r\n{rconResponse}");
                                    await SendMessageAsync(new
                                    {
                                        type = "CONSOLE_OUTPUT",
                                        commandId,
                                        serverId,
                                        chunk = $"\r\n> {cmdLine}\r\n{rconResponse}\r\n"
                                    });
                                    return new ActionExecutionResult { Success = true, Message = rconResponse, Data = rconResponse };
                                }
                                else
                                {
                                    // If RCON does not succeed, the command is written to the
                                    // running process's console input. This is reported as success
                                    // because the command was dispatched, though no reply is
                                    // available.
                                    serverMeta.ServerConsole?.Input(serverMeta.Process, cmdLine, serverMeta.Process.MainWindowHandle);
                                    return new ActionExecutionResult { Success = true, Message = $"Dispatched to process: '{cmdLine}'" };
                                }
                            }
                            return new ActionExecutionResult { Success = false, Message = "Server process is not running." };
                        }
                        return new ActionExecutionResult { Success = false, Message = "Server process not found or command was empty." };
                    }

                case "CONSOLE_READ":
                case "GET_CONSOLE":
                    {
                        // A non-numeric server id still succeeds, with an empty CONSOLE_OUTPUT
                        // chunk and empty data.
                        if (int.TryParse(serverId, out int numericId))
                        {
                            ServerMetadata meta = GameManager.GetServerMetadata(numericId);
                            string consoleOutput = meta?.ServerConsole != null ? meta.ServerConsole.Get() : "";
                            // When the in-memory console is missing or blank, the last 120 lines
                            // of the server's log are read instead through ApiServer.
                            if (string.IsNullOrWhiteSpace(consoleOutput))
                                consoleOutput = ApiServer.GetFallbackServerLogTail(serverId, 120);
                            await SendMessageAsync(new
                            {
                                type = "CONSOLE_OUTPUT",
                                commandId,
                                serverId,
                                chunk = consoleOutput
                            });
                            return new ActionExecutionResult { Success = true, Message = "Console output retrieved.", Data = consoleOutput };
                        }
                        await SendMessageAsync(new
                        {
                            type = "CONSOLE_OUTPUT",
                            commandId,
                            serverId,
                            chunk = ""
                        });
                        return new ActionExecutionResult { Success = true, Message = "Empty console output.", Data = "" };
                    }

                case "GET_CONFIG":
                    {
                        // Reads the server's own key=value config file into a dictionary. A
                        // missing file returns success with an empty dictionary.
                        string configPathFile = ServerPath.GetServersConfigs(serverId, "EltaVo.cfg");
                        Dictionary<string, string> configPayload = new Dictionary<string, string>();
                        if (File.Exists(configPathFile))
                        {
                            foreach (string line in File.ReadAllLines(configPathFile))
                            {
                                // Blank lines and lines starting with # or // are skipped. Leading
                                // spaces are ignored when detecting comments.
                                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#") || line.TrimStart().StartsWith("//")) continue;
                                // The line is split at the first '=', so values may contain more
                                // '=' signs. A line that starts with '=' has an empty key and is
                                // skipped.
                                int splitIdx = line.IndexOf('=');
                                if (splitIdx > 0)
                                {
                                    string k = line.Substring(0, splitIdx).Trim();
                                    // Whitespace and surrounding double quotes are removed from
                                    // the value. For example, servername = "Alpha One" gives the
                                    // key servername and the value Alpha One. A key that appears
                                    // twice keeps its last value.
                                    string v = line.Substring(splitIdx + 1).Trim().Trim('"');
                                    configPayload[k] = v;
                                }
                            }
                        }
                        return new ActionExecutionResult { Success = true, Message = "Configuration retrieved.", Data = configPayload };
                    }

                case "SAVE_CONFIG":
                    {
                        string cfgPath = ServerPath.GetServersConfigs(serverId, "EltaVo.cfg");
                        // The file is rewritten in place, not rebuilt. It must already exist, and
                        // the payload's config must be a JSON object.
                        if (File.Exists(cfgPath) && root.TryGetProperty("config", out var cfgEl) && cfgEl.ValueKind == JsonValueKind.Object)
                        {
                            var lines = File.ReadAllLines(cfgPath).ToList();
                            var newLines = new List<string>();
                            foreach (string ln in lines)
                            {
                                // Comment and blank lines are copied through unchanged, so the
                                // file keeps its layout.
                                if (string.IsNullOrWhiteSpace(ln) || ln.TrimStart().StartsWith("#") || ln.TrimStart().StartsWith("//"))
                                {
                                    newLines.Add(ln);
                                    continue;
                                }
                                // Only keys that already exist in the file are updated, and the
                                // key lookup in the payload is case-sensitive. Payload keys not
                                // found in the file are not added.
                                int sIdx = ln.IndexOf('=');
                                if (sIdx > 0)
                                {
                                    string k = ln.Substring(0, sIdx).Trim();
                                    if (cfgEl.TryGetProperty(k, out var vEl))
                                    {
                                        // Updated values are always written in double quotes.
                                        // GetString throws for a non-string payload value, which
                                        // stops the save before the file is written.
                                        newLines.Add($"{k}=\"{vEl.GetString()}\"");
                                        continue;
                                    }
                                }
                                newLines.Add(ln);
                            }
                            File.WriteAllLines(cfgPath, newLines);
                            // The servers are reloaded so the new settings take effect in memory
                            // before the reply is sent.
                            await GameManager.LoadServers();
                            return new ActionExecutionResult { Success = true, Message = "Configuration updated." };
                        }
                        return new ActionExecutionResult { Success = false, Message = "Configuration file not found or invalid payload." };
                    }

                case "GET_GAMECONFIG":
                    {
                        string serverBaseDir = ServerPath.GetServersServerFiles(serverId);
                        // Candidate native config files in a fixed priority order. The first one
                        // that exists in the server directory is returned, and the others are
                        // never read.
                        string[] targetSuffixes = new[] { "enshrouded_server.json", "PalWorldSettings.ini", "serverDZ.cfg", "server.cfg", "server_config.json", "server.properties" };
                        foreach (string suffix in targetSuffixes)
                        {
                            string fullPathCheck = Path.Combine(serverBaseDir, suffix);
                            if (File.Exists(fullPathCheck))
                            {
                                string cfgContent = File.ReadAllText(fullPathCheck);
                                return new ActionExecutionResult { Success = true, Message = "Game config retrieved", Data = new { success = true, fileName = suffix, path = fullPathCheck, content = cfgContent } };
                            }
                        }
                        return new ActionExecutionResult { Success = true, Message = "No native game config file detected.", Data = new { success = false } };
                    }

                case "SAVE_GAMECONFIG":
                    {
                        string serverBaseDir = ServerPath.GetServersServerFiles(serverId);
                        string contentStr = root.TryGetProperty("content", out var contEl) ? (contEl.GetString() ?? "") : "";
                        string[] targetSuffixes = new[] { "enshrouded_server.json", "PalWorldSettings.ini", "serverDZ.cfg", "server.cfg", "server_config.json", "server.properties" };
                        foreach (string suffix in targetSuffixes)
                        {
                            string savePath = Path.Combine(serverBaseDir, suffix);
                            if (File.Exists(savePath))
                            {
                                // JSON targets are parsed first. Invalid JSON throws before
                                // WriteAllText, so the existing file stays as it was and the
                                // caller gets an error reply.
                                if (suffix.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                                    _ = JsonDocument.Parse(contentStr);
                                File.WriteAllText(savePath, contentStr);
                                return new ActionExecutionResult { Success = true, Message = $"Saved {suffix} successfully." };
                            }
                        }
                        return new ActionExecutionResult { Success = false, Message = "Target game config file not found." };
                    }

                case "GET_PLAYERS":
                    {
                        // Player data comes from GameManager's query. The server record adds the
                        // game name and its display text, and both are null when the id matches no
                        // server.
                        var playersList = await GameManager.GetServerPlayersAsync(serverId);
                        var server = GameManager.Servers.FirstOrDefault(s => s.ID == serverId);
                        return new ActionExecutionResult { Success = true, Message = "Players list retrieved", Data = new { game = server?.Game, query = server?.DisplayPlayers, total = playersList.Count, players = playersList } };
                    }

                case "GET_BANS":
                    {
                        var server = GameManager.Servers.FirstOrDefault(s => s.ID == serverId);
                        string svPath = ServerPath.GetServersServerFiles(serverId);
                        string jsonPath = Path.Combine(svPath, "enshrouded_server.json");
                        var bans = new List<string>();

                        // When the JSON server config exists, bans come only from its "bans"
                        // array. A parse error leaves the list empty instead of failing the call.
                        if (File.Exists(jsonPath))
                        {
                            try
                            {
                                using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
                                var banRoot = doc.RootElement;
                                if (banRoot.TryGetProperty("bans", out var bansEl) && bansEl.ValueKind == JsonValueKind.Array)
                                {
                                    foreach (var b in bansEl.EnumerateArray())
                                        bans.Add(b.GetString() ?? "");
                                }
                            }
                            catch { }
                        }
                        else
                        {
                            // Without that JSON config, bans come from ban.txt, one entry per
                            // non-blank line.
                            string banFilePath = Path.Combine(svPath, "ban.txt");
                            if (File.Exists(banFilePath))
                                bans = File.ReadAllLines(banFilePath).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
                        }

                        return new ActionExecutionResult { Success = true, Message = "Bans list retrieved", Data = new { game = server?.Game, total = bans.Count, bans = bans } };
                    }

                case "ADD_BAN":
                    {
                        string userToBan = root.TryGetProperty("user", out var uEl) ? (uEl.GetString() ?? "") : "";
                        string svPath = ServerPath.GetServersServerFiles(serverId);
                        string jsonPath = Path.Combine(svPath, "enshrouded_server.json");

                        if (!string.IsNullOrWhiteSpace(userToBan))
                        {
                            // The same JSON-file-first rule as GET_BANS decides where a ban is
                            // stored.
                            if (File.Exists(jsonPath))
                            {
                                var cfgObj = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(jsonPath));
                                var banArray = cfgObj["bans"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                                // Duplicates are checked case-insensitively, so banning an
                                // existing name again leaves the file untouched. A missing bans
                                // array is created.
                                if (!banArray.Any(t => t.ToString().Equals(userToBan, StringComparison.OrdinalIgnoreCase)))
                                {
                                    banArray.Add(userToBan);
                                    cfgObj["bans"] = banArray;
                                    File.WriteAllText(jsonPath, cfgObj.ToString(Newtonsoft.Json.Formatting.Indented));
                                }
                            }
                            else
                            {
                                string banFilePath = Path.Combine(svPath, "ban.txt");
                                // The text file is appended to without checking for an existing
                                // entry, and the file is created if it does not exist.
                                File.AppendAllLines(banFilePath, new[] { userToBan });
                            }
                            return new ActionExecutionResult { Success = true, Message = $"Banned '{userToBan}' on server #{serverId}" };
                        }
                        return new ActionExecutionResult { Success = false, Message = "Identifier required." };
                    }

                case "REMOVE_BAN":
                    {
                        string userToUnban = root.TryGetProperty("user", out var uEl) ? (uEl.GetString() ?? "") : "";
                        string svPath = ServerPath.GetServersServerFiles(serverId);
                        string jsonPath = Path.Combine(svPath, "enshrouded_server.json");

                        if (!string.IsNullOrWhiteSpace(userToUnban))
                        {
                            if (File.Exists(jsonPath))
                            {
                                var cfgObj = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(jsonPath));
                                // A file with no bans array, or a name that is not listed, leaves
                                // the file untouched. The reply still reports success.
                                if (cfgObj["bans"] is Newtonsoft.Json.Linq.JArray banArray)
                                {
                                    // Only the first case-insensitive match is removed from the
                                    // JSON array.
                                    var banEntry = banArray.FirstOrDefault(t => t.ToString().Equals(userToUnban, StringComparison.OrdinalIgnoreCase));
                                    if (banEntry != null)
                                    {
                                        banArray.Remove(banEntry);
                                        File.WriteAllText(jsonPath, cfgObj.ToString(Newtonsoft.Json.Formatting.Indented));
                                    }
                                }
                            }
                            else
                            {
                                string banFilePath = Path.Combine(svPath, "ban.txt");
                                if (File.Exists(banFilePath))
                                {
                                    // Every line that matches case-insensitively is removed from
                                    // ban.txt. Lines with extra surrounding spaces do not match.
                                    var lines = File.ReadAllLines(banFilePath).Where(l => !l.Equals(userToUnban, StringComparison.OrdinalIgnoreCase)).ToList();
                                    File.WriteAllLines(banFilePath, lines);
                                }
                            }
                            // Success is reported whether or not an entry was actually removed.
                            return new ActionExecutionResult { Success = true, Message = $"Unbanned '{userToUnban}' on server #{serverId}" };
                        }
                        return new ActionExecutionResult { Success = false, Message = "Identifier required." };
                    }

                case "DIAGNOSE":
                    {
                        // The backup and file branches below pass the ApiServer result through as
                        // Data. Success in the envelope only means the call returned, and the
                        // result object describes the outcome.
                        object diag = ApiServer.DiagnoseServerLogs(serverId);
                        return new ActionExecutionResult { Success = true, Message = "Diagnosis completed", Data = diag };
                    }

                case "LIST_FILES":
                    {
                        string relPath = root.TryGetProperty("path", out var pEl) ? (pEl.GetString() ?? "") : "";
                        object filesList = ApiServer.ListServerFiles(serverId, relPath);
                        return new ActionExecutionResult { Success = true, Message = "Files listed", Data = filesList };
                    }

                case "READ_FILE":
                    {
                        string relPath = root.TryGetProperty("path", out var pEl) ? (pEl.GetString() ?? "") : "";
                        object fileData = ApiServer.ReadServerFile(serverId, relPath);
                        return new ActionExecutionResult { Success = true, Message = "File read", Data = fileData };
                    }

                case "WRITE_FILE":
                    {
                        string relPath = root.TryGetProperty("path", out var pEl) ? (pEl.GetString() ?? "") : "";
                        string content = root.TryGetProperty("content", out var cEl) ? (cEl.GetString() ?? "") : "";
                        object writeRes = ApiServer.WriteServerFile(serverId, relPath, content);
                        return new ActionExecutionResult { Success = true, Message = "File written", Data = writeRes };
                    }

                case "LIST_BACKUPS":
                    {
                        object backupsList = ApiServer.ListServerBackups(serverId);
                        return new ActionExecutionResult { Success = true, Message = "Backups listed", Data = backupsList };
                    }

                case "CREATE_BACKUP":
                    {
                        object backupRes = ApiServer.CreateServerBackup(serverId);
                        return new ActionExecutionResult { Success = true, Message = "Backup created", Data = backupRes };
                    }

                case "RESTORE_BACKUP":
                    {
                        string fName = root.TryGetProperty("fileName", out var fnEl) ? (fnEl.GetString() ?? "") : "";
                        object resRestore = ApiServer.RestoreServerBackup(serverId, fName);
                        return new ActionExecutionResult { Success = true, Message = "Backup restore triggered", Data = resRestore };
                    }

                case "DELETE_BACKUP":
                    {
                        string fName = root.TryGetProperty("fileName", out var fnEl) ? (fnEl.GetString() ?? "") : "";
                        object resDel = ApiServer.DeleteServerBackup(serverId, fName);
                        return new ActionExecutionResult { Success = true, Message = "Backup deleted", Data = resDel };
                    }

                case "GET_MODS":
                    {
                        var server = GameManager.Servers.FirstOrDefault(s => s.ID == serverId);
                        if (server == null)
                            return new ActionExecutionResult { Success = false, Message = $"Server #{serverId} not found" };
                        
                        // The mod manager is built from the server's AppId, so an unknown server
                        // id is rejected first.
                        var modsList = new ModManager(serverId, server.AppId).GetInstalledMods();
                        return new ActionExecutionResult { Success = true, Message = $"Mods retrieved", Data = new { total = modsList.Count, mods = modsList } };
                    }

                case "UPDATE_MODS":
                    {
                        var server = GameManager.Servers.FirstOrDefault(s => s.ID == serverId);
                        if (server == null)
                            return new ActionExecutionResult { Success = false, Message = $"Server #{serverId} not found" };
                        
                        // Runs the update of every installed mod to completion before replying
                        // with the number updated.
                        int updatedCount = await new ModManager(serverId, server.AppId).UpdateAllMods();
                        return new ActionExecutionResult { Success = true, Message = $"Updated {updatedCount} mod(s)", Data = new { updatedCount = updatedCount } };
                    }

                case "PING":
                    {
                        // PONG is sent as its own message in addition to the action result, so the
                        // caller receives both.
                        await SendMessageAsync(new
                        {
                            type = "PONG",
                            timestamp = DateTime.UtcNow
                        });
                        return new ActionExecutionResult { Success = true, Message = "PONG" };
                    }

                // The original spelling of the action is echoed in the error text.
                default:
                    return new ActionExecutionResult { Success = false, Message = $"Unknown command action '{action}'" };
            }
        }

        /// <summary>
        /// Reply envelope for commands on the general path in HandleIncomingCommand. It carries the
        /// correlation id, the server id and a UTC timestamp.
        /// </summary>
        private async Task SendCommandResponseAsync(string commandId, string serverId, bool success, string message, object? data = null)
        {
            var response = new
            {
                type = "COMMAND_RESPONSE",
                commandId,
                serverId,
                success,
                message,
                data,
                timestamp = DateTime.UtcNow
            };
            await SendMessageAsync(response);
        }

        /// <summary>
        /// The single exit point for every outgoing message. The hook sees each payload first, even
        /// when no socket is open. The payload is then serialized as one JSON text frame and sent
        /// on the current shared socket. When the link is down the message is dropped, and a failed
        /// send is ignored.
        /// </summary>
        public async Task SendMessageAsync(object payload)
        {
            if (OnSendMessageHook != null)
            {
                // Hook exceptions are swallowed so that a faulty observer cannot block the real
                // send.
                try { await OnSendMessageHook(payload); } catch { }
            }

            // Uses the shared field, not a connection's local socket. A reply from a command that
            // outlives its connection therefore goes out on the newer connection, if one is open.
            if (_ws == null || _ws.State != WebSocketState.Open)
                return;

            // Anonymous objects are serialized with their property names as written, which gives
            // the camelCase names the hub reads.
            string jsonString = JsonSerializer.Serialize(payload);
            byte[] buffer = Encoding.UTF8.GetBytes(jsonString);

            try
            {
                // The message goes out as one complete frame that cannot be cancelled. Stop
                // interrupts it only by aborting the socket.
                await _ws.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception) { }
        }



        /// <summary>
        /// Status and message are written before the event fires, so handlers that read the
        /// properties see the new values.
        /// </summary>
        private void SetStatus(CloudUplinkStatus status, string message)
        {
            Status = status;
            StatusMessage = message;
            StatusChanged?.Invoke(status, message);
        }
    }
}
