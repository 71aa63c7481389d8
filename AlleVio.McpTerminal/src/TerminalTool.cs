/*
 * Runs one command line through the platform shell (cmd.exe /c on Windows, /bin/sh -c elsewhere)
 * and answers with a state, an optional exit code and the combined stdout and stderr. RunAsync
 * starts the process and gathers both streams into one shared buffer. It then waits for exit, for
 * the caller's token or for the optional time limit, whichever comes first, and kills the whole
 * process tree if the wait is cancelled. Answer turns every outcome into both a text block and a
 * JSON object, and flags each result except Completed as an error.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace AlleVio.McpTerminal;

/// <summary>
/// The terminal's one tool: a command through the system's shell, answered with its final state,
/// exit code and output.
/// </summary>
[McpServerToolType]
public sealed class TerminalTool
{
    /// <summary>
    /// Web defaults give camelCase property names, so the structured result carries "state",
    /// "exitCode" and "output", the names the manager tests read back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shape of StructuredContent; ExitCode stays null when the process never started, was
    /// cancelled or timed out.
    /// </summary>
    private sealed record RunResult(CommandState State, int? ExitCode, string Output);

    /// <summary>
    /// Not read-only and destructive, which the tool registry maps to ToolAccess.Dangerous, so
    /// agents need approval under the default approval mode.
    /// </summary>
    [McpServerTool(Name = "terminal_run", ReadOnly = false, Destructive = true)]
    [Description("Führt einen Befehl in der Shell des Systems aus und liefert Zustand, Exit-Code und Ausgabe (stdout und stderr).")]
    public static async Task<CallToolResult> RunAsync(
        [Description("Der auszuführende Befehl.")] string command,
        [Description("Absolutes Arbeitsverzeichnis des Befehls.")] string? workingDirectory = null,
        [Description("Zeitgrenze in Sekunden; danach wird der Befehl samt Kindprozessen beendet.")] double? timeoutSeconds = null,
        CancellationToken cancellationToken = default)
    {
        var windows = OperatingSystem.IsWindows();
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh")
        {
            ArgumentList = { windows ? "/c" : "-c", command },
            WorkingDirectory = workingDirectory ?? "",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        var output = new StringBuilder();
        // stdout and stderr share one builder and their events can arrive on different threads,
        // hence the lock; a null Data marks the end of a stream and adds nothing.
        DataReceivedEventHandler append = (_, e) => { if (e.Data is not null) lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        try { process.Start(); }
        catch (Exception ex)
        {
            // A process that cannot start is reported as Failed with no exit code, using the
            // exception message as output.
            return Answer(CommandState.Failed, null, $"Befehl konnte nicht gestartet werden: {ex.Message}");
        }
        // Asynchronous reading can only begin after Start, and the handlers above must already be
        // attached or early lines are lost.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var timeout = new CancellationTokenSource();
        // A null, zero or negative limit leaves the wait unbounded, because the lifted comparison
        // with null is false.
        if (timeoutSeconds > 0) timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds.Value));
        // Either the caller's token or the time limit ends the wait through the same
        // OperationCanceledException.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Killing the entire tree also stops children the shell started, such as a running
            // sleep, which would otherwise outlive the call.
            process.Kill(entireProcessTree: true);
            string soFar;
            lock (output) soFar = output.ToString();
            // The caller's token decides the state: if it is cancelled the result is Cancelled
            // even when the limit also ran out; otherwise it is TimedOut, and the note is appended
            // after the captured lines.
            return cancellationToken.IsCancellationRequested
                ? Answer(CommandState.Cancelled, null, soFar)
                : Answer(CommandState.TimedOut, null, soFar + $"Zeitüberschreitung nach {timeoutSeconds} s, Befehl beendet.");
        }
        // Only a zero exit code counts as Completed; for "echo out; exit 3" the result is Failed
        // with exit code 3 and output "out".
        return Answer(process.ExitCode == 0 ? CommandState.Completed : CommandState.Failed, process.ExitCode, output.ToString());
    }

    private static CallToolResult Answer(CommandState state, int? exitCode, string output) => new()
    {
        Content = [new TextContentBlock { Text = $"[{state}{(exitCode is null ? "" : $", Exit-Code {exitCode}")}]\n{output}" }],
        StructuredContent = JsonSerializer.SerializeToElement(new RunResult(state, exitCode, output), Json),
        IsError = state != CommandState.Completed,
    };
}
