using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlleVio.Tools;

/// An append-only line in the tool-call audit. Records ALWAYS carry the agent identity — this is
/// what makes the audit an operator-grade permission report rather than a call counter.
public sealed record ToolCallLogEntry(
    DateTimeOffset Timestamp, string CallId, string ToolId, string AgentId, string SessionId,
    string CallerKind, string Status, long DurationMs, string Arguments, string? Error);

/// <summary>
/// Tool activity shown in the UI (per-service bubbles + DevTools audit). Two streams:
///  - the SHARED audit (one JSONL of every call, across all agents),
///  - a PER-SERVICE debug log (one file per MCP service).
/// </summary>
public sealed partial class ToolEventLog
{
    private readonly string _dir;
    private readonly object _fileLock = new();

    public event Action<ToolCallLogEntry>? CallLogged;
    public event Action<string, string>? ServiceEvent;   // (serviceId, line)

    public ToolEventLog(string directory)
    {
        _dir = directory;
        Directory.CreateDirectory(_dir);
    }

    public string AuditFile => Path.Combine(_dir, "tool-calls.jsonl");
    public string ServiceFile(string serviceId) => Path.Combine(_dir, $"mcp-{serviceId}.log");

    public void Call(ToolCallRequest request, ToolCallResult result)
    {
        // Arguments are masked twice: by key name first, then by pattern over the serialized JSON,
        // so a secret nested under an innocent key is still caught; both text fields are cut to
        // 2000 characters.
        var entry = new ToolCallLogEntry(
            DateTimeOffset.Now, result.CallId, result.ToolId,
            request.Caller.AgentId, request.Caller.SessionId, request.Caller.Kind.ToString(),
            result.Status.ToString(), result.DurationMs,
            Truncate(Redact(JsonSerializer.Serialize(RedactKeys(request.Arguments))), 2000),
            result.Error is null ? null : Truncate(Redact(result.Error), 2000));
        // The entry is written before listeners hear of it, so a handler that throws cannot leave
        // a notified call missing from the file.
        Append(AuditFile, JsonSerializer.Serialize(entry));
        CallLogged?.Invoke(entry);
    }

    public void Service(string serviceId, string message)
    {
        // Redaction happens before both the file write and the event, so listeners never see the
        // raw message.
        message = Redact(message);
        Append(ServiceFile(serviceId), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        ServiceEvent?.Invoke(serviceId, message);
    }

    private void Append(string path, string line)
    {
        try
        {
            // One lock covers every file, so audit lines and service lines are never interleaved
            // mid-line by concurrent callers.
            lock (_fileLock)
                File.AppendAllText(path, line + Environment.NewLine);
        }
        catch (IOException) { /* the log must never break a call */ }
    }

    /// Secret-looking argument keys are masked before they reach any log.
    private static readonly string[] SecretKeyParts = ["key", "token", "secret", "password", "passwd", "pwd", "auth", "credential"];

    /// <summary>
    /// Matching is by substring, so "monkey" or "author" is masked too; over-masking is accepted.
    /// </summary>
    private static Dictionary<string, object?> RedactKeys(IReadOnlyDictionary<string, object?> args) =>
        args.ToDictionary(
            kv => kv.Key,
            kv => SecretKeyParts.Any(p => kv.Key.Contains(p, StringComparison.OrdinalIgnoreCase)) ? "***" : kv.Value);

    /// Masks recognisable secrets in a free-text string (logs, audit rows, approval dialogs).
    public static string Redact(string text)
    {
        // known provider key prefixes
        var masked = KnownKeyPattern().Replace(text, "***");
        // bearer tokens
        masked = BearerPattern().Replace(masked, "Bearer ***");
        // assignments: key=value / "key": "value" — the key itself stays readable
        return SecretPattern().Replace(masked, m => m.Groups[1].Value + "***");
    }

    /// <summary>
    /// Group 1 keeps the key and any opening quote, so only the value is replaced.
    /// </summary>
    [GeneratedRegex(@"((?:api[_-]?key|token|secret|password|passwd|pwd|authorization)['""]?\s*[=:]\s*['""]?)[^\s'"";]+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretPattern();

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9._\-]+", RegexOptions.IgnoreCase)]
    private static partial Regex BearerPattern();

    [GeneratedRegex(@"\b(?:sk-[A-Za-z0-9_\-]{16,}|gh[pousr]_[A-Za-z0-9]{20,}|hf_[A-Za-z0-9]{20,}|xox[abp]-[A-Za-z0-9\-]{10,})\b")]
    private static partial Regex KnownKeyPattern();

    /// <summary>
    /// The ellipsis makes a cut string one character over max, e.g. 2000 becomes 2001.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
