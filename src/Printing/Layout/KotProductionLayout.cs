/*
 * Yields a kitchen ticket for the kitchen line. Order details come first, centred, then a "KITCHEN
 * ORDER TICKET" title, staff and customer, then an item table where main items are numbered with
 * quantities and add-ons are indented beneath them. Most sections are switched on or off by
 * KotSettings, but the order, ticket and update lines print whenever they have a value. Labels
 * fall back only on null, so an empty label string is kept.
 */
namespace SolsaRex.Service.Printing.Layout;

/// <summary>
/// Kitchen order ticket layout with bold, double-width table, invoice and ticket numbers.
/// </summary>
internal sealed class KotProductionLayout : IReceiptLayout
{
    public IEnumerable<LayoutLine> Build(ReceiptModel model, int width)
    {
        // A model without settings gets a new KotSettings, whose defaults decide which sections
        // show.
        var settings = model.KotSettings ?? new KotSettings();

        // Top border
        yield return new HrLine();

        // Business Name
        if (settings.ShowBusinessName && !string.IsNullOrWhiteSpace(model.BusinessName))
        {
            yield return new TextLine(
                model.BusinessName,
                align: Align.Center,
                bold: true);
        }

        // Header text
        if (settings.ShowHeader && !string.IsNullOrWhiteSpace(model.HeaderText))
        {
            yield return new TextLine(
                model.HeaderText,
                align: Align.Center);
        }

        // Table Number - HIGHLY VISIBLE
        if (settings.ShowTable && !string.IsNullOrWhiteSpace(model.TableNumber))
        {
            // Unlike the slim layout, an empty or blank label is kept as it is, so a label of ""
            // prints ": T1".
            var tableLabel = model.TableLabel ?? "Table";
            yield return new TextLine(
                $"{tableLabel}: {model.TableNumber}",
                align: Align.Center,
                bold: true,
                doubleWidth: true);
        }

        // Service Type
        if (settings.ShowServiceType && !string.IsNullOrWhiteSpace(model.ServiceType))
        {
            var serviceLabel = model.ServiceTypeLabel ?? "Service";
            yield return new TextLine(
                $"{serviceLabel}: {model.ServiceType}",
                align: Align.Center,
                bold: true);
        }

        // Order Number
        if (!string.IsNullOrWhiteSpace(model.OrderNumber))
        {
            // The order number has no settings switch and always uses the label "Order".
            yield return new TextLine(
                $"Order: {model.OrderNumber}",
                align: Align.Center,
                bold: true);
        }

        // Invoice Number
        if (settings.ShowInvoiceNo && !string.IsNullOrWhiteSpace(model.InvoiceNumber))
        {
            var invoiceLabel = model.InvoiceLabel ?? "INVOICE NO.";
            yield return new TextLine(
                $"{invoiceLabel}: {model.InvoiceNumber}",
                align: Align.Center,
                bold: true,
                doubleWidth: true);
        }

        // Ticket Number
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

        // Date/Time
        if (settings.ShowDate && !string.IsNullOrWhiteSpace(model.Date))
        {
            var dateLabel = model.DateLabel ?? "Date";
            yield return new TextLine(
                $"{dateLabel}: {model.Date}",
                align: Align.Center);
        }

        // Service update info
        if (!string.IsNullOrWhiteSpace(model.UpdateLabel) &&
            !string.IsNullOrWhiteSpace(model.UpdateTimestamp))
        {
            yield return new TextLine(
                $"{model.UpdateLabel}: {model.UpdateTimestamp}",
                align: Align.Center,
                bold: true);
        }

        // Separator
        yield return new HrLine();

        // KITCHEN ORDER TICKET - Main title
        yield return new TextLine(
            "KITCHEN ORDER TICKET",
            align: Align.Center,
            bold: true);

        // Staff name
        if (settings.ShowStaff && !string.IsNullOrWhiteSpace(model.ServiceStaff))
        {
            var staffLabel = model.ServiceStaffLabel ?? "Staff";
            yield return new TextLine(
                $"{staffLabel}: {model.ServiceStaff}",
                align: Align.Center);
        }

        // Customer name
        if (settings.ShowCustomer && !string.IsNullOrWhiteSpace(model.CustomerName))
        {
            var customerLabel = model.CustomerLabel ?? "Customer";
            yield return new TextLine(
                $"{customerLabel}: {model.CustomerName}",
                align: Align.Center);
        }

        yield return new HrLine();

        // Items header
        var items = ReceiptLayoutHelpers.MaterializeItems(model.Items);
        var indexWidth = ReceiptLayoutHelpers.GetKotIndexWidth(items);
        // Custom product and quantity labels are upper-cased, so "Qty" prints as "QTY".
        var itemLabel = string.IsNullOrWhiteSpace(model.TableProductLabel)
            ? "ITEM"
            : model.TableProductLabel.ToUpperInvariant();
        var qtyLabel = string.IsNullOrWhiteSpace(model.TableQtyLabel)
            ? "QTY"
            : model.TableQtyLabel.ToUpperInvariant();
        yield return new ColumnsLine(
            left: ReceiptLayoutHelpers.BuildKotHeaderLeft(indexWidth, itemLabel),
            middle: null,
            right: qtyLabel,
            bold: true);

        yield return new HrLine();

        // Items
        var displayIndex = 1;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];

            // Check if it's a modifier/addon (starts with + or -)
            var isAddon = item.Name.TrimStart().StartsWith("+") || item.Name.TrimStart().StartsWith("-");

            if (!isAddon)
            {
                // The number and its closing parenthesis are padded to the index width and
                // followed by a space. With an index width of 3, item 1 prints as "1)  Burger".
                var idxText = $"{displayIndex++})".PadRight(indexWidth);
                yield return new ColumnsLine(
                    left: $"{idxText} {item.Name}",
                    middle: null,
                    right: item.Quantity,
                    bold: true);
            }
            else
            {
                // Add-ons are indented by the index width plus one, so their text lines up under
                // the main item's name. They print without a quantity.
                var labelPad = new string(' ', indexWidth + 1);
                yield return new TextLine(
                    labelPad + item.Name.Trim(),
                    align: Align.Left);
            }

            // Separator line before the next main item
            var nextIsAddon = i + 1 < items.Count &&
                              (items[i + 1].Name.TrimStart().StartsWith("+") ||
                               items[i + 1].Name.TrimStart().StartsWith("-"));

            if (i < items.Count - 1 && !nextIsAddon)
            {
                // This rule is built from the width argument and centred, whereas HrLine uses the
                // builder's clamped line width.
                yield return new TextLine(new string('-', width), align: Align.Center);
            }
        }

        yield return new HrLine();

        // Total items count
        if (settings.ShowTotalItems)
        {
            // Add-ons are left out of the count, so the example above gives TOTAL ITEMS: 2.
            var totalItems = items.Count(i => !i.Name.TrimStart().StartsWith("+") && !i.Name.TrimStart().StartsWith("-"));
            yield return new TextLine(
                $"TOTAL ITEMS: {totalItems}",
                align: Align.Right,
                bold: true);
        }

        yield return new FeedLine(3);
        yield return new CutLine();
    }
}
