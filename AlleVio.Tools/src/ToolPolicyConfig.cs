using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace AlleVio.Tools;

/// <summary>Wann ein Agentenaufruf eine Genehmigung braucht.</summary>
public enum ApprovalMode
{
    /// <summary>Nur gefährliche Werkzeuge.</summary>
    AskDangerous,
    /// <summary>Alles außer Lesezugriffen.</summary>
    AskAllChanges,
    /// <summary>Nie.</summary>
    Automatic
}

/// <summary>
/// Serialisierbare Werkzeug-Richtlinie der IDE (Arbeit in vom Benutzer genehmigten Arbeitsverzeichnissen).
/// Zugriffsrechte werden nach Agent-Kennung vergeben (".*" als Präfix-Platzhalter, "*" für alle).
/// </summary>
public sealed partial class ToolPolicyConfig
{
    /// <summary>Absolute Verzeichnisse, in denen Werkzeuge arbeiten dürfen.</summary>
    public List<string> AllowedRoots { get; set; } = new();

    /// <summary>Wird verwendet, wenn die Toolaufrufe kein Arbeitsverzeichnis angeben.</summary>
    public string DefaultWorkingDirectory { get; set; }

    public ApprovalMode ApprovalMode { get; set; }

    /// <summary>Agentenkennung → Tool-Muster.</summary>
    public Dictionary<string, List<string>> AgentGrants { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Muster, die für jeden (auch unbekannten) Agenten gelten.</summary>
    public List<string> DefaultAgentGrants { get; set; } = new();

    public static ToolPolicyConfig CreateDefault()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new ToolPolicyConfig
        {
            AllowedRoots = [home],
            DefaultWorkingDirectory = home,
        };
    }

    /// <summary>Pfade normalisieren (absolut, getrimmt), Werkzeugmuster validieren.</summary>
    public ToolPolicyConfig Normalize()
    {
        AllowedRoots = (AllowedRoots ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(NormalizePath)
            .Where(r => r != null).Select(r => r!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An empty or fully invalid root list falls back to the user profile folder, so
        // AllowedRoots is never empty after this.
        if (AllowedRoots.Count == 0) AllowedRoots = CreateDefault().AllowedRoots;
        DefaultWorkingDirectory = NormalizePath(DefaultWorkingDirectory);
        // The default working folder must lie under a root; otherwise it becomes the first root.
        if (DefaultWorkingDirectory == null || !IsUnder(DefaultWorkingDirectory, AllowedRoots))
            DefaultWorkingDirectory = AllowedRoots[0];
        DefaultAgentGrants = (DefaultAgentGrants ?? []).Where(IsValidPattern).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var grants = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, patterns) in AgentGrants ?? new Dictionary<string, List<string>>())
        {
            // Agent keys are trimmed and empty keys dropped; two keys that differ only by case or
            // spacing end with the later one winning.
            var agentId = key?.Trim() ?? "";
            if (agentId.Length == 0) continue;
            grants[agentId] = (patterns ?? []).Where(IsValidPattern).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        AgentGrants = grants;
        return this;
    }

    public ToolPolicyConfig Clone() => new()
    {
        AllowedRoots = [.. AllowedRoots],
        DefaultWorkingDirectory = DefaultWorkingDirectory,
        ApprovalMode = ApprovalMode,
        AgentGrants = AgentGrants.ToDictionary(kv => kv.Key, kv => kv.Value.ToList(), StringComparer.OrdinalIgnoreCase),
        DefaultAgentGrants = [.. DefaultAgentGrants],
    };

    /// <summary>Gültig sind "*", eine Tool-Kennung oder ein Präfix mit ".*".</summary>
    public static bool IsValidPattern(string p) => !string.IsNullOrWhiteSpace(p) && PatternRegex().IsMatch(p.Trim());

    /// <summary>Zerlegt freien Text in gültige Muster; Abstände, Komma und Semikolon können kombiniert werden.</summary>
    public static List<string> ParsePatterns(string text, out List<string> invalid)
    {
        invalid = new();
        var valid = new List<string>();
        // Patterns are not trimmed here, but splitting on whitespace leaves none with outer
        // spaces.
        foreach (var p in (text ?? "").Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (IsValidPattern(p))
            {
                if (!valid.Contains(p, StringComparer.OrdinalIgnoreCase)) valid.Add(p);
            }
            else invalid.Add(p);
        }
        return valid;
    }

    /// <summary>
    /// Liefert den vollständigen normalisierten Pfad oder <c>null</c>, wenn er leer, nicht absolut oder ungültig ist.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            // Environment variables are expanded and surrounding quotes removed before the
            // absolute-path test, so "%USERPROFILE%\x" is accepted.
            var candidate = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            if (!Path.IsPathFullyQualified(candidate)) return null;
            var full = Path.GetFullPath(candidate);
            var root = Path.GetPathRoot(full);
            // A drive root such as "C:\" keeps its separator; other paths lose the trailing one so
            // that IsUnder comparisons line up.
            return full == root ? full : Path.TrimEndingDirectorySeparator(full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>Path given is same or below one of <paramref name="roots"/> directories in the allowed list.</summary>
    public static bool IsUnder(string fullPath, IEnumerable<string> roots) =>
        roots.Any(root =>
        {
            // Appending the separator stops "C:\work" from counting "C:\work2" as below it; a root such
            // as "C:\" or "/" keeps its own separator and gets no second one.
            var r = Path.TrimEndingDirectorySeparator(root);
            return fullPath.Equals(r, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(Path.EndsInDirectorySeparator(r) ? r : r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>
    /// Allowed are "*" alone, or dot-separated parts of letters, digits, "_" and "-" with an
    /// optional ".*" at the end; "*" inside a part is rejected.
    /// </summary>
    [GeneratedRegex(@"^(\*|[A-Za-z0-9_\-]+(\.[A-Za-z0-9_\-]+)*(\.\*)?)$")]
    private static partial Regex PatternRegex();
}
