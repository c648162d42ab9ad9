/*
 * Shows the details of a signing session as sheet content inside a modal overlay host. Each blank
 * field is replaced with "Not available", and the signing time is shown in local time. The default
 * action and the Close button both complete the host with true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GALVORIX.Services.Signing;

namespace GALVORIX.Views;

public partial class CertificateInfoView : UserControl, ISheetContent
{
    /// <summary>
    /// Assigned by the hosting overlay. While it is null, completing does nothing.
    /// </summary>
    public ModalOverlayHost? Host { get; set; }
    public CertificateInfoView(SignSessionStatus status)
    {
        InitializeComponent();

        // Signer names that SignProtocol treats as absent show the placeholder. Any other name is
        // trimmed, whereas the other fields are not.
        SignerNameText.Text = SignProtocol.IsSignerNameAbsent(status.SignerName)
            ? "Not available"
            : status.SignerName!.Trim();
        EmailText.Text = Display(status.SignerIdentifier);
        SignedAtText.Text = FormatSignedAt(status.SignedAt);
        SessionIdText.Text = Display(status.SessionId);
        CertSha256Text.Text = Display(status.CertSha256);
    }

    public Control? InitialFocus => null;

    public bool OnDefaultAction()
    {
        Host?.Complete(true);
        return true;
    }

    /// <summary>
    /// Returns true with no further work, so nothing blocks a cancel.
    /// </summary>
    public bool OnCancelRequested() => true;

    private static string Display(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Not available" : value;

    /// <summary>
    /// Treats the value as Unix seconds and formats it with the current culture's short "g"
    /// pattern. For example, 0 shows 1 Jan 1970 00:00 UTC converted to local time.
    /// </summary>
    private static string FormatSignedAt(long? signedAt)
    {
        if (!signedAt.HasValue) return "Not available";
        return DateTimeOffset.FromUnixTimeSeconds(signedAt.Value).ToLocalTime().ToString("g");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Host?.Complete(true);
}
