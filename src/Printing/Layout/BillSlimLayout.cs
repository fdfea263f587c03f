/*
 * Yields a customer bill's lines in print order. A bold, centred business name sits between
 * separators, followed by invoice, an optional ticket, date, an Item/Qty/Total table and a bold
 * total, then a feed and a cut. A missing value prints as an empty column rather than dropping its
 * row.
 */
namespace SolsaRex.Service.Printing.Layout;

internal sealed class BillSlimLayout : IReceiptLayout
{
    public IEnumerable<LayoutLine> Build(ReceiptModel model, int width)
    {
        yield return new HrLine();
        yield return new TextLine(model.BusinessName, Align.Center, bold: true);
        yield return new HrLine();
        yield return new ColumnsLine("Invoice:", right: model.InvoiceNumber ?? string.Empty);
        // The ticket number prints double-width and bold, with its label in front only when a
        // label is set.
        if (!string.IsNullOrWhiteSpace(model.TicketNumber))
        {
            yield return new TextLine(
                string.IsNullOrWhiteSpace(model.TicketLabel)
                    ? model.TicketNumber
                    : $"{model.TicketLabel}: {model.TicketNumber}",
                align: Align.Left,
                bold: true,
                doubleWidth: true);
        }

        yield return new ColumnsLine("Date:", right: model.Date ?? string.Empty);
        yield return new HrLine();
        yield return new ColumnsLine("Item", middle: "Qty", right: "Total", bold: true);

        // The right column shows the line total, falling back to the unit price and then to empty.
        foreach (var item in model.Items)
        {
            yield return new ColumnsLine(
                left: item.Name,
                middle: item.Quantity,
                right: item.LineTotal ?? item.UnitPrice ?? string.Empty);
        }

        yield return new HrLine();
        yield return new ColumnsLine(
            left: model.TotalLabel ?? "TOTAL",
            right: model.TotalAmount ?? string.Empty,
            bold: true);
        yield return new FeedLine(3);
        yield return new CutLine();
    }
}
