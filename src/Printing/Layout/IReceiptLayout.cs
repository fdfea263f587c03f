/*
 * Every ticket style implements this: turn a model and paper width into layout lines.
 */
using System.Collections.Generic;

namespace SolsaRex.Service.Printing.Layout;

/// <summary>
/// Base interface for all receipt layouts.
/// </summary>
internal interface IReceiptLayout
{
    IEnumerable<LayoutLine> Build(ReceiptModel model, int width);
}
