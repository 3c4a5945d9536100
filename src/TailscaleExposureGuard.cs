/*
 * Refuses setup while Tailscale exposes what must stay private. EnsureSafe reads the serve
 * configuration with `tailscale serve status --json` and throws when a web handler proxies to the
 * backend port, a TCP forward reaches it, or Funnel is allowed on any address. A state that
 * cannot be read or parsed is never taken as safe: it throws too, with its own code, so that
 * DescribeTailscaleExposureError reports it as unverified.
 */
using System.Diagnostics;
using System.Text.Json;

namespace CodeRemoteManager.SetupApp;

/// <summary>
/// The message is a fixed code: "tailscale_backend_exposed", "tailscale_funnel_exposed" or
/// "tailscale_exposure_unverified".
/// </summary>
public sealed class TailscaleExposureException(string code) : Exception(code);

public sealed class TailscaleExposureGuard
{
    private readonly string tailscalePath;

    public TailscaleExposureGuard(string tailscalePath)
    {
        this.tailscalePath = tailscalePath;
    }

    public void EnsureSafe(int backendPort)
    {
        try
        {
            using var status = JsonDocument.Parse(ReadServeStatus());
            var root = status.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new FormatException();
            // Web maps "host:port" to Handlers, each of which may proxy to a local target.
            foreach (var site in Entries(root, "Web"))
            {
                foreach (var handler in Entries(site.Value, "Handlers"))
                {
                    if (handler.Value.TryGetProperty("Proxy", out var proxy) && TargetPort(proxy.GetString()) == backendPort)
                    {
                        throw new TailscaleExposureException("tailscale_backend_exposed");
                    }
                }
            }
            // TCP maps a tailnet port to a handler that may forward raw TCP to a local address.
            foreach (var port in Entries(root, "TCP"))
            {
                if (port.Value.TryGetProperty("TCPForward", out var forward) && TargetPort(forward.GetString()) == backendPort)
                {
                    throw new TailscaleExposureException("tailscale_backend_exposed");
                }
            }
            if (Entries(root, "AllowFunnel").Any(entry => entry.Value.GetBoolean()))
            {
                throw new TailscaleExposureException("tailscale_funnel_exposed");
            }
        }
        catch (TailscaleExposureException)
        {
            throw;
        }
        catch
        {
            throw new TailscaleExposureException("tailscale_exposure_unverified");
        }
    }

    /// <summary>
    /// Runs the CLI with a 10 s limit; a timeout or a non-zero exit throws.
    /// </summary>
    private string ReadServeStatus()
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = tailscalePath,
            Arguments = "serve status --json",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        })!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(10_000)) { process.Kill(); throw new TimeoutException(); }
        error.Wait();
        if (process.ExitCode != 0) throw new InvalidOperationException();
        return output;
    }

    /// <summary>
    /// The members of an object-valued property; a missing or null property has none, and any
    /// other kind throws.
    /// </summary>
    private static IEnumerable<JsonProperty> Entries(JsonElement parent, string name) =>
        !parent.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null
            ? []
            : value.EnumerateObject();

    /// <summary>
    /// The port a target names: "http://127.0.0.1:43110/path" and "127.0.0.1:43110" both give
    /// 43110, and a bare "43110" too. A URL without a port gives its scheme's default.
    /// </summary>
    private static int TargetPort(string? target)
    {
        if (string.IsNullOrWhiteSpace(target)) return -1;
        if (target!.Contains("://")) return new Uri(target).Port;
        return int.TryParse(target.Substring(target.LastIndexOf(':') + 1), out var port) ? port : -1;
    }
}
