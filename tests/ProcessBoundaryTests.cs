/*
 * The error paths at the wizard's process boundaries: BackendConfigurationValidator tells a refused
 * file from a validator that cannot run, DevicePairingLauncher maps any failed or malformed reply to
 * pairing_creation_failed, and TailscaleExposureGuard refuses a TCP forward to the backend and any
 * serve state it cannot read.
 */
namespace CodeRemoteManager.SetupApp.Tests;

public sealed class ProcessBoundaryTests : IDisposable
{
    private readonly Sandbox sandbox = new();

    public void Dispose() => sandbox.Dispose();

    [Fact]
    public async Task ValidatorTellsARefusedFileFromAMissingNode()
    {
        // The validator refuses this empty settings object, which the first assertion below checks
        // as a refusal rather than a failure to run.
        var settings = Path.Combine(sandbox.Home, "config.local.json");
        File.WriteAllText(settings, "{}");

        // This call uses the bundled node beside the test exe, so the validator script actually
        // runs and reports the file as invalid.
        var refused = await Assert.ThrowsAsync<ConfigurationMigrationException>(() =>
            new BackendConfigurationValidator(Sandbox.Node, Path.Combine(Sandbox.Scripts, "config-validator-cli.js")).ValidateAsync(settings));
        // This node path points into the fresh home, where nothing was written, so the validator
        // cannot start at all.
        var missing = await Assert.ThrowsAsync<ConfigurationMigrationException>(() =>
            new BackendConfigurationValidator(Path.Combine(sandbox.Home, "node.exe"), Path.Combine(Sandbox.Scripts, "config-validator-cli.js")).ValidateAsync(settings));

        Assert.Equal("configuration_invalid", refused.Message);
        Assert.Equal("configuration_validation_failed", missing.Message);
    }

    [Fact]
    public async Task PairingFailsWhenTheCommandExitsNonZero()
    {
        var settings = Path.Combine(sandbox.Home, "config.local.json");
        // Only this one origin is allowed, so the origin passed to CreateAsync below is outside
        // the list.
        File.WriteAllText(settings, """{"allowedOrigins":["http://127.0.0.1:43111"]}""");
        var launcher = new DevicePairingLauncher(Sandbox.Node, Path.Combine(Sandbox.Scripts, "device-pairing-cli.js"), settings);

        // The pairing command gets an origin missing from allowedOrigins and exits non-zero; the
        // launcher reports only the generic code.
        var error = await Assert.ThrowsAsync<DevicePairingException>(() => launcher.CreateAsync("https://not-allowed.example"));

        Assert.Equal("pairing_creation_failed", error.Message);
    }

    [Theory]
    [InlineData("""{"code":"ABCD-EFGH-IJKL","expiresAt":"2030-01-01T00:00:00Z","qrPayload":"crm-pair:v1:x"}""")]
    [InlineData("""{"code":"ABCD-EFGH-JKMN","expiresAt":"in five minutes","qrPayload":"crm-pair:v1:x"}""")]
    [InlineData("""{"code":"ABCD-EFGH-JKMN","expiresAt":"2030-01-01T00:00:00Z","qrPayload":"crm-pair:v2:x"}""")]
    [InlineData("""{"code":"ABCD-EFGH-JKMN","expiresAt":"2030-01-01T00:00:00Z"}""")]
    public void PairingRefusesAReplyWithABadCodeExpiryOrPayload(string reply)
    {
        Assert.Equal("pairing_creation_failed", Assert.Throws<DevicePairingException>(() => DevicePairingLauncher.ParseResult(reply)).Message);
    }

    [Theory]
    [InlineData("""{"TCP":{"5432":{"TCPForward":"127.0.0.1:43110"}}}""", "tailscale_backend_exposed")]
    [InlineData("""{"Web":[]}""", "tailscale_exposure_unverified")]
    [InlineData(null, "tailscale_exposure_unverified")]
    public void ExposureGuardRefusesATcpForwardToTheBackendAndAnUnreadableState(string? serve, string code)
    {
        // With no serve state given, the guard is pointed at a CLI that is not there.
        var tailscale = Path.Combine(serve is null ? sandbox.Home : Sandbox.StubBin, "tailscale.exe");
        File.WriteAllText(sandbox.TailscaleState, $$"""{"signedIn":true,"serve":{{serve ?? "{}"}}}""");

        // The port 43110 matches the TCPForward target in the first case. The Web array in the
        // second case, and the missing CLI in the third, each end as unverified.
        var error = Assert.Throws<TailscaleExposureException>(() => new TailscaleExposureGuard(tailscale).EnsureSafe(43110));

        Assert.Equal(code, error.Message);
    }
}
