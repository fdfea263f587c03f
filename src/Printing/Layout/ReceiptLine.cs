/*
 * Each printed line is a small command object that a layout yields and LayoutEngine replays, in
 * order, onto one EscPosBuilder. Each subclass forwards its stored values to a single builder
 * call. The lineWidth argument is accepted but none of these classes reads it.
 */
namespace SolsaRex.Service.Printing.Layout;

internal abstract class LayoutLine
{
    public abstract void Apply(EscPosBuilder builder, int lineWidth);
}

internal sealed class TextLine : LayoutLine
{
    public string Value { get; }
    public Align Align { get; }
    public bool Bold { get; }
    public bool DoubleWidth { get; }

    public TextLine(string value, Align align = Align.Left, bool bold = false, bool doubleWidth = false)
    {
        // Null text is stored as empty, so the builder always receives a string.
        Value = value ?? string.Empty;
        Align = align;
        Bold = bold;
        DoubleWidth = doubleWidth;
    }

    public override void Apply(EscPosBuilder builder, int lineWidth)
    {
        builder.Text(Value, Align, Bold, DoubleWidth);
    }
}

internal sealed class ColumnsLine : LayoutLine
{
    public string Left { get; }
    public string? Middle { get; }
    public string? Right { get; }
    public bool Bold { get; }

    public ColumnsLine(string left, string? middle = null, string? right = null, bool bold = false)
    {
        Left = left ?? string.Empty;
        // Middle and right stay null when not given and are passed to the column formatter that
        // way.
        Middle = middle;
        Right = right;
        Bold = bold;
    }

    public override void Apply(EscPosBuilder builder, int lineWidth)
    {
        builder.Columns(Left, Middle, Right, Bold);
    }
}

internal sealed class HrLine : LayoutLine
{
    public override void Apply(EscPosBuilder builder, int lineWidth)
    {
        builder.Hr();
    }
}

internal sealed class FeedLine : LayoutLine
{
    public int Count { get; }

    public FeedLine(int count)
    {
        // A negative count is stored as given; the builder's Feed treats it as zero.
        Count = count;
    }

    public override void Apply(EscPosBuilder builder, int lineWidth)
    {
        builder.Feed(Count);
    }
}

internal sealed class CutLine : LayoutLine
{
    public override void Apply(EscPosBuilder builder, int lineWidth)
    {
        builder.Cut();
    }
}
