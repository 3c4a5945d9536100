/*
 * A fresh temporary home for one test: the wizard's settings (XDG_DATA_HOME), the Tailscale
 * stand-in's state and the browser stand-in's log live in it, and the stand-ins in stubs/bin (or
 * a chosen few of them) come first on PATH. Tests run one at a time, since these are process-wide.
 */
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeRemoteManager.SetupApp.Tests;

internal sealed class Sandbox : IDisposable
{
    public static readonly string StubBin = FindStubBin(AppContext.BaseDirectory);
    /// <summary>
    /// The bundle stand-ins that the build puts beside the exe, as MainForm finds them.
    /// </summary>
    public static readonly string Node = Path.Combine(AppContext.BaseDirectory, "node.exe");
    public static readonly string Scripts = Path.Combine(AppContext.BaseDirectory, "app", "backend", "src");
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH")!;

    public readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crm-test-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// With names given, only those stand-ins are put on PATH, copied into the home.
    /// </summary>
    public Sandbox(params string[] standIns)
    {
        var bin = StubBin;
        if (standIns.Length > 0)
        {
            bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
            foreach (var name in standIns) File.Copy(Path.Combine(StubBin, name), Path.Combine(bin, name));
        }
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + OriginalPath);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("TAILSCALE_STAND_IN_STATE", TailscaleState);
        Environment.SetEnvironmentVariable("XDG_OPEN_STAND_IN_LOG", BrowserLog);
    }

    public string SettingsPath => Path.Combine(Home, "data", "CodeRemoteManager", "config.local.json");
    public string TailscaleState => Path.Combine(Home, "tailscale.json");
    public string BrowserLog => Path.Combine(Home, "browser.log");

    public static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    /// <summary>
    /// Runs the Tailscale stand-in; with no arguments it signs in.
    /// </summary>
    public void Tailscale(params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(StubBin, "tailscale.exe"), string.Join(" ", arguments)) { UseShellExecute = false })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", OriginalPath);
        Directory.Delete(Home, true);
    }

    private static string FindStubBin(string directory) =>
        Directory.Exists(Path.Combine(directory, "stubs", "bin"))
            ? Path.Combine(directory, "stubs", "bin")
            : FindStubBin(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar))!);
}
