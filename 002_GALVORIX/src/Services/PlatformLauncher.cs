using System.Diagnostics;
using GALVORIX.Services.Pdf;

namespace GALVORIX.Services;

/// <summary>
/// Hands a folder or link off to the host desktop's own default handler via <c>xdg-open</c>.
/// </summary>
public static class PlatformLauncher
{
    /// <summary>
    /// Opens <paramref name="folder"/>, which must be an existing directory, in the desktop's
    /// default file manager. Returns false if the path is blank, isn't a directory, or the
    /// handler could not be launched.
    /// </summary>
    public static bool OpenFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        try
        {
            if (!Directory.Exists(folder))
            {
                return false;
            }

            // With UseShellExecute false, xdg-open is run directly rather than through a shell.
            Process.Start(new ProcessStartInfo("xdg-open")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                // Passed as a single argument, never through a string: a folder may contain spaces,
                // quotes, or shell punctuation.
                ArgumentList = { folder },
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a link from the document in the user's browser or mail client.
    ///
    /// <para>
    /// Only links that <see cref="PdfLinks.IsFollowable"/> accepts are opened: <c>xdg-open</c> can
    /// launch almost any registered handler, so anything else is refused.
    /// </para>
    /// </summary>
    public static bool OpenLink(string? url)
    {
        if (!PdfLinks.IsFollowable(url))
        {
            return false;
        }

        // The URL is trimmed here, after IsFollowable has already checked the untrimmed string.
        if (!Uri.TryCreate(url!.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        try
        {
            var start = new ProcessStartInfo { FileName = "xdg-open", UseShellExecute = false };
            // AbsoluteUri is the escaped, canonical form of the parsed URI.
            start.ArgumentList.Add(uri.AbsoluteUri);

            // Only the Process handle is disposed; the launched handler keeps running. A null
            // return from Start still counts as success.
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Warn("links", "Opening a link from the document failed.", error);

            // A mailto link is not retried; anything else falls back to OpenUrl.
            return uri.Scheme != Uri.UriSchemeMailto && OpenUrl(uri.AbsoluteUri);
        }
    }

    /// <summary>
    /// Opens a website in the desktop's default browser. Only <c>http</c>/<c>https</c> is handed
    /// off; any other scheme (or a malformed URL) is rejected up front. Returns <c>false</c> if the
    /// handler could not be launched at all.
    /// </summary>
    public static bool OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        // Only web schemes pass. Mailto, file and other schemes return false here.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-open",
                Arguments = uri.AbsoluteUri,
                UseShellExecute = false,
            });

            return true;
        }
        catch
        {
            // Fall back to the runtime's own shell handling.
            try
            {
                // This fallback lets the runtime's shell-execute pick the handler for the URL.
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true,
                });

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
