/*
 * Models selectable network regions for the main form and provides its shared styling, icon
 * drawing, lifecycle and JSON helpers. A region response is turned into RegionOption objects, and
 * those objects decide availability at construction. Stricter routing rules apply when the
 * normalized country code is CN. Callers then write probe results (latency, jitter, loss, selected
 * route) into each option, which derives a ranking score, a quality tier, a cooldown state and a
 * one-line display string from them. Icons are drawn as vector shapes into bitmaps that are
 * tracked in generatedIcons and released in Dispose, alongside timers, the tray icon and the HTTP
 * clients. The refresh and telemetry timers start only after the first state refresh and the
 * update check have completed on Shown.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace LanvaNo.GUI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Holds the region list from a region response. The constructor parameter has the same name as
    /// the get-only property, which is how System.Text.Json binds such a property through a
    /// constructor.
    /// </summary>
    private sealed record RegionResponse
    {
        public RegionResponse(List<RegionDto> Regions)
        {
            this.Regions = Regions;
        }

        public List<RegionDto> Regions { get; }
    }

    /// <summary>
    /// Wraps one region with immutable server-reported data plus mutable probe and failure state.
    /// Availability and candidate filtering are fixed at construction, while latency, loss, jitter,
    /// selected route and cooldown fields are updated by callers over the option's lifetime.
    /// </summary>
    private sealed class RegionOption
    {
        public RegionOption(
            string id,
            string name,
            string countryCode,
            string routeType,
            string entryName,
            string probeHost,
            int probePort,
            bool available,
            int healthyGateways,
            int availableSlots,
            double? exitLatencyMS,
            double? exitPacketLossPercent,
            IReadOnlyList<EntryCandidateDto>? entryCandidates = null)
        {
            Id = id;
            Name = name;
            // The country code is normalized from the id, the raw code and the name together. The
            // same normalization drives candidate filtering and the compliance check below, so all
            // three agree on whether a region is CN.
            CountryCode = NormalizeCountryCode(id, countryCode, name);
            RouteType = routeType ?? string.Empty;
            EntryName = entryName ?? string.Empty;
            ProbeHost = probeHost ?? string.Empty;
            ProbePort = probePort;
            // For CN regions only entry candidates with country code HK are kept. For example,
            // candidates [HK, JP] become [HK]. For other regions the list passes through
            // unchanged, and a null list becomes empty.
            EntryCandidates = string.Equals(NormalizeCountryCode(id, countryCode, name), "CN", StringComparison.OrdinalIgnoreCase)
                ? (entryCandidates ?? []).Where(candidate => string.Equals(candidate.CountryCode, "HK", StringComparison.OrdinalIgnoreCase)).ToArray()
                : entryCandidates ?? [];
            // A region is available only if the server says so and the route passes
            // IsRouteCompliant. A non-compliant CN route therefore shows as unavailable even when
            // the server reports it healthy.
            Available = available && IsRouteCompliant(id, countryCode, name, routeType, entryName, entryCandidates);
            HealthyGateways = healthyGateways;
            AvailableSlots = availableSlots;
            ExitLatencyMS = exitLatencyMS;
            ExitPacketLossPercent = exitPacketLossPercent;
            // Seeding measured loss from the server's exit loss, or 0 when absent, gives
            // SmartRouteScore and QualityText a value before any local measurement replaces it.
            MeasuredPacketLossPercent = exitPacketLossPercent ?? 0;
            // MinValue is the "no cooldown" sentinel: CoolingDown is false and CooldownText
            // reports the region as retryable.
            AvoidUntil = DateTimeOffset.MinValue;
        }

        public string Id { get; }
        public string Name { get; }
        public string CountryCode { get; }
        public string RouteType { get; }
        public string EntryName { get; }
        public string ProbeHost { get; }
        public int ProbePort { get; }
        public IReadOnlyList<EntryCandidateDto> EntryCandidates { get; }
        public bool Available { get; }
        public int HealthyGateways { get; }
        public int AvailableSlots { get; }
        /// <summary>
        /// Selected route fields are set by callers after a route is chosen. SelectedRouteType
        /// feeds IsUGNPrivateLine and so affects the bridge penalty in SmartRouteScore.
        /// </summary>
        public string? SelectedRouteId { get; set; }
        public string? SelectedEntryName { get; set; }
        public string? SelectedRouteType { get; set; }
        public string? SelectedRouteDescription { get; set; }
        /// <summary>
        /// When set, the estimated full-path latency takes precedence over LatencyMs in
        /// DisplayLatencyMs and SmartRouteScore.
        /// </summary>
        public int? EstimatedFullPathLatencyMs { get; set; }
        public int? ObservedEndToEndLatencyMs { get; set; }
        public string LatencyKindText => "入口";
        public string NodeRotationCountry => RotationCountryOf(CountryCode).ToString();
        public double MeasuredPacketLossPercent { get; set; }
        public double? ExitLatencyMS { get; }
        public double? ExitPacketLossPercent { get; }
        public int? LatencyMs { get; set; }
        public bool LatencyMeasured { get; set; }
        public int SuccessfulSamples { get; set; }
        public int? JitterMs { get; set; }
        public int ConsecutiveFailures { get; set; }
        public DateTimeOffset AvoidUntil { get; set; }
        /// <summary>
        /// The check is re-evaluated against the current UTC time on every read, so a cooldown ends
        /// by itself without any call to ClearFailure.
        /// </summary>
        public bool CoolingDown => AvoidUntil > DateTimeOffset.UtcNow;
        /// <summary>
        /// Any one of three signals marks a UGN private line: the selected route type, an id
        /// containing "-via-ugn", or an entry name containing "UGN".
        /// </summary>
        public bool IsUGNPrivateLine => string.Equals(SelectedRouteType, "ugn_private", StringComparison.OrdinalIgnoreCase) || Id.Contains("-via-ugn", StringComparison.OrdinalIgnoreCase) || EntryName.Contains("UGN", StringComparison.OrdinalIgnoreCase);
        public bool IsMainlandRelay => CountryCode.Equals("CN", StringComparison.OrdinalIgnoreCase) && RouteType.Equals("relay", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Regions that don't normalize to CN always pass. A CN region needs a route type of
        /// "relay" or one containing "ugn", and then either an available HK entry candidate or an
        /// entry name mentioning 香港, Hong Kong or UGN. For example, CN with route type "direct"
        /// fails, and CN "relay" with entry name "Tokyo" and no HK candidate fails.
        /// </summary>
        private static bool IsRouteCompliant(
            string id,
            string countryCode,
            string name,
            string routeType,
            string entryName,
            IReadOnlyList<EntryCandidateDto>? entryCandidates)
        {
            if (!NormalizeCountryCode(id, countryCode, name).Equals("CN", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Null route type and entry name become empty so the Equals and Contains calls below
            // can't throw.
            routeType ??= string.Empty;
            entryName ??= string.Empty;
            if (!routeType.Equals("relay", StringComparison.OrdinalIgnoreCase)
                && !routeType.Contains("ugn", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Only a candidate that is both available and HK counts; an unavailable HK candidate
            // falls through to the entry-name test.
            if ((entryCandidates ?? []).Any(candidate => candidate.Available
                && string.Equals(candidate.CountryCode, "HK", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return entryName.Contains("香港", StringComparison.OrdinalIgnoreCase)
                || entryName.Contains("Hong Kong", StringComparison.OrdinalIgnoreCase)
                || entryName.Contains("UGN", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The score grows with latency, loss and jitter. Example: no estimate, LatencyMs 60, loss
        /// 2%, jitter 8, and a mainland relay that isn't a UGN line give 60 + 10 + 2 + 150 = 222.
        /// An unmeasured region falls back to 100,000, which puts it far above any measured one.
        /// </summary>
        public double SmartRouteScore
        {
            get
            {
                double primaryLatency = EstimatedFullPathLatencyMs ?? LatencyMs ?? 100_000;
                double jitter = JitterMs ?? 0;
                double bridgePenalty = IsMainlandRelay && !IsUGNPrivateLine ? 150 : 0;
                return primaryLatency + MeasuredPacketLossPercent * 5 + jitter * 0.25 + bridgePenalty;
            }
        }

        /// <summary>
        /// Remaining time is rounded up, in minutes once it reaches a full minute and in seconds
        /// below that. Example: 90 s left shows 暂避 2 分钟, and 20.3 s shows 暂避 21 秒. Math.Max keeps
        /// the number from ever showing 0.
        /// </summary>
        public string CooldownText
        {
            get
            {
                TimeSpan remaining = AvoidUntil - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero) return "可重新尝试";
                return remaining.TotalMinutes >= 1
                    ? $"暂避 {Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} 分钟"
                    : $"暂避 {Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds))} 秒";
            }
        }

        /// <summary>
        /// The displayed latency prefers the full-path estimate over the raw probe latency.
        /// </summary>
        public int? DisplayLatencyMs => EstimatedFullPathLatencyMs ?? LatencyMs;

        /// <summary>
        /// Tiers are tested from best to worst, and both latency and loss must fit a tier. Example:
        /// 90 ms with 5% loss fails the first tier (90 &gt; 80) and returns 良好. Past every tier the
        /// result is 较慢 only if at least one sample succeeded, otherwise 测速不可用.
        /// </summary>
        public string QualityText
        {
            get
            {
                if (DisplayLatencyMs is null) return "测速不可用";
                if (DisplayLatencyMs <= 80 && MeasuredPacketLossPercent <= 10) return "优质";
                if (DisplayLatencyMs <= 120 && MeasuredPacketLossPercent <= 20) return "良好";
                if (DisplayLatencyMs <= 200 && MeasuredPacketLossPercent <= 40) return "一般";
                return SuccessfulSamples >= 1 ? "较慢" : "测速不可用";
            }
        }

        /// <summary>
        /// Escalating backoff: failures 1, 2 and 3 avoid the region for 2, 5 and 10 minutes. The
        /// counter is capped at 4, so the fourth and every later failure give 15 minutes.
        /// </summary>
        public void MarkFailure(DateTimeOffset now)
        {
            ConsecutiveFailures = Math.Min(ConsecutiveFailures + 1, 4);
            AvoidUntil = now + ConsecutiveFailures switch
            {
                1 => TimeSpan.FromMinutes(2),
                2 => TimeSpan.FromMinutes(5),
                3 => TimeSpan.FromMinutes(10),
                _ => TimeSpan.FromMinutes(15)
            };
        }

        /// <summary>
        /// Resetting both fields ends any cooldown at once and restarts the backoff at 2 minutes
        /// for the next failure.
        /// </summary>
        public void ClearFailure()
        {
            ConsecutiveFailures = 0;
            AvoidUntil = DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Before measurement the latency part reads 测速中. If measured but LatencyMs is null, it
        /// reads 测速超时. Otherwise it shows DisplayLatencyMs with its quality tier. An active
        /// cooldown replaces the availability text even when Available is true.
        /// </summary>
        public override string ToString()
        {
            string latencyText = !LatencyMeasured ? "测速中"
                : LatencyMs is not { } latency ? "测速超时"
                : $"全链路约 {DisplayLatencyMs ?? latency} ms · {QualityText}";
            string availabilityText = CoolingDown ? CooldownText : Available ? $"可用 · {AvailableSlots} 个空闲位置" : "维护中";
            return $"[{CountryCode}] {Name} · {latencyText} · {availabilityText}";
        }
    }

    /// <summary>
    /// The policy is read once during MainForm's static initialization. An exception thrown there
    /// surfaces as a TypeInitializationException on first use of the type.
    /// </summary>
    private static readonly SignerPolicyDocument TrustedUpdateSignerPolicy = ReadTrustedUpdateSignerPolicy();
    /// <summary>
    /// This palette is shared by the label, text box and button factories below and by the callers
    /// that pass these colors.
    /// </summary>
    private static readonly Color Background = Color.FromArgb(8, 15, 31);
    private static readonly Color Card = Color.FromArgb(17, 28, 50);
    private static readonly Color HeroSurface = Color.FromArgb(5, 24, 39);
    private static readonly Color Primary = Color.FromArgb(55, 211, 153);
    private static readonly Color PrimaryDark = Color.FromArgb(20, 135, 101);
    private static readonly Color TextPrimary = Color.FromArgb(239, 246, 255);
    private static readonly Color TextMuted = Color.FromArgb(150, 166, 193);
    private static readonly Color Warning = Color.FromArgb(251, 191, 36);

    /// <summary>
    /// Each call creates a new Label with its own Font. Dock Fill makes the title take the whole
    /// space of its layout slot.
    /// </summary>
    private static Label SectionTitle(string text) => new()
    {
        Text = text,
        ForeColor = TextPrimary,
        Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold),
        Dock = DockStyle.Fill
    };

    private static Label FieldLabel(string text) => new()
    {
        Text = text,
        ForeColor = TextMuted,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.BottomLeft
    };

    /// <summary>
    /// Left padding of 14 keeps badge text off the coloured edge. The 3-pixel vertical margin
    /// separates stacked badges.
    /// </summary>
    private static Label AccountBadge(string text, Color background, Color foreground) => new()
    {
        Text = text,
        ForeColor = foreground,
        BackColor = background,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(14, 0, 8, 0),
        Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold),
        Margin = new Padding(0, 3, 0, 3)
    };

    /// <summary>
    /// The password flag maps directly to UseSystemPasswordChar, so the same helper styles both
    /// plain and masked inputs.
    /// </summary>
    private static void ConfigureTextBox(TextBox box, bool password, string placeholder)
    {
        box.Dock = DockStyle.Fill;
        box.BackColor = Color.FromArgb(26, 40, 67);
        box.ForeColor = TextPrimary;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Font = new Font("Microsoft YaHei UI", 11f);
        box.UseSystemPasswordChar = password;
        box.PlaceholderText = placeholder;
        box.Margin = new Padding(0, 4, 0, 5);
    }

    /// <summary>
    /// Reads button.Text to pick the layout, so it must run after the text is set (for example
    /// after ConfigureButton). An icon-only button centers the image over the whole face, and a
    /// text button puts the image before the text with small side padding. The bitmap is added to
    /// generatedIcons so Dispose releases it.
    /// </summary>
    private void SetButtonIcon(Button button, NativeIcon icon, int size, Color color)
    {
        Image nativeIcon = CreateNativeIcon(icon, size, color);
        generatedIcons.Add(nativeIcon);
        button.Image = nativeIcon;
        button.ImageAlign = ContentAlignment.MiddleCenter;
        button.TextImageRelation = string.IsNullOrWhiteSpace(button.Text)
            ? TextImageRelation.Overlay
            : TextImageRelation.ImageBeforeText;
        if (!string.IsNullOrWhiteSpace(button.Text))
        {
            button.Padding = new Padding(5, 0, 5, 0);
        }
    }

    /// <summary>
    /// Shapes are laid out on a 24-unit grid and scaled to the requested size. Example: size 16
    /// gives scale 0.667 and a pen width of max(1.5, 1.2) = 1.5, while size 32 gives scale 1.333
    /// and a pen of 2.4. An enum value with no case yields an empty bitmap. The caller owns the
    /// returned bitmap.
    /// </summary>
    private static Bitmap CreateNativeIcon(NativeIcon icon, int size, Color color)
    {
        var bitmap = new Bitmap(size, size);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

        float scale = size / 24f;
        // S converts grid units to pixels, so every coordinate below is written in 24-unit space.
        float S(float value) => value * scale;

        using var pen = new Pen(color, Math.Max(1.5f, S(1.8f)))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using var fill = new SolidBrush(color);

        switch (icon)
        {
            case NativeIcon.Share:
                graphics.DrawLine(pen, S(7), S(17), S(17), S(7));
                graphics.DrawLine(pen, S(11), S(7), S(17), S(7));
                graphics.DrawLine(pen, S(17), S(7), S(17), S(13));
                graphics.DrawArc(pen, S(4), S(10), S(12), S(10), 80, 190);
                break;
            case NativeIcon.Help:
                graphics.DrawEllipse(pen, S(3), S(3), S(18), S(18));
                graphics.DrawArc(pen, S(8), S(6), S(8), S(7), 190, 220);
                graphics.DrawLine(pen, S(12), S(13), S(12), S(15));
                graphics.FillEllipse(fill, S(11), S(17), S(2), S(2));
                break;
            case NativeIcon.Support:
                graphics.DrawArc(pen, S(4), S(4), S(16), S(15), 190, 160);
                graphics.DrawLine(pen, S(4), S(12), S(4), S(16));
                graphics.DrawLine(pen, S(20), S(12), S(20), S(16));
                graphics.DrawArc(pen, S(12), S(15), S(8), S(5), 0, 100);
                graphics.FillEllipse(fill, S(10), S(18), S(3), S(3));
                break;
            case NativeIcon.Settings:
                graphics.DrawEllipse(pen, S(8), S(8), S(8), S(8));
                graphics.DrawEllipse(pen, S(3), S(3), S(18), S(18));
                graphics.DrawLine(pen, S(12), S(1), S(12), S(5));
                graphics.DrawLine(pen, S(12), S(19), S(12), S(23));
                graphics.DrawLine(pen, S(1), S(12), S(5), S(12));
                graphics.DrawLine(pen, S(19), S(12), S(23), S(12));
                break;
            // RoundedRectangle takes an integer rectangle, so the scaled coordinates are truncated
            // here, and the corner radius is held at no less than 2 pixels.
            case NativeIcon.Wallet:
                using (GraphicsPath body = RoundedRectangle(new Rectangle((int)S(3), (int)S(6), (int)S(18), (int)S(14)), Math.Max(2, (int)S(2))))
                {
                    graphics.DrawPath(pen, body);
                }
                graphics.DrawRectangle(pen, S(13), S(10), S(8), S(6));
                graphics.FillEllipse(fill, S(16), S(12), S(2), S(2));
                graphics.DrawLine(pen, S(5), S(6), S(17), S(3));
                break;
            // Send and Telegram share one paper-plane drawing, so changing it changes both icons.
            case NativeIcon.Send:
            case NativeIcon.Telegram:
                // The starting point is repeated at the end so the outline closes at the same
                // vertex.
                graphics.DrawPolygon(pen, [new PointF(S(3), S(11)), new PointF(S(21), S(3)), new PointF(S(15), S(21)), new PointF(S(11), S(14)), new PointF(S(3), S(11))]);
                graphics.DrawLine(pen, S(11), S(14), S(21), S(3));
                break;
            case NativeIcon.Diagnostic:
                graphics.DrawRectangle(pen, S(5), S(3), S(14), S(18));
                graphics.DrawLine(pen, S(8), S(8), S(16), S(8));
                graphics.DrawLine(pen, S(8), S(12), S(16), S(12));
                graphics.DrawLine(pen, S(8), S(16), S(13), S(16));
                break;
            case NativeIcon.Shield:
                using (var shield = new GraphicsPath())
                {
                    shield.AddLines([
                        new PointF(S(12), S(2)), new PointF(S(20), S(5)), new PointF(S(19), S(14)),
                        new PointF(S(12), S(22)), new PointF(S(5), S(14)), new PointF(S(4), S(5)),
                        new PointF(S(12), S(2))
                    ]);
                    graphics.DrawPath(pen, shield);
                }
                graphics.DrawLine(pen, S(8), S(12), S(11), S(15));
                graphics.DrawLine(pen, S(11), S(15), S(17), S(9));
                break;
            case NativeIcon.History:
                graphics.DrawArc(pen, S(3), S(3), S(18), S(18), -45, 300);
                graphics.DrawLine(pen, S(3), S(5), S(3), S(11));
                graphics.DrawLine(pen, S(3), S(5), S(9), S(5));
                graphics.DrawLine(pen, S(12), S(7), S(12), S(12));
                graphics.DrawLine(pen, S(12), S(12), S(16), S(14));
                break;
            // Update and Refresh share the same circular-arrow drawing.
            case NativeIcon.Update:
            case NativeIcon.Refresh:
                graphics.DrawArc(pen, S(4), S(4), S(16), S(16), -50, 275);
                graphics.DrawLine(pen, S(19), S(4), S(20), S(10));
                graphics.DrawLine(pen, S(20), S(10), S(14), S(9));
                break;
            case NativeIcon.Login:
                graphics.DrawRectangle(pen, S(4), S(3), S(10), S(18));
                graphics.DrawLine(pen, S(9), S(12), S(21), S(12));
                graphics.DrawLine(pen, S(17), S(8), S(21), S(12));
                graphics.DrawLine(pen, S(21), S(12), S(17), S(16));
                break;
            case NativeIcon.Logout:
                graphics.DrawRectangle(pen, S(10), S(3), S(10), S(18));
                graphics.DrawLine(pen, S(3), S(12), S(15), S(12));
                graphics.DrawLine(pen, S(3), S(12), S(7), S(8));
                graphics.DrawLine(pen, S(3), S(12), S(7), S(16));
                break;
            case NativeIcon.Close:
                graphics.DrawLine(pen, S(5), S(5), S(19), S(19));
                graphics.DrawLine(pen, S(19), S(5), S(5), S(19));
                break;
            case NativeIcon.Copy:
                graphics.DrawRectangle(pen, S(7), S(7), S(13), S(14));
                graphics.DrawRectangle(pen, S(3), S(3), S(13), S(14));
                break;
            case NativeIcon.Save:
                graphics.DrawRectangle(pen, S(4), S(3), S(16), S(18));
                graphics.DrawRectangle(pen, S(8), S(3), S(8), S(6));
                graphics.DrawRectangle(pen, S(8), S(14), S(8), S(7));
                break;
            case NativeIcon.Calendar:
                graphics.DrawRectangle(pen, S(4), S(5), S(16), S(16));
                graphics.DrawLine(pen, S(4), S(10), S(20), S(10));
                graphics.DrawLine(pen, S(8), S(2), S(8), S(7));
                graphics.DrawLine(pen, S(16), S(2), S(16), S(7));
                break;
            case NativeIcon.Speed:
                graphics.DrawArc(pen, S(3), S(5), S(18), S(18), 180, 180);
                graphics.DrawLine(pen, S(12), S(14), S(18), S(9));
                graphics.FillEllipse(fill, S(10), S(12), S(4), S(4));
                break;
            case NativeIcon.Upgrade:
                graphics.DrawLine(pen, S(12), S(21), S(12), S(5));
                graphics.DrawLine(pen, S(12), S(5), S(6), S(11));
                graphics.DrawLine(pen, S(12), S(5), S(18), S(11));
                graphics.DrawLine(pen, S(5), S(21), S(19), S(21));
                break;
            case NativeIcon.Route:
                graphics.DrawEllipse(pen, S(3), S(4), S(5), S(5));
                graphics.DrawEllipse(pen, S(16), S(15), S(5), S(5));
                graphics.DrawArc(pen, S(6), S(5), S(12), S(13), 20, 140);
                graphics.DrawLine(pen, S(13), S(5), S(18), S(5));
                graphics.DrawLine(pen, S(18), S(5), S(18), S(10));
                break;
            case NativeIcon.Mode:
                graphics.DrawRectangle(pen, S(3), S(4), S(7), S(7));
                graphics.DrawRectangle(pen, S(14), S(4), S(7), S(7));
                graphics.DrawRectangle(pen, S(3), S(15), S(7), S(6));
                graphics.DrawRectangle(pen, S(14), S(15), S(7), S(6));
                break;
        }

        return bitmap;
    }

    /// <summary>
    /// Flat style with zero border size removes the system button chrome, so only BackColor shows.
    /// </summary>
    private static void ConfigureButton(Button button, string text, Color background, Color foreground)
    {
        button.Text = text;
        button.Dock = DockStyle.Fill;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = background;
        button.ForeColor = foreground;
        button.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.Margin = new Padding(0, 6, 0, 6);
    }

    /// <summary>
    /// The NetworkChange events are static, so unsubscribing keeps them from holding the form and
    /// calling handlers on it after disposal. The tray icon is hidden before disposal so it leaves
    /// the notification area. Generated icons are disposed and the list cleared so none is released
    /// twice.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            refreshTimer.Dispose();
            telemetryTimer.Dispose();
            trayIcon.Visible = false;
            trayIcon.Dispose();
            brandMarkImage.Dispose();
            httpClient.Dispose();
            downloadHttpClient.Dispose();
            foreach (Image generatedIcon in generatedIcons) generatedIcon.Dispose();
            generatedIcons.Clear();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Image.FromStream needs its stream to stay open for the image's lifetime. Copying into a new
    /// Bitmap lets both the stream and the original be disposed here. A missing resource throws
    /// InvalidOperationException.
    /// </summary>
    private static Image LoadBrandMark()
    {
        using Stream embeddedAsset = typeof(MainForm).Assembly.GetManifestResourceStream(
            "LanvaNo.GUI.Assets.cyvofen-mark-128.png")
            ?? throw new InvalidOperationException("Cyvofen 品牌图标资源缺失。");
        using Image original = Image.FromStream(embeddedAsset);
        return new Bitmap(original);
    }

    /// <summary>
    /// Each refresh-timer tick starts a network data refresh. The handler returns to the message
    /// loop at the first await.
    /// </summary>
    private async void TimerRefresh_Tick(object? sender, EventArgs e)
    {
        await RefreshNetworkDataAsync(false, false);
    }

    /// <summary>
    /// Each telemetry tick runs a connection monitoring pass.
    /// </summary>
    private async void TelemetryTimer_Tick(object? sender, EventArgs e)
    {
        await MonitorConnectionAsync();
    }

    /// <summary>
    /// Order matters here: the initial state refresh and the update check finish before either
    /// timer starts, so periodic refresh and monitoring never run before the first state exists.
    /// </summary>
    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        await RefreshStateAsync();
        await CheckForUpdatesAsync(false);
        refreshTimer.Start();
        telemetryTimer.Start();
    }

    /// <summary>
    /// Minimizing hides the window to the tray instead of leaving it on the taskbar.
    /// </summary>
    private void MainForm_Resize(object? sender, EventArgs e)
    {
        if (WindowState == FormWindowState.Minimized)
        {
            HideToTray();
        }
    }

    /// <summary>
    /// A missing property or a non-string value gives an empty string, and string values are
    /// trimmed. Example: {"name":"  HK "} gives "HK", and {"name":5} gives "".
    /// </summary>
    internal static string ElementStringValue(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Only a JSON literal true returns true. A missing property, null, or the string "true" all
    /// return false.
    /// </summary>
    internal static bool ElementBooleanValue(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            && value.GetBoolean();
    }

    /// <summary>
    /// The panel clips itself to rounded corners through Region on every resize. It paints its
    /// border one pixel inside the edge because the clip would cut off a stroke drawn on the outer
    /// edge.
    /// </summary>
    private sealed class RoundedPanel : Panel
    {
        public int CornerRadius { get; init; } = 14;
        public Color BorderColor { get; init; } = Color.Transparent;

        protected override void OnResize(EventArgs eventArgs)
        {
            base.OnResize(eventArgs);
            UpdateRegion();
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            // Sizes under 2 pixels are skipped because the rectangle would be empty or negative
            // after subtracting 1.
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using GraphicsPath path = RoundedRectangle(new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1), CornerRadius);
            using Pen borderPen = new(BorderColor);
            eventArgs.Graphics.DrawPath(borderPen, path);
        }

        private void UpdateRegion()
        {
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            using GraphicsPath path = RoundedRectangle(new Rectangle(0, 0, ClientSize.Width, ClientSize.Height), CornerRadius);
            // The previous region is disposed before being replaced, so repeated resizes don't
            // accumulate undisposed regions.
            Region?.Dispose();
            Region = new Region(path);
        }
    }

    /// <summary>
    /// Applies the same rounded clipping as RoundedPanel on resize, without drawing a border.
    /// </summary>
    private sealed class RoundedLabel : Label
    {
        public int CornerRadius { get; init; } = 14;

        protected override void OnResize(EventArgs eventArgs)
        {
            base.OnResize(eventArgs);
            if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
            using GraphicsPath path = RoundedRectangle(new Rectangle(0, 0, ClientSize.Width, ClientSize.Height), CornerRadius);
            Region?.Dispose();
            Region = new Region(path);
        }
    }
}
