/*
 * The diagnostics command gets at most 35 seconds, and a failed run surfaces through
 * InvalidOperationException. Only two values are derived rather than copied from the JSON: the
 * handshake time, which may end up null, and the count of available regions. NativeIcon is a plain
 * enumeration of the icon kinds the form can ask for.
 */
using System.Text.Json;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Runs the CLI "diagnostics" command and condenses its JSON into the diagnostic snapshot; a
    /// non-zero exit surfaces the CLI output as the error message.
    /// </summary>
    private async Task<SupportDiagnosticSnapshot> CollectSupportDiagnosticsAsync()
    {
        var result = await RunClientAsync(new[] { "diagnostics" }, null, TimeSpan.FromSeconds(35));
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(result.Output);
        }

        // Output that is not valid JSON makes Parse throw JsonException, which reaches the caller
        // just like a non-zero exit.
        using var document = JsonDocument.Parse(result.Output);
        var root = document.RootElement;
        DateTimeOffset? latestHandshake = null;
        // A value that fails to parse, or whose year is 2000 or earlier (such as a default
        // 0001-01-01 timestamp), leaves latestHandshake null.
        if (DateTimeOffset.TryParse(ReadString(root, "latestHandshake"), out var handshake) && handshake.Year > 2000)
        {
            latestHandshake = handshake;
        }

        var availableRegions = 0;
        // A missing or non-array "regions" counts as zero. Only elements whose "available" is the
        // JSON literal true count, so true, false and a missing flag give 1.
        if (root.TryGetProperty("regions", out var regions) && regions.ValueKind == JsonValueKind.Array)
        {
            availableRegions = regions.EnumerateArray().Count(item =>
                item.TryGetProperty("available", out var available) && available.ValueKind == JsonValueKind.True);
        }

        return new SupportDiagnosticSnapshot(
            ReadString(root, "clientVersion"),
            ReadString(root, "platform"),
            ReadString(root, "operatingSystem"),
            ReadString(root, "architecture"),
            ReadBoolean(root, "administrator"),
            ReadBoolean(root, "apiHealthy"),
            ReadBoolean(root, "wireGuardFound"),
            ReadBoolean(root, "wireGuardRunning"),
            ReadBoolean(root, "authenticated"),
            ReadBoolean(root, "emailVerified"),
            ReadString(root, "connectionRegion"),
            availableRegions,
            latestHandshake);
    }

    private enum NativeIcon
    {
        Share,
        Help,
        Support,
        Settings,
        Wallet,
        Send,
        Telegram,
        Diagnostic,
        Shield,
        History,
        Update,
        Refresh,
        Login,
        Logout,
        Close,
        Copy,
        Save,
        Calendar,
        Speed,
        Upgrade,
        Route,
        Mode
    }
}
