/*
 * One test a wizard job, through MainForm as Program starts it: the form is shown on one STA
 * thread kept for the whole run, under Xvfb; controls are found by their text and clicked, and the
 * message loop is pumped until the result shows, for 30 seconds at most.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CodeRemoteManager.SetupApp.Tests;

public sealed class WizardTests : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private Sandbox sandbox = new();

    public void Dispose() => sandbox.Dispose();

    [Fact]
    public void RequirementsCheckRefusesNextUntilBothAreReady()
    {
        Wizard(form =>
        {
            Find<Label>(form, "✓  Installed and signed in");
            Find<Label>(form, "Sign-in required");
            Click(form, "Next");
            WaitFor(form, "Install and sign in to the required programs first.");
            Find<Label>(form, "Prepare your PC");
            sandbox.Tailscale();
            Click(form, "Next");
            WaitFor(form, "Choose a project folder");
        });
    }

    [Fact]
    public void SignInReachesTailscaleAndInstallGuideReachesTheBrowser()
    {
        sandbox.Dispose();
        sandbox = new Sandbox("where.exe", "tailscale.exe", "xdg-open");
        Wizard(form =>
        {
            Find<Label>(form, "Not installed");
            Click(form, "Install guide");
            Pump(() => Sandbox.Read(sandbox.BrowserLog).Contains("https://developers.openai.com/codex/cli"));
            Click(form, "Sign in");
            Pump(() => Sandbox.Read(sandbox.TailscaleState).Contains("\"signedIn\": true"));
            Click(form, "Check again");
            WaitFor(form, "✓  Connected");
        });
    }

    [Fact]
    public void LanguagePickerSwitchesToKoreanAndBack()
    {
        Wizard(form =>
        {
            var picker = All(form).OfType<ComboBox>().Single();
            // Index 1 is Korean; titles, buttons and the step progress labels must all switch, and
            // index 0 must switch them back.
            picker.SelectedIndex = 1;
            WaitFor(form, "PC 연결 준비");
            Find<Button>(form, "로그인");
            Assert.Equal(["필수 프로그램", "프로젝트 폴더", "휴대폰 연결"], All(form).OfType<StepProgress>().Single().Labels);
            picker.SelectedIndex = 0;
            WaitFor(form, "Prepare your PC");
            Assert.Equal("Requirements", All(form).OfType<StepProgress>().Single().Labels[0]);
        });
    }

    [Fact]
    public void ProjectFolderIsRequiredUnlessSettingsExistAndEmptyKeepsEveryWorkspace()
    {
        sandbox.Tailscale();
        Wizard(form =>
        {
            // Step 1 is the project folder page.
            ToStep(form, 1);
            var folder = All(form).OfType<TextBox>().Single(box => box.Visible);
            // With no settings file, an empty folder is refused.
            folder.Text = "";
            Click(form, "Next");
            WaitFor(form, "Choose a project folder to use.");
            folder.Text = sandbox.Home;
            Click(form, "Next");
            WaitFor(form, "Connect your phone");
        });

        var first = Directory.CreateDirectory(Path.Combine(sandbox.Home, "first")).FullName;
        var second = Directory.CreateDirectory(Path.Combine(sandbox.Home, "second")).FullName;
        var defaults = new SetupConfigurationDefaults(Path.Combine(sandbox.Home, "data"), Path.Combine(sandbox.Home, ".codex"));
        // Calling BuildCandidate with null builds settings from nothing with one workspace.
        // Feeding its JSON back with a second folder gives settings that hold both, in order.
        var settings = ConfigurationMigration.BuildCandidate(null, new("codex", "https://old.example", first), defaults);
        settings = ConfigurationMigration.BuildCandidate(settings.ToJsonString(), new("codex", "https://old.example", second), defaults);
        Directory.CreateDirectory(Path.GetDirectoryName(sandbox.SettingsPath)!);
        File.WriteAllText(sandbox.SettingsPath, settings.ToJsonString());
        Wizard(form =>
        {
            ToStep(form, 1);
            // When settings exist, the folder box starts empty and an empty box is accepted as
            // keeping the workspaces.
            Assert.Equal("", All(form).OfType<TextBox>().Single(box => box.Visible).Text);
            Find<Label>(form, "Keep existing workspaces");
            Click(form, "Next");
            WaitFor(form, "Connect your phone");
            Click(form, "Finish setup");
            WaitFor(form, "Setup is complete. Opening Code Remote Manager.");
        });
        var workspaces = JsonNode.Parse(File.ReadAllText(sandbox.SettingsPath))!["workspaces"]!.AsArray();
        // Finish must leave the existing workspaces exactly as they were, first then second.
        Assert.Equal([first, second], workspaces.Select(workspace => workspace!["path"]!.GetValue<string>()));
    }

    [Fact]
    public async Task PairingWritesSettingsPublishesRegistersAndShowsCode()
    {
        sandbox.Tailscale();
        // The value is cleared first, with no error if absent, so the final assertion proves that
        // this run registered the host.
        Registry.CurrentUser.CreateSubKey(RunKey)!.DeleteValue("Code Remote Manager Host", false);
        Wizard(form =>
        {
            ToStep(form, 2);
            Click(form, "Create pairing code");
            WaitFor(form, "Scan the QR or enter the code on your phone now.");
            // Exactly one label must hold a code of three hyphen-joined groups of four characters,
            // drawn from digits and capitals without I, L, O or U.
            Assert.Single(All(form).OfType<Label>(), label => Regex.IsMatch(label.Text, "^[0-9A-HJKMNP-TV-Z]{4}(-[0-9A-HJKMNP-TV-Z]{4}){2}$"));
            Assert.NotNull(All(form).OfType<PictureBox>().Single().Image);
            Find<Button>(form, "Create a new code");
            // Another folder chosen after pairing is saved by Finish.
            Click(form, "Back");
            WaitFor(form, "Choose a project folder");
            All(form).OfType<TextBox>().Single(box => box.Visible).Text = sandbox.Home;
            Click(form, "Next");
            WaitFor(form, "Connect your phone");
            Click(form, "Finish setup");
            WaitFor(form, "Setup is complete. Opening Code Remote Manager.");
        });
        var workspaces = JsonNode.Parse(File.ReadAllText(sandbox.SettingsPath))!["workspaces"]!.AsArray();
        Assert.Contains(sandbox.Home, workspaces.Select(workspace => workspace!["path"]!.GetValue<string>()));
        // The real backend validator must accept the settings the wizard wrote; it throws
        // otherwise.
        await new BackendConfigurationValidator(Sandbox.Node, Path.Combine(Sandbox.Scripts, "config-validator-cli.js"))
            .ValidateAsync(sandbox.SettingsPath);
        Assert.Contains("\"Proxy\": \"http://127.0.0.1:43111\"", Sandbox.Read(sandbox.TailscaleState));
        Assert.Contains("start-host.vbs", Registry.CurrentUser.OpenSubKey(RunKey)!.GetValue("Code Remote Manager Host") as string);
    }

    [Fact]
    public void FinishSetupReportsSuccessAndOpensTheLocalPage()
    {
        sandbox.Tailscale();
        Wizard(form =>
        {
            ToStep(form, 2);
            Click(form, "Finish setup");
            // Neither a second Finish nor a pairing can start while this one runs.
            Assert.False(Find<Button>(form, "Finish setup").Enabled);
            Assert.False(Find<Button>(form, "Create pairing code").Enabled);
            WaitFor(form, "Setup is complete. Opening Code Remote Manager.");
            // Finish stays disabled after success.
            Assert.False(Find<Button>(form, "Finish setup").Enabled);
        });
        Assert.Contains("http://127.0.0.1:43111", Sandbox.Read(sandbox.BrowserLog));
    }

    [Theory]
    [InlineData("serve --bg --yes http://127.0.0.1:43110", "Tailscale is exposing the private Backend. Remove that mapping before setup.")]
    [InlineData("funnel --bg http://127.0.0.1:43111", "Tailscale Funnel is enabled. Disable public exposure before setup.")]
    public void ExposedTailscaleIsRefusedBeforeAnySettingIsWritten(string exposure, string message)
    {
        sandbox.Tailscale();
        sandbox.Tailscale(exposure.Split(' '));
        Wizard(form =>
        {
            ToStep(form, 2);
            Click(form, "Create pairing code");
            WaitFor(form, message);
        });
        // The refusal happens before the settings file is created.
        Assert.False(File.Exists(sandbox.SettingsPath));
    }

    /// <summary>
    /// Runs the job on one STA thread that lives for the whole run: Mono's WinForms posts await
    /// continuations through a control owned by the first thread that set up the context.
    /// </summary>
    private static void Wizard(Action<MainForm> job)
    {
        Exception? failure = null;
        // This event is always set, even after a failure, because Set follows the try/catch.
        using var done = new ManualResetEventSlim();
        UiThread.Add(() =>
        {
            try
            {
                using var form = new MainForm();
                form.Show();
                // Each job starts on the first page, so helpers such as ToStep can count pages
                // from there.
                WaitFor(form, "Prepare your PC");
                job(form);
                form.Close();
            }
            catch (Exception error)
            {
                // The exception is kept and rethrown on the test thread; ExceptionDispatchInfo
                // preserves its original stack trace.
                failure = error;
            }
            done.Set();
        });
        done.Wait();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// This static field is built once, so every test in the class shares the same thread.
    /// </summary>
    private static readonly BlockingCollection<Action> UiThread = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var jobs = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // As Application.Run does, so that the form's awaits come back to this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // No adding is ever completed, so this loop blocks for more jobs until the process
            // ends. IsBackground keeps the loop from holding the process open.
            foreach (var job in jobs.GetConsumingEnumerable()) job();
        }) { IsBackground = true };
        // The apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return jobs;
    }

    /// <summary>
    /// Clicks Next step times, waiting each time for that page's title. Step 1 reaches the folder
    /// page and step 2 the phone page; a step above 2 runs past titles.
    /// </summary>
    private static void ToStep(Form form, int step)
    {
        string[] titles = ["Choose a project folder", "Connect your phone"];
        for (var index = 0; index < step; index++)
        {
            Click(form, "Next");
            WaitFor(form, titles[index]);
        }
    }

    /// <summary>
    /// Walks the whole control tree depth-first, yielding each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Matches exact text on visible controls only, so hidden pages with the same text are ignored.
    /// The error lists what is shown.
    /// </summary>
    private static T Find<T>(Form form, string text) where T : Control =>
        All(form).OfType<T>().FirstOrDefault(control => control.Visible && control.Text == text)
            ?? throw new InvalidOperationException($"'{text}' not shown: {Shown(form)}");

    private static void Click(Form form, string text) => Find<Button>(form, text).PerformClick();

    /// <summary>
    /// Polls the form until a visible control shows exactly this text.
    /// </summary>
    private static void WaitFor(Form form, string text) =>
        Pump(() => All(form).Any(control => control.Visible && control.Text == text), () => $"'{text}' not shown: {Shown(form)}");

    /// <summary>
    /// Joins the texts of all visible, non-empty controls, for failure messages.
    /// </summary>
    private static string Shown(Form form) =>
        string.Join(" | ", All(form).Where(control => control.Visible && control.Text != "").Select(control => control.Text));

    /// <summary>
    /// The condition is checked before each pump, so a condition that is already true returns at
    /// once. describe is run only on timeout, so the message shows the form's state at that moment.
    /// </summary>
    private static void Pump(Func<bool> done, Func<string>? describe = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException(describe?.Invoke());
            // DoEvents runs pending messages and posted await continuations on this thread, and
            // the form's async work only advances here.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
