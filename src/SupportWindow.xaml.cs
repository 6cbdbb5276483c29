/*
 * Launches Windows Quick Assist for remote support and reports the outcome in the status text. It
 * prefers the registered protocol handler, falls back to the executable in the system folder, and
 * opens a help page in the browser on request.
 */
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace TordaLio;

public partial class SupportWindow : Window
{
    public SupportWindow()
    {
        InitializeComponent();
    }

    private void Assist_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A key for the protocol under the classes root means the shell has a handler for the
            // launch URI.
            using var quickAssist = Registry.ClassesRoot.OpenSubKey("ms-quick-assist");
            if (quickAssist is not null)
            {
                Process.Start(new ProcessStartInfo("ms-quick-assist:") { UseShellExecute = true });
            }
            else
            {
                // Used only when no protocol handler is registered: the executable is started
                // directly, but only if it exists in the system folder.
                var executable = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "quickassist.exe");
                if (!File.Exists(executable))
                {
                    StatusText.Text = "Quick Assist is not installed. Use the Help / Installation button below to get Microsoft's instructions.";
                    return;
                }
                Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
            }
            StatusText.Text = "In Quick Assist, enter the code from your support person, then approve the connection when you are ready.";
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or UnauthorizedAccessException or SecurityException)
        {
            // Only launch and permission failures are caught; other exceptions propagate.
            StatusText.Text = "Quick Assist could not open. Use Help / Installation below. " + error.Message;
        }
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://learn.microsoft.com/en-us/windows/client-management/client-tools/quick-assist")
            { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // Shown when the shell cannot open the help link.
            StatusText.Text = "Open Microsoft Support in your browser and search for Quick Assist.";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
