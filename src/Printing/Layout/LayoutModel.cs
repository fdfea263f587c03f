/*
 * Holds alignment options and a contract that builds layout lines from a receipt model at a given
 * width.
 */
using System.Collections.Generic;
using SolsaRex.Service.Printing.Models;

namespace SolsaRex.Service.Printing.Layout;

internal enum Align
{
    Left,
    Center,
    Right
}

internal interface IReceiptLayout
{
    IEnumerable<LayoutLine> Build(ReceiptModel model, int width);
}
