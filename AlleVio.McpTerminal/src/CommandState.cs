using System.Text.Json.Serialization;

namespace AlleVio.McpTerminal;

/// <summary>
/// Lifecycle state of a single terminal command.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CommandState>))]
public enum CommandState
{
    /// <summary>
    /// Only non-terminal state; the other four are final outcomes of a command.
    /// </summary>
    Running,
    Completed,
    Failed,
    TimedOut,
    Cancelled
}
