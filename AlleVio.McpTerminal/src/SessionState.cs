/*
 * Names the states a terminal session moves through, from starting to exited.
 */
namespace AlleVio.McpTerminal;

public enum SessionState
{
    Starting,
    Idle,
    Busy,
    Exited
}
