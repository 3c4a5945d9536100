/*
 * Starts the setup wizard: one MainForm on the UI thread, for as long as it is open.
 */
using System.Windows.Forms;

namespace CodeRemoteManager.SetupApp;

internal static class Program
{
    [STAThread]
    private static void Main() => Application.Run(new MainForm());
}
