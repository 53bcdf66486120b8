/*
 * A control that keeps fixed-length rolling windows of download and upload rates, fed through
 * AddSample, which repaints the control after each sample. OnPaint draws a border, header text,
 * current rates and a dotted grid. It then plots both windows as glowing polylines scaled to one
 * shared maximum.
 */
using System.Drawing.Drawing2D;

namespace LanvaNo.GUI;

/// <summary>Small dependency-free sparkline for the short-lived device traffic sample.</summary>
internal sealed class RealtimeTrafficChart : Control
{
    /// <summary>
    /// Both queues are pre-filled with this many zeros, so the chart starts as a full-width flat
    /// line and each new sample shifts the window left by one point.
    /// </summary>
    private const int MaximumSamples = 36;
    private readonly Queue<double> downloadSamples = new();
    private readonly Queue<double> uploadSamples = new();
    private double currentDownloadMbps;
    private double currentUploadMbps;
    private bool connected;

    public RealtimeTrafficChart()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(10, 29, 47);
        ForeColor = Color.FromArgb(239, 246, 255);
        Font = new Font("Microsoft YaHei UI", 8.5F);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        for (var index = 0; index < MaximumSamples; index++)
        {
            downloadSamples.Enqueue(0);
            uploadSamples.Enqueue(0);
        }
    }

    public void AddSample(double downloadMbps, double uploadMbps, bool isConnected)
    {
        // Negative rates are clamped to 0, so they never plot below the chart area or show as
        // negative text.
        currentDownloadMbps = Math.Max(0, downloadMbps);
        currentUploadMbps = Math.Max(0, uploadMbps);
        connected = isConnected;
        downloadSamples.Enqueue(currentDownloadMbps);
        uploadSamples.Enqueue(currentUploadMbps);
        // One enqueue is followed by at most one dequeue here, which keeps each queue at exactly
        // MaximumSamples entries.
        while (downloadSamples.Count > MaximumSamples)
        {
            downloadSamples.Dequeue();
        }

        while (uploadSamples.Count > MaximumSamples)
        {
            uploadSamples.Dequeue();
        }

        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = ClientRectangle;
        // Below 80 pixels in either dimension, only the background is painted.
        if (bounds.Width < 80 || bounds.Height < 80)
        {
            return;
        }

        using var border = new Pen(Color.FromArgb(45, 76, 108));
        graphics.DrawRectangle(border, 0, 0, bounds.Width - 1, bounds.Height - 1);
        using var titleFont = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
        using var rateFont = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
        using var mutedBrush = new SolidBrush(Color.FromArgb(133, 157, 187));
        using var textBrush = new SolidBrush(Color.FromArgb(239, 246, 255));
        using var downloadBrush = new SolidBrush(Color.FromArgb(90, 210, 255));
        using var uploadBrush = new SolidBrush(Color.FromArgb(91, 224, 175));

        graphics.DrawString("实时网络流量", titleFont, textBrush, 14, 11);
        graphics.DrawString(connected ? "每 3 秒更新" : "连接后开始监测", Font, mutedBrush, 14, 35);
        graphics.DrawString($"↓ {FormatRate(currentDownloadMbps)}", rateFont, downloadBrush, 14, 56);
        graphics.DrawString($"↑ {FormatRate(currentUploadMbps)}", rateFont, uploadBrush, Math.Max(112, bounds.Width / 2), 56);

        // The plot area starts at y=83, below the text, and is at least 30 pixels high. For
        // example, a control 200 pixels high gets a plot height of 102.
        var chart = new Rectangle(14, 83, bounds.Width - 28, Math.Max(30, bounds.Height - 98));
        using var gridPen = new Pen(Color.FromArgb(28, 57, 82)) { DashStyle = DashStyle.Dot };
        for (var index = 0; index <= 3; index++)
        {
            // Integer division places the four lines at 0, 1/3, 2/3 and the full height of the
            // plot area.
            var y = chart.Top + chart.Height * index / 3;
            graphics.DrawLine(gridPen, chart.Left, y, chart.Right, y);
        }

        // Both series share one scale with 15% headroom and a floor of 1. A peak of 20 gives 23,
        // and all zeros give 1, so DrawSeries never divides by zero.
        var maximum = Math.Max(1.0, Math.Max(downloadSamples.DefaultIfEmpty(0).Max(), uploadSamples.DefaultIfEmpty(0).Max()) * 1.15);
        DrawSeries(graphics, chart, downloadSamples, maximum, downloadBrush.Color);
        DrawSeries(graphics, chart, uploadSamples, maximum, uploadBrush.Color);
    }

    private static void DrawSeries(Graphics graphics, Rectangle area, IEnumerable<double> values, double maximum, Color color)
    {
        var samples = values.ToArray();
        if (samples.Length < 2)
        {
            return;
        }

        var points = new PointF[samples.Length];
        for (var index = 0; index < samples.Length; index++)
        {
            // With 36 samples, point i sits at Left + Width·i/35, so the first and last points
            // touch the area's edges.
            var x = area.Left + area.Width * index / (float)(samples.Length - 1);
            // Min caps the ratio at 1, so a value above the maximum is drawn at the top edge
            // rather than outside the plot area.
            var ratio = Math.Min(maximum, samples[index]) / maximum;
            var y = area.Bottom - (float)(ratio * area.Height);
            points[index] = new PointF(x, y);
        }

        // The wide translucent pen is drawn first, and the 2-pixel line is drawn over it to give a
        // glow.
        using var glow = new Pen(Color.FromArgb(45, color), 6);
        using var line = new Pen(color, 2);
        graphics.DrawLines(glow, points);
        graphics.DrawLines(line, points);
    }

    private static string FormatRate(double mbps)
    {
        // Precision drops as the rate grows: 150.4 gives "150 Mbps", 12.34 gives "12.3 Mbps", 2.5
        // gives "2.50 Mbps", and 0.25 gives "250 Kbps".
        if (mbps >= 100)
        {
            return $"{mbps:0} Mbps";
        }

        if (mbps >= 10)
        {
            return $"{mbps:0.0} Mbps";
        }

        return mbps >= 1 ? $"{mbps:0.00} Mbps" : $"{mbps * 1000:0} Kbps";
    }
}
