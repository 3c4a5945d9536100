/*
 * Gets a short-lived device pairing code by running an external executable with a script path as
 * its only argument. The configuration path goes in through an environment variable and the origin
 * as JSON on standard input, and a JSON reply is read from standard output. CreateAsync enforces a
 * ten-second wait and a zero exit code, and ParseResult checks the code format, the expiry and the
 * QR payload. Every failure surfaces as DevicePairingException with the same fixed message, so
 * callers get no detail from the process or the parser.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CodeRemoteManager.SetupApp;

public sealed record DevicePairingResult(string Code, DateTimeOffset ExpiresAt, string QrPayload);

public sealed class DevicePairingException : Exception
{
    public DevicePairingException()
        : base("pairing_creation_failed")
    {
    }
}

public sealed partial class DevicePairingLauncher
{
    private const int MaximumQrPayloadLength = 2048;

    private readonly string nodeExecutable;
    private readonly string cliPath;
    private readonly string configPath;

    public DevicePairingLauncher(string nodePath, string cliPath, string configurationPath)
    {
        nodeExecutable = nodePath;
        this.cliPath = cliPath;
        configPath = configurationPath;
    }

    public async Task<DevicePairingResult> CreateAsync(string origin)
    {
        try
        {
            var startInfo = new ProcessStartInfo(nodeExecutable)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add(cliPath);
            startInfo.Environment["CODE_REMOTE_MANAGER_CONFIG_PATH"] = configPath;

            using var process = Process.Start(startInfo) ?? throw new DevicePairingException();
            // Both output pipes start draining before input is written, so a child filling either
            // pipe cannot stall. Standard error is read only to drain it.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            // Sends an object such as {"origin":"..."}. Closing the input stream tells the child
            // that no more input follows.
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(new { origin }));
            process.StandardInput.Close();

            // The ten seconds count only the wait for exit, after the input has been sent.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                if (!process.HasExited)
                {
                    // Kill(true) also ends any child processes the script started.
                    process.Kill(true);
                }
                throw new DevicePairingException();
            }
            var output = await outputTask;
            await errorTask;
            if (process.ExitCode != 0)
            {
                throw new DevicePairingException();
            }
            return ParseResult(output);
        }
        catch (DevicePairingException)
        {
            throw;
        }
        catch
        {
            throw new DevicePairingException();
        }
    }

    public static DevicePairingResult ParseResult(string output)
    {
        try
        {
            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;
            var code = root.GetProperty("code").GetString() ?? "";
            var expiresAtText = root.GetProperty("expiresAt").GetString() ?? "";
            var qrPayload = root.GetProperty("qrPayload").GetString() ?? "";
            // A valid code is three groups of four characters, taken from digits and uppercase
            // letters except I, L, O and U. expiresAt must parse with DateTimeOffset.TryParse. The
            // payload must start with "crm-pair:v1:" and be at most 2048 characters long. A
            // missing or non-string property throws and is mapped to the same exception.
            if (!PairingCodePattern().IsMatch(code) ||
                !DateTimeOffset.TryParse(expiresAtText, out var expiresAt) ||
                !qrPayload.StartsWith("crm-pair:v1:", StringComparison.Ordinal) ||
                qrPayload.Length > MaximumQrPayloadLength)
            {
                throw new DevicePairingException();
            }
            return new DevicePairingResult(code, expiresAt, qrPayload);
        }
        catch (DevicePairingException)
        {
            throw;
        }
        catch
        {
            throw new DevicePairingException();
        }
    }

    [GeneratedRegex("^[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex PairingCodePattern();
}
