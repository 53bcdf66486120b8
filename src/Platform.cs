using System.Runtime.CompilerServices;
using System.Text;

namespace LanvaNo.GUI;

/// <summary>
/// The Windows Forms source generator makes this class on .NET; .NET Framework has no generator,
/// so the same start-up settings are applied here by hand.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// Members that newer frameworks have and net48 lacks, in the form the window code calls them.
/// </summary>
internal static class FrameworkExtensions
{
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(TextBox box)
    {
        /// <summary>
        /// net48's TextBox has no placeholder, so a muted label inside the box shows the hint while
        /// the box is empty; clicking it focuses the box as a native placeholder would.
        /// </summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var label) ? label.Text : string.Empty;
            set => Placeholders.GetValue(box, CreatePlaceholder).Text = value;
        }
    }

    public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparisonType)
    {
        if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
        var builder = new StringBuilder(value.Length);
        var start = 0;
        int index;
        while ((index = value.IndexOf(oldValue, start, comparisonType)) >= 0)
        {
            builder.Append(value, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return builder.Append(value, start, value.Length - start).ToString();
    }

    private static Label CreatePlaceholder(TextBox box)
    {
        var label = new Label
        {
            AutoSize = true,
            Location = new Point(2, 2),
            Cursor = Cursors.IBeam,
            BackColor = box.BackColor,
            Font = box.Font,
            // Halfway between the text and the background reads as a hint on any colour scheme.
            ForeColor = Color.FromArgb(
                (box.ForeColor.R + box.BackColor.R) / 2,
                (box.ForeColor.G + box.BackColor.G) / 2,
                (box.ForeColor.B + box.BackColor.B) / 2),
            Visible = box.TextLength == 0
        };
        label.Click += (_, _) => box.Focus();
        box.TextChanged += (_, _) => label.Visible = box.TextLength == 0;
        box.FontChanged += (_, _) => label.Font = box.Font;
        box.Controls.Add(label);
        return label;
    }
}
