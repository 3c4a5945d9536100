/*
 * Saves a JSON configuration through a journaled swap. The candidate is written durably to a
 * ".pending" file and checked by the injected validator. Its hash and the original's hash go into
 * a ".transaction" journal, and then the candidate replaces the live file, with the old one kept
 * as a timestamped backup. SaveAsync always calls RecoverAsync first, so a journal left by an
 * interrupted save is finished or undone before a new save starts. If the live file fails its
 * check after the swap, the backup is restored, or a newly created file is quarantined. Every
 * outcome that is not a success ends in a ConfigurationMigrationException carrying a short code.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CodeRemoteManager.SetupApp;

public sealed class ConfigurationStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    /// <summary>
    /// Takes a file path and signals a failed check by throwing. It is called on the pending, live,
    /// backup and rollback files at several points.
    /// </summary>
    private readonly Func<string, CancellationToken, Task> validateConfiguration;
    /// <summary>
    /// Takes (source, destination, backup) in the order File.Replace uses. It is used only for the
    /// normal swap in SaveAsync; rollback and recovery call File.Replace directly.
    /// </summary>
    private readonly Action<string, string, string> replaceFile;

    public ConfigurationStore(
        Func<string, CancellationToken, Task> validateAsync,
        Action<string, string, string>? replaceFile = null)
    {
        validateConfiguration = validateAsync;
        this.replaceFile = replaceFile ?? ((source, destination, backup) => File.Replace(source, destination, backup));
    }

    public async Task SaveAsync(string configPath, JsonObject candidate, CancellationToken cancellationToken = default)
    {
        // Path.GetDirectoryName returns null for a root path, which is reported as a write failure
        // before anything is created.
        var directory = Path.GetDirectoryName(configPath)
            ?? throw new ConfigurationMigrationException("configuration_write_failed");
        Directory.CreateDirectory(directory);
        // These sidecar names are derived from configPath, and RecoverAsync rebuilds the same
        // ".pending", ".rollback.pending" and ".transaction" names, so both methods must keep them
        // in step.
        var temporaryPath = configPath + ".pending";
        var rollbackTemporaryPath = configPath + ".rollback.pending";
        var transactionPath = configPath + ".transaction";
        string? backupPath = null;
        string? candidateHash = null;
        // These flags pick the catch branch. replacementCompleted means the live path now holds
        // the candidate; transactionStarted means a journal file exists on disk.
        var replacementCompleted = false;
        var transactionStarted = false;

        try
        {
            try
            {
                // Recovery runs first and also clears a stale ".pending" file, which matters
                // because WriteFileDurablyAsync opens with CreateNew and would fail on a leftover
                // file.
                await RecoverAsync(configPath, cancellationToken);
                var originalHash = File.Exists(configPath)
                    ? await HashFileAsync(configPath, cancellationToken)
                    : null;

                // The trailing newline is part of the hashed string, so HashFileAsync on the
                // written file later yields exactly candidateHash.
                var candidateContent = candidate.ToJsonString(JsonOptions) + Environment.NewLine;
                candidateHash = Sha256(candidateContent);
                await WriteFileDurablyAsync(temporaryPath, candidateContent, cancellationToken);
                // The candidate is checked before the live file is touched; a failure here reaches
                // the catch with replacementCompleted still false.
                await validateConfiguration(temporaryPath, cancellationToken);

                if (File.Exists(configPath))
                {
                    var backupDirectory = Path.Combine(directory, "config-backups");
                    Directory.CreateDirectory(backupDirectory);
                    // A backup is named only when a live file exists. The timestamp plus GUID
                    // makes every name unique.
                    backupPath = Path.Combine(backupDirectory, BackupFilename());
                }
                // The journal is made durable before the live file changes. A crash after this
                // point therefore leaves RecoverAsync the mode, both hashes and the bare backup
                // file name.
                await WriteTransactionDurablyAsync(
                    transactionPath,
                    originalHash is null ? "create" : "replace",
                    candidateHash,
                    originalHash,
                    backupPath is null ? null : Path.GetFileName(backupPath),
                    cancellationToken);
                transactionStarted = true;
                if (originalHash is not null && backupPath is not null)
                {
                    // Re-hashing catches a change to the live file since originalHash was read and
                    // aborts before the swap.
                    if (!File.Exists(configPath) || await HashFileAsync(configPath, cancellationToken) != originalHash)
                    {
                        throw new ConfigurationMigrationException("configuration_changed");
                    }
                    // A single call moves the original to backupPath and puts the pending file in
                    // its place.
                    replaceFile(temporaryPath, configPath, backupPath);
                    replacementCompleted = true;
                }
                else
                {
                    // File.Move does not overwrite, so this throws if a file appeared at
                    // configPath in the meantime.
                    File.Move(temporaryPath, configPath);
                    replacementCompleted = true;
                }
                // The live path is checked again; a failure here triggers the rollback below
                // because replacementCompleted is already true.
                await validateConfiguration(configPath, cancellationToken);
                if (backupPath is not null)
                {
                    PruneSuccessfulConfigurationBackups(Path.GetDirectoryName(backupPath)!);
                }
                // Deleting the journal is the commit point: from here RecoverAsync finds nothing
                // to do.
                File.Delete(transactionPath);
                transactionStarted = false;
            }
            catch (Exception error)
            {
                // Rollback copies the backup into a fresh rollback file and checks it before and
                // after swapping it in. The rejected candidate is kept under a failed-config name.
                // It runs without the caller's token, so a cancelled save is still undone.
                if (replacementCompleted && backupPath is not null && File.Exists(backupPath))
                {
                    try
                    {
                        // The rollback file is written with CreateNew, so a leftover one must go
                        // first.
                        if (File.Exists(rollbackTemporaryPath))
                        {
                            File.Delete(rollbackTemporaryPath);
                        }
                        var backupContent = await File.ReadAllTextAsync(backupPath, CancellationToken.None);
                        await WriteFileDurablyAsync(rollbackTemporaryPath, backupContent, CancellationToken.None);
                        await validateConfiguration(rollbackTemporaryPath, CancellationToken.None);
                        var failedBackupPath = Path.Combine(Path.GetDirectoryName(backupPath)!, FailedBackupFilename());
                        File.Replace(rollbackTemporaryPath, configPath, failedBackupPath);
                        await validateConfiguration(configPath, CancellationToken.None);
                        File.Delete(transactionPath);
                        transactionStarted = false;
                    }
                    catch
                    {
                        // Any rollback failure leaves the journal in place, so a later
                        // RecoverAsync can retry from the backup.
                        throw new ConfigurationMigrationException("configuration_rollback_failed");
                    }
                }
                else if (replacementCompleted && backupPath is null)
                {
                    try
                    {
                        if (candidateHash is null ||
                            !File.Exists(configPath) ||
                            await HashFileAsync(configPath, CancellationToken.None) != candidateHash)
                        {
                            throw new InvalidOperationException();
                        }
                        QuarantineSensitiveFile(configPath, directory);
                        File.Delete(transactionPath);
                        transactionStarted = false;
                    }
                    catch
                    {
                        throw new ConfigurationMigrationException("configuration_rollback_failed");
                    }
                }
                // A swap that moved the live file to the backup and then failed keeps the journal,
                // so that RecoverAsync restores the live file from that backup.
                else if (!replacementCompleted && transactionStarted && (backupPath is null || !File.Exists(backupPath)))
                {
                    File.Delete(transactionPath);
                    transactionStarted = false;
                }
                // A failed save is reported as configuration_write_failed even after a clean
                // rollback. Only a live file changed before the swap keeps its own code; no other
                // original exception is passed on.
                throw error is ConfigurationMigrationException { Message: "configuration_changed" }
                    ? error
                    : new ConfigurationMigrationException("configuration_write_failed");
            }
        }
        finally
        {
            // Pending files are removed in every outcome, including success and rollback.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
            if (File.Exists(rollbackTemporaryPath))
            {
                File.Delete(rollbackTemporaryPath);
            }
        }
    }

    public async Task RecoverAsync(string configPath, CancellationToken cancellationToken = default)
    {
        var temporaryPath = configPath + ".pending";
        var transactionPath = configPath + ".transaction";

        // Without a journal, a ".pending" file beside a live config is dropped as a save that
        // never began its swap. A ".pending" file with no live config is adopted: it is checked,
        // hashed and given a "create" journal, then finished below.
        if (!File.Exists(transactionPath))
        {
            if (File.Exists(configPath) && File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
            if (!File.Exists(configPath) && File.Exists(temporaryPath))
            {
                try
                {
                    await validateConfiguration(temporaryPath, cancellationToken);
                    var pendingHash = await HashFileAsync(temporaryPath, cancellationToken);
                    await WriteTransactionDurablyAsync(transactionPath, "create", pendingHash, null, null, cancellationToken);
                }
                catch
                {
                    // An orphaned pending file that fails its check is moved to config-backups
                    // instead of being deleted.
                    QuarantineSensitiveFile(temporaryPath, Path.GetDirectoryName(configPath)!);
                    throw new ConfigurationMigrationException("configuration_recovery_failed");
                }
            }
            else
            {
                return;
            }
        }

        try
        {
            // The journal is read strictly. A missing or wrong field throws
            // InvalidOperationException, which the last catch turns into
            // configuration_recovery_failed and leaves the journal in place.
            var transaction = JsonNode.Parse(await File.ReadAllTextAsync(transactionPath, cancellationToken)) as JsonObject
                ?? throw new InvalidOperationException();
            if (transaction["version"]?.GetValue<int>() != 1)
            {
                throw new InvalidOperationException();
            }
            var mode = transaction["mode"]?.GetValue<string>();
            var candidateHash = transaction["candidateHash"]?.GetValue<string>();
            var originalHash = transaction["originalHash"]?.GetValue<string>();
            var backupFile = transaction["backupFile"]?.GetValue<string>();
            if (mode is not ("create" or "replace") || string.IsNullOrEmpty(candidateHash))
            {
                throw new InvalidOperationException();
            }
            // A backupFile containing a directory separator is rejected before it is combined with
            // the backup folder.
            if (backupFile is not null && backupFile != Path.GetFileName(backupFile))
            {
                throw new InvalidOperationException();
            }

            if (File.Exists(configPath))
            {
                var currentHash = await HashFileAsync(configPath, cancellationToken);
                // A live file that matches either hash means the save finished or never touched
                // it. For example, a crash after the swap but before the journal delete leaves
                // currentHash equal to candidateHash.
                if (currentHash == candidateHash || originalHash is not null && currentHash == originalHash)
                {
                    var liveIsValid = true;
                    try
                    {
                        await validateConfiguration(configPath, cancellationToken);
                    }
                    catch when (mode == "create" && currentHash == candidateHash)
                    {
                        QuarantineSensitiveFile(configPath, Path.GetDirectoryName(configPath)!);
                        CleanupTransaction(transactionPath, temporaryPath);
                        throw new ConfigurationMigrationException("configuration_recovery_failed");
                    }
                    // A candidate that fails its check in "replace" mode is undone from the backup
                    // below.
                    catch when (mode == "replace" && currentHash == candidateHash)
                    {
                        liveIsValid = false;
                    }
                    if (liveIsValid)
                    {
                        CleanupTransaction(transactionPath, temporaryPath);
                        return;
                    }
                }
            }

            // In "create" mode with no live file, the move is finished from a pending file that
            // still matches the candidate hash.
            if (mode == "create" && !File.Exists(configPath))
            {
                if (!File.Exists(temporaryPath) || await HashFileAsync(temporaryPath, cancellationToken) != candidateHash)
                {
                    throw new InvalidOperationException();
                }
                await validateConfiguration(temporaryPath, cancellationToken);
                File.Move(temporaryPath, configPath);
                await validateConfiguration(configPath, cancellationToken);
                CleanupTransaction(transactionPath, temporaryPath);
                return;
            }

            // In "replace" mode, when the live file is missing, matches neither hash or is a
            // candidate that fails its check, it is rebuilt from the backup. The backup must hash
            // to originalHash.
            if (mode == "replace" && backupFile is not null)
            {
                var configDirectory = Path.GetDirectoryName(configPath)!;
                var backupPath = Path.Combine(configDirectory, "config-backups", backupFile);
                if (!File.Exists(backupPath) ||
                    originalHash is null ||
                    await HashFileAsync(backupPath, cancellationToken) != originalHash)
                {
                    throw new InvalidOperationException();
                }
                await validateConfiguration(backupPath, cancellationToken);
                var recoveryTemporaryPath = configPath + ".rollback.pending";
                var backupContent = await File.ReadAllTextAsync(backupPath, cancellationToken);
                await WriteFileDurablyAsync(recoveryTemporaryPath, backupContent, cancellationToken);
                await validateConfiguration(recoveryTemporaryPath, cancellationToken);
                if (File.Exists(configPath))
                {
                    var failedBackupPath = Path.Combine(Path.GetDirectoryName(backupPath)!, FailedBackupFilename());
                    // The current live content is kept under a failed-config name, not discarded.
                    File.Replace(recoveryTemporaryPath, configPath, failedBackupPath);
                }
                else
                {
                    File.Move(recoveryTemporaryPath, configPath);
                }
                await validateConfiguration(configPath, cancellationToken);
                CleanupTransaction(transactionPath, temporaryPath);
                return;
            }

            // Any other combination, such as "create" mode with a live file that matches neither
            // hash, is not resolved here.
            throw new InvalidOperationException();
        }
        catch (ConfigurationMigrationException)
        {
            throw;
        }
        catch
        {
            throw new ConfigurationMigrationException("configuration_recovery_failed");
        }
    }

    /// <summary>
    /// CreateNew makes the write fail if the file exists. WriteThrough together with Flush(true)
    /// pushes the bytes to disk before the journal or swap relies on them.
    /// </summary>
    private static async Task WriteFileDurablyAsync(string filePath, string content, CancellationToken cancellationToken)
    {
        var bytes = Utf8WithoutBom.GetBytes(content);
        await using var stream = new FileStream(
            filePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        await stream.WriteAsync(bytes, cancellationToken);
        await stream.FlushAsync(cancellationToken);
        stream.Flush(true);
    }

    private static async Task WriteTransactionDurablyAsync(
        string transactionPath,
        string mode,
        string candidateHash,
        string? originalHash,
        string? backupFile,
        CancellationToken cancellationToken)
    {
        var transaction = new JsonObject
        {
            ["version"] = 1,
            ["mode"] = mode,
            ["candidateHash"] = candidateHash,
            ["originalHash"] = originalHash,
            ["backupFile"] = backupFile
        };
        await WriteFileDurablyAsync(transactionPath, transaction.ToJsonString(JsonOptions) + Environment.NewLine, cancellationToken);
    }

    /// <summary>
    /// The decoded text is hashed after re-encoding it as UTF-8 without a BOM, so a file written by
    /// WriteFileDurablyAsync hashes to the same value as its source string.
    /// </summary>
    private static async Task<string> HashFileAsync(string filePath, CancellationToken cancellationToken) =>
        Sha256(await File.ReadAllTextAsync(filePath, cancellationToken));

    private static string Sha256(string content) =>
        Convert.ToHexString(SHA256.HashData(Utf8WithoutBom.GetBytes(content))).ToLowerInvariant();

    /// <summary>
    /// The pending file is deleted before the journal, so a crash between the two still leaves the
    /// journal to guide the next recovery.
    /// </summary>
    private static void CleanupTransaction(string transactionPath, string temporaryPath)
    {
        if (File.Exists(temporaryPath))
        {
            File.Delete(temporaryPath);
        }
        File.Delete(transactionPath);
    }

    /// <summary>
    /// The file is moved, not copied, so its content leaves the live or pending path but is kept
    /// under a unique failed-config name.
    /// </summary>
    private static void QuarantineSensitiveFile(string filePath, string directory)
    {
        var quarantineDirectory = Path.Combine(directory, "config-backups");
        Directory.CreateDirectory(quarantineDirectory);
        var quarantinedPath = Path.Combine(quarantineDirectory, FailedBackupFilename());
        File.Move(filePath, quarantinedPath);
    }

    /// <summary>
    /// The three newest backups are kept, ordered by creation time with ties broken by name
    /// descending; with five backups, the two oldest are deleted. The pattern does not match
    /// failed-config files, so they are not pruned here. Delete errors are swallowed so that an
    /// undeletable old backup cannot fail a save that has already committed.
    /// </summary>
    private static void PruneSuccessfulConfigurationBackups(string backupDirectory)
    {
        var staleBackups = Directory.EnumerateFiles(backupDirectory, "config.local.*.json")
            .OrderByDescending(path => File.GetCreationTimeUtc(path))
            .ThenByDescending(path => Path.GetFileName(path), StringComparer.Ordinal)
            .Skip(3);
        foreach (var backup in staleBackups)
        {
            try
            {
                File.Delete(backup);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// A millisecond timestamp plus a 32-hex-digit GUID keeps names distinct even when two are made
    /// in the same millisecond.
    /// </summary>
    private static string BackupFilename() =>
        $"config.local.{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfff}.{Guid.NewGuid():N}.json";

    private static string FailedBackupFilename() =>
        $"failed-config.{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfff}.{Guid.NewGuid():N}.json";
}
