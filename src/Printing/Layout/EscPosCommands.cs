/*
 * Holds the fixed command byte sequences the builder writes: reset, bold, alignment, line feed,
 * full cut and double width. Each mode command is paired with its off setting or its alternatives.
 */
namespace SolsaRex.Service.Printing.Layout;

internal static class EscPosCommands
{
    public static readonly byte[] Initialize = { 0x1B, 0x40 };
    public static readonly byte[] BoldOn = { 0x1B, 0x45, 0x01 };
    public static readonly byte[] BoldOff = { 0x1B, 0x45, 0x00 };
    public static readonly byte[] AlignLeft = { 0x1B, 0x61, 0x00 };
    public static readonly byte[] AlignCenter = { 0x1B, 0x61, 0x01 };
    public static readonly byte[] AlignRight = { 0x1B, 0x61, 0x02 };
    public static readonly byte[] LineFeed = { 0x0A };
    public static readonly byte[] FullCut = { 0x1D, 0x56, 0x41, 0x20 };
    public static readonly byte[] DoubleWidthOn = { 0x1B, 0x21, 0x20 };
    public static readonly byte[] DoubleWidthOff = { 0x1B, 0x21, 0x00 };
}
