/*
 * Immutable records describe regions and the entry routes that can reach them, with each region
 * holding its list of entry candidates; the candidate record works out whether it is a UGN private
 * line and builds a readable route path.
 */
namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    private sealed record RegionDto(
        string Id,
        string DisplayName,
        string CountryCode,
        string EntryCountryCode,
        string ExitCountryCode,
        string EntryName,
        string ExitName,
        string RouteType,
        string ProbeHost,
        int ProbePort,
        bool Available,
        int HealthyGateways,
        int AvailableSlots,
        double? ExitLatencyMS,
        double? ExitPacketLossPercent,
        List<EntryCandidateDto> EntryCandidates
    );

    private sealed record EntryCandidateDto(
        string RouteId,
        string Name,
        string CountryCode,
        string RouteType,
        string CoreName,
        string ExitName,
        string ProbeHost,
        int ProbePort,
        bool Available,
        int AvailableSlots,
        int UtilizationPercent,
        double? ExitLatencyMS,
        double? ExitPacketLossPercent
    )
    {
        /// <summary>
        /// A candidate qualifies if any one test holds: the route type is ugn_private in any case,
        /// the route id contains ugn, or a core name is set.
        /// </summary>
        public bool IsUGNPrivateLine =>
            string.Equals(RouteType, "ugn_private", StringComparison.OrdinalIgnoreCase)
            || RouteId.Contains("ugn", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(CoreName);

        public string RouteDescription
        {
            get
            {
                // A non-blank core name already makes IsUGNPrivateLine true, so the core name
                // alone picks the form: Name A and ExitName B give "A → B", and adding CoreName C
                // gives "A → C → B".
                if (!IsUGNPrivateLine || string.IsNullOrWhiteSpace(CoreName)) return $"{Name} → {ExitName}";
                return $"{Name} → {CoreName} → {ExitName}";
            }
        }
    }
}
