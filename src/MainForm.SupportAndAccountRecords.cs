namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// One message in a support conversation, with its sender and creation time.
    /// </summary>
    private sealed record SupportMessageSnapshot(
        string Id,
        string Sender,
        string Content,
        DateTimeOffset CreatedAt);
    private sealed record SupportNotification(
        string MessageId,
        string Subject);
    /// <summary>
    /// What a support request carries of the diagnostic: the report id, the SHA-256 of the
    /// redacted report and a one-line summary.
    /// </summary>
    private sealed record SupportDiagnosticUpload(string Id, string Sha256, string Summary);
    /// <summary>
    /// Diagnostic fields collected for a support request when the user opts in; LatestHandshake is
    /// null when no handshake time is known, so consumers must not assume a connected tunnel.
    /// </summary>
    private sealed record SupportDiagnosticSnapshot(
        string ClientVersion,
        string Platform,
        string OSVersion,
        string Architecture,
        bool Administrator,
        bool APIHealthy,
        bool WireGuardFound,
        bool WireGuardRunning,
        bool Authenticated,
        bool EmailVerified,
        string ConnectionRegion,
        int AvailableRegions,
        DateTimeOffset? LatestHandshake);
    /// <summary>
    /// Unsent support request kept between edits; UpdatedAt records the last change and RequestId
    /// ties the draft to one request.
    /// </summary>
    private sealed record SupportDraft(
        string RequestId,
        string Category,
        string Subject,
        string Message,
        bool IncludeDiagnostics,
        DateTimeOffset UpdatedAt);
    private sealed record AccountSnapshot(
        string Id,
        string Email,
        string PlanId,
        string PlanName,
        long BalanceMicros,
        bool EmailVerified,
        DateTimeOffset? SubscriptionExpiresAt,
        int BandwidthLimitMbps);
}
