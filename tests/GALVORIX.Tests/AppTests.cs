/*
 * Checks that log redaction removes personal data, and when the find bar's no-results notice may
 * show itself.
 */
using GALVORIX.Services;
using GALVORIX.ViewModels;
using Xunit;

namespace GALVORIX.Tests;

public class AppTests
{
    [Fact]
    public void LogRedactionScrubsAddressesTokensAndPathsButKeepsTheUrlsHostAndPath()
    {
        string redacted = LogRedaction.Redact(
            "ann@example.com opened /home/ann/Contract.pdf from https://api.example.com/v1/docs?token=s3cr3t " +
            "with Bearer eyJhbGciOi.payload");

        // The whole query string is replaced, while the scheme, host and path stay.
        Assert.Equal("[email] opened [path] from https://api.example.com/v1/docs?[redacted] with Bearer [token]", redacted);
    }

    [Fact]
    public void NoResultsNoticeStaysQuietWhileTypingOnFromAQueryItWasShownFor()
    {
        var policy = new NoResultsNoticePolicy();
        policy.Remember("inv", caseSensitive: false, wholeWord: false);

        // "INVOICE" extends "inv" when case is ignored, so the notice stays quiet; a new word or a
        // changed whole-word setting shows it again, and Reset forgets the remembered query.
        Assert.False(policy.ShouldAutoPresent("INVOICE", false, false));
        Assert.True(policy.ShouldAutoPresent("receipt", false, false));
        Assert.True(policy.ShouldAutoPresent("invoice", false, wholeWord: true));

        policy.Reset();
        Assert.True(policy.ShouldAutoPresent("invoice", false, false));
    }
}
