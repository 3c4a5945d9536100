/*
 * Runs a three-step Windows Forms wizard. Step 0 checks for the Codex CLI and a running Tailscale
 * node, step 1 picks a workspace folder or keeps the existing ones, and step 2 pairs a phone by QR
 * code and finishes setup. currentStep drives ShowStep, which rebuilds the content panel each
 * time, while shared controls such as result, projectPath, qr and the pairing labels are created
 * once and re-parented into each new layout. RefreshStatus fills the codexPath, tailscalePath and
 * tailnetUrl fields that gate Next, StartPairing and FinishSetupAsync. Pairing and finishing both
 * go through EnsureHostConfiguredAsync, which does the host work once and then sets hostPrepared
 * so later calls skip it until another project folder is chosen.
 */
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;
using QRCoder;

namespace CodeRemoteManager.SetupApp;

public sealed class MainForm : Form
{
    /// <summary>
    /// Only this step area is emptied and refilled by ShowStep; the header, step bar and footer
    /// stay fixed for the life of the form.
    /// </summary>
    private readonly Panel content = new() { Dock = DockStyle.Fill, Padding = new Padding(40, 18, 40, 14) };
    private readonly Label title = new() { AutoSize = true, Font = new Font("Segoe UI Semibold", 24F), ForeColor = Color.FromArgb(28, 28, 28) };
    private readonly Label subtitle = new() { AutoSize = true, Font = new Font("Segoe UI", 10.5F), ForeColor = Muted, MaximumSize = new Size(680, 0), Margin = new Padding(0, 7, 0, 0) };
    private readonly StepProgress steps = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The two status labels and their action buttons are long-lived so RefreshStatus can update
    /// them even while no step-0 layout is showing; StatusCard places them when step 0 is built.
    /// </summary>
    private readonly Label codexStatus = StatusLabel();
    private readonly Label tailscaleStatus = StatusLabel();
    private readonly Button codexAction = SecondaryButton("Install guide");
    private readonly Button tailscaleAction = SecondaryButton("Install guide");
    /// <summary>
    /// Read-only, so SelectProject's dialog is the only way to change it. An empty value means
    /// "keep existing workspaces" only when a configuration file already exists.
    /// </summary>
    private readonly TextBox projectPath = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F), ReadOnly = true, BorderStyle = BorderStyle.FixedSingle };
    private readonly TextBox address = new() { Dock = DockStyle.Fill, ReadOnly = true, Font = new Font("Segoe UI", 10F), BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// RenderQr owns the image here: each new image disposes the previous one, and FormClosed
    /// disposes the last.
    /// </summary>
    private readonly PictureBox qr = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0) };
    private readonly Label pairingCode = new() { AutoSize = true, Font = new Font("Consolas", 17F, FontStyle.Bold), ForeColor = Color.FromArgb(28, 28, 28), Margin = new Padding(0, 8, 0, 2) };
    private readonly Label pairingExpiry = new() { AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 0, 0, 8) };
    private readonly Button pairingAction = PrimaryButton("Pair a device");
    /// <summary>
    /// Ticks once a second to refresh the countdown. It is stopped when the code expires or the
    /// form closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer pairingTimer = new() { Interval = 1_000 };
    /// <summary>
    /// One shared message label that each step builder re-adds to its layout. ShowStep clears it,
    /// and each caller sets the colour together with the text.
    /// </summary>
    private readonly Label result = new() { AutoSize = true, ForeColor = Danger, MaximumSize = new Size(640, 0), Margin = new Padding(0, 8, 0, 0) };
    private readonly Button backButton = SecondaryButton("Back");
    private readonly Button nextButton = PrimaryButton("Next");
    private readonly ComboBox languagePicker = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 104 };
    private readonly string configurationPath;
    /// <summary>
    /// Captured once in the constructor, so it keeps its starting value even after this session
    /// saves a configuration.
    /// </summary>
    private readonly bool hasExistingConfiguration;
    private int currentStep;
    /// <summary>
    /// Set only after every host step has succeeded, and cleared when another project folder is
    /// chosen. A failure partway leaves it false, so the next attempt repeats the whole sequence.
    /// </summary>
    private bool hostPrepared;
    /// <summary>
    /// activePairingCode and pairingExpiresAt are set together by StartPairing and cleared together
    /// on expiry; the countdown needs both.
    /// </summary>
    private DateTimeOffset? pairingExpiresAt;
    private string? activePairingCode;
    /// <summary>
    /// Defaults to English, which matches the picker's initial index 0.
    /// </summary>
    private UiLanguage language;
    private static readonly Color Accent = Color.FromArgb(0, 103, 192);
    private static readonly Color Success = Color.FromArgb(18, 135, 62);
    private static readonly Color Danger = Color.FromArgb(185, 38, 38);
    private static readonly Color Muted = Color.FromArgb(92, 92, 92);
    /// <summary>
    /// A null here means not found or not connected. Only RefreshStatus assigns these three fields.
    /// </summary>
    private string? codexPath;
    private string? tailscalePath;
    private string? tailnetUrl;

    public MainForm()
    {
        Text = "Code Remote Manager PC Setup";
        ClientSize = new Size(780, 650);
        MinimumSize = new Size(720, 590);
        MaximumSize = new Size(980, 760);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;

        codexAction.Click += OpenCodex;
        tailscaleAction.Click += OpenTailscale;
        pairingAction.Click += StartPairing;
        projectPath.TextChanged += (_, _) => hostPrepared = false;
        pairingTimer.Tick += (_, _) => UpdatePairingDisplay();
        // ShowStep clamps its argument, so this never leaves the 0–2 range.
        backButton.Click += (_, _) => ShowStep(currentStep - 1);
        nextButton.Click += Next;
        // Item order matters: index 1 is mapped to Korean in the handler below, and every other
        // index to English.
        languagePicker.Items.AddRange(["English", "한국어"]);
        languagePicker.SelectedIndex = 0;
        languagePicker.SelectedIndexChanged += (_, _) =>
        {
            language = languagePicker.SelectedIndex == 1 ? UiLanguage.Korean : UiLanguage.English;
            ApplyLanguage();
        };

        var shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.White
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Shell rows from top to bottom: header, step bar, content that takes all remaining
        // height, footer.
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 122F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
        shell.Controls.Add(BuildHeader(), 0, 0);
        shell.Controls.Add(BuildSteps(), 0, 1);
        shell.Controls.Add(content, 0, 2);
        shell.Controls.Add(BuildFooter(), 0, 3);
        Controls.Add(shell);
        var configurationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodeRemoteManager");
        configurationPath = Path.Combine(configurationDirectory, "config.local.json");
        // Existing settings decide both the default folder text and the "keep" placeholder below.
        hasExistingConfiguration = File.Exists(configurationPath);
        // Keep setup focused on adding or changing a workspace. Preserving a
        // collection is the common case and must not require understanding paths.
        projectPath.Text = hasExistingConfiguration ? "" : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        projectPath.PlaceholderText = hasExistingConfiguration ? L("Keep existing workspaces", "기존 작업 영역 유지") : "";
        // The external lookups in RefreshStatus (where.exe and tailscale) run only once the window
        // is first shown, not during construction.
        Shown += (_, _) =>
        {
            RefreshStatus();
            ShowStep(0);
        };
        // Stops the countdown and releases the last QR bitmap, which no control disposes on its
        // own.
        FormClosed += (_, _) =>
        {
            pairingTimer.Stop();
            qr.Image?.Dispose();
        };
    }

    private Control BuildHeader()
    {
        // Title and language picker share row 0, with the picker in the auto-size right column.
        // The subtitle spans both columns in row 1.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(40, 28, 40, 0), ColumnCount = 2, RowCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(languagePicker, 1, 0);
        layout.Controls.Add(subtitle, 0, 1);
        layout.SetColumnSpan(subtitle, 2);
        return layout;
    }

    /// <summary>
    /// Returns the English text for English and the Korean text for any other language value.
    /// </summary>
    private string L(string english, string korean) => language == UiLanguage.English ? english : korean;

    /// <summary>
    /// Status texts, titles and step content are set only inside RefreshStatus and ShowStep.
    /// Re-running both redraws the visible text in the new language and rebuilds the current step.
    /// </summary>
    private void ApplyLanguage()
    {
        Text = L("Code Remote Manager PC Setup", "Code Remote Manager PC 설정");
        backButton.Text = L("Back", "이전");
        // Label order must match step indices 0, 1 and 2 used by ShowStep.
        steps.Labels = language == UiLanguage.English
            ? ["Requirements", "Project folder", "Phone connection"]
            : ["필수 프로그램", "프로젝트 폴더", "휴대폰 연결"];
        RefreshStatus();
        ShowStep(currentStep);
    }

    private Control BuildSteps()
    {
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(40, 4, 40, 4) };
        host.Controls.Add(steps);
        return host;
    }

    private Control BuildFooter()
    {
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(40, 14, 40, 14),
            ColumnCount = 3,
            BackColor = Color.FromArgb(248, 248, 248)
        };
        // The 100% middle column pushes Back to the left edge and Next to the right.
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(backButton, 0, 0);
        footer.Controls.Add(nextButton, 2, 0);
        return footer;
    }

    /// <summary>
    /// Clamps the step to 0–2; for example, ShowStep(-1) shows step 0 and ShowStep(3) shows step 2.
    /// It then rebuilds the content for that step.
    /// </summary>
    private void ShowStep(int step)
    {
        currentStep = Math.Clamp(step, 0, 2);
        // Any message set before this call is wiped. FinishSetupAsync therefore writes its message
        // after calling ShowStep.
        result.Text = "";
        // Detaches the previous step's layout. The long-lived field controls are re-added by
        // whichever builder runs next.
        content.Controls.Clear();
        steps.CurrentStep = currentStep;
        steps.Invalidate();
        backButton.Visible = currentStep > 0;
        nextButton.Text = currentStep == 2 ? L("Finish setup", "설정 완료") : L("Next", "다음");

        if (currentStep == 0)
        {
            title.Text = L("Prepare your PC", "PC 연결 준비");
            subtitle.Text = L("Check the programs required to connect your phone.", "휴대폰 연결에 필요한 프로그램이 준비되었는지 확인합니다.");
            content.Controls.Add(BuildPrerequisites());
            return;
        }

        if (currentStep == 1)
        {
            title.Text = L("Choose a project folder", "프로젝트 폴더 선택");
            subtitle.Text = hasExistingConfiguration
                ? L("Keep the existing workspaces, or choose another folder to add.", "기존 작업 영역을 유지하거나 추가할 폴더를 선택하세요.")
                : L("Choose the folder Codex can work in. Only files inside this folder will be accessible.", "Codex가 작업할 폴더를 선택하세요. 선택한 폴더 안의 파일만 접근할 수 있습니다.");
            content.Controls.Add(BuildProject());
            return;
        }

        // Step 2 refreshes status first, so the address box shows the current tailnet URL.
        RefreshStatus();
        title.Text = L("Connect your phone", "휴대폰 연결");
        subtitle.Text = L("Create a five-minute code, then scan it with Code Remote Manager on your phone.", "5분짜리 코드를 만든 뒤 휴대폰의 Code Remote Manager로 스캔하세요.");
        content.Controls.Add(BuildConnection());
        // Fills the pairing labels for the current state, either "no code yet" or a running
        // countdown.
        UpdatePairingDisplay();
    }

    private Control BuildPrerequisites()
    {
        var layout = Stack();
        layout.Controls.Add(StatusCard("Codex CLI", codexStatus, codexAction));
        layout.Controls.Add(StatusCard("Tailscale", tailscaleStatus, tailscaleAction));
        var recheck = SecondaryButton(L("Check again", "다시 확인"));
        recheck.Click += (_, _) =>
        {
            RefreshStatus();
            ShowStep(0);
        };
        // A null tailnetUrl also covers Tailscale not being installed, because ReadTailnetUrl
        // returns null without a tailscale path.
        recheck.Visible = codexPath is null || tailnetUrl is null;
        var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 8, 0, 0) };
        actions.Controls.Add(recheck);
        actions.Controls.Add(result);
        // The shared result label is only placed in the layout when something is missing. When
        // everything is ready it is not on screen.
        if (recheck.Visible) layout.Controls.Add(actions);
        else layout.Controls.Add(Info(L("✓  All required programs are ready.", "✓  필수 프로그램이 모두 준비되었습니다.")));
        return layout;
    }

    private Control BuildProject()
    {
        // Fixed-height card holding the folder icon, heading, path box with chooser, and a hint.
        var row = new RoundedPanel
        {
            Dock = DockStyle.Top,
            Height = 178,
            Padding = new Padding(22),
            BackColor = Color.FromArgb(250, 250, 250),
            BorderColor = Color.FromArgb(220, 220, 220),
            Radius = 12,
            Margin = new Padding(0)
        };
        var inner = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            BackColor = Color.Transparent
        };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76F));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        inner.Controls.Add(new IconBadge(IconKind.Folder) { Dock = DockStyle.Top, Margin = new Padding(0, 4, 16, 0) }, 0, 0);
        var text = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        var heading = Heading(L("Project folder", "프로젝트 폴더"));
        var choose = SecondaryButton(L("Choose folder", "폴더 선택"));
        choose.Click += SelectProject;
        var pathRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 48,
            ColumnCount = 2,
            Margin = new Padding(0, 14, 0, 12)
        };
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        projectPath.Margin = new Padding(0, 5, 10, 5);
        pathRow.Controls.Add(projectPath, 0, 0);
        pathRow.Controls.Add(choose, 1, 0);
        // Dock-Top siblings are laid out in reverse of the order they are added. The heading,
        // added last, ends up on top, then the path row, with the hint at the bottom.
        text.Controls.Add(Info(hasExistingConfiguration
            ? L("ⓘ  Leave this empty to preserve every existing workspace.", "ⓘ  비워 두면 기존 작업 영역을 모두 유지합니다.")
            : L("ⓘ  The selected folder will be registered as a safe workspace.", "ⓘ  선택한 폴더가 안전한 작업 영역으로 등록됩니다.")));
        text.Controls.Add(pathRow);
        text.Controls.Add(heading);
        inner.Controls.Add(text, 1, 0);
        row.Controls.Add(inner);
        var layout = Stack();
        layout.Controls.Add(row);
        layout.Controls.Add(result);
        return layout;
    }

    private Control BuildConnection()
    {
        var panel = new RoundedPanel
        {
            Dock = DockStyle.Top,
            Height = 300,
            Padding = new Padding(22),
            BackColor = Color.FromArgb(250, 250, 250),
            BorderColor = Color.FromArgb(220, 220, 220),
            Radius = 12,
            Margin = new Padding(0)
        };
        var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.Transparent };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230F));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        qr.BackColor = Color.White;
        inner.Controls.Add(qr, 0, 0);
        // Seven rows for the seven controls added below. Each Add fills the next row in order.
        var text = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26, 2, 0, 0), ColumnCount = 1, RowCount = 7 };
        text.Controls.Add(Heading(L("Pair a device", "기기 연결")));
        text.Controls.Add(new Label { Text = L("Use the QR or code only on a device you own.", "본인이 소유한 기기에서만 QR과 코드를 사용하세요."), AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = Muted, Margin = new Padding(0, 6, 0, 10) });
        // pairingAction is a reused field, so its size and docking are reapplied on every rebuild.
        pairingAction.MinimumSize = new Size(170, 40);
        pairingAction.Dock = DockStyle.Top;
        text.Controls.Add(pairingAction);
        text.Controls.Add(pairingCode);
        text.Controls.Add(pairingExpiry);
        text.Controls.Add(new Label { Text = L("Connection address", "연결 주소"), AutoSize = true, ForeColor = Muted });
        address.Margin = new Padding(0, 5, 0, 0);
        text.Controls.Add(address);
        inner.Controls.Add(text, 1, 0);
        panel.Controls.Add(inner);
        var layout = Stack();
        layout.Controls.Add(panel);
        layout.Controls.Add(result);
        return layout;
    }

    /// <summary>
    /// Async void because it is a Click handler. Steps 0 and 1 only validate and advance, and step
    /// 2 runs the full finish.
    /// </summary>
    private async void Next(object? sender, EventArgs args)
    {
        result.Text = "";
        if (currentStep == 0)
        {
            // Status is re-read on every Next so programs installed or signed in while the wizard
            // is open are picked up.
            RefreshStatus();
            if (codexPath is null || tailnetUrl is null)
            {
                ShowStep(0);
                result.ForeColor = Danger;
                result.Text = L("Install and sign in to the required programs first.", "필수 프로그램의 설치와 로그인을 먼저 완료하세요.");
                return;
            }
            ShowStep(1);
            return;
        }

        if (currentStep == 1)
        {
            // With existing settings an empty folder passes; otherwise the folder must exist (see
            // ProjectSelectionIsValid).
            if (!ProjectSelectionIsValid())
            {
                result.ForeColor = Danger;
                result.Text = L("Choose a project folder to use.", "사용할 프로젝트 폴더를 선택하세요.");
                return;
            }
            ShowStep(2);
            return;
        }

        await FinishSetupAsync();
    }

    private void RefreshStatus()
    {
        // where.exe is tried for codex.cmd first, then codex.exe; the first path that exists wins.
        codexPath = FindCommand("codex.cmd") ?? FindCommand("codex.exe");
        // If where.exe finds nothing, falls back to the standard Program Files location. The
        // existence check on the next line turns a missing file back into null.
        tailscalePath = FindCommand("tailscale.exe") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");
        if (!File.Exists(tailscalePath)) tailscalePath = null;

        codexStatus.Text = codexPath is null ? L("Not installed", "설치되지 않았습니다.") : L("✓  Installed and signed in", "✓  설치 및 로그인 확인됨");
        codexStatus.ForeColor = codexPath is null ? Danger : Success;
        codexAction.Visible = codexPath is null;
        // Must run after tailscalePath is set, because ReadTailnetUrl returns null when there is
        // no tailscale path.
        tailnetUrl = ReadTailnetUrl();
        tailscaleStatus.Text = tailscalePath is null
            ? L("Not installed", "설치되지 않았습니다.")
            : tailnetUrl is null ? L("Sign-in required", "로그인이 필요합니다.") : L("✓  Connected", "✓  연결됨");
        // The colour follows tailnetUrl, so both "not installed" and "sign-in required" show in
        // the danger colour.
        tailscaleStatus.ForeColor = tailnetUrl is null ? Danger : Success;
        codexAction.Text = L("Install guide", "설치 안내");
        // One button serves two purposes: it opens the install guide when Tailscale is missing,
        // and launches the installed client to sign in otherwise.
        tailscaleAction.Text = tailscalePath is null ? L("Install guide", "설치 안내") : L("Sign in", "로그인");
        tailscaleAction.Visible = tailnetUrl is null;
        address.Text = tailnetUrl ?? L("The address appears after Tailscale connects.", "Tailscale 연결 후 주소가 표시됩니다.");
    }

    private void SelectProject(object? sender, EventArgs args)
    {
        // The dialog starts at the current folder if it exists, otherwise at Documents. An empty
        // "keep existing" value therefore starts in Documents.
        using var dialog = new FolderBrowserDialog
        {
            Description = L("Choose the project folder Codex can work in.", "Codex가 작업할 프로젝트 폴더를 선택하세요."),
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(projectPath.Text) ? projectPath.Text : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) projectPath.Text = dialog.SelectedPath;
    }

    private void OpenCodex(object? sender, EventArgs args) => OpenUrl("https://developers.openai.com/codex/cli");

    private void OpenTailscale(object? sender, EventArgs args)
    {
        if (tailscalePath is null)
        {
            OpenUrl("https://tailscale.com/download/windows");
            return;
        }
        // The shell starts the installed client executable directly.
        Process.Start(new ProcessStartInfo { FileName = tailscalePath, UseShellExecute = true });
    }

    /// <summary>
    /// Pairing needs the host configured first, so it performs the same prerequisite and folder
    /// checks as Finish before doing any host work.
    /// </summary>
    private async void StartPairing(object? sender, EventArgs args)
    {
        result.Text = "";
        RefreshStatus();
        if (codexPath is null || tailscalePath is null || tailnetUrl is null)
        {
            result.ForeColor = Danger;
            result.Text = L("Connect Codex and Tailscale first.", "Codex와 Tailscale을 먼저 연결하세요.");
            return;
        }
        if (!ProjectSelectionIsValid())
        {
            result.ForeColor = Danger;
            result.Text = L("Choose a project folder first.", "프로젝트 폴더를 먼저 선택하세요.");
            return;
        }

        // Both buttons are disabled while host setup and code creation run, so Finish cannot start
        // a second EnsureHostConfiguredAsync alongside this one; finally re-enables them.
        pairingAction.Enabled = false;
        nextButton.Enabled = false;
        try
        {
            await EnsureHostConfiguredAsync();
            // node.exe and the pairing script are expected beside the setup executable.
            var nodePath = Path.Combine(AppContext.BaseDirectory, "node.exe");
            var launcher = new DevicePairingLauncher(
                nodePath,
                Path.Combine(AppContext.BaseDirectory, "app", "backend", "src", "device-pairing-cli.js"),
                configurationPath);
            // The launcher receives the tailnet URL and returns the code, its expiry time and the
            // QR payload used below.
            var pairing = await launcher.CreateAsync(tailnetUrl);
            activePairingCode = pairing.Code;
            pairingExpiresAt = pairing.ExpiresAt;
            RenderQr(pairing.QrPayload);
            pairingTimer.Start();
            // Draws the countdown at once instead of waiting up to a second for the first tick.
            UpdatePairingDisplay();
            result.ForeColor = Success;
            result.Text = L("Scan the QR or enter the code on your phone now.", "지금 휴대폰에서 QR을 스캔하거나 코드를 입력하세요.");
        }
        catch (ConfigurationMigrationException)
        {
            result.ForeColor = Danger;
            result.Text = L("The existing settings could not be updated safely.", "기존 설정을 안전하게 업데이트할 수 없습니다.");
        }
        catch (TailscaleExposureException error)
        {
            result.ForeColor = Danger;
            result.Text = DescribeTailscaleExposureError(error);
        }
        catch
        {
            result.ForeColor = Danger;
            result.Text = L("A pairing code could not be created. Try again.", "페어링 코드를 만들 수 없습니다. 다시 시도하세요.");
        }
        finally
        {
            pairingAction.Enabled = true;
            nextButton.Enabled = true;
        }
    }

    /// <summary>
    /// Chooses between three states: no code, expired code, or live countdown. The button label,
    /// code text and expiry text are rewritten in each state.
    /// </summary>
    private void UpdatePairingDisplay()
    {
        pairingAction.Text = L(activePairingCode is null ? "Create pairing code" : "Create a new code", activePairingCode is null ? "페어링 코드 만들기" : "새 코드 만들기");
        if (activePairingCode is null || pairingExpiresAt is null)
        {
            pairingCode.Text = "---";
            pairingExpiry.Text = L("Valid for five minutes after creation.", "만든 후 5분 동안 사용할 수 있습니다.");
            return;
        }
        // Example: 299.4 s left gives TotalMinutes 4.99, cast to 4, and Seconds 59, so the text
        // shows "4:59". With 0.5 s left it shows "0:00".
        var remaining = pairingExpiresAt.Value - DateTimeOffset.UtcNow;
        // On expiry the timer stops and the code, expiry and QR image are all cleared, so a stale
        // code can no longer be scanned from the screen.
        if (remaining <= TimeSpan.Zero)
        {
            pairingTimer.Stop();
            activePairingCode = null;
            pairingExpiresAt = null;
            RenderQr(null);
            pairingCode.Text = L("Expired", "만료됨");
            pairingExpiry.Text = L("Create a new code to connect another device.", "다른 기기를 연결하려면 새 코드를 만드세요.");
            pairingAction.Text = L("Create pairing code", "페어링 코드 만들기");
            return;
        }
        pairingCode.Text = activePairingCode;
        pairingExpiry.Text = L($"Expires in {Math.Max(0, (int)remaining.TotalMinutes)}:{remaining.Seconds:00}", $"{Math.Max(0, (int)remaining.TotalMinutes)}:{remaining.Seconds:00} 후 만료");
    }

    /// <summary>
    /// The order is fixed. Build the candidate, check exposure before anything is written, save
    /// through the validator, publish with tailscale serve, check exposure again, register
    /// autostart, then start the host only if the health check fails. Any exception stops the
    /// sequence at that point.
    /// </summary>
    private async Task EnsureHostConfiguredAsync()
    {
        if (hostPrepared) return;
        var configuration = await BuildConfigurationCandidateAsync();
        // A candidate without a port is reported as a migration failure, which the callers present
        // as "settings could not be updated safely".
        var backendPort = configuration["port"]?.GetValue<int>()
            ?? throw new ConfigurationMigrationException("configuration_invalid");
        // Callers only reach this after confirming tailscalePath is non-null.
        var exposureGuard = new TailscaleExposureGuard(tailscalePath!);
        exposureGuard.EnsureSafe(backendPort);
        await SaveConfigurationAsync(configuration);
        RunTailscaleServe();
        exposureGuard.EnsureSafe(backendPort);
        RegisterStartup();
        if (!await HostIsRunningAsync()) StartHost();
        hostPrepared = true;
    }

    /// <summary>
    /// Two-second limit. Any exception or non-success status counts as not running, which makes the
    /// caller start the host.
    /// </summary>
    private static async Task<bool> HostIsRunningAsync()
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var response = await client.GetAsync("http://127.0.0.1:43110/health");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Repeats the step 0 and step 1 checks and sends the user back to the first step that fails.
    /// ShowStep runs before the message is set because ShowStep clears it.
    /// </summary>
    private async Task FinishSetupAsync()
    {
        result.Text = "";
        RefreshStatus();
        if (codexPath is null || tailscalePath is null || tailnetUrl is null)
        {
            ShowStep(0);
            result.ForeColor = Danger;
            result.Text = L("Install and sign in to the required programs first.", "필수 프로그램의 설치와 로그인을 먼저 완료하세요.");
            return;
        }
        if (!ProjectSelectionIsValid())
        {
            ShowStep(1);
            result.ForeColor = Danger;
            result.Text = L("Choose a project folder to use.", "사용할 프로젝트 폴더를 선택하세요.");
            return;
        }

        // As in StartPairing, both buttons are disabled while the host is configured, so a second
        // Finish or a pairing cannot run EnsureHostConfiguredAsync alongside this one. finally
        // re-enables Pair, and Next only while the host work has not succeeded.
        pairingAction.Enabled = false;
        nextButton.Enabled = false;
        try
        {
            await EnsureHostConfiguredAsync();
            result.ForeColor = Success;
            result.Text = L("Setup is complete. Opening Code Remote Manager.", "설정이 완료되었습니다. Code Remote Manager를 여는 중입니다.");
            // Next stays disabled after success (see finally). The page opened next is on the same
            // local port that RunTailscaleServe publishes.
            OpenUrl("http://127.0.0.1:43111");
        }
        catch (ConfigurationMigrationException)
        {
            result.ForeColor = Danger;
            result.Text = L("The existing settings could not be updated safely. No host changes were started.", "기존 설정을 안전하게 업데이트하지 못했습니다. 호스트 변경은 시작되지 않았습니다.");
        }
        catch (TailscaleExposureException error)
        {
            result.ForeColor = Danger;
            result.Text = DescribeTailscaleExposureError(error);
        }
        catch
        {
            result.ForeColor = Danger;
            result.Text = L("The host could not start. Close the existing Code Remote Manager host and try again.", "호스트를 시작하지 못했습니다. 기존 Code Remote Manager를 종료한 뒤 다시 시도하세요.");
        }
        finally
        {
            pairingAction.Enabled = true;
            nextButton.Enabled = !hostPrepared;
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. Existing settings with an empty box pass; otherwise the
    /// text must name an existing directory. With no settings and an empty box,
    /// Directory.Exists("") is false, so the check fails.
    /// </summary>
    private bool ProjectSelectionIsValid() =>
        hasExistingConfiguration && string.IsNullOrWhiteSpace(projectPath.Text) ||
        Directory.Exists(projectPath.Text);

    private async Task<JsonObject> BuildConfigurationCandidateAsync()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dataRoot = Path.Combine(localAppData, "CodeRemoteManager");
        var codexHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        // Existing file text (or null when there is none) is handed to ConfigurationMigration,
        // which builds the candidate from it.
        var existing = File.Exists(configurationPath) ? await File.ReadAllTextAsync(configurationPath) : null;
        // Blank means "keep existing workspaces" and is passed as null. Any other value is made
        // absolute first.
        var selectedPath = string.IsNullOrWhiteSpace(projectPath.Text)
            ? null
            : Path.GetFullPath(projectPath.Text);
        // codexPath and tailnetUrl are non-null here because every caller checks them first.
        var input = new SetupConfigurationInput(codexPath!, tailnetUrl!, selectedPath);
        var defaults = new SetupConfigurationDefaults(Path.Combine(dataRoot, "data"), codexHome);
        return ConfigurationMigration.BuildCandidate(existing, input, defaults);
    }

    private async Task SaveConfigurationAsync(JsonObject candidate)
    {
        var nodePath = Path.Combine(AppContext.BaseDirectory, "node.exe");
        var validatorPath = Path.Combine(AppContext.BaseDirectory, "app", "backend", "src", "config-validator-cli.js");
        // The store receives the validator's ValidateAsync as a delegate, so the candidate is
        // validated by the bundled node script as part of saving.
        var store = new ConfigurationStore(new BackendConfigurationValidator(nodePath, validatorPath).ValidateAsync);
        await store.SaveAsync(configurationPath, candidate);
    }

    /// <summary>
    /// Presents serve ownership failures without treating verification errors as
    /// permission to expose the backend. The user must repair Tailscale first.
    /// </summary>
    private string DescribeTailscaleExposureError(TailscaleExposureException error)
    {
        // Only the two exact message codes get their own text. Every other message, including
        // unexpected ones, is reported as "could not be verified".
        return error.Message switch
        {
            "tailscale_backend_exposed" => L(
                "Tailscale is exposing the private Backend. Remove that mapping before setup.",
                "Tailscale이 비공개 Backend를 노출하고 있습니다. 설정 전에 해당 매핑을 제거하세요."),
            "tailscale_funnel_exposed" => L(
                "Tailscale Funnel is enabled. Disable public exposure before setup.",
                "Tailscale Funnel이 켜져 있습니다. 설정 전에 공개 노출을 끄세요."),
            _ => L(
                "Tailscale exposure could not be verified. No host changes were started.",
                "Tailscale 노출 상태를 확인할 수 없어 호스트 변경을 시작하지 않았습니다.")
        };
    }

    /// <summary>
    /// Produces the HTTPS address of this machine on the tailnet, or null when Tailscale is
    /// missing, not running, or returns output that cannot be parsed.
    /// </summary>
    private string? ReadTailnetUrl()
    {
        if (tailscalePath is null) return null;
        try
        {
            using var json = JsonDocument.Parse(RunCapture(tailscalePath, "status --json"));
            // Any BackendState other than "Running" is treated as not signed in.
            if (json.RootElement.GetProperty("BackendState").GetString() != "Running") return null;
            var name = json.RootElement.GetProperty("Self").GetProperty("DNSName").GetString()?.TrimEnd('.');
            return string.IsNullOrWhiteSpace(name) ? null : $"https://{name}";
        }
        catch { return null; }
    }

    /// <summary>
    /// Publishes the local page on port 43111 in the background. It waits up to 15 s, kills the
    /// process and throws on timeout, and throws on a non-zero exit; callers report both through
    /// their generic catch.
    /// </summary>
    private void RunTailscaleServe()
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = tailscalePath,
            Arguments = "serve --bg --yes http://127.0.0.1:43111",
            UseShellExecute = false,
            CreateNoWindow = true
        })!;
        if (!process.WaitForExit(15_000)) { process.Kill(); throw new TimeoutException(); }
        if (process.ExitCode != 0) throw new InvalidOperationException();
    }

    /// <summary>
    /// Per-user Run key, so no elevation is needed. The old value is deleted before the new one is
    /// written, and the launcher path is quoted so paths with spaces survive.
    /// </summary>
    private void RegisterStartup()
    {
        var launcher = Path.Combine(AppContext.BaseDirectory, "start-host.vbs");
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        key.DeleteValue("Code Remote Manager Host", false);
        key.SetValue("Code Remote Manager Host", $"wscript.exe \"{launcher}\"");
    }

    /// <summary>
    /// Runs the same launcher as autostart, without waiting for it to finish.
    /// </summary>
    private static void StartHost()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "wscript.exe",
            Arguments = $"\"{Path.Combine(AppContext.BaseDirectory, "start-host.vbs")}\"",
            UseShellExecute = false,
            CreateNoWindow = true
        })?.Dispose();
    }

    /// <summary>
    /// Standard output is read to the end before waiting, then the wait is capped at 10 s. A
    /// missing executable throws from Process.Start, which callers catch.
    /// </summary>
    private static string RunCapture(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo { FileName = file, Arguments = arguments, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(10_000);
        return output;
    }

    private static string? FindCommand(string command)
    {
        // where.exe prints one path per line. The first line naming an existing file is returned,
        // and no output gives null.
        try { return RunCapture("where.exe", command).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(File.Exists); }
        catch { return null; }
    }

    /// <summary>
    /// A null value only clears the current image, which is how expiry removes the QR code.
    /// </summary>
    private void RenderQr(string? value)
    {
        qr.Image?.Dispose();
        qr.Image = null;
        if (value is null) return;
        // Error-correction level Q; GetGraphic(8) draws 8 pixels per module.
        using var data = QRCodeGenerator.GenerateQrCode(value, QRCodeGenerator.ECCLevel.Q);
        using var code = new PngByteQRCode(data);
        using var stream = new MemoryStream(code.GetGraphic(8));
        using var image = new Bitmap(stream);
        // A Bitmap loaded from a stream needs that stream kept open. Copying it into a new Bitmap
        // lets the stream and the temporary image be disposed here.
        qr.Image = new Bitmap(image);
    }

    /// <summary>
    /// Auto-sizing single-column table, so each added control takes the next row and the stack
    /// grows with its content.
    /// </summary>
    private static TableLayoutPanel Stack() => new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        ColumnCount = 1,
        Padding = new Padding(0)
    };

    private static Label Heading(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Dock = DockStyle.Top,
        Font = new Font("Segoe UI Semibold", 14F),
        ForeColor = Color.FromArgb(30, 30, 30)
    };

    private static Label Info(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Dock = DockStyle.Top,
        ForeColor = Muted,
        Margin = new Padding(0, 8, 0, 0)
    };

    private static Label StatusLabel() => new() { AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 5, 0, 0) };

    /// <summary>
    /// Builds a two-row card: the icon and the action button span both rows, with the name above
    /// the status in the middle column.
    /// </summary>
    private static Control StatusCard(string name, Label status, Button action)
    {
        var row = new RoundedPanel
        {
            Dock = DockStyle.Top,
            Height = 104,
            Padding = new Padding(18),
            BackColor = Color.FromArgb(250, 250, 250),
            BorderColor = Color.FromArgb(220, 220, 220),
            Radius = 12,
            Margin = new Padding(0, 0, 0, 12)
        };
        var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = Color.Transparent };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The icon is chosen by exact name. "Codex CLI" gets the Codex icon and any other name
        // gets the tailnet icon.
        inner.Controls.Add(new IconBadge(name == "Codex CLI" ? IconKind.Codex : IconKind.Tailnet) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 0) }, 0, 0);
        // Fetches the badge just placed at (0, 0) so it can span both rows.
        inner.SetRowSpan(inner.GetControlFromPosition(0, 0), 2);
        inner.Controls.Add(new Label { Text = name, AutoSize = true, Font = new Font("Segoe UI Semibold", 13F) }, 1, 0);
        inner.Controls.Add(status, 1, 1);
        inner.Controls.Add(action, 2, 0);
        inner.SetRowSpan(action, 2);
        row.Controls.Add(inner);
        return row;
    }

    private static Button SecondaryButton(string text)
    {
        return new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(104, 38),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(40, 40, 40),
            Margin = new Padding(0)
        };
    }

    private static Button PrimaryButton(string text)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(124, 40),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.White,
            Margin = new Padding(0)
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// UseShellExecute must be true so the URL opens in the default browser instead of being run as
    /// an executable. Mono's shell execute never reaches a URL handler, so on Unix xdg-open is
    /// started with the URL instead.
    /// </summary>
    private static void OpenUrl(string url) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
        ? new ProcessStartInfo("xdg-open", url) { UseShellExecute = false }
        : new ProcessStartInfo { FileName = url, UseShellExecute = true });

    private enum UiLanguage
    {
        English,
        Korean
    }
}
