/*
 * Unlocks the app on this computer in one of two ways: by requesting a free trial over the
 * network, or by checking a pasted activation code against the installation ID. The constructor
 * fills in that ID from LicenseService, and both paths reuse the same displayed ID. Success is
 * reported to the caller by setting DialogResult to true, which also closes the dialog; Exit sets
 * it to false. Status and error messages appear inline in ErrorText, colour-coded green or salmon.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace TordaLio;

public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();
        InstallationIdText.Text = LicenseService.GetInstallationId();
    }

    private void CopyId_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(InstallationIdText.Text);
        ErrorText.Text = "Installation ID copied.";
        ErrorText.Foreground = Brushes.LightGreen;
        ErrorText.Visibility = Visibility.Visible;
    }

    private async void StartTrial_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled before the await so a repeated click cannot send a second trial
        // request; it is re-enabled only when a handled failure occurs.
        TrialButton.IsEnabled = false;
        TrialButton.Content = "CONNECTING…";
        ErrorText.Text = "Starting your free trial. Please keep this window open.";
        ErrorText.Foreground = Brushes.LightGreen;
        ErrorText.Visibility = Visibility.Visible;

        try
        {
            await LicenseService.StartTrialAsync(InstallationIdText.Text);
            DialogResult = true;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException or IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Foreground = Brushes.Salmon;
            TrialButton.IsEnabled = true;
            TrialButton.Content = "START FREE TRIAL";
        }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        string code = ActivationCodeText.Text.Trim();
        // A null result means the code was rejected for this ID, so nothing is saved and the
        // dialog stays open.
        if (LicenseService.ValidateToken(code, InstallationIdText.Text) == null)
        {
            ErrorText.Text = "That code is not valid for this computer. Check that the full code was pasted, or contact your seller.";
            ErrorText.Foreground = Brushes.Salmon;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            LicenseService.SaveToken(code);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            ErrorText.Text = "Activation could not be saved for this computer. Please run the latest installer, then try again. " + ex.Message;
            ErrorText.Foreground = Brushes.Salmon;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        DialogResult = true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
