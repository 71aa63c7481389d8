/*
 * Covers two parts of the tool layer on their own. The registry part turns an MCP server's tool
 * list into registry entries, deriving ids, access levels and timeouts and handling availability
 * for live and planned tools. The log part checks that an audit line records who called, and that
 * secrets in arguments and errors are masked and long errors cut short.
 */
using System.Text.Json;
using AlleVio.Tools;
using ModelContextProtocol.Protocol;

namespace AlleVio.Tools.Tests;

public class RegistryAndLogTests
{
    /// <summary>
    /// DefaultToolTimeout is set so the test can see it copied onto every synced tool.
    /// </summary>
    private static readonly McpServiceDefinition Service =
        new() { Id = "svc", DisplayName = "Svc", Command = "svc", DefaultToolTimeout = TimeSpan.FromSeconds(5) };

    [Fact]
    public void ToolIdForDropsTheServicePrefixAndTurnsUnderscoresIntoDots()
    {
        Assert.Equal("browser.click", ToolRegistry.ToolIdFor("browser", "browser_click"));
        Assert.Equal("browser.click", ToolRegistry.ToolIdFor("browser", "Browser.click"));
        // A name without the service prefix still gets it, and every underscore becomes a dot.
        Assert.Equal("browser.click.at", ToolRegistry.ToolIdFor("browser", "click_at"));
    }

    [Fact]
    public void SyncServiceReplacesTheServiceToolsAndKeepsPlannedOnes()
    {
        var registry = new ToolRegistry();
        registry.SyncService(Service, [
            new Tool { Name = "svc_read", Annotations = new ToolAnnotations { ReadOnlyHint = true } },
            new Tool { Name = "write", Annotations = new ToolAnnotations { DestructiveHint = false } },
            new Tool { Name = "other" },
        ]);
        Assert.Equal(ToolAccess.Read, registry.Find("svc.read")!.Access);
        Assert.Equal(ToolAccess.Write, registry.Find("svc.write")!.Access);
        // ReadOnlyHint gives Read, DestructiveHint false gives Write, and a tool with no hints is
        // treated as Dangerous.
        Assert.Equal(ToolAccess.Dangerous, registry.Find("svc.other")!.Access);
        Assert.Equal(TimeSpan.FromSeconds(5), registry.Find("svc.read")!.Timeout);

        registry.SyncService(Service, [new Tool { Name = "read" }]);
        // Syncing again replaces the service's whole tool set, so a tool missing from the new list
        // disappears.
        Assert.Null(registry.Find("svc.write"));
        registry.SyncService(Service with { Id = "adb" }, []);
        // A service that reports no tools still keeps its planned tools, which stay Planned.
        Assert.Equal(ToolAvailability.Planned, registry.Find("adb.shell")!.Availability);

        registry.MarkServiceUnavailable("svc");
        registry.MarkServiceUnavailable("adb");
        Assert.Equal(ToolAvailability.Unavailable, registry.Find("svc.read")!.Availability);
        // Marking a service unavailable changes only live tools; planned ones keep their state.
        Assert.Equal(ToolAvailability.Planned, registry.Find("adb.shell")!.Availability);
    }

    [Fact]
    public void AuditLineNamesTheAgentAndMasksSecrets()
    {
        // A fresh folder per run, so the test reads exactly one audit line.
        var log = new ToolEventLog(Path.Combine(Path.GetTempPath(), "allevio-log-" + Guid.NewGuid().ToString("N")));
        var request = new ToolCallRequest
        {
            Caller = new ToolCaller("agent-1", "s1", CallerKind.Agent),
            ToolId = "svc.run",
            Arguments = new Dictionary<string, object?> { ["apiKey"] = "keyvalue1", ["command"] = "curl -H 'Authorization: Bearer tok123' -d password=hunter2",
                ["options"] = new Dictionary<string, string> { ["password"] = "nested1" } },
        };
        log.Call(request, new ToolCallResult
        {
            CallId = request.CallId, ToolId = request.ToolId, Caller = request.Caller,
            Status = ToolCallStatus.Failed, Error = "token=abc999 " + new string('x', 3000),
        });

        var entry = JsonSerializer.Deserialize<ToolCallLogEntry>(Assert.Single(File.ReadAllLines(log.AuditFile)))!;
        Assert.Equal(("agent-1", "s1", "Agent", "Failed"), (entry.AgentId, entry.SessionId, entry.CallerKind, entry.Status));
        foreach (var secret in new[] { "keyvalue1", "tok123", "hunter2", "nested1" }) Assert.DoesNotContain(secret, entry.Arguments);
        Assert.Contains("curl", entry.Arguments);
        Assert.StartsWith("token=***", entry.Error);
        // The masked error begins with "token=***" and, from 3013 characters, is cut to 2001.
        Assert.Equal(2001, entry.Error!.Length);
    }

    [Fact]
    public void RedactMasksKnownKeysBearerTokensAndAssignedValues()
    {
        // Well-known key shapes are masked whole, prefix included.
        Assert.Equal("use *** and ***", ToolEventLog.Redact("use sk-abcdefghijklmnop1234 and ghp_abcdefghijklmnopqrstuvwx"));
        Assert.Equal("-H Bearer ***", ToolEventLog.Redact("-H Bearer abc.def-ghi"));
        Assert.Equal("\"password\": \"***\"", ToolEventLog.Redact("\"password\": \"hunter2\""));
        // Text without any secret pattern passes through unchanged.
        Assert.Equal("plain text stays", ToolEventLog.Redact("plain text stays"));
    }
}
