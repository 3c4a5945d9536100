/*
 * Checks a written settings file by running the service's validator script under the given Node
 * executable. The file path is passed through the CODE_REMOTE_MANAGER_CONFIG_PATH environment
 * variable. Only the exit code counts: output is read and discarded, zero means the file is
 * accepted, and every failure becomes a ConfigurationMigrationException code.
 */
using System.Diagnostics;

namespace CodeRemoteManager.SetupApp;

public sealed class BackendConfigurationValidator
{
    private readonly string nodeExecutable;
    private readonly string validatorScript;

    public BackendConfigurationValidator(string nodeExecutable, string validatorScript)
    {
        this.nodeExecutable = nodeExecutable;
        this.validatorScript = validatorScript;
    }

    public async Task ValidateAsync(
        string configPath, CancellationToken cancellationToken = default)
    {
        var psi = new ProcessStartInfo(nodeExecutable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add(validatorScript);
        psi.Environment["CODE_REMOTE_MANAGER_CONFIG_PATH"] = configPath;

        try
        {
            using var process = Process.Start(psi) ?? throw new InvalidOperationException();
            // Cancelling ends the script too, instead of leaving it running after the handle goes.
            using var kill = cancellationToken.Register(() => { try { process.Kill(); } catch { } });
            // Both streams are drained at the same time as the wait, so a child that fills a
            // redirected pipe cannot stall before it exits.
            var discardOutput = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var discardError = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            await Task.WhenAll(discardOutput, discardError);
            // A non-zero exit means the script rejected the file; this case is reported as
            // configuration_invalid and is rethrown unchanged below.
            if (process.ExitCode != 0)
            {
                throw new ConfigurationMigrationException("configuration_invalid");
            }
        }
        catch (ConfigurationMigrationException)
        {
            throw;
        }
        catch
        {
            // Any other failure, including a missing executable or cancellation, becomes
            // configuration_validation_failed.
            throw new ConfigurationMigrationException("configuration_validation_failed");
        }
    }
}
