/*
 * Shows a signing session's signer, identifier, signing time, session id and certificate hash in a
 * standalone window. Any missing value is replaced with "Not available". The Close button simply
 * closes the window.
 */
using System;
using System.Windows;
using GALVORIX.Services.Signing;

namespace GALVORIX.Views;

public partial class CertificateInfoWindow : Window
{
    public CertificateInfoWindow(SignSessionStatus status)
    {
        InitializeComponent();

        // Signer names that SignProtocol treats as absent show the placeholder. Other names are
        // trimmed before display.
        SignerNameText.Text = SignProtocol.IsSignerNameAbsent(status.SignerName)
            ? "Not available"
            : status.SignerName!.Trim();
        EmailText.Text = Display(status.SignerIdentifier);
        SignedAtText.Text = FormatSignedAt(status.SignedAt);
        SessionIdText.Text = Display(status.SessionId);
        CertSha256Text.Text = Display(status.CertSha256);
    }

    private static string Display(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Not available" : value;

    /// <summary>
    /// Converts Unix seconds to local time in the current culture's short "g" format. A null value
    /// gives "Not available".
    /// </summary>
    private static string FormatSignedAt(long? signedAt)
    {
        if (!signedAt.HasValue) return "Not available";
        return DateTimeOffset.FromUnixTimeSeconds(signedAt.Value).ToLocalTime().ToString("g");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
