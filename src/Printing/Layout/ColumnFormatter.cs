/*
 * Lays out text columns within a line width. The left text stands flush left and wraps onto
 * further lines when it is too long for its room, so no text is lost; the right text stands flush
 * right on the first line; an optional middle text has a column of its own before the right one.
 * Wrapping breaks at the last space that fits and splits a word that is longer than the room.
 */
using System.Text.RegularExpressions;

namespace SolsaRex.Service.Printing.Layout;

internal static class ColumnFormatter
{
    /// <summary>
    /// The number of a numbered item line ("1)  Burger"). Such a line starts at column 0, so its
    /// name stands in the column that the item's other lines are indented to.
    /// </summary>
    private static readonly Regex NumberLabel = new(@"^\d+\) *");

    /// <summary>
    /// Returns the row as one string whose lines are joined by "\n". With a middle text, the line is
    /// split in thirds as in the receipt preview: the middle column starts two thirds from the right
    /// edge and the right text ends at the edge, so rows of one width line up.
    /// </summary>
    public static string Format(int width, string left, string? middle, string? right)
    {
        width = Math.Max(1, width);
        var tail = right ?? string.Empty;
        if (middle is not null)
        {
            var third = width / 3;
            tail = (middle.Length < third ? middle.PadRight(third) : middle + " ") + tail.PadLeft(third);
        }

        left ??= string.Empty;
        // A wrapped numbered item continues under its name, not under its number.
        var label = NumberLabel.Match(left);
        return string.Join("\n", Layout(left, tail, width, 0, label.Success ? Math.Min(label.Length, width - 1) : 0));
    }

    /// <summary>
    /// The lines of left, wrapped at width, with right flush right on the first line when it fits
    /// beside it and on a line of its own after them otherwise. Wrapped lines continue at indent, and so does a
    /// left text that is not a numbered item line.
    /// </summary>
    public static List<string> FormatLeftRightWrapped(string left, string right, int width, int indent)
    {
        width = Math.Max(1, width);
        indent = Math.Clamp(indent, 0, width - 1);
        left ??= string.Empty;
        var firstColumn = NumberLabel.IsMatch(left) ? 0 : indent;
        return Layout(left, right ?? string.Empty, width, firstColumn, indent);
    }

    private static List<string> Layout(string left, string tail, int width, int firstColumn, int restColumn)
    {
        var lines = new List<string>();
        var paragraphs = left.Replace("\r\n", "\n").Split('\n');
        // The right text stands beside the first line when that leaves room for the whole first
        // line of the left text, or for at least half a line of it; else it gets a line of its own.
        var firstRoom = width - firstColumn - (tail.Length > 0 ? tail.Length + 1 : 0);
        var tailBeside = tail.Length > 0 && firstRoom > 0 && (firstRoom >= paragraphs[0].TrimEnd().Length || firstRoom * 2 >= width - firstColumn);
        if (!tailBeside)
        {
            firstRoom = width - firstColumn;
        }

        foreach (var paragraph in paragraphs)
        {
            var text = paragraph.TrimEnd();
            var column = lines.Count == 0 ? firstColumn : restColumn;
            var room = lines.Count == 0 ? firstRoom : width - restColumn;
            do
            {
                var take = Math.Min(room, text.Length);
                if (take < text.Length)
                {
                    var lastSpace = text.LastIndexOf(' ', take);
                    if (lastSpace > 0)
                    {
                        take = lastSpace;
                    }
                }

                var line = new string(' ', column) + text[..take].TrimEnd();
                if (lines.Count == 0 && tailBeside)
                {
                    line = line.PadRight(width - tail.Length) + tail;
                }

                lines.Add(line);
                text = text[take..].TrimStart(' ');
                column = restColumn;
                room = width - restColumn;
            }
            while (text.Length > 0);
        }

        if (tail.Length > 0 && !tailBeside)
        {
            lines.Add(tail.PadLeft(width));
        }

        return lines;
    }
}
