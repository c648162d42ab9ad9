using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace GALVORIX.Onboarding;

/// <summary>
/// GALVORIX's onboarding itinerary: the promise, and two guided steps — edit the sample, then send
/// it for signature.
/// </summary>
internal static class GalvorixExperience
{
    /// <summary>
    /// The step order: edit first, then the send-for-signature path.
    /// </summary>
    public const string EditStepId = "first_edit";
    public const string SendStepId = "first_send_for_signature";

    /// The anchors the two steps point at: the highlight tool, then Send for signature.
    public const string EditAnchorId = "highlight";
    public const string SendAnchorId = "send_for_signature";

    /// <summary>
    /// The promise shown on the onboarding card.
    /// </summary>
    public const string Promise = "Edit, sign and send PDFs. Done in a minute.";

    /// <summary>
    /// The lockup object is passed through as it is; null is allowed by default.
    /// </summary>
    public static OnboardingConfig Config(object lockup = null)
        => new()
        {
            AppSlug = "galvorix",
            AppName = "GALVORIX",
            Promise = Promise,
            ValueType = AppValueType.Time,
            Lockup = lockup,
            ShowGuarantee = true,
            Steps = Steps()
        };

    /// <summary>
    /// Step order matters: edit comes before send, and each step's scene id is the same as its step
    /// id.
    /// </summary>
    public static IReadOnlyList<ExperienceStep> Steps() =>
    [
        ExperienceStep.Guided(
            id: EditStepId,
            title: "Edit this PDF",
            detail: "Choose Highlight, then drag across the line that reads “I signed up for GALVORIX today.”",
            anchor: new AnchorRef(EditAnchorId),
            sceneId: EditStepId),
        // The send step also requires the signature options panel.
        ExperienceStep.Guided(
            id: SendStepId,
            title: "Send it for a signature",
            detail: "Drop a signature field on the page and create the link. Open the link on your phone to sign it yourself.",
            anchor: new AnchorRef(SendAnchorId),
            sceneId: SendStepId,
            requires: [new AnchorRef(SignatureOptionsId)])
    ];

    /// Signature options panel widget id.
    public const string SignatureOptionsId = "signature_options";

    /// Whether the step's card waits at the bottom of the document area.
    public static bool CardWaitsAtBottom(string stepId) => stepId == SendStepId;
}

/// <summary>
/// GALVORIX's bundled sample document, shipped as an embedded resource and pinned by its SHA-256.
/// </summary>
internal static class SampleDocument
{
    public const string ResourceName = "GALVORIX.Assets.WelcomeToGALVORIX.pdf";

    /// <summary>
    /// Hex SHA-256 of the bundled sample PDF.
    /// </summary>
    public const string Sha256 = "ad581d2ecf7eb67073cd052936cde896e58f0eda7c6b0bd803e1e476c8e485ee";

    /// The file name the sample is written under.
    public const string FileName = "Welcome to GALVORIX.pdf";

    public const string OpenSource = "onboarding_sample";

    /// The bundled bytes, or null when the resource is absent or unreadable.
    public static byte[] Bytes()
    {
        try
        {
            // The resource name has to match the assembly's embedded resource path exactly; a
            // mismatch gives a null stream and so null bytes.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
            if (stream is null)
                return null;

            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// The onboarding folder under the app's config directory.
    public static string DefaultDirectory => Path.Combine(Constants.ConfigDir, "onboarding");

    /// Writes the bundled bytes into <paramref name="directory"/> and returns the path, or null on failure.
    public static async Task<string> MaterializeAsync(string directory = null, CancellationToken ct = default)
    {
        try
        {
            var bytes = Bytes();
            // Missing or empty bytes return null before any folder is created.
            if (bytes is not { Length: > 0 })
                return null;

            var destination = Path.Combine(directory ?? DefaultDirectory, FileName);
            // The folder is created first, so the write cannot fail because the onboarding
            // directory does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // An existing file of the same name is overwritten, so each call writes a fresh copy
            // of the sample.
            await File.WriteAllBytesAsync(destination, bytes, ct).ConfigureAwait(false);
            return destination;
        }
        catch
        {
            // Any I/O failure or cancellation returns null instead of throwing.
            return null;
        }
    }
}

/// <summary>
/// Offer copy, resolved rather than chosen here.
/// </summary>
/// <remarks>
/// This file keeps the built-in catalogue used whenever the served offer setup is unavailable.
/// </remarks>
public static class GalvorixOffers
{
    /// The product name the offer copy interpolates.
    public const string AppName = "GALVORIX";

    /// <summary>
    /// Drawn before the served setup arrives and whenever it is unreachable or fails validation.
    /// </summary>
    public static OfferScreensBuiltin Builtin { get; } = OfferScreensBuiltin.Desktop(
        AppName, "galvorix", AppValueType.Time, showStarterAnchor: true,
        prices: null, introOffers: null, intro: null, showGuaranteeOnPlan: true);

    /// <summary>
    /// The screens to draw, synchronously: what <paramref name="read"/> returns, else the bundled set.
    /// Never throws.
    /// </summary>
    public static ResolvedOfferScreens Now(Func<ResolvedOfferScreens> read)
    {
        try
        {
            // A null result from read also falls back to the built-in screens; a null read
            // delegate throws here and lands in the catch.
            return read.Invoke() ?? BuiltinScreens();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("commerce", "Reading the offer setup failed; drawing the built-in plan cards", ex);
            return BuiltinScreens();
        }
    }

    /// <summary>
    /// What <paramref name="read"/> resolves to, or the built-in screens when it yields nothing or fails.
    /// </summary>
    public static async Task<ResolvedOfferScreens> ResolveAsync(Func<Task<ResolvedOfferScreens>> read)
    {
        try
        {
            // The await sits inside the try, so a task that faults is caught as well as one that
            // throws on invoke.
            return await read.Invoke().ConfigureAwait(false) ?? BuiltinScreens();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("commerce", "Resolving the offer setup failed; drawing the built-in plan cards", ex);
            return BuiltinScreens();
        }
    }

    /// The product's built-in screens, resolved with no served setup.
    public static ResolvedOfferScreens BuiltinScreens()
        => OfferScreens.Resolve(Builtin, setup: null, exchangeRate: null);
}

/// <summary>
/// Which card each offer slot copy was drawn with, matched by reference.
/// </summary>
internal sealed class OfferCardLedger
{
    /// <summary>
    /// Keys are compared by reference, so two slot copies with equal contents are still tracked as
    /// separate cards.
    /// </summary>
    private readonly Dictionary<OfferSlotCopy, ResolvedOfferCard> _drawn = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Remembers each drawn card by its slot copy reference.
    /// </summary>
    public void Record(OfferCardSet cards)
    {
        ArgumentNullException.ThrowIfNull(cards);
        // Cards in all three groups share one map; if the same copy object appears again, the
        // later card replaces the earlier one.
        foreach (var group in new[] { cards.Offers, cards.Final, cards.Nudge })
            foreach (var card in group)
                _drawn[card.Copy] = card;
    }

    /// The card that drew this slot copy, or null for an untouched or unknown one.
    public ResolvedOfferCard CardFor(OfferSlotCopy copy)
        => copy is not null && _drawn.TryGetValue(copy, out var card) ? card : null;

    /// The store id for this slot's product, or null when there is none.
    public string PlanFor(OfferSlotCopy copy)
        => CardFor(copy)?.Product.StoreId is string id and not "" ? id : null;
}
