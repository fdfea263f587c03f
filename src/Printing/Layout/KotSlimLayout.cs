/*
 * Yields a kitchen ticket in print order: an optional header, a double-width KOT title, centred
 * order details, a product table, then a feed and a cut. Each detail line appears only when its
 * value is non-blank, and a blank label falls back to a default. Item rows are numbered and
 * wrapped by the shared helpers, using the width passed in.
 */
namespace SolsaRex.Service.Printing.Layout;

internal sealed class KotSlimLayout : IReceiptLayout
{
    public IEnumerable<LayoutLine> Build(ReceiptModel model, int width)
    {
        yield return new HrLine();
        if (!string.IsNullOrWhiteSpace(model.HeaderText))
        {
            yield return new TextLine(
                model.HeaderText,
                align: Align.Center,
                bold: true);
        }
        yield return new TextLine("KOT", align: Align.Center, bold: true, doubleWidth: true);
        yield return new HrLine();

        // A blank label falls back to "Table". Number "T1" then reads "Table: T1", and a missing
        // number means no line at all.
        var tableLabel = string.IsNullOrWhiteSpace(model.TableLabel) ? "Table" : model.TableLabel;
        var tableLine = string.IsNullOrWhiteSpace(model.TableNumber)
            ? null
            : $"{tableLabel}: {model.TableNumber}";

        var staffLabel = string.IsNullOrWhiteSpace(model.ServiceStaffLabel) ? "Staff" : model.ServiceStaffLabel;
        var staffLine = string.IsNullOrWhiteSpace(model.ServiceStaff)
            ? null
            : $"{staffLabel}: {model.ServiceStaff}";

        if (!string.IsNullOrWhiteSpace(tableLine))
        {
            yield return new TextLine(tableLine, align: Align.Center);
        }

        if (!string.IsNullOrWhiteSpace(staffLine))
        {
            yield return new TextLine(staffLine, align: Align.Center);
        }

        if (!string.IsNullOrWhiteSpace(model.ServiceType))
        {
            var serviceLabel = string.IsNullOrWhiteSpace(model.ServiceTypeLabel)
                ? "Service"
                : model.ServiceTypeLabel;
            yield return new TextLine($"{serviceLabel}: {model.ServiceType}", align: Align.Center);
        }

        if (!string.IsNullOrWhiteSpace(model.CustomerName))
        {
            var customerLabel = string.IsNullOrWhiteSpace(model.CustomerLabel)
                ? "Customer"
                : model.CustomerLabel;
            yield return new TextLine($"{customerLabel}: {model.CustomerName}", align: Align.Center);
        }

        // The invoice number prints double-width and bold, the same weight as the ticket number
        // below it.
        if (!string.IsNullOrWhiteSpace(model.InvoiceNumber))
        {
            var invoiceLabel = string.IsNullOrWhiteSpace(model.InvoiceLabel)
                ? "INVOICE NO."
                : model.InvoiceLabel;
            yield return new TextLine($"{invoiceLabel}: {model.InvoiceNumber}", align: Align.Center, bold: true, doubleWidth: true);
        }

        if (!string.IsNullOrWhiteSpace(model.TicketNumber))
        {
            yield return new TextLine(
                string.IsNullOrWhiteSpace(model.TicketLabel)
                    ? model.TicketNumber
                    : $"{model.TicketLabel}: {model.TicketNumber}",
                align: Align.Center,
                bold: true,
                doubleWidth: true);
        }

        if (!string.IsNullOrWhiteSpace(model.Date))
        {
            var dateLabel = string.IsNullOrWhiteSpace(model.DateLabel) ? "Date" : model.DateLabel;
            // This line puts a space before the colon, unlike the other detail lines.
            yield return new TextLine($"{dateLabel} : {model.Date}", align: Align.Center);
        }

        // The update line needs both a label and a timestamp; there is no default label.
        if (!string.IsNullOrWhiteSpace(model.UpdateLabel) &&
            !string.IsNullOrWhiteSpace(model.UpdateTimestamp))
        {
            yield return new TextLine(
                $"{model.UpdateLabel}: {model.UpdateTimestamp}",
                align: Align.Center,
                bold: true);
        }


        yield return new HrLine();

        var items = ReceiptLayoutHelpers.MaterializeItems(model.Items);
        // The index column width is worked out from the whole item list before any row is built,
        // so every number pads to the same width.
        var indexWidth = ReceiptLayoutHelpers.GetKotIndexWidth(items);
        var itemLabel = string.IsNullOrWhiteSpace(model.TableProductLabel)
            ? "Product"
            : model.TableProductLabel;
        var qtyLabel = string.IsNullOrWhiteSpace(model.TableQtyLabel)
            ? "Qty"
            : model.TableQtyLabel;
        // The header holds only the numbered product label, with an empty right column. The
        // quantity label goes to the item builder instead.
        yield return new ColumnsLine(
            ReceiptLayoutHelpers.BuildKotHeaderLeft(indexWidth, itemLabel),
            right: string.Empty,
            bold: true);

        // The width and separator flag are passed through; the helper decides how rows wrap and
        // where the quantity goes.
        foreach (var itemLine in ReceiptLayoutHelpers.BuildNumberedWrappedItems(
                     items,
                     width,
                     indexWidth,
                     qtyLabel,
                     addDivider: true))
        {
            yield return itemLine;
        }

        yield return new HrLine();
        yield return new FeedLine(3);
        yield return new CutLine();
    }
}
