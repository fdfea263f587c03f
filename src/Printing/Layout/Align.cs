/*
 * Holds the alignment options of layout lines.
 */
namespace SolsaRex.Service.Printing.Layout;

internal enum Align
{
    Left,
    Center,
    Right
}
