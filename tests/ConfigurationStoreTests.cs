/*
 * The journaled save of ConfigurationStore: backups and their pruning, a candidate the validator
 * refuses before or after the swap or a swap that fails halfway, and RecoverAsync on what an
 * interrupted save leaves behind, a replaced file that fails its check among it.
 * The validator here refuses any file that holds "bad", or a live file that holds "torn".
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CodeRemoteManager.SetupApp.Tests;

public sealed class ConfigurationStoreTests : IDisposable
{
    /// <summary>
    /// Each instance creates a directory with a new GUID in its name, so tests never share files;
    /// Dispose deletes it with everything under it.
    /// </summary>
    private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crm-store-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string configPath;
    private readonly ConfigurationStore store;

    public ConfigurationStoreTests()
    {
        configPath = Path.Combine(directory, "config.local.json");
        // The store is given the Validate method below as its validator, so the test data decides
        // which candidates are refused.
        store = new ConfigurationStore(Validate);
    }

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task EachSaveBacksUpThePreviousFileAndKeepsTheNewestThree()
    {
        // The first save has no previous file to back up, so five saves give four backups, v1 to
        // v4, of which the test expects only v2, v3 and v4 to remain.
        for (var version = 1; version <= 5; version++)
        {
            await store.SaveAsync(configPath, Settings($"v{version}"));
        }

        Assert.Contains("\"v5\"", File.ReadAllText(configPath));
        var kept = Directory.GetFiles(Path.Combine(directory, "config-backups")).Select(File.ReadAllText).OrderBy(text => text);
        Assert.Equal(["v2", "v3", "v4"], kept.Select(text => JsonNode.Parse(text)!["value"]!.GetValue<string>()));
        // Directory.GetFiles does not look into config-backups, so this checks that nothing else,
        // such as a pending or journal file, is left beside the live file.
        Assert.Equal([configPath], Directory.GetFiles(directory));
    }

    [Fact]
    public async Task ACandidateTheValidatorRefusesLeavesTheLiveFileAsItWas()
    {
        await store.SaveAsync(configPath, Settings("good"));
        var before = File.ReadAllText(configPath);

        var error = await Assert.ThrowsAsync<ConfigurationMigrationException>(() => store.SaveAsync(configPath, Settings("bad")));

        Assert.Equal("configuration_write_failed", error.Message);
        Assert.Equal(before, File.ReadAllText(configPath));
        // GetFileSystemEntries also lists directories, so this also shows that no config-backups
        // directory exists when the only earlier save had no file to back up and the candidate is
        // refused.
        Assert.Equal([configPath], Directory.GetFileSystemEntries(directory));
    }

    [Fact]
    public async Task AFailureAfterTheSwapRestoresTheBackup()
    {
        await store.SaveAsync(configPath, Settings("good"));
        var before = File.ReadAllText(configPath);

        // The validator accepts "torn" at the pending path and refuses it only at the live path,
        // so this candidate fails after the swap; the test expects the previous text back and the
        // torn text kept in a failed-config file under config-backups.
        var error = await Assert.ThrowsAsync<ConfigurationMigrationException>(() => store.SaveAsync(configPath, Settings("torn")));

        Assert.Equal("configuration_write_failed", error.Message);
        Assert.Equal(before, File.ReadAllText(configPath));
        Assert.Contains("torn", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(directory, "config-backups"), "failed-config.*"))));
        Assert.Equal([configPath], Directory.GetFiles(directory));
    }

    [Fact]
    public async Task ASwapThatFailsAfterMovingTheLiveFileAwayIsUndoneByRecovery()
    {
        await store.SaveAsync(configPath, Settings("good"));
        var before = File.ReadAllText(configPath);
        // The second argument replaces the swap step: this one moves the live file to the backup
        // path and then throws, leaving no live file until RecoverAsync runs with the normal
        // store.
        var halfSwap = new ConfigurationStore(Validate, (source, destination, backup) =>
        {
            File.Move(destination, backup);
            throw new IOException("replacement not moved");
        });

        await Assert.ThrowsAsync<ConfigurationMigrationException>(() => halfSwap.SaveAsync(configPath, Settings("next")));
        await store.RecoverAsync(configPath);

        Assert.Equal(before, File.ReadAllText(configPath));
        Assert.Equal([configPath], Directory.GetFiles(directory));
    }

    [Fact]
    public async Task RecoveryFinishesAnInterruptedCreate()
    {
        // These two lines stand for a save interrupted after the pending file and a create journal
        // were written; the journal's candidateHash matches the pending text, and recovery is
        // expected to make it the live file.
        File.WriteAllText(configPath + ".pending", "{\"value\":\"new\"}");
        Journal("create", "{\"value\":\"new\"}", null, null);

        await store.RecoverAsync(configPath);

        Assert.Equal("{\"value\":\"new\"}", File.ReadAllText(configPath));
        Assert.Equal([configPath], Directory.GetFiles(directory));
    }

    /// <summary>
    /// In the first case the live text differs from the journaled candidate; in the second it
    /// matches it, but the validator refuses "torn" at the live path. Both are expected to give way
    /// to the old backup, with one failed-config file kept.
    /// </summary>
    [Theory]
    [InlineData("{\"value\":\"half written", "{\"value\":\"new\"}")]
    [InlineData("{\"value\":\"torn\"}", "{\"value\":\"torn\"}")]
    public async Task RecoveryUndoesAnInterruptedReplaceFromItsBackup(string live, string candidate)
    {
        Directory.CreateDirectory(Path.Combine(directory, "config-backups"));
        File.WriteAllText(Path.Combine(directory, "config-backups", "config.local.old.json"), "{\"value\":\"old\"}");
        File.WriteAllText(configPath, live);
        // backupFile is a bare name inside config-backups, and originalHash is the hash of that
        // backup's exact text.
        Journal("replace", candidate, "{\"value\":\"old\"}", "config.local.old.json");

        await store.RecoverAsync(configPath);

        Assert.Equal("{\"value\":\"old\"}", File.ReadAllText(configPath));
        Assert.Equal([configPath], Directory.GetFiles(directory));
        Assert.Single(Directory.GetFiles(Path.Combine(directory, "config-backups"), "failed-config.*"));
    }

    [Fact]
    public async Task RecoveryQuarantinesAnInvalidOrphanedPendingFile()
    {
        // A pending file with no journal and text the validator refuses is expected to make
        // recovery fail and to be moved into config-backups as a failed-config file, leaving the
        // directory itself empty.
        File.WriteAllText(configPath + ".pending", "{\"value\":\"bad\"}");

        var error = await Assert.ThrowsAsync<ConfigurationMigrationException>(() => store.RecoverAsync(configPath));

        Assert.Equal("configuration_recovery_failed", error.Message);
        Assert.Empty(Directory.GetFiles(directory));
        var quarantined = Assert.Single(Directory.GetFiles(Path.Combine(directory, "config-backups")));
        Assert.StartsWith("failed-config.", Path.GetFileName(quarantined));
        Assert.Equal("{\"value\":\"bad\"}", File.ReadAllText(quarantined));
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so "bad" is refused at any path while "torn" is refused
    /// only when the file read is the live configuration path.
    /// </summary>
    private Task Validate(string path, CancellationToken cancellationToken)
    {
        var text = File.ReadAllText(path);
        return text.Contains("bad") || path == configPath && text.Contains("torn")
            ? Task.FromException(new InvalidOperationException("rejected"))
            : Task.CompletedTask;
    }

    private static JsonObject Settings(string value) => new() { ["value"] = value };

    /// <summary>
    /// Writes the journal beside the configuration with a ".transaction" suffix, holding hashes of
    /// the exact texts the test writes; originalHash and backupFile are null for a create.
    /// </summary>
    private void Journal(string mode, string candidate, string? original, string? backupFile) =>
        File.WriteAllText(configPath + ".transaction", new JsonObject
        {
            ["version"] = 1,
            ["mode"] = mode,
            ["candidateHash"] = Hash(candidate),
            ["originalHash"] = original is null ? null : Hash(original),
            ["backupFile"] = backupFile
        }.ToJsonString());

    /// <summary>
    /// Lowercase hex of the SHA-256 of the text's UTF-8 bytes, 64 characters long.
    /// </summary>
    private static string Hash(string text) =>
        string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(value => value.ToString("x2")));
}
