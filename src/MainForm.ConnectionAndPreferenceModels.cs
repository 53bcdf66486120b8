/*
 * Holds the data types the main form keeps in memory. A live connection keeps its region and start
 * time fixed and carries byte counters that can change. A finished one is an immutable record that
 * adds its end time and an ending string. Saved preferences come with defaults, including
 * per-route performance samples keyed by route.
 */
namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Region and start time are set only by the constructor, while the receive and send counters
    /// stay settable after creation.
    /// </summary>
    private sealed class ActiveConnection
    {
        public ActiveConnection(string regionId, string regionName, DateTimeOffset startedAt)
        {
            RegionId = regionId;
            RegionName = regionName;
            StartedAt = startedAt;
        }

        public string RegionId { get; }
        public string RegionName { get; }
        public DateTimeOffset StartedAt { get; }
        public ulong ReceiveBytes { get; set; }
        public ulong SendBytes { get; set; }
    }

    /// <summary>
    /// Being a record, two entries with equal field values compare equal.
    /// </summary>
    private sealed record ConnectionRecord(
        string RegionId,
        string RegionName,
        DateTimeOffset StartedAt,
        DateTimeOffset EndedAt,
        ulong ReceiveBytes,
        ulong SendBytes,
        string Ending);

    private sealed class NodePreferences
    {
        public string PreferredRegionId { get; set; }
        public string FavoriteRegionId { get; set; }
        public string? Country { get; set; }
        public string? SpecificNodeId { get; set; }
        public bool AutoReconnectEnabled { get; set; }
        public string RouteStrategy { get; set; } = "smart";
        public string ConnectionMode { get; set; } = "global";
        public List<string> SelectedApplications { get; set; } = [];
        public bool ConnectionHistoryEnabled { get; set; } = true;
        public int ConnectionHistoryRetentionDays { get; set; } = 30;
        public bool SmartFailoverEnabled { get; set; }
        public bool CloseWindowToTray { get; set; } = true;
        public bool SupportNotificationsInitialized { get; set; }
        public string SupportNotificationAccountId { get; set; }
        public List<string> SeenSupportMessageIds { get; set; } = [];
        /// <summary>
        /// The ordinal comparer matches keys by exact characters, so keys differing only in case
        /// count as separate routes.
        /// </summary>
        public Dictionary<string, RoutePerformanceSample> RoutePerformance { get; set; } = new(StringComparer.Ordinal);
    }

    private sealed class RoutePerformanceSample
    {
        /// <summary>
        /// Latencies are whole milliseconds, while loss is a fractional percentage.
        /// </summary>
        public int EndToEndLatencyMs { get; set; }
        public int EntryLatencyMs { get; set; }
        public double PacketLossPercent { get; set; }
        public int SampleCount { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>
    /// Pairs an integer exit code with its output text.
    /// </summary>
    private sealed record ClientResult(int ExitCode, string Output);
}
