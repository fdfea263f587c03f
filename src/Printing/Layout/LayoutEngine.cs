/*
 * Creates a builder for the paper width, resets the printer, applies each layout line in order and
 * returns the collected bytes.
 */
namespace SolsaRex.Service.Printing.Layout;

internal sealed class LayoutEngine
{
    public byte[] Render(int paperWidth, IEnumerable<LayoutLine> lines)
    {
        var builder = new EscPosBuilder(paperWidth).Initialize();

        foreach (var line in lines)
        {
            line.Apply(builder, paperWidth);
        }

        return builder.Build();
    }
}
