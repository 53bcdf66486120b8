/*
 * Times TCP connects to rate regions and their entry routes, picks the best route, and paints the
 * window's custom controls. MeasureRegionLatencyAsync probes a region directly when it has no
 * entry candidates. Otherwise it measures all candidates in parallel through
 * MeasureEntryCandidatesAsync, which shares a 30-second cache, ranks them by CandidateRouteScore
 * and copies the winner onto the region with ApplyRouteProbe. CaptureConnectedRoute records a
 * region's chosen route as the connected one. SetButtonsEnabled feeds the form's busy,
 * authenticated and connected state to UiActionPolicy.Resolve and applies the result, while the
 * drawing helpers paint the round connect button, the radar rings, the quick-node buttons and the
 * region list items.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Sockets;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Groups used when the preferred node country is remembered; every country outside mainland
    /// China, Hong Kong and North America counts as International.
    /// </summary>
    private enum RotationCountry
    {
        Mainland,
        HongKong,
        NorthAmerica,
        International
    }

    /// <summary>
    /// Chinese place names that identify a country when the service sends no code.
    /// </summary>
    private static readonly (string Name, string Code)[] CountryNames =
    [
        ("香港", "HK"), ("中国", "CN"), ("深圳", "CN"), ("上海", "CN"), ("北京", "CN"), ("广州", "CN"),
        ("新加坡", "SG"), ("日本", "JP"), ("东京", "JP"), ("韩国", "KR"), ("台湾", "TW"),
        ("美国", "US"), ("加拿大", "CA"), ("德国", "DE"), ("英国", "GB"), ("法国", "FR")
    ];

    /// <summary>
    /// Entry-route probes by route id; a result younger than 30 seconds is reused unless a caller
    /// forces a fresh measurement.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset MeasuredAt, LatencyMeasurement Measurement)> entryProbeResults = new();

    private static string NormalizeCountryCode(string id, string countryCode, string name)
    {
        // A trimmed two-character code wins and is upper-cased; codes of any other length fall
        // through.
        if (countryCode?.Trim() is { Length: 2 } code) return code.ToUpperInvariant();
        var prefix = (id ?? "").Split('-')[0];
        // Next comes the part of the id before the first hyphen, when it is two letters; for
        // example, "jp-tokyo-1" gives "JP".
        if (prefix.Length == 2 && prefix.All(char.IsLetter)) return prefix.ToUpperInvariant();
        // Last, the first table entry found in the name is used, so a name containing both Hong
        // Kong and China gives HK; with no match the default tuple's null code becomes an empty
        // string.
        return CountryNames.FirstOrDefault(entry => (name ?? "").Contains(entry.Name)).Code ?? "";
    }

    /// <summary>
    /// Matching is exact, so it relies on the upper-case codes that NormalizeCountryCode returns.
    /// </summary>
    private static RotationCountry RotationCountryOf(string countryCode) => countryCode switch
    {
        "CN" => RotationCountry.Mainland,
        "HK" => RotationCountry.HongKong,
        "US" or "CA" => RotationCountry.NorthAmerica,
        _ => RotationCountry.International
    };

    /// <summary>
    /// With no selection the first item is used; First throws if the list is empty.
    /// </summary>
    private RegionOption SelectedRegion() =>
        regionBox.SelectedItem as RegionOption ?? regionBox.Items.Cast<RegionOption>().First();

    private async Task MeasureRegionLatencyAsync(RegionOption region)
    {
        try
        {
            // A region without entry candidates is probed on its own endpoint and gets no route
            // fields.
            if (region.EntryCandidates.Count == 0)
            {
                var measurement = await ProbeTcpLatencyAsync(region.ProbeHost, region.ProbePort);
                region.LatencyMs = measurement.LatencyMs;
                region.JitterMs = measurement.JitterMs;
                region.SuccessfulSamples = measurement.SuccessfulSamples;
                region.MeasuredPacketLossPercent = measurement.PacketLossPercent;
                return;
            }

            // Only available candidates with a measured latency compete; the lowest score wins,
            // and ties go to the lower utilization.
            var best = (await MeasureEntryCandidatesAsync(region, force: false))
                .Where(item => item.Candidate.Available && item.Measurement.LatencyMs.HasValue)
                .OrderBy(item => CandidateRouteScore(item.Candidate, item.Measurement))
                .ThenBy(item => item.Candidate.UtilizationPercent)
                .FirstOrDefault();
            // The default tuple has a null candidate, which means no candidate qualified.
            if (best.Candidate is null)
            {
                MarkLatencyUnavailable(region);
                return;
            }
            ApplyRouteProbe(region, best.Candidate, best.Measurement);
        }
        finally
        {
            // Set even when the probe fails, so the list tells "timed out" from "not measured".
            region.LatencyMeasured = true;
        }
    }

    private async Task<List<(EntryCandidateDto Candidate, LatencyMeasurement Measurement)>> MeasureEntryCandidatesAsync(
        RegionOption region,
        bool force)
    {
        // now is taken once, so every cache entry's age is judged against the start of this sweep.
        var now = DateTimeOffset.UtcNow;
        var results = await Task.WhenAll(region.EntryCandidates.Select(async candidate =>
        {
            // A cached result is reused only without force and only when younger than 30 seconds.
            if (!force && entryProbeResults.TryGetValue(candidate.RouteId, out var recent) &&
                now - recent.MeasuredAt < TimeSpan.FromSeconds(30))
            {
                return (candidate, recent.Measurement);
            }
            var measurement = await ProbeTcpLatencyAsync(candidate.ProbeHost, candidate.ProbePort);
            // Stored with the completion time; all candidates probe concurrently, and WhenAll
            // returns them in candidate order.
            entryProbeResults[candidate.RouteId] = (DateTimeOffset.UtcNow, measurement);
            return (candidate, measurement);
        }));
        return results.ToList();
    }

    /// <summary>
    /// Times a few TCP connects to the probe endpoint: the median is the latency, the mean change
    /// between samples the jitter, and failed connects the loss.
    /// </summary>
    private static async Task<LatencyMeasurement> ProbeTcpLatencyAsync(string host, int port)
    {
        const int sampleCount = 4;
        var samples = new List<int>();
        // Each of the four attempts uses a new client and gets at most 1000 ms, and a slower
        // connect counts as lost.
        for (var index = 0; index < sampleCount; index++)
        {
            using var client = new TcpClient();
            var stopwatch = Stopwatch.StartNew();
            var connect = client.ConnectAsync(host, port);
            var finished = await Task.WhenAny(connect, Task.Delay(1000)) == connect;
            // An abandoned attempt is observed here so its fault is not reported as a crash later.
            _ = connect.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
            if (finished && connect.Status == TaskStatus.RanToCompletion)
            {
                samples.Add((int)Math.Round(stopwatch.Elapsed.TotalMilliseconds));
            }
        }

        // For example, 3 successes out of 4 give 25 percent loss.
        var loss = (sampleCount - samples.Count) * 100.0 / sampleCount;
        // With no samples, latency and jitter are null and the loss is 100.
        if (samples.Count == 0) return new LatencyMeasurement(null, null, 0, loss);
        // Jitter averages the differences between consecutive samples in attempt order; for
        // example, 40, 50, 45 gives (10+5)/2 = 7.5, which Math.Round makes 8.
        var jitter = samples.Count > 1
            ? (int)Math.Round(samples.Zip(samples.Skip(1), (first, second) => Math.Abs(second - first)).Average())
            : 0;
        // Element Count/2 of the sorted samples is the upper middle for an even count; for
        // example, 40, 45, 50, 60 gives 50.
        return new LatencyMeasurement(samples.OrderBy(sample => sample).ElementAt(samples.Count / 2), jitter, samples.Count, loss);
    }

    /// <summary>
    /// Milliseconds, lower is better, with the weights of RegionOption.SmartRouteScore: each loss
    /// percent weighs 5 ms and jitter a quarter.
    /// </summary>
    private static double CandidateRouteScore(EntryCandidateDto candidate, LatencyMeasurement measurement) =>
        (EstimateFullPathLatency(candidate, measurement) ?? 100_000) +
        measurement.PacketLossPercent * 5 +
        (measurement.JitterMs ?? 0) * 0.25;

    /// <summary>
    /// Entry latency plus the candidate's rounded exit latency, a missing exit counting as 0. With
    /// no sample the result is null, which CandidateRouteScore replaces by 100000 so such routes
    /// rank last. For example, entry 40 with exit 60.4 gives 100; 25 percent loss adds 125 and
    /// jitter 8 adds 2, for a score of 227.
    /// </summary>
    private static int? EstimateFullPathLatency(EntryCandidateDto candidate, LatencyMeasurement measurement) =>
        measurement.LatencyMs is int entry ? entry + (int)Math.Round(candidate.ExitLatencyMS ?? 0) : null;

    private static void ApplyRouteProbe(RegionOption region, EntryCandidateDto candidate, LatencyMeasurement measurement)
    {
        // Every route and latency field is overwritten, so nothing from a previously chosen route
        // remains.
        region.SelectedRouteId = candidate.RouteId;
        region.SelectedEntryName = candidate.Name;
        region.SelectedRouteType = candidate.RouteType;
        region.SelectedRouteDescription = candidate.RouteDescription;
        region.LatencyMs = measurement.LatencyMs;
        region.JitterMs = measurement.JitterMs;
        region.SuccessfulSamples = measurement.SuccessfulSamples;
        region.MeasuredPacketLossPercent = measurement.PacketLossPercent;
        region.EstimatedFullPathLatencyMs = EstimateFullPathLatency(candidate, measurement);
        region.LatencyMeasured = true;
    }

    private void CaptureConnectedRoute(RegionOption region)
    {
        connectedRouteId = region.SelectedRouteId ?? "";
        connectedRouteDescription = region.SelectedRouteDescription ?? region.Name;
        // The path latency falls back to the entry latency and then to 0.
        connectedEstimatedPathLatencyMs = region.EstimatedFullPathLatencyMs ?? region.LatencyMs ?? 0;
        // Pending optimization state is cleared, so confirmations counted for an earlier candidate
        // do not carry over.
        pendingOptimizedRouteId = "";
        pendingOptimizedRouteConfirmations = 0;
    }

    /// <summary>
    /// Running under RunBusyAsync disables the buttons during the sweep and shows any failure as a
    /// dialog.
    /// </summary>
    private Task RefreshNodeStatusAsync() => RunBusyAsync("正在刷新节点测速……", async () =>
    {
        // Clearing the sweep time makes the region refresh measure every node again.
        lastLatencyRefresh = DateTimeOffset.MinValue;
        await RefreshNetworkDataAsync(logFailures: true, force: true);
    });

    /// <summary>
    /// Buttons are also disabled while a latency sweep is in progress, on top of the busy flag.
    /// </summary>
    private void UpdateActionAvailability() => SetButtonsEnabled(!latencyRefreshInProgress);

    private void SetButtonsEnabled(bool enabled)
    {
        var selected = regionBox.SelectedItem as RegionOption;
        // A recommendation counts as available when the recommend button's Tag holds a string.
        var availability = UiActionPolicy.Resolve(
            busy || !enabled,
            authenticated,
            connected,
            selected?.Available ?? false,
            recommendNodeButton.Tag is string,
            selected is not null);
        shareButton.Enabled = availability.SafeNavigation;
        helpButton.Enabled = availability.SafeNavigation;
        supportButton.Enabled = availability.SafeNavigation;
        accountMenuButton.Enabled = availability.AccountActions;
        walletButton.Enabled = availability.AccountActions;
        heroConnectButton.Enabled = availability.Connection;
        loginButton.Enabled = availability.Login;
        logoutButton.Enabled = availability.Logout;
        diagnosticsButton.Enabled = availability.Diagnostics;
        updateButton.Enabled = availability.Diagnostics;
        protectionButton.Enabled = availability.Diagnostics;
        historyButton.Enabled = availability.History;
        regionBox.Enabled = availability.RegionSelection;
        testButton.Enabled = availability.Test;
        disconnectButton.Enabled = availability.Disconnect;
        autoReconnectBox.Enabled = availability.AutoReconnect;
        smartFailoverBox.Enabled = availability.SmartFailover;
        recommendNodeButton.Enabled = availability.Recommendation;
        favoriteNodeButton.Enabled = availability.Favorite;
        // UpdateQuickNodeButtons may enable buttons; a false QuickNodes flag then disables them
        // all again.
        UpdateQuickNodeButtons();
        if (!availability.QuickNodes)
        {
            foreach (var button in quickNodeButtons) button.Enabled = false;
        }
    }

    private void UpdateFavoriteButton()
    {
        var favorite = regionBox.SelectedItem is RegionOption selected && selected.Id == preferences.FavoriteRegionId;
        favoriteNodeButton.Text = favorite ? "★ 已收藏" : "☆ 收藏节点";
        favoriteNodeButton.AccessibleName = favorite ? "取消收藏当前节点" : "收藏当前节点";
    }

    private static Panel CreateCard(Padding padding) => new RoundedPanel
    {
        Dock = DockStyle.Fill,
        Padding = padding,
        BackColor = Card,
        BorderColor = Color.FromArgb(31, 50, 78)
    };

    private static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // The diameter is clamped to at least 1 and at most the shorter side, so a radius too
        // large for the bounds gives a pill or circle instead of overlapping arcs; the caller owns
        // and disposes the path.
        var diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private void DrawRadarBackground(Graphics graphics, Rectangle bounds)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var accent = connected ? Primary : Color.FromArgb(67, 211, 238);
        // The glow covers a rectangle 16 px larger on every side.
        DrawRadialGlow(graphics, Rectangle.Inflate(bounds, 16, 16), Color.FromArgb(48, accent));
        using var ring = new Pen(Color.FromArgb(70, accent));
        for (var index = 0; index < 3; index++)
        {
            // Each of the three rings is inset 22 px more than the previous one.
            graphics.DrawEllipse(ring, Rectangle.Inflate(bounds, -index * 22, -index * 22));
        }
        var center = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        graphics.DrawLine(ring, bounds.Left, center.Y, bounds.Right, center.Y);
        graphics.DrawLine(ring, center.X, bounds.Top, center.X, bounds.Bottom);
    }

    private void DrawHeroConnectButton(object? sender, PaintEventArgs eventArgs)
    {
        if (sender is not Button button) return;
        var graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The whole client area is cleared first, so the surface colour shows around the circular
        // face.
        graphics.Clear(HeroSurface);
        var face = HeroButtonFace(button);
        var (edge, center) = connected
            ? (PrimaryDark, Primary)
            : (Color.FromArgb(18, 68, 100), Color.FromArgb(31, 126, 178));
        // The disabled colours replace both the connected and the disconnected pair.
        if (!button.Enabled)
        {
            (edge, center) = (Color.FromArgb(40, 52, 72), Color.FromArgb(62, 76, 98));
        }
        using (var brush = new LinearGradientBrush(face, center, edge, 90f))
        {
            graphics.FillEllipse(brush, face);
        }
        using (var ring = new Pen(Color.FromArgb(150, center), 3))
        {
            graphics.DrawEllipse(ring, Rectangle.Inflate(face, -4, -4));
        }
        TextRenderer.DrawText(graphics, button.Text, button.Font, face, TextPrimary,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private static Rectangle HeroButtonFace(Control button)
    {
        // The face is 2 px smaller than the shorter side and centred.
        var diameter = Math.Min(button.Width, button.Height) - 2;
        return new Rectangle((button.Width - diameter) / 2, (button.Height - diameter) / 2, diameter, diameter);
    }

    private void CenterHeroButton()
    {
        if (heroConnectButton.Parent is not { } host) return;
        // Centred horizontally in the parent and vertically within a 184-pixel band that starts 3
        // pixels down.
        heroConnectButton.Location = new Point(
            (host.Width - heroConnectButton.Width) / 2,
            3 + (184 - heroConnectButton.Height) / 2);
        // Clipped to its round face so the radar stays visible around it.
        using var face = new GraphicsPath();
        face.AddEllipse(HeroButtonFace(heroConnectButton));
        // The previous Region is disposed before a new one is assigned, because every call creates
        // a new one.
        heroConnectButton.Region?.Dispose();
        heroConnectButton.Region = new Region(face);
    }

    private void DrawQuickNodeButton(object? sender, PaintEventArgs eventArgs)
    {
        // Only buttons tagged with a RegionOption are painted.
        if (sender is not Button { Tag: RegionOption option } button) return;
        var graphics = eventArgs.Graphics;
        // Disabled buttons keep their text but at reduced opacity.
        var alpha = button.Enabled ? 255 : 110;
        // The metric uses the primary colour only for a region that is available, not cooling down
        // and measured; anything else uses the warning colour.
        var healthy = option.Available && !option.CoolingDown && option.LatencyMs.HasValue;
        using var nameFont = new Font(button.Font.FontFamily, 10f, FontStyle.Bold);
        using var metricFont = new Font(button.Font.FontFamily, 8f);
        using var nameBrush = new SolidBrush(Color.FromArgb(alpha, TextPrimary));
        using var codeBrush = new SolidBrush(Color.FromArgb(alpha, TextMuted));
        using var metricBrush = new SolidBrush(Color.FromArgb(alpha, healthy ? Primary : Warning));
        using var clip = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        graphics.DrawString(option.Name, nameFont, nameBrush, new RectangleF(12, 10, button.Width - 60, 24), clip);
        graphics.DrawString(option.CountryCode, metricFont, codeBrush, new RectangleF(button.Width - 44, 12, 36, 20), clip);
        graphics.DrawString(QuickNodeMetric(option), metricFont, metricBrush, new RectangleF(12, 40, button.Width - 20, 22), clip);
    }

    private void DrawRegionItem(object? sender, DrawItemEventArgs eventArgs)
    {
        // Index -1 is reported when there is no item; out-of-range indexes are ignored.
        if (eventArgs.Index < 0 || eventArgs.Index >= regionBox.Items.Count) return;
        var selected = (eventArgs.State & DrawItemState.Selected) != 0;
        using (var background = new SolidBrush(selected ? Color.FromArgb(31, 111, 160) : regionBox.BackColor))
        {
            eventArgs.Graphics.FillRectangle(background, eventArgs.Bounds);
        }
        var option = regionBox.Items[eventArgs.Index] as RegionOption;
        var bounds = Rectangle.Inflate(eventArgs.Bounds, -8, 0);
        // Unavailable regions are drawn in the muted colour.
        TextRenderer.DrawText(eventArgs.Graphics, option?.ToString() ?? "", eventArgs.Font ?? regionBox.Font, bounds,
            option is { Available: true } ? TextPrimary : TextMuted,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        eventArgs.DrawFocusRectangle();
    }
}
