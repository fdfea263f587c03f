/*
 * The rules that the request handlers rest on: reading loosely typed payload fields, turning HTML
 * into printable text, and laying out text columns.
 */
using System.Text.Json;
using SolsaRex.Service.Helpers;
using SolsaRex.Service.Printing.Layout;

namespace SolsaRex.Service.Tests;

public sealed class HelperRulesTests
{
    /// <summary>
    /// One shared payload covering each JSON kind: 12.50 checks that a number keeps its raw text,
    /// "False" is a string, and "yes" is a string that is not read as a boolean.
    /// </summary>
    private static readonly JsonElement Payload = JsonDocument.Parse("""
        {"s":"text","n":12.50,"t":true,"f":false,"z":null,"o":{"w":80,"b":"False"},"a":[1],"y":"yes"}
        """).RootElement;

    [Fact]
    public void JsonHelper_ReadsStringsNumbersAndBooleansAsTextAndNothingElse()
    {
        // Numbers come back as their raw JSON text, so 12.50 stays "12.50" and not "12.5", and
        // booleans come back as lowercase words.
        Assert.Equal(new string?[] { "text", "12.50", "true", "false" }, new[] { "s", "n", "t", "f" }.Select(k => JsonHelper.TryGetString(Payload, k)));
        // Null, object, array and absent values all give null rather than text.
        Assert.All(new[] { "z", "o", "a", "missing" }, k => Assert.Null(JsonHelper.TryGetString(Payload, k)));
        // Asking an array or a default element for a property gives null instead of throwing.
        Assert.Null(JsonHelper.TryGetString(Payload.GetProperty("a"), "s"));
        Assert.Null(JsonHelper.TryGetString(default, "s"));

        Assert.Equal("80", JsonHelper.TryGetNestedString(Payload, "o", "w"));
        // The outer value must be an object; a string or a missing key gives null.
        Assert.Null(JsonHelper.TryGetNestedString(Payload, "s", "w"));
        Assert.Null(JsonHelper.TryGetNestedString(Payload, "missing", "w"));
    }

    [Fact]
    public void JsonHelper_ReadsBooleansFromJsonOrParsableStrings()
    {
        Assert.True(JsonHelper.TryGetBool(Payload, "t"));
        Assert.False(JsonHelper.TryGetBool(Payload, "f"));
        // The string "False" is parsed to false, while "yes", a number, null and a missing key
        // give null, and so does a non-object element.
        Assert.False(JsonHelper.TryGetBool(Payload.GetProperty("o"), "b"));
        Assert.All(new[] { "y", "n", "z", "missing" }, k => Assert.Null(JsonHelper.TryGetBool(Payload, k)));
        Assert.Null(JsonHelper.TryGetBool(Payload.GetProperty("s"), "t"));
    }

    [Fact]
    public void TextSanitizer_KeepsLineBreaksAndDropsMarkup()
    {
        // Markup with style and script blocks whose content holds a tag, an upper-case SCRIPT,
        // entities, tabs, a bell character and three breaks in a row.
        var html = "<html><head><style>p { color: red }</style><SCRIPT type=\"x\">alert('<p>')</SCRIPT></head><body>\r\n" +
                   "  <h2>Table&nbsp;5</h2>\n<div><p>Fish &amp; chips\t\t x2</p></div>\n" +
                   "<p>Line one<br/>Line <b>two</b></p><br><br><br>\n<ul><li>a\u0007</li><li> b </li></ul>&lt;end&gt;</body></html>";

        // The result keeps one line per block or break, drops style and script content, turns
        // &nbsp; into a space, squeezes tabs into one space, trims each line, keeps at most one
        // blank line, drops the bell, and decodes &lt;end&gt; only after tags are gone so it
        // survives as text.
        Assert.Equal("Table 5\nFish & chips x2\nLine one\nLine two\n\na\nb\n<end>", TextSanitizer.Clean(html));
        // Plain text gets the same treatment: runs of spaces shrink to one, CRLF becomes LF, three
        // blank lines become one and the edges are trimmed.
        Assert.Equal("plain text\n\nkeeps lines", TextSanitizer.Clean("plain   text\r\n\r\n\r\n  keeps lines  \n"));
        Assert.Equal(string.Empty, TextSanitizer.Clean(null));
        // CleanInline joins the same lines with single spaces and drops the blank ones.
        Assert.Equal("Table 5 Fish & chips x2 Line one Line two a b <end>", TextSanitizer.CleanInline(html));
    }

    [Fact]
    public void ColumnFormatter_PutsLeftAndRightAtTheEdgesAndTheMiddleInItsOwnColumn()
    {
        // Width 20: "Total" (5) plus 10 spaces plus "12.50" (5).
        Assert.Equal("Total          12.50", ColumnFormatter.Format(20, "Total", null, "12.50"));
        // With a middle text, 42 splits into three columns of 14; left and middle are padded on
        // the right, the right column on the left.
        Assert.Equal("Item".PadRight(14) + "Qty".PadRight(14) + "Total".PadLeft(14), ColumnFormatter.Format(42, "Item", "Qty", "Total"));
        Assert.Equal("Coffee".PadRight(14) + "2".PadRight(14) + "500.00".PadLeft(14), ColumnFormatter.Format(42, "Coffee", "2", "500.00"));
        Assert.Equal("Order:", ColumnFormatter.Format(20, "Order:", null, null));
        // An empty left text leaves the right text flush right: 15 spaces plus 5 characters.
        Assert.Equal("               12.50", ColumnFormatter.Format(20, "", null, "12.50"));
    }

    [Fact]
    public void ColumnFormatter_WrapsALongLeftTextWithoutLosingAny()
    {
        // The first line has room for 20 - 5 - 1 = 14 left characters, so "Chicken fried" (13)
        // fits and the rest wraps at word breaks over the full 20.
        Assert.Equal(
            "Chicken fried  12.50\nrice with extra\ncheese",
            ColumnFormatter.Format(20, "Chicken fried rice with extra cheese", null, "12.50"));
        // A numbered item continues under its name.
        Assert.Equal(
            "10) Chicken     2\n    fried rice",
            ColumnFormatter.Format(17, "10) Chicken fried rice", null, "2"));
        // A newline inside the left text starts a new line; the right text stays on the first.
        Assert.Equal("Name       9\nline two", ColumnFormatter.Format(12, "Name\nline two", null, "9"));
        // A word longer than the width is cut at 10 characters, and a right text longer than the
        // width goes unbroken on a line of its own after the left.
        Assert.Equal("ABCDEFGHIJ\nKLMNO\nRIGHT-SIDE-TOO-LONG", ColumnFormatter.Format(10, "ABCDEFGHIJKLMNO", null, "RIGHT-SIDE-TOO-LONG"));
    }

    [Fact]
    public void ColumnFormatter_WrapsKitchenItemsUnderTheirNames()
    {
        // Width 23, indent 4: the right text ends at column 23 on the first line, and the
        // continuation starts after four spaces.
        Assert.Equal(
            new[] { "1)  Chicken kottu   | 2", "    roti with cheese" },
            ColumnFormatter.FormatLeftRightWrapped("1)  Chicken kottu roti with cheese", "  | 2", 23, 4));
        // With an empty right text the single line is indented by four spaces.
        Assert.Equal(new[] { "    Extra spicy" }, ColumnFormatter.FormatLeftRightWrapped("Extra spicy", "", 23, 4));
        Assert.Equal(new[] { "    Qty : 2" }, ColumnFormatter.FormatLeftRightWrapped("Qty : 2", string.Empty, 23, 4));
        // Width 17, indent 2: the long word is cut to 10 characters beside " | 12", then into
        // 15-character pieces after two spaces.
        Assert.Equal(
            new[] { "  Supercalif | 12", "  ragilisticexpia", "  lidocious" },
            ColumnFormatter.FormatLeftRightWrapped("Supercalifragilisticexpialidocious", "| 12", 17, 2));
        // "1) Soup" plus " | 123456" would need 16 of 11 columns, so the right text moves to its
        // own line after the three-space indent.
        Assert.Equal(new[] { "1) Soup", "   | 123456" }, ColumnFormatter.FormatLeftRightWrapped("1) Soup", "| 123456", 11, 3));
    }
}
