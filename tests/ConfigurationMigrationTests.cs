/*
 * The rules ConfigurationMigration builds the settings by: a bootstrap from the chosen project, an
 * upgrade that keeps what the user set, the inputs it refuses, and how workspaces are added.
 */
using System.Text.Json.Nodes;

namespace CodeRemoteManager.SetupApp.Tests;

public sealed class ConfigurationMigrationTests
{
    /// <summary>
    /// The paths are in forward-slash form, and the expected values below equal them unchanged
    /// after Path.GetFullPath, as on a Unix-style file system.
    /// </summary>
    private static readonly SetupConfigurationInput Input = new("/opt/codex/codex.cmd", "https://pc.tailnet.example", "/srv/projects/app");
    private static readonly SetupConfigurationDefaults Defaults = new("/var/crm/data", "/home/user/.codex");

    [Fact]
    public void BootstrapRegistersTheProjectWithFullCeilingAndBothOrigins()
    {
        var settings = ConfigurationMigration.BuildCandidate(null, Input, Defaults);

        Assert.Equal(1, settings["schemaVersion"]!.GetValue<int>());
        Assert.Equal(43110, settings["port"]!.GetValue<int>());
        Assert.Equal("/srv/projects", settings["projectsRoot"]!.GetValue<string>());
        // A trailing separator is trimmed before the parent is taken, so /srv/projects/app/ still
        // gives /srv/projects rather than /srv/projects/app.
        Assert.Equal("/srv/projects", ConfigurationMigration.BuildCandidate(null, Input with { ProjectPath = "/srv/projects/app/" }, Defaults)["projectsRoot"]!.GetValue<string>());
        Assert.Equal("/var/crm/data", settings["dataDir"]!.GetValue<string>());
        Assert.Equal("/home/user/.codex", settings["accounts"]![0]!["codexHome"]!.GetValue<string>());
        Assert.Equal(":danger-full-access", settings["permissionCeiling"]!["permissionProfile"]!.GetValue<string>());
        // The loopback origin comes first and the tailnet origin second, because a bootstrap
        // starts with an empty list and both are appended in that order.
        Assert.Equal(["http://127.0.0.1:43111", "https://pc.tailnet.example"], Strings(settings["allowedOrigins"]!));
        // The bootstrap's workspaces array starts empty, so the single entry is the one added for
        // the project folder; its label is the last path segment, app.
        var workspace = Assert.Single(settings["workspaces"]!.AsArray())!;
        Assert.Equal("/srv/projects/app", workspace["path"]!.GetValue<string>());
        Assert.Equal("app", workspace["label"]!.GetValue<string>());
        Assert.Matches("^workspace-[0-9a-f]{12}$", workspace["id"]!.GetValue<string>());
        // With no existing text there is nothing to upgrade, so a null project folder is refused
        // while the bootstrap object is being built.
        var error = Assert.Throws<ConfigurationMigrationException>(() => ConfigurationMigration.BuildCandidate(null, Input with { ProjectPath = null }, Defaults));
        Assert.Equal("configuration_project_required", error.Message);
    }

    [Fact]
    public void UpgradeKeepsCeilingAndOriginsAndReplacesCliPath()
    {
        // The stored ceiling lacks approvalPolicy and the loopback origin is already listed, so
        // the test shows that neither is filled in or repeated.
        var existing = """
            {"codexCliPath":"/old/codex","permissionCeiling":{"permissionProfile":"read-only"},
             "allowedOrigins":["https://phone.example","http://127.0.0.1:43111"],"accounts":[],"workspaces":[]}
            """;

        // A null project folder makes the workspace merge return at once, which is why the
        // workspaces list stays empty.
        var settings = ConfigurationMigration.BuildCandidate(existing, Input with { ProjectPath = null }, Defaults);

        // The ceiling is compared as whole JSON text, so any member added to it, such as an
        // approvalPolicy, would make this fail.
        Assert.Equal("""{"permissionProfile":"read-only"}""", settings["permissionCeiling"]!.ToJsonString());
        Assert.Equal(["https://phone.example", "http://127.0.0.1:43111", "https://pc.tailnet.example"], Strings(settings["allowedOrigins"]!));
        Assert.Equal("/opt/codex/codex.cmd", settings["codexCliPath"]!.GetValue<string>());
        Assert.Equal(1, settings["schemaVersion"]!.GetValue<int>());
        Assert.Empty(settings["workspaces"]!.AsArray());
    }

    /// <summary>
    /// Each case fails before any field is written: a schemaVersion of 2 or the string "1" is
    /// unsupported, non-object JSON counts as invalid JSON, a missing workspaces list or an account
    /// without an id is invalid, and a repeated workspace id is a duplicate.
    /// </summary>
    [Theory]
    [InlineData("""{"schemaVersion":2,"accounts":[],"workspaces":[]}""", "configuration_schema_unsupported")]
    [InlineData("""{"schemaVersion":"1","accounts":[],"workspaces":[]}""", "configuration_schema_unsupported")]
    [InlineData("{not json", "configuration_json_invalid")]
    [InlineData("[]", "configuration_json_invalid")]
    [InlineData("""{"accounts":[]}""", "configuration_invalid")]
    [InlineData("""{"accounts":[{"label":"no id"}],"workspaces":[]}""", "configuration_invalid")]
    [InlineData("""{"accounts":[],"workspaces":[{"id":"w","path":"/a"},{"id":"w","path":"/b"}]}""", "configuration_duplicate_id")]
    public void RefusesUnsupportedOrMalformedSettings(string existing, string code)
    {
        var error = Assert.Throws<ConfigurationMigrationException>(() => ConfigurationMigration.BuildCandidate(existing, Input, Defaults));
        Assert.Equal(code, error.Message);
    }

    [Fact]
    public void AnEqualWorkspacePathIsAddedOnce()
    {
        // Path.GetFullPath collapses tmp/.. to /srv/Projects/app, which equals /srv/projects/app
        // once case is ignored, so the existing entry counts as the project and nothing is added.
        var existing = """{"accounts":[],"workspaces":[{"id":"mine","label":"App","path":"/srv/Projects/tmp/../app"}]}""";

        var settings = ConfigurationMigration.BuildCandidate(existing, Input, Defaults);

        Assert.Equal("mine", Assert.Single(settings["workspaces"]!.AsArray())!["id"]!.GetValue<string>());
    }

    [Fact]
    public void ATakenIdGetsTheNextFreeSuffix()
    {
        // The id is taken from a bootstrap run, because the same path always hashes to the same
        // base id.
        var id = ConfigurationMigration.BuildCandidate(null, Input, Defaults)["workspaces"]![0]!["id"]!.GetValue<string>();
        // Both taken ids belong to other paths, so the project is still added; with the base id
        // and -2 in use the loop stops at -3, and the new entry is third because it is appended.
        var existing = $$"""{"accounts":[],"workspaces":[{"id":"{{id}}","path":"/elsewhere"},{"id":"{{id}}-2","path":"/other"}]}""";

        var settings = ConfigurationMigration.BuildCandidate(existing, Input, Defaults);

        Assert.Equal($"{id}-3", settings["workspaces"]![2]!["id"]!.GetValue<string>());
    }

    private static IEnumerable<string> Strings(JsonNode list) => list.AsArray().Select(node => node!.GetValue<string>());
}
