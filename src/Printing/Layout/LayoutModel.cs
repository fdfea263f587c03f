/*
 * Holds the alignment options of layout lines.
 */
using System.Collections.Generic;

namespace SolsaRex.Service.Printing.Layout;

internal enum Align
{
    Left,
    Center,
    Right
}
