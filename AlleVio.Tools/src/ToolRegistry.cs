using System.Collections.Concurrent;
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace AlleVio.Tools;

/// <summary>
/// Aggregation aller IDE-Werkzeuge: MCP-Tools der Dienste (Kennung SERVICE.tool) und geplante Werkzeuge.
/// </summary>
public sealed class ToolRegistry
{
    private readonly ConcurrentDictionary<string, ToolDescriptor> _tools = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, int> _running = new(StringComparer.OrdinalIgnoreCase);

    public ToolRegistry()
    {
        // Planned tools are added first. A service that reports the same id replaces the entry
        // while it does; once it stops reporting it, SyncService puts the planned entry back.
        foreach (var t in PlannedTools.All) _tools[t.ToolId] = t;
    }

    /// <summary>Wird nach jeder Registry-Änderung aufgerufen.</summary>
    public event Action Changed;

    public IReadOnlyList<ToolDescriptor> All =>
        _tools.Values.Select(Snapshot).OrderBy(t => t.ToolId).ToList();

    public ToolDescriptor Find(string toolId)
    {
        if (!_tools.TryGetValue(toolId, out var t)) return null;
        // The running count is joined in on read, so stored descriptors never carry a stale count.
        return t with { RunningCalls = _running.GetValueOrDefault(toolId) };
    }

    /// <summary>Übernimmt den aktuellen Werkzeugstand eines Dienstes; nicht mehr gemeldete Werkzeuge des Dienstes werden entfernt, geplante bleiben.</summary>
    public void SyncService(McpServiceDefinition service, IReadOnlyList<Tool> tools)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tools)
        {
            var toolId = ToolIdFor(service.Id, t.Name);
            ids.Add(toolId);
            _tools[toolId] = new ToolDescriptor
            {
                ToolId = toolId,
                ServiceId = service.Id,
                ProtocolName = t.Name,
                Title = t.Title ?? t.Annotations?.Title,
                Description = t.Description ?? "",
                InputSchema = t.InputSchema.ValueKind == JsonValueKind.Undefined ? null : t.InputSchema,
                OutputSchema = t.OutputSchema,
                Access = AccessFrom(t.Annotations),
                Availability = ToolAvailability.Available,
                Timeout = service.DefaultToolTimeout,
            };
        }
        // Only this service's non-planned tools that it no longer reports are removed, or turned
        // back into their planned entry; a copy is taken before removing.
        foreach (var t in _tools.Values.Where(t => t.ServiceId == service.Id && t.Availability != ToolAvailability.Planned && !ids.Contains(t.ToolId)).ToList())
        {
            var planned = PlannedTools.All.FirstOrDefault(p => p.ToolId.Equals(t.ToolId, StringComparison.OrdinalIgnoreCase));
            if (planned is not null) _tools[t.ToolId] = planned;
            else _tools.TryRemove(t.ToolId, out _);
        }
        Changed?.Invoke();
    }

    public void MarkServiceUnavailable(string serviceId)
    {
        foreach (var t in _tools.Values.Where(t => t.ServiceId == serviceId && t.Availability == ToolAvailability.Available).ToList())
            _tools[t.ToolId] = t with { Availability = ToolAvailability.Unavailable };
        Changed?.Invoke();
    }

    internal void BeginCall(string toolId)
    {
        // The counter is per tool id and BeginCall and EndCall should come in pairs; EndCall never
        // drops below zero.
        _running.AddOrUpdate(toolId, 1, (_, n) => n + 1);
        Changed?.Invoke();
    }

    internal void EndCall(string toolId)
    {
        _running.AddOrUpdate(toolId, 0, (_, n) => Math.Max(0, n - 1));
        Changed?.Invoke();
    }

    /// <summary>MCP-Name <c>browser_click</c> wird zu <c>browser.click</c>; Tool-Kennung bleibt überall gleich.</summary>
    public static string ToolIdFor(string serviceId, string protocolName)
    {
        // Example: service "browser" with name "browser_click" or "browser.click" gives
        // "browser.click"; "click_at" gives "browser.click.at".
        var name = protocolName;
        foreach (var p in new[] { "_", "." })
        {
            if (name.StartsWith(serviceId + p, StringComparison.OrdinalIgnoreCase))
            {
                name = name[(serviceId.Length + 1)..];
                break;
            }
        }
        return $"{serviceId}.{name.Replace('_', '.')}";
    }

    /// <summary>Ob das Werkzeug ein Arbeitsverzeichnis annehmen kann (für Richtlinienprüfung).</summary>
    public static bool AcceptsWorkingDirectory(ToolDescriptor tool)
    {
        if (tool.InputSchema is { } s && s.ValueKind == JsonValueKind.Object
            && s.TryGetProperty("properties", out var props)
            && props.ValueKind == JsonValueKind.Object
            && props.TryGetProperty(ToolPermissionPolicy.WorkingDirectoryArgument, out _))
        {
            return true;
        }
        return false;
    }

    private static ToolAccess AccessFrom(ToolAnnotations a)
    {
        // Without annotations, or with DestructiveHint unset, a tool is treated as Dangerous; it
        // is Write only when DestructiveHint is explicitly false.
        if (a?.ReadOnlyHint == true) return ToolAccess.Read;
        if (a?.DestructiveHint == false) return ToolAccess.Write;
        return ToolAccess.Dangerous;
    }

    private ToolDescriptor Snapshot(ToolDescriptor t) =>
        t with { RunningCalls = _running.GetValueOrDefault(t.ToolId) };
}
