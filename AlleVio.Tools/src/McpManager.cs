/*
 * Manages a set of MCP service hosts, keyed by case-insensitive id, and sends tool calls to the
 * service that owns each tool. A call runs CallAsync → WithDefaultWorkingDirectory →
 * CallCoreAsync. CallCoreAsync checks the tool, the service state and the permission, may wait for
 * approval, then calls the service under a linked token with a time limit. CallAsync then records
 * the duration and logs the result. Running calls are kept in _active so CancelCall and
 * StopAllAsync can reach them, and _cancelledByRequest marks explicit cancels so they report
 * Cancelled, not TimedOut.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using ModelContextProtocol.Protocol;

namespace AlleVio.Tools;

/// <summary>Verwaltet alle MCP-Dienste: Entdeckung, Freigaben, Aufruf, Abbruch, Protokoll.</summary>
public sealed partial class McpManager : IToolExecutor, IAsyncDisposable
{
    /// <summary>
    /// Ids compare case-insensitively, so Register rejects "Terminal" once "terminal" is
    /// registered.
    /// </summary>
    private readonly ConcurrentDictionary<string, McpServiceHost> _services = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by CallId; an entry exists only while CallCoreAsync runs for that id and is removed in
    /// its finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, (ToolCallRequest Request, CancellationTokenSource Cts)> _active = new();

    /// <summary>Zentrale Werkzeug-Registrierung.</summary>
    public ToolRegistry Registry { get; } = new();

    /// <summary>Aufrufe, die ausdrücklich abgebrochen wurden.</summary>
    private readonly ConcurrentDictionary<string, bool> _cancelledByRequest = new();

    public ToolPermissionPolicy Permissions { get; }
    public ToolEventLog Log { get; }

    public event Action<McpServiceHost>? ServiceStateChanged;

    public McpManager(ToolPermissionPolicy permissions, ToolEventLog log)
    {
        Permissions = permissions;
        Log = log;
    }

    public McpServiceHost Register(McpServiceDefinition definition)
    {
        var host = new McpServiceHost(definition, Log);
        if (!_services.TryAdd(definition.Id, host))
            throw new InvalidOperationException($"Dienst '{definition.Id}' ist bereits registriert.");
        // Any state other than Running marks the service's tools unavailable, which makes
        // CallCoreAsync answer Unavailable until the host runs again and its tools are synced.
        host.StateChanged += h =>
        {
            if (h.State == ServiceState.Running) Registry.SyncService(h.Definition, h.Tools);
            else Registry.MarkServiceUnavailable(h.Definition.Id);
            ServiceStateChanged?.Invoke(h);
        };
        return host;
    }

    /// <summary>
    /// Returns a copy, so later registrations do not change a list already handed out.
    /// </summary>
    public IReadOnlyList<McpServiceHost> Services => _services.Values.ToList();

    public McpServiceHost? GetService(string id) => _services.GetValueOrDefault(id);

    /// <summary>
    /// An unknown id yields false instead of throwing; StopAsync and RestartAsync follow the same
    /// rule.
    /// </summary>
    public Task<bool> StartAsync(string serviceId, CancellationToken ct = default) =>
        _services.TryGetValue(serviceId, out var h) ? h.StartAsync(manual: true, ct) : Task.FromResult(false);

    public Task StopAsync(string serviceId) =>
        _services.TryGetValue(serviceId, out var h) ? h.StopAsync() : Task.CompletedTask;

    public Task<bool> RestartAsync(string serviceId, CancellationToken ct = default) =>
        _services.TryGetValue(serviceId, out var h) ? h.RestartAsync(ct) : Task.FromResult(false);

    public async Task StopAllAsync()
    {
        // Running calls are cancelled first so they are not left waiting on services that are
        // shutting down; they end as cancelled, not as timed out.
        foreach (var (id, a) in _active) { _cancelledByRequest[id] = true; a.Cts.Cancel(); }
        // Services are stopped concurrently, and this waits until every stop task has finished.
        await Task.WhenAll(_services.Values.Select(s => s.StopAsync())).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync() => await StopAllAsync().ConfigureAwait(false);

    /// <summary>Alle dem Aufrufer zugänglichen Werkzeuge.</summary>
    public IReadOnlyList<ToolDescriptor> DiscoverTools(ToolCaller caller) =>
        Registry.All.Where(t => Permissions.IsGranted(caller, t.ToolId)).ToList();

    /// <summary>Führt einen Werkzeugaufruf aus, misst seine Dauer und protokolliert ihn
    /// (erfolgreiche stille Lesezugriffe des Nutzers ausgenommen).</summary>
    public async Task<ToolCallResult> CallAsync(ToolCallRequest request, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        request = WithDefaultWorkingDirectory(request);
        var result = await CallCoreAsync(request, ct).ConfigureAwait(false);
        // The measured time also covers filling in the default directory, the permission checks
        // and any wait for approval.
        result = result with { DurationMs = sw.ElapsedMilliseconds };
        // Only successful quiet reads by the user skip the log; failed calls and all agent calls
        // are always logged.
        var readsAreQuiet = request.Quiet
            && request.Caller.Kind == CallerKind.User
            && Registry.Find(request.ToolId)?.Access == ToolAccess.Read;
        if (!(readsAreQuiet && result.Ok)) Log.Call(request, result);
        return result;
    }

    /// <summary>Prüft Werkzeug, Dienst und Freigabe, holt nötige Genehmigungen ein und ruft den Dienst
    /// innerhalb der Zeitgrenze auf. Wirft nicht: jedes Ergebnis ist ein Status.</summary>
    private async Task<ToolCallResult> CallCoreAsync(ToolCallRequest request, CancellationToken ct)
    {
        // Copies CallId, ToolId and Caller into every result, so each early return can be matched
        // to its request.
        ToolCallResult Result(ToolCallStatus status, string? error) => new()
        {
            CallId = request.CallId, ToolId = request.ToolId, Caller = request.Caller, Status = status, Error = error
        };

        var tool = Registry.Find(request.ToolId);
        if (tool is null) return Result(ToolCallStatus.Failed, $"Unbekanntes Werkzeug '{request.ToolId}'.");
        if (tool.Availability == ToolAvailability.Planned)
            return Result(ToolCallStatus.Unavailable, $"Werkzeug '{tool.ToolId}' ist geplant und noch nicht verfügbar.");
        var service = GetService(tool.ServiceId);
        // A missing service makes service?.State null, which is not Running, so the service is
        // known to be non-null after this check.
        if (tool.Availability != ToolAvailability.Available || service?.State != ServiceState.Running)
            return Result(ToolCallStatus.Unavailable, $"Dienst '{tool.ServiceId}' läuft nicht.");

        var decision = Permissions.Check(request.Caller, tool, request.Arguments!);
        if (!decision.Allowed) return Result(ToolCallStatus.Denied, decision.Reason);

        // A timeout set on the request takes precedence over the one derived from the arguments.
        var timeout = request.Timeout ?? EffectiveTimeout(tool, request.Arguments);
        // Registered before the approval, so CancelCall also reaches a call that still waits for it.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _active[request.CallId] = (request, cts);
        try
        {
            if (decision.NeedsApproval)
            {
                var handler = Permissions.ApprovalHandler;
                // With no approval handler registered, any call that needs approval is denied.
                if (handler is null || !await handler(new ApprovalRequest(request.Caller, tool, request.Arguments, request.CallId), cts.Token).ConfigureAwait(false))
                    return Result(ToolCallStatus.Denied, $"Aufruf von '{tool.ToolId}' wurde nicht genehmigt.");
            }
            // The time limit starts after the approval, so a slow answer does not use it up.
            cts.CancelAfter(timeout);
            // EndCall runs in finally, so the call count stays balanced even when the service
            // throws.
            Registry.BeginCall(tool.ToolId);
            try
            {
                var res = await service.CallToolAsync(tool.ProtocolName, request.Arguments, cts.Token).ConfigureAwait(false);
                var text = TextOf(res);
                // IsError is nullable; null counts as success. On failure, the joined text blocks
                // become the error message.
                return Result(res.IsError == true ? ToolCallStatus.Failed : ToolCallStatus.Success, res.IsError == true ? text : null)
                    with { Text = text, StructuredContent = res.StructuredContent };
            }
            finally { Registry.EndCall(tool.ToolId); }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // The when filter sends OperationCanceledExceptions that did not come from cts to the
            // general catch as Failed. If the caller's token fired, or the call was explicitly
            // cancelled, the result is Cancelled; otherwise the CancelAfter timer fired. For
            // example, a 105 s limit reports "Zeitüberschreitung nach 105 s".
            return ct.IsCancellationRequested || _cancelledByRequest.ContainsKey(request.CallId)
                ? Result(ToolCallStatus.Cancelled, "Aufruf abgebrochen.")
                : Result(ToolCallStatus.TimedOut, $"Zeitüberschreitung nach {timeout.TotalSeconds:0} s.");
        }
        catch (Exception ex)
        {
            // Only ServiceUnavailableException maps to Unavailable; every other exception becomes
            // Failed with its message.
            return Result(ex is ServiceUnavailableException ? ToolCallStatus.Unavailable : ToolCallStatus.Failed, ex.Message);
        }
        finally
        {
            // Both maps are cleared, so a later CancelCall for this id returns false.
            _active.TryRemove(request.CallId, out _);
            _cancelledByRequest.TryRemove(request.CallId, out _);
        }
    }

    /// <summary>
    /// Ergänzt das Standard-Arbeitsverzeichnis, wenn das Werkzeug eines annimmt
    /// und der Aufruf keines angibt.</summary>
    private ToolCallRequest WithDefaultWorkingDirectory(ToolCallRequest request)
    {
        var tool = Registry.Find(request.ToolId);
        if (tool is null || tool.Availability == ToolAvailability.Planned || !ToolRegistry.AcceptsWorkingDirectory(tool))
            return request;
        // A working-directory argument that is null or whitespace counts as missing and is
        // replaced by the default.
        if (request.Arguments.TryGetValue(ToolPermissionPolicy.WorkingDirectoryArgument, out var dir)
            && !string.IsNullOrWhiteSpace(dir?.ToString())) return request;
        var defaultDir = Permissions.DefaultWorkingDirectory;
        if (defaultDir is null) return request;
        // A new dictionary is built, so the caller's argument dictionary is left unchanged.
        var args = new Dictionary<string, object?>(request.Arguments) { [ToolPermissionPolicy.WorkingDirectoryArgument] = defaultDir };
        return request with { Arguments = args };
    }

    /// <summary>Bricht einen Aufruf ab. Nur der aufrufende Agent oder der Nutzer dürfen.</summary>
    public bool CancelCall(string callId, ToolCaller requester)
    {
        if (!_active.TryGetValue(callId, out var a)) return false;
        // The user may cancel any call; an agent may cancel only calls whose caller has the same
        // AgentId.
        if (requester.Kind != CallerKind.User && requester.AgentId != a.Request.Caller.AgentId) return false;
        _cancelledByRequest[callId] = true;
        a.Cts.Cancel();
        return true;
    }

    /// <summary>Zeitgrenze eines Aufrufs: `timeoutSeconds` aus den Argumenten plus Puffer,
    /// sonst die Standardgrenze des Werkzeugs.</summary>
    private static TimeSpan EffectiveTimeout(ToolDescriptor tool,
        IReadOnlyDictionary<string, object?> args)
    {
        // The value is parsed from its string form. For example, "60" gives 75 s, while "0",
        // negative or non-numeric values fall back to tool.Timeout.
        if (args.TryGetValue("timeoutSeconds", out var v) && v is not null &&
            double.TryParse(v.ToString(), out var secs) && secs > 0)
            // +15s: der Dienst selbst terminiert sanft, der CancellationToken ist die letzte Linie.
            return TimeSpan.FromSeconds(secs + 15);
        return tool.Timeout;
    }

    private static string TextOf(CallToolResult res)
    {
        var sb = new StringBuilder();
        foreach (var block in res.Content)
            if (block is TextContentBlock t) sb.AppendLine(t.Text);
        // Only text blocks are kept, one per line, and the trailing line break is removed; content
        // with no text blocks gives an empty string.
        return sb.ToString().TrimEnd();
    }
}
