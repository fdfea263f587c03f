/*
 * Renders a ReceiptModel as plain text. A layout chosen from the role and layout style produces a
 * sequence of typed lines, and each becomes text no wider than the clamped width.
 */
using System;
using System.Text;
using SolsaRex.Service.Printing.Layout;

namespace SolsaRex.Service.Printing.Layout;

internal static class ReceiptPreviewText
{
    public static string Build(ReceiptModel model, string role, int width, string? layoutStyle = null)
    {
        // Width is kept within 20 to 96 characters, so a request for 10 renders at 20 and one for
        // 120 renders at 96.
        var safeWidth = Math.Clamp(width, 20, 96);
        var layout = ReceiptLayoutFactory.Create(role, layoutStyle);
        var lines = layout.Build(model, safeWidth);
        var builder = new StringBuilder();

        foreach (var line in lines)
        {
            // Line types that have no case here are left out of the preview.
            switch (line)
            {
                case TextLine t:
                    builder.AppendLine(RenderTextLine(t, safeWidth));
                    break;
                case ColumnsLine c:
                    builder.AppendLine(ColumnFormatter.Format(safeWidth, c.Left, c.Middle, c.Right));
                    break;
                case HrLine:
                    builder.AppendLine(new string('-', safeWidth));
                    break;
                case FeedLine feed:
                    // A feed adds Count empty lines; a zero or negative Count adds none.
                    for (var i = 0; i < Math.Max(0, feed.Count); i++)
                    {
                        builder.AppendLine();
                    }
                    break;
                // A paper cut has no text form, so it adds nothing.
                case CutLine:
                    break;
            }
        }

        return builder.ToString();
    }

    private static string Center(string text, int width)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length >= width)
        {
            return trimmed[..width];
        }

        // Odd leftover space goes to the right: "SHOP" in width 10 gets 3 spaces before and 3
        // after, and in width 11 it gets 3 before and 4 after.
        var left = (width - trimmed.Length) / 2;
        return trimmed.PadLeft(left + trimmed.Length).PadRight(width);
    }

    private static string Column(string left, string right, int width)
    {
        var l = (left ?? string.Empty).Trim();
        var r = (right ?? string.Empty).Trim();
        if (l.Length + r.Length + 2 <= width)
        {
            return l + new string(' ', width - l.Length - r.Length) + r;
        }

        return l[..Math.Min(l.Length, width)];
    }

    private static string Column(string left, string middle, string right, int width)
    {
        var l = (left ?? string.Empty).Trim();
        var m = (middle ?? string.Empty).Trim();
        var r = (right ?? string.Empty).Trim();
        var third = width / 3;
        if (l.Length <= third && m.Length <= third && r.Length <= third)
        {
            return l.PadRight(third) + m.PadRight(third) + r.PadLeft(third);
        }

        return Column(l, r, width);
    }

    private static string RenderTextLine(TextLine line, int width)
    {
        var value = line.Value ?? string.Empty;
        // Text is cut to width before alignment, so centring or right-aligning never yields a line
        // longer than width.
        if (value.Length > width)
        {
            value = value[..width];
        }

        // Left and any other alignment return the text unpadded.
        return line.Align switch
        {
            Align.Center => Center(value, width),
            Align.Right => value.PadLeft(width),
            _ => value,
        };
    }
}
