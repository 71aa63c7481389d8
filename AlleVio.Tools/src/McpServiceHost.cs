/*
 * Runs one MCP backend server as a child process over stdio and keeps it usable: McpServiceHost
 * connects to it, lists its tools, forwards tool calls and watches for the connection ending so it
 * can restart it with exponential backoff, up to a limit per time window. Start, stop and
 * automatic restarts run under one lifecycle semaphore. A generation counter lets a watcher from
 * an earlier connection see that it is stale. Callers start with StartAsync and call tools only
 * while State is Running. StopAsync and DisposeAsync set a stopping flag that suppresses restarts,
 * and StateChanged fires on every SetState call.
 */
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace AlleVio.Tools;

/// <summary>
/// Faulted is reached through Fail (executable missing, start failed, restart limit reached), and
/// Restarting is held during the backoff delay.
/// </summary>
public enum ServiceState { Stopped, Starting, Running, Restarting, Faulted }

/// <summary>
/// Registrierung eines Backend-Dienstes (MCP-Server, kommuniziert per stdio).
/// </summary>
public sealed record McpServiceDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Command { get; init; }
    public IReadOnlyList<string> Arguments { get; init; } = [];
    public string? WorkingDirectory { get; init; }

    /// <summary>false: Aufrufe werden serialisiert.</summary>
    public bool SupportsParallelCalls { get; init; } = true;

    /// <summary>Max. Neustartversuche innerhalb von <see cref="RestartWindow"/>.</summary>
    public int MaxRestarts { get; init; } = 3;
    /// <summary>
    /// Automatic restarts older than this window no longer count against MaxRestarts.
    /// </summary>
    public TimeSpan RestartWindow { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>
    /// One linked token bounds client creation and the first tool listing together.
    /// </summary>
    public TimeSpan InitializationTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan DefaultToolTimeout { get; init; } = TimeSpan.FromSeconds(120);
    public string? ProtocolVersion { get; init; } = "2025-11-25";
}

/// <summary>Lebt ein Backend-Dienst? Verbindung, Liste seiner Tools, Neustart/Backoff bei Absturz.</summary>
public sealed class McpServiceHost : IAsyncDisposable
{
    // Lifecycle-Änderungen (Start/Stop/Watch/Restart) laufen seriell, sonst rennen
    // Watch-Neustarts und manuelle Stops gegeneinander.
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Created only when SupportsParallelCalls is false. While it is null, tool calls run
    /// concurrently.
    /// </summary>
    private readonly SemaphoreSlim? _serial;
    private readonly ToolEventLog _log;
    /// <summary>
    /// Timestamps of automatic restarts, oldest first. A manual start clears them.
    /// </summary>
    private readonly Queue<DateTimeOffset> _restarts = new();

    /// <summary>
    /// Set only after initialization and tool listing both succeeded, and cleared by
    /// DisposeClientAsync.
    /// </summary>
    private McpClient? _client;
    private bool _stopping;
    private int _generation;      // bei Absturz/Restart hochzählen → alte WatchAsync erkennen sich als veraltet

    public McpServiceDefinition Definition { get; }
    public ServiceState State { get; private set; } = ServiceState.Stopped;
    public string? LastError { get; private set; }
    public IReadOnlyList<Tool> Tools { get; private set; } = [];
    public string? ServerName { get; private set; }
    /// <summary>
    /// Counts every successful connection, including automatic restarts.
    /// </summary>
    public int ConnectionCount { get; private set; }

    public event Action<McpServiceHost>? StateChanged;

    public McpServiceHost(McpServiceDefinition definition, ToolEventLog log)
    {
        Definition = definition;
        _log = log;
        if (!definition.SupportsParallelCalls) _serial = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// manual=true: Start auf Nutzer-/Modell-Anstoß (löscht das Neustart-Guthaben).
    /// manual=false: Auto-Restart nach Absturz (zählt gegen das Limit) – gleichzeitiger
    /// Start zählt nur einmal, der zweite sieht den Dienst bereits Running.
    /// </summary>
    public async Task<bool> StartAsync(bool manual = true, CancellationToken ct = default)
    {
        // While a watcher holds the lock during its backoff delay, this call waits until that
        // restart attempt has finished.
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (State == ServiceState.Running) return true;
            if (manual) _restarts.Clear();  // manueller Start setzt das Neustart-Guthaben zurück
            // Reset so that crashes after this start are handled by the watcher again.
            _stopping = false;
            return await StartCoreAsync(ct).ConfigureAwait(false);
        }
        finally { _lifecycle.Release(); }
    }

    public async Task StopAsync()
    {
        _stopping = true;                   // noch vor dem Lifecycle-Lock → WatchAsync verwirft einen Neustart
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // Disposing the client ends the process. Its Completion then finishes, and the watcher
            // returns because _stopping is already set.
            await DisposeClientAsync().ConfigureAwait(false);
            SetState(ServiceState.Stopped);
            _log.Service(Definition.Id, "Dienst gestoppt.");
        }
        finally { _lifecycle.Release(); }
    }

    public async Task<bool> RestartAsync(CancellationToken ct = default)
    {
        await StopAsync().ConfigureAwait(false);
        // Goes through StartAsync with manual set, so the restart history is cleared.
        return await StartAsync(manual: true, ct).ConfigureAwait(false);
    }

    public async Task<CallToolResult> CallToolAsync(string protocolName,
        IReadOnlyDictionary<string, object?> args, CancellationToken ct)
    {
        // Read once so that the state check and the request use the same client instance.
        var client = _client;
        if (State != ServiceState.Running || client is null)
            throw new ServiceUnavailableException($"Dienst '{Definition.DisplayName}' ist nicht verbunden ({State}).");

        // Held for the whole request, including the wait for the response.
        if (_serial is not null) await _serial.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // An explicit id lets a later cancellation notification name exactly this request.
            var requestId = new RequestId("ide-" + Guid.NewGuid().ToString("N"));
            var p = new CallToolRequestParams
            {
                Name = protocolName,
                Arguments = args.ToDictionary(kv => kv.Key, kv => JsonSerializer.SerializeToElement(kv.Value))
            };
            try
            {
                return await client.SendRequestAsync<CallToolRequestParams, CallToolResult>(
                    RequestMethods.ToolsCall, p, McpJsonUtilities.DefaultOptions, requestId, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Timeout/Abbruch: laufende Anfrage beim Backend abbrechen (best effort)
                _ = SendCancelledAsync(client, requestId);
                throw;
            }
        }
        finally { _serial?.Release(); }
    }

    private async Task SendCancelledAsync(McpClient client, RequestId requestId)
    {
        try
        {
            // Uses CancellationToken.None because the caller's token is already cancelled at this
            // point.
            await client.SendNotificationAsync(NotificationMethods.CancelledNotification,
                new CancelledNotificationParams { RequestId = requestId, Reason = "Vom Client abgebrochen oder Zeitüberschreitung." },
                McpJsonUtilities.DefaultOptions, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) { _log.Service(Definition.Id, $"Abbruch für {requestId} nicht zustellbar: {ex.Message}"); }
    }

    private async Task<bool> StartCoreAsync(CancellationToken ct)
    {
        SetState(ServiceState.Starting);
        // Only rooted paths are checked here. A bare command name that cannot be started fails in
        // the try block below.
        if (Path.IsPathRooted(Definition.Command) && !File.Exists(Definition.Command))
        {
            Fail($"Programm nicht gefunden: {Definition.Command}");
            return false;
        }

        // Incremented before connecting, so any watcher of an earlier client counts as stale even
        // if this start fails.
        int generation = ++_generation;
        McpClient? client = null;
        try
        {
            var transport = new StdioClientTransport(new StdioClientTransportOptions
            {
                Name = Definition.Id,
                Command = Definition.Command,
                Arguments = Definition.Arguments.ToList(),
                WorkingDirectory = Definition.WorkingDirectory,
                ShutdownTimeout = TimeSpan.FromSeconds(3),
                StandardErrorLines = line => _log.Service(Definition.Id, $"stderr: {line}")
            });

            // Either the caller's token or the initialization timeout cancels both steps below.
            using var initCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            initCts.CancelAfter(Definition.InitializationTimeout);

            client = await McpClient.CreateAsync(transport, new McpClientOptions
            {
                ClientInfo = new Implementation { Name = "ide-frontend", Version = "1.0.0" },
                InitializationTimeout = Definition.InitializationTimeout,
                ProtocolVersion = Definition.ProtocolVersion
            }, cancellationToken: initCts.Token).ConfigureAwait(false);

            var tools = await client.ListToolsAsync(cancellationToken: initCts.Token).ConfigureAwait(false);

            _client = client;
            Tools = tools.Select(t => t.ProtocolTool).ToList();
            ServerName = $"{client.ServerInfo.Name} {client.ServerInfo.Version}";
            ConnectionCount++;
            SetState(ServiceState.Running);
            _log.Service(Definition.Id, $"Verbunden mit {ServerName}, {Tools.Count} Tools: {string.Join(", ", Tools.Select(t => t.Name))}");

            // Runs independently and takes the lifecycle lock only after this start has released
            // it.
            _ = WatchAsync(client, generation);   // Absturz-Überwachung
            return true;
        }
        catch (Exception ex)
        {
            // A client created before the failure is not published yet; it is disposed here too, so
            // its process ends.
            _client ??= client;
            await DisposeClientAsync().ConfigureAwait(false);
            // The caller's own cancellation leaves the service stopped and reaches the caller.
            if (ex is OperationCanceledException && ct.IsCancellationRequested) { SetState(ServiceState.Stopped); throw; }
            Fail($"Start fehlgeschlagen: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private async Task WatchAsync(McpClient client, int generation)
    {
        ClientCompletionDetails? details = null;
        try { details = await client.Completion.ConfigureAwait(false); }
        catch (Exception ex) { LastError = ex.Message; }

        // Checked without the lock so stale watchers exit cheaply. It is checked again after
        // acquiring the lock, since a stop or restart may happen while waiting.
        if (_stopping || generation != _generation) return;     // bewusster Stop / veralteter Lauf

        // For example, an exit with code 1 and three stderr lines gives "Prozess beendet (PID n,
        // Exit-Code 1) – stderr: a | b | c". A connection ending without a process detail gives
        // only "Verbindung beendet".
        string reason = details is StdioClientCompletionDetails s
            ? $"Prozess beendet (PID {s.ProcessId}, Exit-Code {s.ExitCode?.ToString() ?? "?"})" +
              (s.StandardErrorTail is { Count: > 0 } tail ? $" – stderr: {string.Join(" | ", tail.TakeLast(3))}" : "")
            : $"Verbindung beendet{(details?.Exception is null ? "" : ": " + details.Exception.Message)}";
        _log.Service(Definition.Id, $"Absturz erkannt: {reason}");

        // The lock is held across the delay and the restart, so StartAsync and StopAsync wait
        // until this attempt is finished.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_stopping || generation != _generation) return;   // inzwischen manueller Stop/Restart
            await DisposeClientAsync().ConfigureAwait(false);
            var now = DateTimeOffset.Now;
            while (_restarts.Count > 0 && now - _restarts.Peek() > Definition.RestartWindow) _restarts.Dequeue();
            if (_restarts.Count >= Definition.MaxRestarts)
            {
                Fail($"{reason}. Neustartlimit ({Definition.MaxRestarts} in {Definition.RestartWindow.TotalMinutes:0} min) erreicht – Dienst bleibt aus.");
                return;
            }
            _restarts.Enqueue(now);
            int attempt = _restarts.Count;
            SetState(ServiceState.Restarting, reason);
            // With attempt at 1, 2 and 3 the delay is 1, 2 and 4 seconds. Each further attempt
            // doubles it when MaxRestarts is larger.
            var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));     // 1s, 2s, 4s
            _log.Service(Definition.Id, $"Neustart {attempt}/{Definition.MaxRestarts} in {delay.TotalSeconds:0} s.");
            await Task.Delay(delay).ConfigureAwait(false);
            // StopAsync sets _stopping before waiting for the lock, so a stop during the backoff
            // delay cancels the restart and then proceeds.
            if (_stopping) return;
            // On success this starts a new watcher with a new generation. On failure the service
            // ends Faulted.
            await StartCoreAsync(CancellationToken.None).ConfigureAwait(false);
        }
        finally { _lifecycle.Release(); }
    }

    private void Fail(string message)
    {
        SetState(ServiceState.Faulted, message);
        _log.Service(Definition.Id, $"FEHLER: {message}");
    }

    private void SetState(ServiceState state, string? error = null)
    {
        State = state;
        // Every state change without a message clears LastError, including a message stored by
        // WatchAsync.
        LastError = error;
        StateChanged?.Invoke(this);
    }

    private async Task DisposeClientAsync()
    {
        var c = _client;
        // Cleared before disposing so that CallToolAsync no longer obtains this client.
        _client = null;
        if (c is not null)
        {
            try { await c.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { _log.Service(Definition.Id, $"Beenden: {ex.Message}"); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so the watcher treats the end of the connection as a deliberate stop.
        _stopping = true;
        await DisposeClientAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// Thrown by CallToolAsync when the service is not Running or has no client.
/// </summary>
public sealed class ServiceUnavailableException(string message) : Exception(message);
