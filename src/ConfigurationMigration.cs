/*
 * Builds the settings object that the setup tool writes. BuildCandidate either parses existing
 * JSON text or, when there is none, creates a bootstrap object from the chosen project. It then
 * rejects unsupported schema versions and malformed or duplicate account and workspace ids before
 * it changes any field. Next it stamps the schema version and CLI path, adds the full-access
 * permission ceiling only where none exists, appends missing web origins, and registers the
 * project folder as a workspace unless an equal path is already listed. Every helper mutates the
 * same JsonObject in place, and each failure is thrown as an exception whose message is a short
 * code string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CodeRemoteManager.SetupApp;

/// <summary>
/// ProjectPath may be null only when an existing file is upgraded, because
/// CreateBootstrapConfiguration throws without it.
/// </summary>
public sealed record SetupConfigurationInput(
    string CodexCliPath,
    string TailnetOrigin,
    string? ProjectPath);

public sealed record SetupConfigurationDefaults(string DataDir, string DesktopCodexHome);

/// <summary>
/// The message is a fixed code such as "configuration_json_invalid" rather than prose, so callers
/// can branch on it.
/// </summary>
public sealed class ConfigurationMigrationException(string code) : Exception(code);

public static class ConfigurationMigration
{
    public const int CurrentSchemaVersion = 1;

    public static JsonObject BuildCandidate(
        string? existingJson,
        SetupConfigurationInput input,
        SetupConfigurationDefaults defaults)
    {
        JsonObject configuration;
        // Only null means there is no file yet; an empty string goes to the parser and fails as
        // invalid JSON.
        if (existingJson is null)
        {
            configuration = CreateBootstrapConfiguration(input, defaults);
        }
        else
        {
            try
            {
                // Valid JSON that is not an object, such as an array or a bare number, becomes
                // null through the cast and is reported with the same code as unparsable text.
                configuration = JsonNode.Parse(existingJson) as JsonObject
                    ?? throw new ConfigurationMigrationException("configuration_json_invalid");
            }
            catch (JsonException)
            {
                throw new ConfigurationMigrationException("configuration_json_invalid");
            }
        }

        // A missing schemaVersion passes and is filled in below; a present one must be the integer
        // 1, so 2, a string or a JSON null is refused.
        if (configuration.TryGetPropertyValue("schemaVersion", out var schemaNode)
            && (schemaNode is not JsonValue schemaValue
                || !schemaValue.TryGetValue<int>(out var version)
                || version != CurrentSchemaVersion))
        {
            throw new ConfigurationMigrationException("configuration_schema_unsupported");
        }

        // Both lists must exist as arrays; bootstrap objects pass because they create both.
        ValidateUniqueIds(configuration, "accounts");
        ValidateUniqueIds(configuration, "workspaces");
        // These writes run only after every check has passed. The CLI path is always replaced with
        // the input value.
        configuration["schemaVersion"] = CurrentSchemaVersion;
        configuration["codexCliPath"] = input.CodexCliPath;
        // An existing ceiling is kept whatever it contains; only a missing entry or a JSON null
        // gets the full-access default.
        if (configuration["permissionCeiling"] is null)
        {
            configuration["permissionCeiling"] = FullPermissionCeiling();
        }

        MergeAllowedOrigins(configuration, input.TailnetOrigin);
        MergeWorkspace(configuration, input.ProjectPath);
        return configuration;
    }

    private static JsonObject CreateBootstrapConfiguration(
        SetupConfigurationInput input, SetupConfigurationDefaults defaults)
    {
        if (input.ProjectPath is null)
        {
            throw new ConfigurationMigrationException("configuration_project_required");
        }

        // For example, a project at C:\src\app or C:\src\app\ gives projectsRoot C:\src, and a
        // drive root has no parent, so the path itself is used.
        var projectPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(input.ProjectPath));
        // workspaces starts empty, and MergeWorkspace then adds the project, because ProjectPath
        // is non-null on this path.
        return new JsonObject
        {
            ["engine"] = "codex",
            ["bindHost"] = "127.0.0.1",
            ["port"] = 43110,
            ["dataDir"] = defaults.DataDir,
            ["projectsRoot"] = Directory.GetParent(projectPath)?.FullName ?? projectPath,
            ["accounts"] = new JsonArray
            {
                new JsonObject
                {
                    ["id"] = "desktop-codex",
                    ["label"] = "Codex",
                    ["codexHome"] = defaults.DesktopCodexHome,
                },
            },
            ["workspaces"] = new JsonArray(),
        };
    }

    private static JsonObject FullPermissionCeiling()
    {
        return new()
        {
            ["permissionProfile"] = ":danger-full-access",
            ["approvalPolicy"] = "never",
        };
    }

    private static void ValidateUniqueIds(JsonObject config, string listName)
    {
        if (config[listName] is not JsonArray entries)
        {
            throw new ConfigurationMigrationException("configuration_invalid");
        }

        // Ids are compared ordinally, so "A" and "a" count as different ids.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Each entry must be an object whose id is a non-empty string, so a numeric id or a
            // missing id fails here.
            if (entry is not JsonObject record || record["id"] is not JsonValue idNode
                || !idNode.TryGetValue<string>(out var id) || string.IsNullOrEmpty(id))
            {
                throw new ConfigurationMigrationException("configuration_invalid");
            }

            if (!ids.Add(id))
            {
                throw new ConfigurationMigrationException("configuration_duplicate_id");
            }
        }
    }

    private static void MergeAllowedOrigins(JsonObject config, string tailnetOrigin)
    {
        // A missing list is created and written back below; an existing array stays the same
        // instance, and its entries keep their order.
        var origins = config["allowedOrigins"] switch
        {
            null => new JsonArray(),
            JsonArray existing => existing,
            _ => throw new ConfigurationMigrationException("configuration_invalid"),
        };
        config["allowedOrigins"] = origins;
        var exactOrigins = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in origins)
        {
            if (node is not JsonValue value || !value.TryGetValue<string>(out var origin))
            {
                throw new ConfigurationMigrationException("configuration_invalid");
            }

            exactOrigins.Add(origin);
        }

        // New origins are appended after the existing ones and only when there is no exact match,
        // so running setup again with the same origin adds nothing.
        foreach (var origin in new[] { "http://127.0.0.1:43111", tailnetOrigin })
        {
            if (exactOrigins.Add(origin))
            {
                origins.Add(origin);
            }
        }
    }

    private static void MergeWorkspace(JsonObject config, string? selectedPath)
    {
        if (selectedPath is null)
        {
            return;
        }

        var workspaces = config["workspaces"] as JsonArray
            ?? throw new ConfigurationMigrationException("configuration_invalid");
        // Paths are compared as full paths and case-insensitively, so C:\Src\App matches an entry
        // stored as c:\src\app and adds nothing.
        var canonicalPath = Path.GetFullPath(selectedPath);
        foreach (var node in workspaces)
        {
            if (node is not JsonObject workspace || workspace["path"] is not JsonValue pathValue
                || !pathValue.TryGetValue<string>(out var existingPath))
            {
                throw new ConfigurationMigrationException("configuration_invalid");
            }

            if (string.Equals(Path.GetFullPath(existingPath), canonicalPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // The base id comes from the first 12 hex characters of the SHA-256 of the UTF-8 canonical
        // path, lowercased, so the same path always yields the same base id.
        var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(canonicalPath))).Substring(0, 12).ToLowerInvariant();
        var baseId = $"workspace-{digest}";
        var id = baseId;
        var suffix = 2;
        // ValidateUniqueIds already proved that every id is a string, so GetValue cannot throw
        // here. If workspace-<digest> is taken, the loop tries -2, then -3, and so on.
        var existingIds = workspaces.OfType<JsonObject>().Select(workspace => workspace["id"]?.GetValue<string>()).Where(value => value is not null).ToHashSet(StringComparer.Ordinal);
        while (existingIds.Contains(id))
        {
            id = $"{baseId}-{suffix++}";
        }

        workspaces.Add(new JsonObject
        {
            ["id"] = id,
            ["label"] = Path.GetFileName(canonicalPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            ["path"] = canonicalPath,
        });
    }
}
