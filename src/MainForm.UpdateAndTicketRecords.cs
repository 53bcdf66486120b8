/*
 * Declares immutable records nested in the form, holding a release manifest, a versioned list of
 * signer policies, ticket categories, and support ticket snapshots with their messages; they carry
 * data only and call nothing.
 */
namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    private sealed record ReleaseManifest(
        string Version,
        string InstallerUrl,
        string PageUrl,
        string Sha256,
        long Size,
        string PublishedAt);

    private sealed record SignerPolicyDocument(int SchemaVersion, List<SignerPolicy> Signers);
    private sealed record SignerPolicy(
        string Thumbprint,
        string? Subject,
        string? MinVersion,
        string? MaxVersion,
        bool AllowUntrustedSelfSignedRoot);

    private sealed record TicketCategory(string Value, string Label)
    {
        /// <summary>
        /// Returning Label replaces the record's generated text, so controls that show items
        /// through ToString display only the label.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed record TicketListResponse(List<SupportTicketSnapshot> Tickets);

    /// <summary>
    /// AdminReply and the two read timestamps are nullable and may be empty, unlike CreatedAt and
    /// UpdatedAt.
    /// </summary>
    private sealed record SupportTicketSnapshot(
        string Id,
        string Category,
        string Subject,
        string Message,
        string Status,
        string? AdminReply,
        List<SupportMessageSnapshot> Messages,
        DateTimeOffset? UserReadAt,
        DateTimeOffset? AdminReadAt,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt);
}
