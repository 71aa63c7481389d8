/*
 * Decides whether an agent or the user may run a tool, and whether the call needs approval. Grants
 * come from four sets checked together: defaults for every agent, per-agent grants from the last
 * Apply, runtime per-agent grants, and runtime per-session grants. Check runs in a fixed order:
 * grant, user bypass, working-directory containment, then the approval mode. One lock guards all
 * mutable state, and Apply replaces roots and configured grants while leaving runtime grants in
 * place.
 */
using System.Linq;

namespace AlleVio.Tools;

/// <summary>
/// Zugriff Agent oder Benutzer → Tool → optional Arbeitsverzeichnis. Grants gelten pro Agent bzw. Sitzung; Standard-Grants für alle Agenten.
/// <see cref="DefaultWorkingDirectory"/> ist nur Vorgabe, keine Sandbox.
/// </summary>
public sealed class ToolPermissionPolicy
{
    public const string WorkingDirectoryArgument = "workingDirectory";

    private readonly object _lock = new();
    /// <summary>
    /// Rebuilt on every Apply; _agentGrants and _sessionGrants change only through Grant,
    /// GrantSession and Revoke.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _configGrants = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _defaultGrants = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _agentGrants = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by agentId + "/" + sessionId, so Revoke can find all of an agent's sessions by that
    /// prefix.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _sessionGrants = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _allowedRoots = [];
    private string _defaultWorkingDirectory;
    private ApprovalMode _approvalMode;

    /// <summary>
    /// A null argument keeps the default roots, which are the user profile folder.
    /// </summary>
    public ToolPermissionPolicy(IEnumerable<string> allowedRoots = null)
    {
        var config = ToolPolicyConfig.CreateDefault();
        if (allowedRoots != null) config.AllowedRoots = allowedRoots.ToList();
        Apply(config);
    }

    public ToolPermissionPolicy(ToolPolicyConfig config)
    {
        Apply(config);
    }

    /// <summary>Rückfrage für genehmigungspflichtige Aufrufe.</summary>
    public Func<ApprovalRequest, CancellationToken, Task<bool>> ApprovalHandler { get; set; }

    public IReadOnlyList<string> AllowedRoots { get { lock (_lock) { return _allowedRoots.ToList(); } } }
    public string DefaultWorkingDirectory { get { lock (_lock) { return _defaultWorkingDirectory; } } }
    public ApprovalMode ApprovalMode { get { lock (_lock) { return _approvalMode; } } }

    /// <summary>Übernimmt eine Konfiguration (normalisierte Kopie) und ersetzt die konfigurierten Grants.</summary>
    public void Apply(ToolPolicyConfig config)
    {
        // Normalize changes the object it is called on, so it runs on a clone and the caller's
        // config stays unchanged.
        var c = config.Clone().Normalize();
        lock (_lock)
        {
            _allowedRoots.Clear();
            _allowedRoots.AddRange(c.AllowedRoots);
            _defaultWorkingDirectory = c.DefaultWorkingDirectory;
            _approvalMode = c.ApprovalMode;

            _defaultGrants.Clear();
            foreach (var p in c.DefaultAgentGrants) _defaultGrants.Add(p);
            _configGrants.Clear();
            foreach (var (key, patterns) in c.AgentGrants)
            {
                _configGrants[key] = new HashSet<string>(patterns, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    public void SetAllowedRoots(IEnumerable<string> roots)
    {
        lock (_lock)
        {
            _allowedRoots.Clear();
            // Invalid or relative roots are dropped; unlike Normalize, an empty result is not
            // refilled, so the roots can end up empty and the default directory null.
            _allowedRoots.AddRange(roots.Select(ToolPolicyConfig.NormalizePath).Where(r => r != null)!);
            if (_defaultWorkingDirectory == null || !ToolPolicyConfig.IsUnder(_defaultWorkingDirectory, _allowedRoots))
                _defaultWorkingDirectory = _allowedRoots.FirstOrDefault();
        }
    }

    /// <summary>Für einen Agenten freigeben (bis zum Widerruf); Muster wie bei <see cref="Matches"/>.</summary>
    public void Grant(string agentId, params string[] toolPatterns) => Add(_agentGrants, agentId, toolPatterns);

    /// <summary>Nur für eine Sitzung des Agenten freigeben.</summary>
    public void GrantSession(string agentId, string sessionId, params string[] toolPatterns)
        => Add(_sessionGrants, agentId + "/" + sessionId, toolPatterns);

    /// <summary>
    /// Default grants still apply after this, and configured grants for the agent come back on the
    /// next Apply.
    /// </summary>
    public void Revoke(string agentId)
    {
        lock (_lock)
        {
            _agentGrants.Remove(agentId);
            _configGrants.Remove(agentId);
            // The matching keys are copied with ToList because removing entries while enumerating
            // Keys would throw.
            foreach (var key in _sessionGrants.Keys.Where(k => k.StartsWith(agentId + "/", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _sessionGrants.Remove(key);
            }
        }
    }

    public bool IsGranted(ToolCaller caller, string toolId)
    {
        if (caller.Kind == CallerKind.User) return true; // der Benutzer ist die Grenze; der Mensch kann sich selbst nichts verweigern
        lock (_lock)
        {
            // Any one matching set is enough; null lookups for unknown agents or sessions count as
            // no match.
            return Matches(_defaultGrants, toolId)
                || Matches(_configGrants.GetValueOrDefault(caller.AgentId), toolId)
                || Matches(_agentGrants.GetValueOrDefault(caller.AgentId), toolId)
                || Matches(_sessionGrants.GetValueOrDefault(caller.AgentId + "/" + caller.SessionId), toolId);
        }
    }

    /// <summary>
    /// Returns Deny, Allow or Approve; users skip the root check and approval entirely.
    /// </summary>
    public PermissionDecision Check(ToolCaller caller, ToolDescriptor tool, IReadOnlyDictionary<string, object> args)
    {
        // 1) Ist das Tool für den Aufrufer freigegeben?
        if (!IsGranted(caller, tool.ToolId)) return PermissionDecision.Deny($"Agent '{caller.AgentId}' hat keine Berechtigung für '{tool.ToolId}'.");

        // 2) Benutzeraufrufe sind immer erlaubt.
        if (caller.Kind == CallerKind.User) return PermissionDecision.Allow;

        // 3) Wenn Arbeitspfad vorgegeben, darf er nie außerhalb erlaubter Bereiche liegen.
        if (args.TryGetValue(WorkingDirectoryArgument, out var raw))
        {
            var wd = raw?.ToString();
            // A missing, null or empty workingDirectory skips the containment check.
            if (wd is { Length: > 0 })
            {
                var full = ToolPolicyConfig.NormalizePath(wd);
                // A relative path such as "src" normalizes to null and is denied rather than
                // resolved against any directory.
                if (full == null) return PermissionDecision.Deny("Arbeitsverzeichnis muss ein gültiger absoluter Pfad sein: " + wd);
                if (!IsInsideRoots(full))
                    return PermissionDecision.Deny("Arbeitsverzeichnis außerhalb der erlaubten Bereiche: " + full);
            }
        }

        ApprovalMode mode;
        // The mode is copied under the lock so the switch below sees one consistent value.
        lock (_lock) mode = _approvalMode;

        // 4) Genehmigungspflicht nach Genehmigungsmodus bestimmen.
        var needsApproval = mode switch
        {
            ApprovalMode.AskAllChanges => tool.Access != ToolAccess.Read,
            ApprovalMode.Automatic => false,
            _ => tool.Access == ToolAccess.Dangerous
        };
        // Example: a Write tool needs approval under AskAllChanges but not under AskDangerous, the
        // default mode; Automatic never asks.
        return needsApproval ? PermissionDecision.Approve : PermissionDecision.Allow;
    }

    public bool IsInsideRoots(string fullPath)
    {
        lock (_lock) return ToolPolicyConfig.IsUnder(fullPath, _allowedRoots);
    }

    private void Add(Dictionary<string, HashSet<string>> map, string key, string[] patterns)
    {
        lock (_lock)
        {
            // The set is created on the first grant for a key; repeated patterns are ignored
            // case-insensitively.
            if (!map.TryGetValue(key, out var set)) map[key] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in patterns) set.Add(p);
        }
    }

    /// <summary>
    /// "*" matches every id; "adb.*" drops only the "*" and matches ids starting with "adb.", so
    /// "adb.shell" matches but "adb" and "adbx.shell" do not.
    /// </summary>
    private static bool Matches(HashSet<string> patterns, string toolId) =>
        patterns != null && patterns.Any(p =>
            p == "*"
            || p.Equals(toolId, StringComparison.OrdinalIgnoreCase)
            || (p.EndsWith(".*", StringComparison.Ordinal)
                && toolId.StartsWith(p[..^1], StringComparison.OrdinalIgnoreCase)));
}
