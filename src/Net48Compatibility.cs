/*
 * Fills what the wizard's code uses from newer .NET and .NET Framework 4.8 lacks, in the plainest
 * form that works there: [GeneratedRegex] becomes a Regex built once from the attribute's own
 * pattern and options, TextBox.PlaceholderText a grey label shown while the box is empty, and
 * FolderBrowserDialog.UseDescriptionForTitle a flag, since the 4.8 dialog has no title to set and
 * always shows its Description inside the dialog. The 4.8 FileStream is not IAsyncDisposable, so a
 * FileStream of this namespace, which ConfigurationStore's `await using` picks up, adds it.
 */
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CodeRemoteManager.SetupApp;

/// <summary>
/// Stands where .NET 7's source-generated regex attribute would; Build makes the Regex it names.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
internal sealed class GeneratedRegexAttribute(string pattern, RegexOptions options) : Attribute
{
    public Regex Build() => new(pattern, options);
}

public sealed partial class DevicePairingLauncher
{
    private static Regex? pairingCodePattern;

    private static partial Regex PairingCodePattern() => pairingCodePattern ??=
        typeof(DevicePairingLauncher).GetMethod(nameof(PairingCodePattern), BindingFlags.NonPublic | BindingFlags.Static)!
            .GetCustomAttribute<GeneratedRegexAttribute>()!.Build();
}

/// <summary>
/// Disposes synchronously: a 4.8 FileStream has no asynchronous close.
/// </summary>
internal sealed class FileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
    : System.IO.FileStream(path, mode, access, share, bufferSize, options), IAsyncDisposable
{
    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}

internal static class WindowsFormsExtensions
{
    extension(TextBox box)
    {
        /// <summary>
        /// Kept in a disabled label inside the box, which greys its text and lets clicks pass.
        /// </summary>
        public string PlaceholderText
        {
            get => box.Controls["placeholder"]?.Text ?? "";
            set
            {
                if (box.Controls["placeholder"] is not Label cue)
                {
                    cue = new Label { Name = "placeholder", Location = new Point(1, 1), Size = box.ClientSize - new Size(2, 2), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Enabled = false, BackColor = Color.Transparent };
                    box.Controls.Add(cue);
                    box.TextChanged += (_, _) => cue.Visible = box.TextLength == 0;
                }
                cue.Text = value;
                cue.Visible = box.TextLength == 0;
            }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle
        {
            get => dialog.Tag is true;
            set => dialog.Tag = value;
        }
    }
}
