/*
 * Runs McpManager against the real terminal server from the catalog, covering unknown tools,
 * failed starts, discovery, auditing, time limits, cancellation, permissions, stop and restart,
 * and crash recovery. Each test instance gets its own temp root, which serves as the only allowed
 * root, the default working folder and the log location. Helpers start the service, send
 * terminal.run calls and poll for conditions that settle asynchronously. The commands assume a
 * POSIX shell.
 */
using AlleVio.Tools;
using ModelContextProtocol.Protocol;

namespace AlleVio.Tools.Tests;

/// <summary>The jobs through McpManager, with the real terminal server started from the catalog.</summary>
public class McpManagerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder and its own
    /// audit file.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("allevio-").FullName;
    private readonly ToolPermissionPolicy _policy;
    private readonly ToolEventLog _log;
    private readonly McpManager _manager;
    private readonly ToolCaller _agent = new("agent-a", "s1", CallerKind.Agent);

    public McpManagerTests()
    {
        // With one root, the policy's default working folder is that root, which is why a user's
        // "pwd" prints it.
        _policy = new ToolPermissionPolicy([_root]);
        _log = new ToolEventLog(Path.Combine(_root, "logs"));
        _manager = new McpManager(_policy, _log);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The manager is disposed first so its services stop before the folder holding the logs is
        // removed.
        await _manager.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// The optional change edits the catalog definition before registration, e.g. lowering
    /// MaxRestarts; a failed start fails the test at once.
    /// </summary>
    private async Task StartTerminalAsync(Func<McpServiceDefinition, McpServiceDefinition>? change = null)
    {
        var definition = McpServiceCatalog.Terminal(AppContext.BaseDirectory);
        _manager.Register(change is null ? definition : change(definition));
        Assert.True(await _manager.StartAsync(McpServiceCatalog.TerminalId));
    }

    /// <summary>
    /// timeoutSeconds is a tool argument enforced by the terminal server, while timeout is the
    /// request's own limit enforced by the manager. A fresh CallId per call keeps calls apart
    /// unless a test needs a known one.
    /// </summary>
    private Task<ToolCallResult> RunAsync(string command, ToolCaller? caller = null, object? timeoutSeconds = null,
        TimeSpan? timeout = null, string? callId = null, bool quiet = false, CancellationToken ct = default)
    {
        var args = new Dictionary<string, object?> { ["command"] = command };
        if (timeoutSeconds is not null) args["timeoutSeconds"] = timeoutSeconds;
        return _manager.CallAsync(new ToolCallRequest
        {
            Caller = caller ?? ToolCaller.UiUser, ToolId = "terminal.run", Arguments = args,
            Timeout = timeout, CallId = callId ?? Guid.NewGuid().ToString("N"), Quiet = quiet,
        }, ct);
    }

    /// <summary>
    /// Reads the state that the terminal tool wrote into its structured result, e.g. "Completed" or
    /// "TimedOut".
    /// </summary>
    private static string? State(ToolCallResult result) => result.StructuredContent?.GetProperty("state").GetString();

    private async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls at most 300 times at 50 ms, about 15 s, then asserts once more so a condition that
        // never holds fails the test.
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task CallsWithoutARunningServiceEndInAStatus()
    {
        var unknown = await _manager.CallAsync(new ToolCallRequest { Caller = _agent, ToolId = "no.such" });
        // Even a call to an unknown tool returns a result that echoes the tool id and caller
        // instead of throwing.
        Assert.Equal((ToolCallStatus.Failed, "no.such", _agent), (unknown.Status, unknown.ToolId, unknown.Caller));
        Assert.Contains("'no.such'", unknown.Error);
        var planned = await _manager.CallAsync(new ToolCallRequest { Caller = ToolCaller.UiUser, ToolId = "adb.devices", Quiet = true });
        // adb.devices is a planned tool with no running service behind it.
        Assert.Equal(ToolCallStatus.Unavailable, planned.Status);
        // Failures are logged even for the user's quiet reads.
        Assert.Equal(2, File.ReadAllLines(_log.AuditFile).Length);

        // The definition is built from the test folder instead of the build output, so the start
        // below fails and the host ends Faulted, with the command in its LastError.
        _manager.Register(McpServiceCatalog.Terminal(_root));
        // Registering the same service under an upper-cased id throws, so ids are compared without
        // regard to case.
        Assert.Throws<InvalidOperationException>(() => _manager.Register(McpServiceCatalog.Terminal(_root) with { Id = "TERMINAL" }));
        Assert.False(await _manager.StartAsync(McpServiceCatalog.TerminalId));
        var host = _manager.GetService(McpServiceCatalog.TerminalId)!;
        Assert.Equal(ServiceState.Faulted, host.State);
        Assert.Contains(host.Definition.Command, host.LastError);

        // A server that answers the handshake but never lists its tools is let go with the failed start:
        // its input closes, so it stops waiting and leaves a mark.
        const string Mute = """read -r l; printf '{"jsonrpc":"2.0","id":%s,"result":{"protocolVersion":"2025-11-25","capabilities":{"tools":{}},"serverInfo":{"name":"mute","version":"1"}}}\n' "$(echo "$l" | sed 's/.*"id":\([^,}]*\).*/\1/')"; cat >/dev/null; touch $0""";
        // The script is passed with -c, and the marker path becomes $0, which it touches only
        // after its input stream ends.
        _manager.Register(new McpServiceDefinition { Id = "mute", DisplayName = "Mute", Command = "/bin/sh",
            Arguments = ["-c", Mute, Path.Combine(_root, "ended")], InitializationTimeout = TimeSpan.FromSeconds(1) });
        Assert.False(await _manager.StartAsync("mute"));
        Assert.Contains("Start fehlgeschlagen", _manager.GetService("mute")!.LastError);
        // The marker proves the manager closed the process's input after the failed start instead
        // of leaving it waiting.
        await WaitUntilAsync(() => File.Exists(Path.Combine(_root, "ended")));
    }

    [Fact]
    public async Task StartPublishesTheToolAndTheUserRunsInTheDefaultFolder()
    {
        await StartTerminalAsync();
        var tool = Assert.Single(_manager.DiscoverTools(ToolCaller.UiUser), t => t.ServiceId == McpServiceCatalog.TerminalId);
        Assert.Equal(("terminal.run", ToolAvailability.Available, ToolAccess.Dangerous), (tool.ToolId, tool.Availability, tool.Access));
        // The agent has no grant, so discovery hides the tool from it.
        Assert.DoesNotContain(_manager.DiscoverTools(_agent), t => t.ToolId == "terminal.run");

        var result = await RunAsync("pwd");
        Assert.Equal(ToolCallStatus.Success, result.Status);
        Assert.Equal("Completed", State(result));
        Assert.Contains(_root, result.Text);
        var failed = await RunAsync("echo out; exit 3");
        // A nonzero exit gives status Failed, the exit code in the structure and the captured
        // output in the error text.
        Assert.Equal((ToolCallStatus.Failed, 3), (failed.Status, failed.StructuredContent?.GetProperty("exitCode").GetInt32()));
        Assert.Contains("out", failed.Error);
        // One audit line per call: the successful pwd and the failed exit 3.
        Assert.Equal(2, File.ReadAllLines(_log.AuditFile).Length);

        // A quiet read that succeeds stays out of the audit; the same call, not quiet, goes in.
        var host = _manager.GetService(McpServiceCatalog.TerminalId)!;
        // Re-syncing the registry with a ReadOnlyHint turns the tool into a Read tool without
        // touching the server, so the quiet flag can take effect. Expected count: 2 existing
        // lines, plus none for the quiet call, plus 1 for the loud call, gives 3.
        _manager.Registry.SyncService(host.Definition, [new Tool { Name = "terminal_run", Annotations = new() { ReadOnlyHint = true } }]);
        Assert.Equal(ToolCallStatus.Success, (await RunAsync("echo quiet", quiet: true)).Status);
        Assert.Equal(ToolCallStatus.Success, (await RunAsync("echo loud")).Status);
        Assert.Equal(3, File.ReadAllLines(_log.AuditFile).Length);
    }

    [Fact]
    public async Task TimeLimitsEndTheCommand()
    {
        await StartTerminalAsync();
        // The server's own limit yields the tool state TimedOut and keeps the output produced
        // before the kill.
        var byArgument = await RunAsync("echo before; sleep 2; touch late1", timeoutSeconds: 1);
        Assert.Equal("TimedOut", State(byArgument));
        Assert.Contains("before", byArgument.Text);
        // The request limit is checked by the manager, so here the call status itself is TimedOut.
        var byRequest = await RunAsync("sleep 2; touch late2", timeout: TimeSpan.FromSeconds(1));
        Assert.Equal(ToolCallStatus.TimedOut, byRequest.Status);
        // The server killed both commands, so neither reaches its end.
        await Task.Delay(TimeSpan.FromSeconds(2));
        Assert.Empty(Directory.GetFiles(_root, "late*"));
    }

    [Fact]
    public async Task CancelCallAndTheCallersTokenCancel()
    {
        // Automatic approval lets the granted agent run the dangerous tool without an approval
        // handler.
        _policy.Apply(new ToolPolicyConfig { AllowedRoots = [_root], AgentGrants = { ["agent-a"] = ["terminal.*"] }, ApprovalMode = ApprovalMode.Automatic });
        await StartTerminalAsync();
        var call = RunAsync("sleep 20", _agent, callId: "c1");
        // The cancel below is only meaningful once the call is counted as running.
        await WaitUntilAsync(() => _manager.Registry.Find("terminal.run")!.RunningCalls == 1);
        // Only the caller that owns a call may cancel it; another agent in the same session gets
        // false.
        Assert.False(_manager.CancelCall("c1", new ToolCaller("agent-b", "s1", CallerKind.Agent)));
        Assert.True(_manager.CancelCall("c1", _agent));
        Assert.Equal(ToolCallStatus.Cancelled, (await call).Status);
        Assert.Equal(0, _manager.Registry.Find("terminal.run")!.RunningCalls);
        // After the call has ended its id is gone, so cancelling again returns false.
        Assert.False(_manager.CancelCall("c1", _agent));

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        // Cancelling the caller's token also ends the call as Cancelled rather than as a timeout.
        Assert.Equal(ToolCallStatus.Cancelled, (await RunAsync("sleep 20", ct: cts.Token)).Status);
    }

    [Fact]
    public async Task AnAgentIsDeniedUntilGrantedAndThenNeedsApproval()
    {
        await StartTerminalAsync();
        var denied = await RunAsync("echo hi", _agent);
        Assert.Equal(ToolCallStatus.Denied, denied.Status);

        _policy.Grant(_agent.AgentId, "terminal.*");
        // A grant alone is not enough for a dangerous tool: with no approval handler the call is
        // denied.
        Assert.Equal(ToolCallStatus.Denied, (await RunAsync("echo hi", _agent)).Status);

        ApprovalRequest? asked = null;
        var answer = true;
        _policy.ApprovalHandler = (request, _) => { asked = request; return Task.FromResult(answer); };
        var approved = await RunAsync("echo hi", _agent, callId: "c2");
        // The output is the raw line with the newline the server adds after each line.
        Assert.Equal((ToolCallStatus.Success, "hi\n"), (approved.Status, approved.StructuredContent?.GetProperty("output").GetString()));
        // The approval request carries the call id and the working folder filled in from the
        // policy default, although the call gave none.
        Assert.Equal(("c2", "terminal.run", _root), (asked!.CallId, asked.Tool.ToolId, asked.Arguments["workingDirectory"]));

        answer = false;
        var refused = await RunAsync("echo hi", _agent);
        Assert.Equal(ToolCallStatus.Denied, refused.Status);
        // A refused approval comes back as Denied with an error that mentions approval.
        Assert.Contains("genehmigt", refused.Error);
    }

    [Fact]
    public async Task StopMakesTheToolUnavailableAndRestartBringsItBack()
    {
        await StartTerminalAsync();
        await _manager.StopAsync(McpServiceCatalog.TerminalId);
        // Stopping marks the service's tools Unavailable in the registry, and calls to them return
        // that status.
        Assert.Equal(ToolAvailability.Unavailable, _manager.Registry.Find("terminal.run")!.Availability);
        Assert.Equal(ToolCallStatus.Unavailable, (await RunAsync("echo hi")).Status);

        Assert.True(await _manager.RestartAsync(McpServiceCatalog.TerminalId));
        Assert.Equal(ToolAvailability.Available, _manager.Registry.Find("terminal.run")!.Availability);
        Assert.Equal(ToolCallStatus.Success, (await RunAsync("echo hi")).Status);

        // Stopping all services cancels the calls still running.
        var call = RunAsync("sleep 20");
        await WaitUntilAsync(() => _manager.Registry.Find("terminal.run")!.RunningCalls == 1);
        // StopAllAsync also ends the call still in flight, which returns Cancelled.
        await _manager.StopAllAsync();
        Assert.Equal(ToolCallStatus.Cancelled, (await call).Status);
    }

    [Fact]
    public async Task ACrashRestartsAfterTheBackoffUntilTheLimit()
    {
        // MaxRestarts 1 allows one automatic restart before the service gives up.
        await StartTerminalAsync(d => d with { MaxRestarts = 1 });
        var host = _manager.GetService(McpServiceCatalog.TerminalId)!;

        // $PPID is the shell's parent, the terminal server itself, so the call kills its own
        // server and cannot succeed.
        Assert.NotEqual(ToolCallStatus.Success, (await RunAsync("kill -9 $PPID")).Status);
        await WaitUntilAsync(() => host.State == ServiceState.Restarting);
        await WaitUntilAsync(() => host.State == ServiceState.Running);
        // One crash and one restart give two connections over the host's life.
        Assert.Equal(2, host.ConnectionCount);
        Assert.Equal(ToolCallStatus.Success, (await RunAsync("echo back")).Status);

        await RunAsync("kill -9 $PPID");
        // The second crash exceeds the limit of one restart, so the host stays Faulted and its
        // tool Unavailable.
        await WaitUntilAsync(() => host.State == ServiceState.Faulted);
        Assert.Contains("Neustartlimit", host.LastError);
        Assert.Equal(ToolAvailability.Unavailable, _manager.Registry.Find("terminal.run")!.Availability);
    }
}
