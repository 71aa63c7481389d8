namespace AlleVio.Tools;

/// <summary>
/// Built-in MCP service definitions.
/// </summary>
public static class McpServiceCatalog
{
    /// <summary>
    /// This id is also the folder name in the executable path, so renaming it moves the expected
    /// location.
    /// </summary>
    public const string TerminalId = "terminal";

    /// <summary>Definition of the terminal MCP service.</summary>
    public static McpServiceDefinition Terminal(string appBaseDirectory) => new()
    {
        Id = TerminalId,
        DisplayName = "Terminal",
        Command = Path.Combine(appBaseDirectory, "mcp", TerminalId, "McpTerminal.exe"),
        SupportsParallelCalls = true,
        MaxRestarts = 3,
        RestartWindow = TimeSpan.FromMinutes(2),
        DefaultToolTimeout = TimeSpan.FromSeconds(90)
    };
}
