/*
 * Checks ToolPermissionPolicy and ToolPolicyConfig without running any service: how configured,
 * default, runtime and session grants combine and are revoked, how Check weighs grants, roots and
 * approval modes, how the default working folder follows the roots, and how configuration input is
 * cleaned. Tools and callers are built by small helpers, and the root path is never created
 * because only path comparison is involved.
 */
using AlleVio.Tools;

namespace AlleVio.Tools.Tests;

public class PolicyTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "allevio-root");
    private static readonly Dictionary<string, object> NoArgs = new();

    private static ToolCaller Agent(string id, string session = "s1") => new(id, session, CallerKind.Agent);

    /// <summary>
    /// One tool id reused for every access level, so each check varies only by access.
    /// </summary>
    private static ToolDescriptor Tool(ToolAccess access) =>
        new() { ToolId = "fs.tool", ServiceId = "fs", ProtocolName = "tool", Access = access };

    /// <summary>
    /// Puts a folder under the argument name the policy inspects when checking roots.
    /// </summary>
    private static Dictionary<string, object> In(string dir) => new() { [ToolPermissionPolicy.WorkingDirectoryArgument] = dir };

    [Fact]
    public void GrantsAddUpAndRevokeLeavesOnlyTheDefaults()
    {
        var policy = new ToolPermissionPolicy(new ToolPolicyConfig
        {
            AllowedRoots = [Root], DefaultAgentGrants = ["git.status"], AgentGrants = { ["a"] = ["fs.*"] },
        });
        // The UI user is granted every tool without any configuration.
        Assert.True(policy.IsGranted(ToolCaller.UiUser, "any.tool"));
        Assert.True(policy.IsGranted(Agent("x"), "git.status"));
        Assert.False(policy.IsGranted(Agent("x"), "git.push"));
        Assert.True(policy.IsGranted(Agent("a"), "fs.read"));
        // "fs.*" matches "fs.read" but not "fsx.read": the prefix must end at the dot.
        Assert.False(policy.IsGranted(Agent("a"), "fsx.read"));

        policy.Grant("b", "terminal.run");
        policy.GrantSession("c", "s1", "*");
        // The "ab" session grant is there to show later that revoking "a" does not touch an agent
        // whose id merely starts with it.
        policy.GrantSession("ab", "s1", "*");
        // Granted patterns match tool ids without regard to case.
        Assert.True(policy.IsGranted(Agent("b"), "TERMINAL.RUN"));
        Assert.True(policy.IsGranted(Agent("c", "s1"), "x.y"));
        // A session grant holds only for the session it was given in.
        Assert.False(policy.IsGranted(Agent("c", "s2"), "x.y"));

        // A new configuration replaces the configured grants only.
        policy.Apply(new ToolPolicyConfig { AllowedRoots = [Root], DefaultAgentGrants = ["git.status"] });
        // Apply drops the configured grant for "a" but keeps the runtime grant for "b".
        Assert.False(policy.IsGranted(Agent("a"), "fs.read"));
        Assert.True(policy.IsGranted(Agent("b"), "terminal.run"));

        policy.Revoke("b");
        policy.Revoke("a");
        policy.Revoke("c");
        Assert.False(policy.IsGranted(Agent("b"), "terminal.run"));
        Assert.False(policy.IsGranted(Agent("c", "s1"), "x.y"));
        // Revoke removes runtime and session grants for the exact agent id only, and the default
        // grants still apply afterwards.
        Assert.True(policy.IsGranted(Agent("ab", "s1"), "x.y"));
        Assert.True(policy.IsGranted(Agent("b"), "git.status"));
    }

    [Fact]
    public void CheckDeniesUngrantedToolsAndFoldersOutsideTheRoots()
    {
        var policy = new ToolPermissionPolicy(new ToolPolicyConfig { AllowedRoots = [Root], AgentGrants = { ["a"] = ["*"] } });
        var tool = Tool(ToolAccess.Read);

        var denied = policy.Check(Agent("x"), tool, NoArgs);
        Assert.False(denied.Allowed);
        // The refusal reason names the agent that asked.
        Assert.Contains("'x'", denied.Reason);
        Assert.Equal(PermissionDecision.Allow, policy.Check(Agent("a"), tool, In(Path.Combine(Root, "sub"))));
        Assert.False(policy.Check(Agent("a"), tool, In("relative/dir")).Allowed);
        // A sibling folder whose name starts with the root, e.g. "allevio-root2", is not inside
        // "allevio-root"; relative folders are refused too.
        Assert.False(policy.Check(Agent("a"), tool, In(Root + "2")).Allowed);
        Assert.Contains("außerhalb", policy.Check(Agent("a"), tool, In("/elsewhere")).Reason);
        // The user is never refused, not even outside the roots.
        Assert.Equal(PermissionDecision.Allow, policy.Check(ToolCaller.UiUser, Tool(ToolAccess.Dangerous), In("/elsewhere")));
    }

    [Fact]
    public void ApprovalModesDecideWhatAnAgentMustAskFor()
    {
        var config = new ToolPolicyConfig { AllowedRoots = [Root], DefaultAgentGrants = ["*"] };
        var policy = new ToolPermissionPolicy(config);
        Assert.Equal(PermissionDecision.Allow, policy.Check(Agent("a"), Tool(ToolAccess.Write), NoArgs));
        // Under the default mode an agent may write freely, but dangerous tools need approval.
        Assert.Equal(PermissionDecision.Approve, policy.Check(Agent("a"), Tool(ToolAccess.Dangerous), NoArgs));

        config.ApprovalMode = ApprovalMode.AskAllChanges;
        policy.Apply(config);
        Assert.Equal(PermissionDecision.Allow, policy.Check(Agent("a"), Tool(ToolAccess.Read), NoArgs));
        // AskAllChanges requires approval for writes as well, while reads still pass.
        Assert.Equal(PermissionDecision.Approve, policy.Check(Agent("a"), Tool(ToolAccess.Write), NoArgs));

        config.ApprovalMode = ApprovalMode.Automatic;
        policy.Apply(config);
        // Automatic removes approval for every access level.
        Assert.Equal(PermissionDecision.Allow, policy.Check(Agent("a"), Tool(ToolAccess.Dangerous), NoArgs));
        Assert.Equal(PermissionDecision.Allow, policy.Check(ToolCaller.UiUser, Tool(ToolAccess.Dangerous), NoArgs));
    }

    [Fact]
    public void RootsKeepTheWorkingFolderInside()
    {
        var other = Path.Combine(Path.GetTempPath(), "allevio-other");
        var policy = new ToolPermissionPolicy([Root]);
        // The default working folder is taken from the first root.
        Assert.Equal(Root, policy.DefaultWorkingDirectory);
        policy.SetAllowedRoots([other, "relative"]);
        // Relative roots are dropped, so only the absolute folder remains.
        Assert.Equal([other], policy.AllowedRoots);
        Assert.Equal(other, policy.DefaultWorkingDirectory);
        Assert.False(policy.IsInsideRoots(Root));
        // A filesystem root holds every folder below it.
        policy.SetAllowedRoots([Path.GetPathRoot(other)!]);
        // The previous default is kept because it still lies below the new root.
        Assert.Equal(other, policy.DefaultWorkingDirectory);
        Assert.True(policy.IsInsideRoots(Root));
        policy.SetAllowedRoots(["relative"]);
        // With no usable root left there is no default working folder.
        Assert.Null(policy.DefaultWorkingDirectory);
    }

    [Fact]
    public void NormalizeCleansRootsWorkingFolderAndPatterns()
    {
        // Inputs include surrounding spaces and quotes, a trailing separator, an upper-cased
        // duplicate, a relative path, a blank entry, a folder outside the roots, duplicate and
        // malformed patterns, and a blank agent id.
        var config = new ToolPolicyConfig
        {
            AllowedRoots = [$" \"{Root}{Path.DirectorySeparatorChar}\" ", Root.ToUpperInvariant(), "relative", " "],
            DefaultWorkingDirectory = "/elsewhere",
            DefaultAgentGrants = ["git.*", "GIT.*", "a*b", "bad pattern"],
            AgentGrants = { [" agent "] = ["x.y", "x.*.y"], ["  "] = ["*"] },
        }.Normalize();
        // All root spellings collapse to one Root; the relative and blank entries are dropped.
        Assert.Equal([Root], config.AllowedRoots);
        // A default folder outside the roots is replaced with the first root.
        Assert.Equal(Root, config.DefaultWorkingDirectory);
        // Duplicates differing only in case keep the first spelling, and "a*b" and "bad pattern"
        // are dropped as invalid.
        Assert.Equal(["git.*"], config.DefaultAgentGrants);
        Assert.Equal("agent", Assert.Single(config.AgentGrants).Key);
        // The agent key is trimmed, looked up without regard to case, and its invalid "x.*.y"
        // pattern is removed.
        Assert.Equal(["x.y"], config.AgentGrants["AGENT"]);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // When no absolute root remains, the user's home folder becomes the only root.
        Assert.Equal([home], new ToolPolicyConfig { AllowedRoots = ["relative"] }.Normalize().AllowedRoots);
    }

    [Fact]
    public void ParsePatternsSplitsOnAnySeparatorAndReportsTheInvalid()
    {
        // Comma, semicolon, newline and tab all separate entries; "FS.READ" duplicates "fs.read",
        // and "bad*pattern" comes back through the out list.
        var valid = ToolPolicyConfig.ParsePatterns("git.*, fs.read;FS.READ\n*\tbad*pattern", out var invalid);
        Assert.Equal(["git.*", "fs.read", "*"], valid);
        Assert.Equal(["bad*pattern"], invalid);
    }
}
