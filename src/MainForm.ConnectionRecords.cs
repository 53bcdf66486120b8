/*
 * Nested records bundling values for the main form: latency samples, the physical route,
 * connection status, leak-check results and protection readiness. They hold data only, with value
 * equality from the record type.
 */
using System.Net;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Latency and jitter are nullable, so a result can still report sample count and loss without
    /// a latency value.
    /// </summary>
    private sealed record LatencyMeasurement(int? LatencyMs, int? JitterMs, int SuccessfulSamples, double PacketLossPercent);

    private sealed record PhysicalRouteContext(
        int InterfaceIndex,
        IPAddress Gateway,
        IPAddress LocalAddress,
        long Speed);

    private sealed record ConnectionStatus(
        bool Connected,
        string RegionId,
        string DeviceId,
        DateTimeOffset? ConnectedAt,
        DateTimeOffset? ExpiresAt,
        ulong ReceiveBytes,
        ulong SendBytes,
        bool HasLatestHandshake,
        DateTimeOffset? LatestHandshake,
        string? StatisticsError,
        string Transport,
        bool ProtectionActive);

    /// <summary>
    /// Warnings is a mutable List, so record equality compares it by reference, not by contents.
    /// </summary>
    private sealed record LeakCheckReport(
        bool Connected,
        bool ProtectionActive,
        bool IPv4Protected,
        bool IPv6Protected,
        bool DNSProtected,
        bool Passed,
        string Summary,
        List<string> Warnings);

    /// <summary>
    /// Warnings here is likewise compared by reference in record equality.
    /// </summary>
    private sealed record ProtectionReadiness(
        bool Supported,
        bool BaseFilteringEngineRunning,
        bool EngineAccessible,
        bool Administrator,
        string RecommendedMode,
        bool PersistentFiltersInstalled,
        bool CanStartPrototype,
        List<string> Warnings);
}
