/*
 * Walks an IDE through one tool run end to end: a log in the temp folder, a permission policy
 * whose approval handler asks on the console, and a manager with the terminal service registered
 * and started. It lists what the UI user may use, grants an agent the terminal tools, and runs the
 * same command first as the user, then as the agent. The agent's call goes through the console
 * prompt before it runs.
 */
using AlleVio.Tools;

// The IDE's part: a log, a policy that asks on the console, the manager with the terminal service.
var command = args.Length > 0 ? string.Join(' ', args) : "echo Hallo";
var log = new ToolEventLog(Path.Combine(Path.GetTempPath(), "allevio-tools-example"));
var permissions = new ToolPermissionPolicy
{
    ApprovalHandler = (request, ct) =>
    {
        // Arguments go through Redact before being printed, since a command line can carry keys or
        // bearer tokens.
        Console.Write($"Agent '{request.Caller.AgentId}' möchte '{request.Tool.ToolId}' ausführen: {ToolEventLog.Redact(string.Join(", ", request.Arguments))}. Erlauben? (y/n) ");
        // The answer is trimmed and lower-cased, so "Y" or " j " also allow; closed input gives
        // null and counts as a refusal.
        return Task.FromResult(Console.ReadLine()?.Trim().ToLowerInvariant() is "y" or "j");
    }
};
var manager = new McpManager(permissions, log);
manager.Register(McpServiceCatalog.Terminal(AppContext.BaseDirectory));
// A failed start leaves the reason in the service's LastError and ends the program with exit code
// 1.
if (!await manager.StartAsync(McpServiceCatalog.TerminalId))
{
    Console.WriteLine($"Terminal-Dienst nicht gestartet: {manager.GetService(McpServiceCatalog.TerminalId)?.LastError}");
    return 1;
}

Console.WriteLine("Werkzeuge des Nutzers:");
foreach (var tool in manager.DiscoverTools(ToolCaller.UiUser))
    Console.WriteLine($"  {tool.ToolId} ({tool.Availability}, {tool.Access})");

var agent = new ToolCaller("example.agent", "session-1", CallerKind.Agent);
// Without a grant the agent would be denied; even with it, the dangerous terminal tool still goes
// through the approval handler above.
permissions.Grant(agent.AgentId, "terminal.*");
foreach (var caller in new[] { ToolCaller.UiUser, agent })
{
    var result = await manager.CallAsync(new ToolCallRequest
    {
        Caller = caller,
        ToolId = "terminal.run",
        Arguments = new Dictionary<string, object?> { ["command"] = command },
    });
    // The user runs without being asked; the agent's result depends on the console answer, and a
    // refusal comes back with an Error.
    Console.WriteLine($"{caller}: {result.Status}\n{result.Text}");
    if (result.Error is not null) Console.WriteLine($"Fehler: {result.Error}");
}

Console.WriteLine($"Protokoll: {log.AuditFile}");
// Stops the started terminal service before exit.
await manager.StopAllAsync();
return 0;
