/*
 * Turns HTML or plain text into printable plain text. Line breaks survive: br, p, div, tr, li and
 * heading tags end a line, script and style elements and every other tag are dropped, entities are
 * decoded, runs of spaces and tabs fold to one space, each line is trimmed, and a run of blank lines
 * folds to one. Control characters other than line breaks are removed.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SolsaRex.Service.Helpers;

public static class TextSanitizer
{
    /// <summary>
    /// Stands in for a block tag until the tags are gone, so that several block tags in a row,
    /// with only white space between them, end one line rather than leaving blank lines.
    /// </summary>
    private const char BlockBreak = '\u0001';
    /// <summary>
    /// Stands in for a br tag meanwhile, so that each br still ends a line of its own.
    /// </summary>
    private const char LineBreak = '\u0002';

    private static readonly Regex ScriptOrStyle = new(@"<(script|style)\b[^>]*>.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex LineBreakTag = new(@"<\s*br\b[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex BlockTag = new(@"<\s*/?\s*(p|div|tr|li|h[1-6])\b[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex AnyTag = new(@"<[^>]*>");
    private static readonly Regex BlockBreakRun = new(@"[ \t]*\u0001[\s\u0001]*");
    private static readonly Regex SpaceRun = new(@"[ \t]+");

    public static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var text = value.Replace("\r\n", "\n").Replace('\r', '\n');
        text = ScriptOrStyle.Replace(text, string.Empty);
        text = LineBreakTag.Replace(text, LineBreak.ToString());
        text = BlockTag.Replace(text, BlockBreak.ToString());
        text = AnyTag.Replace(text, string.Empty);
        text = BlockBreakRun.Replace(text, "\n").Replace(LineBreak, '\n');
        // A decoded &nbsp; is printed as a plain space.
        text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
        text = SpaceRun.Replace(text, " ");

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch == '\n' || !char.IsControl(ch))
            {
                sb.Append(ch);
            }
        }

        var lines = new List<string>();
        foreach (var rawLine in sb.ToString().Split('\n'))
        {
            var line = rawLine.Trim();
            // Leading blank lines and a second blank line in a row are dropped.
            if (line.Length == 0 && (lines.Count == 0 || lines[^1].Length == 0))
            {
                continue;
            }

            lines.Add(line);
        }

        if (lines.Count > 0 && lines[^1].Length == 0)
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Clean, with the lines joined by single spaces.
    /// </summary>
    public static string CleanInline(string? value)
    {
        var lines = Clean(value).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", lines);
    }
}
