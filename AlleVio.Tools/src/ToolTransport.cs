using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlleVio.Tools
{
    /// <summary>How much a tool may change: Read leaves everything as it is.</summary>
    public enum ToolAccess { Read, Write, Dangerous }

    /// <summary>Available: its service runs; Unavailable: its service is down; Planned: not built yet.</summary>
    public enum ToolAvailability { Available, Unavailable, Planned }

    public enum CallerKind { User, Agent }

    public enum ToolCallStatus { Success, Failed, Denied, Unavailable, TimedOut, Cancelled }

    /// <summary>What a caller needs to find and run tools.</summary>
    public interface IToolExecutor
    {
        IReadOnlyList<ToolDescriptor> DiscoverTools(ToolCaller caller);
        Task<ToolCallResult> CallAsync(ToolCallRequest request, CancellationToken ct = default);
        bool CancelCall(string callId, ToolCaller requester);
    }

    /// <summary>Static descriptor of a tool (name, schemas, metadata).</summary>
    public sealed record ToolDescriptor
    {
        public required string ToolId { get; init; }         // "ide.create_file"
        public required string ServiceId { get; init; }      // "ide"
        public required string ProtocolName { get; init; }   // MCP/A2A tool name
        public string Title { get; init; } = "";
        public string Description { get; init; } = "";
        public JsonElement? InputSchema { get; init; }
        public JsonElement? OutputSchema { get; init; }
        public ToolAccess Access { get; init; }
        public ToolAvailability Availability { get; init; }
        public TimeSpan Timeout { get; init; }
        /// <summary>
        /// A count captured when the descriptor was built; records are immutable, so it does not
        /// update itself.
        /// </summary>
        public int RunningCalls { get; init; }
    }

    /// <summary>Who initiated the call and why.</summary>
    public sealed record ToolCaller(string AgentId, string SessionId, CallerKind Kind)
    {
        /// <summary>
        /// One shared instance, so every UI-started call compares equal by value.
        /// </summary>
        public static ToolCaller UiUser { get; } = new("ui.user", "ui", CallerKind.User);

        public override string ToString() => $"{Kind}:{AgentId}/{SessionId}";
    }

    /// <summary>A request to invoke a tool.</summary>
    public sealed record ToolCallRequest
    {
        /// <summary>
        /// A fresh 32-hex-digit id with no dashes is made for each request unless the caller sets
        /// one; results carry it back so they can be matched.
        /// </summary>
        public string CallId { get; init; } = Guid.NewGuid().ToString("N");
        public required ToolCaller Caller { get; init; }
        public required string ToolId { get; init; }
        /// <summary>
        /// Defaults to an empty dictionary, so a tool called with no arguments never sees null.
        /// </summary>
        public IReadOnlyDictionary<string, object?> Arguments { get; init; } = new Dictionary<string, object?>();
        /// <summary>
        /// Null means the request sets no timeout of its own, unlike the descriptor's non-nullable
        /// Timeout.
        /// </summary>
        public TimeSpan? Timeout { get; init; }
        public bool Quiet { get; init; }   // silently executed
    }

    /// <summary>Call result: content + caller/timing context + status.</summary>
    public sealed record ToolCallResult
    {
        public required string CallId { get; init; }
        public required string ToolId { get; init; }
        public required ToolCaller Caller { get; init; }
        public required ToolCallStatus Status { get; init; }
        public JsonElement? StructuredContent { get; init; }
        public string Text { get; init; } = "";
        public string? Error { get; init; }
        public long DurationMs { get; init; }
        /// <summary>
        /// Only Success counts as Ok; every other status is a failure for callers that check this
        /// flag.
        /// </summary>
        public bool Ok => Status == ToolCallStatus.Success;
    }
}
