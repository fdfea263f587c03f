/*
 * Turns one ReceiptModel into an ordered stream of layout lines for a kitchen ticket, in one of
 * four styles. Each Build method is a lazy iterator. It emits header lines chosen by which model
 * fields are non-blank, then the item list, and ends with a feed of 3 lines and a cut. Items
 * arrive as one flat list in which IsDetail entries belong to the nearest preceding main item, and
 * main items get running numbers that skip details. The static helpers hold the shared column
 * arithmetic (index width, quantity column width, boxed quantity text) so that the header rows and
 * item rows line up.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace SolsaRex.Service.Printing.Layout;

/// <summary>
/// Style driven by KotSettings switches for table, service type, date, staff and customer. Items
/// print as "n) qty x name", with the description, note and detail entries indented three spaces
/// beneath, and a divider between consecutive main items.
/// </summary>
internal sealed class KotAndroidDefaultLayout : IReceiptLayout
{
    public IEnumerable<LayoutLine> Build(ReceiptModel model, int width)
    {
        // A missing KotSettings becomes a fresh instance, so the Show checks below read that
        // instance's defaults instead of dereferencing null.
        var kotSettings = model.KotSettings ?? new KotSettings();
        // Either field alone marks an update in this style, whereas the columns and detailed
        // styles require both. Only the timestamp text is ever printed here; UpdateLabel just
        // switches the banner on.
        var isUpdate = !string.IsNullOrWhiteSpace(model.UpdateLabel)
            || !string.IsNullOrWhiteSpace(model.UpdateTimestamp);

        if (isUpdate)
        {
            yield return new TextLine("*** UPDATED KOT ***", Align.Center, true, false);
            if (!string.IsNullOrWhiteSpace(model.UpdateTimestamp))
            {
                yield return new TextLine("Updated Time: " + model.UpdateTimestamp, Align.Center, false, false);
            }

            yield return new HrLine();
        }

        // Keep header spacing: regular KOT placed after update header
        yield return new TextLine("KOT", Align.Center, true, true);

        // With TicketLabel "KOT No" and TicketNumber "0019" this prints "KOT No : 0019". The
        // number is already a string, so leading zeros are kept. The separator here is " : ",
        // while the other styles use ": ".
        if (!string.IsNullOrWhiteSpace(model.TicketNumber))
        {
            // Show full KOT No. from model (keep 0019 format)
            var displayNo = string.IsNullOrWhiteSpace(model.TicketLabel) ? model.TicketNumber : model.TicketLabel + " : " + model.TicketNumber;
            yield return new TextLine(displayNo, Align.Center, true, true);
        }

        if (!string.IsNullOrWhiteSpace(model.HeaderText))
        {
            // A HeaderText of " bar " becomes "BAR ORDER". The trim and upper-casing apply only in
            // this style; the others print HeaderText exactly as given.
            var orderType = model.HeaderText.Trim().ToUpperInvariant() + " ORDER";
            yield return new TextLine(orderType, Align.Center, true, false);
        }

        yield return new HrLine();

        // Table, service type, date, staff and customer need both their setting and a non-blank
        // value. Order ID, phone and suspend note print whenever they are non-blank.
        if (kotSettings.ShowTable && !string.IsNullOrWhiteSpace(model.TableNumber))
        {
            yield return new TextLine("TABLE: " + model.TableNumber, Align.Left, false, false);
        }

        if (kotSettings.ShowServiceType && !string.IsNullOrWhiteSpace(model.ServiceType))
        {
            yield return new TextLine("SERVICE: " + model.ServiceType, Align.Left, false, false);
        }

        if (!string.IsNullOrWhiteSpace(model.OrderNumber))
        {
            yield return new TextLine("Order ID: " + model.OrderNumber, Align.Left, false, false);
        }

        if (kotSettings.ShowDate && !string.IsNullOrWhiteSpace(model.Date))
        {
            yield return new TextLine("Time: " + model.Date, Align.Left, false, false);
        }

        if (kotSettings.ShowStaff && !string.IsNullOrWhiteSpace(model.ServiceStaff))
        {
            yield return new TextLine("Waiter: " + model.ServiceStaff, Align.Left, false, false);
        }

        if (kotSettings.ShowCustomer && !string.IsNullOrWhiteSpace(model.CustomerName))
        {
            yield return new TextLine("Customer: " + model.CustomerName, Align.Left, false, false);
        }

        if (!string.IsNullOrWhiteSpace(model.Phone))
        {
            yield return new TextLine("Phone: " + model.Phone, Align.Left, false, false);
        }

        if (!string.IsNullOrWhiteSpace(model.SuspendNote))
        {
            yield return new TextLine("Suspend Note: " + model.SuspendNote, Align.Left, false, false);
        }

        yield return new HrLine();

        // The loop below needs an indexed list with a known Count, and a lazy sequence must not be
        // enumerated more than once.
        var items = ReceiptLayoutHelpers.MaterializeItems(model.Items);
        var displayIndex = 1;
        // Set only by main items. A divider therefore goes above every main item except the first,
        // which already sits under the header divider, and detail lines never get a divider of
        // their own.
        var hasPrinted = false;
        const string indent = "   ";
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];

            // Details neither advance displayIndex nor set hasPrinted, so they stay attached under
            // the last main item. A detail that comes before any main item is still printed
            // indented, straight under the header.
            if (item.IsDetail)
            {
                // Detail / component line: indented text, strip any legacy '+ ' prefix
                var detailName = item.Name ?? string.Empty;
                // "+ Extra cheese" becomes "   Extra cheese". Only one leading "+ " is removed,
                // and only when it is the very first two characters.
                if (detailName.StartsWith("+ ", StringComparison.Ordinal))
                {
                    detailName = detailName.Substring(2);
                }

                yield return new TextLine(indent + detailName.Trim(), Align.Left, false, false);
            }
            else
            {
                if (hasPrinted)
                {
                    yield return new HrLine();
                }

                // Quantity "2", name "Burger" and index 1 give "1) 2 x Burger". A blank or
                // whitespace-only quantity trims to empty, which gives "1) Burger" with no "x".
                var qty = (item.Quantity ?? string.Empty).Trim();
                // The description and note are printed on their own lines below, so the name is
                // stripped of any copies appended to it to avoid printing them twice.
                var cleanName = GetCleanItemName(item);
                var mainLine = string.IsNullOrEmpty(qty) ? $"{displayIndex}) {cleanName}" : $"{displayIndex}) {qty} x {cleanName}";
                displayIndex++;

                yield return new TextLine(mainLine, Align.Left, true, false);

                // Optional description and note are printed under the item in indented style
                if (!string.IsNullOrWhiteSpace(item.Description))
                {
                    yield return new TextLine(indent + item.Description.Trim(), Align.Left, false, false);
                }

                if (!string.IsNullOrWhiteSpace(item.Note))
                {
                    yield return new TextLine(indent + item.Note.Trim(), Align.Left, false, false);
                }

                hasPrinted = true;
            }
        }

        // Closing divider, a 3-line paper feed and a cut. Every style except the minimal one ends
        // this way; the minimal one skips the divider.
        yield return new HrLine();
        yield return new FeedLine(3);
        yield return new CutLine();
    }

    /// <summary>
    /// Removes a trailing " - note" and then a trailing " - description", using exact ordinal
    /// matches against the trimmed values. For "Burger - Spicy - No onion" with description "Spicy"
    /// and note "No onion", the result is "Burger". For "Burger - No onion - Spicy", the note is
    /// not at the end when it is checked, so only the description goes, leaving "Burger - No
    /// onion".
    /// </summary>
    private static string GetCleanItemName(ReceiptItem item)
    {
        var name = item.Name ?? string.Empty;

        // Remove appended note suffix (" - Note")
        if (!string.IsNullOrWhiteSpace(item.Note))
        {
            var noteSuffix = " - " + item.Note.Trim();
            if (name.EndsWith(noteSuffix, StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - noteSuffix.Length);
            }
        }

        // Remove appended description suffix (" - Description")
        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            var descSuffix = " - " + item.Description.Trim();
            if (name.EndsWith(descSuffix, StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - descSuffix.Length);
            }
        }

        return name;
    }
}

/// <summary>
/// Columns-style KOT layout matching the reference image.
/// Header: optional header label, optional table, divider, optional KOT number, divider.
/// Items: 1) Item [tab] Qty right-aligned; then detail lines and divider per item.
/// </summary>
internal sealed class KotColumnsLayout : IReceiptLayout
{
    /// <summary>
    /// Everything is centred between dividers. Items then come as a two-column table, with the
    /// number and name on the left and a boxed quantity held against the right edge.
    /// </summary>
    public IEnumerable<LayoutLine> Build(ReceiptModel model, int width)
    {
        // Outer divider at very start and end (reference image)
        yield return new HrLine();

        // Optional header label (e.g. BAR ORDER)
        if (!string.IsNullOrWhiteSpace(model.HeaderText))
        {
            // HeaderText is printed unchanged here: no trimming, no upper-casing and no " ORDER"
            // suffix.
            yield return new TextLine(model.HeaderText, Align.Center, true, false);
        }

        // Fixed "KOT" (not line_name which is device e.g. BAR)
        yield return new TextLine("KOT", Align.Center, true, true);
        yield return new HrLine();

        // Configurable labels
        var tableLabel = string.IsNullOrWhiteSpace(model.TableLabel) ? "Table" : model.TableLabel;
        var tableLine = string.IsNullOrWhiteSpace(model.TableNumber) ? null
            : $"{tableLabel}: {model.TableNumber}";

        var staffLabel = string.IsNullOrWhiteSpace(model.ServiceStaffLabel) ? "Staff" : model.ServiceStaffLabel;
        var staffLine = string.IsNullOrWhiteSpace(model.ServiceStaff) ? null
            : $"{staffLabel}: {model.ServiceStaff}";

        if (!string.IsNullOrWhiteSpace(tableLine))
        {
            yield return new TextLine(tableLine ?? string.Empty, Align.Center, false, false);
        }

        if (!string.IsNullOrWhiteSpace(model.ServiceType))
        {
            var serviceTypeLabel = string.IsNullOrWhiteSpace(model.ServiceTypeLabel) ? "Service" : model.ServiceTypeLabel;
            yield return new TextLine(
                serviceTypeLabel + ": " + model.ServiceType, Align.Center, false, false);
        }

        if (!string.IsNullOrWhiteSpace(model.CustomerName))
        {
            var customerLabel = string.IsNullOrWhiteSpace(model.CustomerLabel) ? "Customer" : model.CustomerLabel;
            yield return new TextLine(
                customerLabel + ": " + model.CustomerName, Align.Center, false, false);
        }

        if (!string.IsNullOrWhiteSpace(model.InvoiceNumber))
        {
            // Label is configurable; default to 'INVOICE NO.'
            var invLabel = string.IsNullOrWhiteSpace(model.InvoiceLabel) ? "INVOICE NO." : model.InvoiceLabel;
            // Printed with the same emphasis flags as the ticket number below, so with both
            // present the ticket shows two prominent identifiers.
            yield return new TextLine(invLabel + ": " + model.InvoiceNumber, Align.Center, true, true);
        }

        if (!string.IsNullOrWhiteSpace(model.TicketNumber))
        {
            yield return new TextLine(string.IsNullOrWhiteSpace(model.TicketLabel) ? model.TicketNumber : model.TicketLabel + ": " + model.TicketNumber, Align.Center, true, true);
        }

        if (!string.IsNullOrWhiteSpace(model.Date))
        {
            var dateLabel = string.IsNullOrWhiteSpace(model.DateLabel) ? "Date" : model.DateLabel;
            // The date uses " : " with spaces on both sides, e.g. "Date : 12:30", unlike the
            // "label: value" form used above.
            yield return new TextLine(dateLabel + " : " + model.Date, Align.Center, false, false);
        }

        // Update header: show update label and timestamp only (framed by dividers)
        if (!string.IsNullOrWhiteSpace(model.UpdateLabel) && !string.IsNullOrWhiteSpace(model.UpdateTimestamp))
        {
            // Needs both fields, e.g. "Updated: 14:05". A timestamp without a label, which the
            // default style would still show, prints nothing here.
            yield return new TextLine(model.UpdateLabel + ": " + model.UpdateTimestamp, Align.Center, true, false);
        }

        yield return new HrLine();

        var items = ReceiptLayoutHelpers.MaterializeItems(model.Items);
        // The width is based on the count of all entries, details included. Seven items with five
        // details give a count of 12, so the width is 3, even though only seven numbers print.
        var indexWidth = ReceiptLayoutHelpers.GetKotIndexWidth(items);

        var productLabel = string.IsNullOrWhiteSpace(model.TableProductLabel) ? "Product" : model.TableProductLabel;
        var qtyLabel = string.IsNullOrWhiteSpace(model.TableQtyLabel) ? "Qty" : model.TableQtyLabel;
        // Both the header row and every item row are built with this same width, so the header's
        // "| Qty" and each "| 2" start at the same column from the right edge.
        var rightColumnWidth = ReceiptLayoutHelpers.GetKotRightColumnWidth(items, width, qtyLabel);

        // Column header row: "#  Product" and "Qty" aligned to right (below divider)
        yield return new ColumnsLine(
            ReceiptLayoutHelpers.BuildKotHeaderLeft(indexWidth, productLabel),
            null,
            ReceiptLayoutHelpers.BuildKotHeaderRight(rightColumnWidth, qtyLabel),
            true);

        // Items: # Item at left, Qty right-aligned on the same line.
        var itemLines = ReceiptLayoutHelpers.BuildNumberedItemsWithRightQty(items, width, rightColumnWidth, indexWidth, addDivider: true);
        // Each item row holds the name on the left and its boxed quantity on the right, followed
        // by its detail lines and a dotted divider between item groups.
        foreach (var line in itemLines)
        {
            yield return line;
        }

        yield return new HrLine();
        yield return new FeedLine(3);
        yield return new CutLine();
    }
}

/// <summary>
/// Minimal KOT: no top/bottom dividers or date. Header, table, type, customer, KOT no, then items.
/// </summary>
internal sealed class KotMinimalLayout : IReceiptLayout
{
    /// <summary>
    /// Centred header with no framing dividers and no date. Items use the wrapped form, where the
    /// quantity sits on its own "Qty : n" line under each item.
    /// </summary>
    public IEnumerable<LayoutLine> Build(ReceiptModel model, int width)
    {
        if (!string.IsNullOrWhiteSpace(model.HeaderText))
        {
            // The header label, if present, comes first. The fixed "KOT" line always follows,
            // whatever the device or line name.
            yield return new TextLine(model.HeaderText, Align.Center, true, false);
        }

        // Fixed "KOT" (not line_name which is device e.g. BAR)
        yield return new TextLine("KOT", Align.Center, true, false);
        var tableLabel = string.IsNullOrWhiteSpace(model.TableLabel) ? "Table" : model.TableLabel;
        var tableLine = string.IsNullOrWhiteSpace(model.TableNumber) ? null : $"{tableLabel}: {model.TableNumber}";
        var staffLabel = string.IsNullOrWhiteSpace(model.ServiceStaffLabel) ? "Staff" : model.ServiceStaffLabel;
        var staffLine = string.IsNullOrWhiteSpace(model.ServiceStaff) ? null : $"{staffLabel}: {model.ServiceStaff}";
        if (!string.IsNullOrWhiteSpace(tableLine))
        {
            yield return new TextLine(tableLine ?? string.Empty, Align.Center, false, false);
        }

        if (!string.IsNullOrWhiteSpace(model.ServiceType))
        {
            var serviceTypeLabel = string.IsNullOrWhiteSpace(model.ServiceTypeLabel) ? "Service" : model.ServiceTypeLabel;
            yield return new TextLine(serviceTypeLabel + ": " + model.ServiceType, Align.Center, false, false);
        }

        if (!string.IsNullOrWhiteSpace(model.CustomerName))
        {
            var customerLabel = string.IsNullOrWhiteSpace(model.CustomerLabel) ? "Customer" : model.CustomerLabel;
            yield return new TextLine(customerLabel + ": " + model.CustomerName, Align.Center, false, false);
        }

        if (!string.IsNullOrWhiteSpace(model.TicketNumber))
        {
            yield return new TextLine(string.IsNullOrWhiteSpace(model.TicketLabel) ? model.TicketNumber : model.TicketLabel + ": " + model.TicketNumber, Align.Center, true, true);
        }

        var items = ReceiptLayoutHelpers.MaterializeItems(model.Items);
        var indexWidth = ReceiptLayoutHelpers.GetKotIndexWidth(items);
        var qtyLabel = string.IsNullOrWhiteSpace(model.TableQtyLabel) ? "Qty" : model.TableQtyLabel;
        // Dotted dividers still separate the item groups. Only the outer horizontal rules are left
        // out in this style.
        foreach (var line in ReceiptLayoutHelpers.BuildNumberedWrappedItems(items, width, indexWidth, qtyLabel, addDivider: true))
        {
            yield return line;
        }

        // There is no closing rule here, so the feed follows straight after the last item or
        // detail line.
        yield return new FeedLine(3);
        yield return new CutLine();
    }
}

/// <summary>
/// Detailed KOT: full header with business name, order ID, dividers between sections, itemized list.
/// </summary>
internal sealed class KotDetailedLayout : IReceiptLayout
{
    /// <summary>
    /// The fullest header: business name, table and staff side by side, invoice, ticket, date,
    /// update and order number. It is followed by a product-only column header and wrapped items
    /// with a quantity line each.
    /// </summary>
    public IEnumerable<LayoutLine> Build(ReceiptModel model, int width)
    {
        yield return new HrLine();

        if (!string.IsNullOrWhiteSpace(model.HeaderText))
        {
            yield return new TextLine(model.HeaderText, Align.Center, true, false);
        }

        if (!string.IsNullOrWhiteSpace(model.BusinessName))
        {
            yield return new TextLine(model.BusinessName, Align.Center, true, false);
        }

        // Fixed "KOT" (not line_name which is device e.g. BAR)
        yield return new TextLine("KOT", Align.Center, true, true);
        yield return new HrLine();

        var tableLabel = string.IsNullOrWhiteSpace(model.TableLabel) ? "Table" : model.TableLabel;
        var tableLine = string.IsNullOrWhiteSpace(model.TableNumber) ? null : $"{tableLabel}: {model.TableNumber}";
        var staffLabel = string.IsNullOrWhiteSpace(model.ServiceStaffLabel) ? "Staff" : model.ServiceStaffLabel;
        var staffLine = string.IsNullOrWhiteSpace(model.ServiceStaff) ? null : $"{staffLabel}: {model.ServiceStaff}";
        if (!string.IsNullOrWhiteSpace(tableLine) || !string.IsNullOrWhiteSpace(staffLine))
        {
            // Table goes on the left and staff on the right of one row. When there is no table,
            // the left side is empty and the staff text still shows on the right; when there is no
            // staff, the right side is null.
            yield return new ColumnsLine(tableLine ?? string.Empty, null, staffLine, false);
        }

        if (!string.IsNullOrWhiteSpace(model.ServiceType))
        {
            var serviceTypeLabel = string.IsNullOrWhiteSpace(model.ServiceTypeLabel) ? "Service" : model.ServiceTypeLabel;
            // The service type and customer use a left-only ColumnsLine, which places them flush
            // left, unlike the centred header lines around them.
            yield return new ColumnsLine(serviceTypeLabel + ": " + model.ServiceType, null, null, false);
        }

        if (!string.IsNullOrWhiteSpace(model.CustomerName))
        {
            var customerLabel = string.IsNullOrWhiteSpace(model.CustomerLabel) ? "Customer" : model.CustomerLabel;
            yield return new ColumnsLine(customerLabel + ": " + model.CustomerName, null, null, false);
        }

        if (!string.IsNullOrWhiteSpace(model.InvoiceNumber))
        {
            // Label is configurable; default to 'INVOICE NO.'
            var invLabel = string.IsNullOrWhiteSpace(model.InvoiceLabel) ? "INVOICE NO." : model.InvoiceLabel;
            yield return new TextLine(invLabel + ": " + model.InvoiceNumber, Align.Center, true, true);
        }

        if (!string.IsNullOrWhiteSpace(model.TicketNumber))
        {
            yield return new TextLine(string.IsNullOrWhiteSpace(model.TicketLabel) ? model.TicketNumber : model.TicketLabel + ": " + model.TicketNumber, Align.Center, true, true);
        }

        if (!string.IsNullOrWhiteSpace(model.Date))
        {
            var dateLabel = string.IsNullOrWhiteSpace(model.DateLabel) ? "Date" : model.DateLabel;
            yield return new TextLine(dateLabel + " : " + model.Date, Align.Center, false, false);
        }

        // Detailed KOT update label & timestamp (centered, double width)
        if (!string.IsNullOrWhiteSpace(model.UpdateLabel) && !string.IsNullOrWhiteSpace(model.UpdateTimestamp))
        {
            var updLabel = model.UpdateLabel + ": " + model.UpdateTimestamp;
            yield return new TextLine(updLabel, Align.Center, true, false);
        }

        if (!string.IsNullOrWhiteSpace(model.OrderNumber))
        {
            // The "Order:" label sits on the left and the order number on the right of the same
            // row.
            yield return new ColumnsLine("Order:", null, model.OrderNumber, false);
        }

        yield return new HrLine();

        var items = ReceiptLayoutHelpers.MaterializeItems(model.Items);
        var indexWidth = ReceiptLayoutHelpers.GetKotIndexWidth(items);
        var productLabel = string.IsNullOrWhiteSpace(model.TableProductLabel) ? "Product" : model.TableProductLabel;
        // Quantities are printed as "Qty : n" lines under each item rather than in a column, which
        // is why the column header below passes an empty right side.
        var qtyLabel = string.IsNullOrWhiteSpace(model.TableQtyLabel) ? "Qty" : model.TableQtyLabel;

        // Column header: # | Product
        yield return new ColumnsLine(
            ReceiptLayoutHelpers.BuildKotHeaderLeft(indexWidth, productLabel),
            null,
            string.Empty,
            true);

        var itemLines = ReceiptLayoutHelpers.BuildNumberedWrappedItems(items, width, indexWidth, qtyLabel, addDivider: true);
        foreach (var line in itemLines)
        {
            yield return line;
        }

        yield return new HrLine();
        yield return new FeedLine(3);
        yield return new CutLine();
    }
}

/// <summary>
/// Shared item and column helpers for the ticket styles. The numbered builders all treat a run of
/// IsDetail entries as part of the main item just before it.
/// </summary>
internal static class ReceiptLayoutHelpers
{
    public static IReadOnlyList<ReceiptItem> MaterializeItems(IEnumerable<ReceiptItem> items)
    {
        // Lists are reused as they are, and any other sequence is copied once. Null items make the
        // ToList call throw ArgumentNullException.
        return items as IReadOnlyList<ReceiptItem> ?? items.ToList();
    }

    /// <summary>
    /// Unnumbered form: every entry, detail or not, becomes its name with the boxed quantity on the
    /// right and an indent of 2, with no dividers.
    /// </summary>
    public static IEnumerable<LayoutLine> BuildWrappedItems(
        IEnumerable<ReceiptItem> items,
        int width,
        int rightColumnWidth)
    {
        foreach (var item in items)
        {
            var rightColumn = BuildKotRightColumn(item.Quantity, rightColumnWidth);
            foreach (var line in ColumnFormatter.FormatLeftRightWrapped(
                item.Name,
                rightColumn,
                width,
                indent: 2))
            {
                yield return new TextLine(line, Align.Left, false, false);
            }
        }
    }

    public static IEnumerable<LayoutLine> BuildNumberedWrappedItems(
        IReadOnlyList<ReceiptItem> items,
        int width,
        int indexWidth,
        string qtyLabel,
        bool addDivider)
    {
        var displayIndex = 1;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item.IsDetail)
            {
                // Orphan detail line (should not normally occur) — treat as indented text
                var indent = indexWidth + 1;
                foreach (var line in ColumnFormatter.FormatLeftRightWrapped(item.Name, string.Empty, width, indent))
                {
                    yield return new TextLine(line, Align.Left, false, false);
                }

                continue;
            }

            var displayNo = displayIndex++;
            // With indexWidth 3, item 1 gives "1) " and then "1)  Pizza". Item 10 gives "10)" and
            // then "10) Pizza". The padding keeps names in one column once the numbers reach two
            // digits.
            var indexLabel = $"{displayNo})".PadRight(indexWidth);
            var mainName = indexLabel + " " + item.Name;
            var mainIndent = indexWidth + 1;

            // Main item line
            foreach (var line in ColumnFormatter.FormatLeftRightWrapped(mainName, string.Empty, width, mainIndent))
            {
                yield return new TextLine(line, Align.Left, false, false);
            }

            // Indented detail lines following this item (consecutive IsDetail entries)
            var j = i + 1;
            // Walks forward over every consecutive detail after this item and prints each one at
            // the name's indent, so components line up under the item name and not under its
            // number.
            while (j < items.Count && items[j].IsDetail)
            {
                var detail = items[j];
                foreach (var line in ColumnFormatter.FormatLeftRightWrapped(detail.Name, string.Empty, width, mainIndent))
                {
                    yield return new TextLine(line, Align.Left, false, false);
                }

                j++;
            }

            // A quantity of "2" with the default label gives "Qty : 2" at the name indent. A blank
            // quantity prints no line.
            if (!string.IsNullOrWhiteSpace(item.Quantity))
            {
                var qtyLine = qtyLabel + " : " + item.Quantity;
                foreach (var line in ColumnFormatter.FormatLeftRightWrapped(qtyLine, string.Empty, width, mainIndent))
                {
                    yield return new TextLine(line, Align.Left, false, false);
                }
            }

            // advance main loop index past the detail lines we just consumed
            i = j - 1;

            // i now points at the last consumed entry. For [A, A-detail, B], the A group ends with
            // i=1, which is less than 2, so a divider follows; the B group ends with i=2, so none
            // does. The final group never gets a divider; the caller's closing rule ends the list.
            if (addDivider && i < items.Count - 1)
            {
                yield return new TextLine(BuildItemDividerLine(width), Align.Left, false, false);
            }
        }
    }

    /// <summary>
    /// Item lines for columns layout: "1) Item name" on first line, right-aligned Qty on same line when space allows;
    /// if not, Qty on next line right-aligned. Divider between items when addDivider is set.
    /// </summary>
    public static IEnumerable<LayoutLine> BuildNumberedItemsWithRightQty(
        IReadOnlyList<ReceiptItem> items,
        int width,
        int rightColumnWidth,
        int indexWidth,
        bool addDivider)
    {
        var displayIndex = 1;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item.IsDetail)
            {
                var indent = indexWidth + 1;
                foreach (var line in ColumnFormatter.FormatLeftRightWrapped(item.Name, string.Empty, width, indent))
                {
                    yield return new TextLine(line, Align.Left, false, false);
                }

                continue;
            }

            var displayNo = displayIndex++;
            var indexLabel = $"{displayNo})".PadRight(indexWidth);
            var mainName = indexLabel + " " + item.Name;
            // An empty quantity gives an empty right column, so the row carries only the numbered
            // name.
            var rightColumn = BuildKotRightColumn(item.Quantity, rightColumnWidth);
            var mainIndent = indexWidth + 1;

            // Single wrapped formatter: handles qty on first line when space fits, otherwise right column on its own line(s)
            var segments = ColumnFormatter.FormatLeftRightWrapped(mainName, rightColumn, width, mainIndent);
            // The name and its quantity go through one formatter call, so any wrapping of a long
            // name and the placing of the quantity are decided together.
            foreach (var line in segments)
            {
                yield return new TextLine(line, Align.Left, false, false);
            }

            // Indented detail lines following this item (consecutive IsDetail entries)
            var j = i + 1;
            // Details are consumed here exactly as in the wrapped builder, indented to the name
            // column with no quantity, and the outer index then skips past them.
            while (j < items.Count && items[j].IsDetail)
            {
                var detail = items[j];
                foreach (var line in ColumnFormatter.FormatLeftRightWrapped(detail.Name, string.Empty, width, mainIndent))
                {
                    yield return new TextLine(line, Align.Left, false, false);
                }

                j++;
            }

            // advance main loop index past the detail lines we just consumed
            i = j - 1;

            if (addDivider && i < items.Count - 1)
            {
                yield return new TextLine(BuildItemDividerLine(width), Align.Left, false, false);
            }
        }
    }

    /// <summary>
    /// Quantities "2" and "10" with label "Qty" give max(2, 3) = 3, then max(5, 3+2) = 5, capped at
    /// width-4 (28 at width 32), so the result is 5. A quantity "12.5kg" gives 8. At width 6 the
    /// cap is 2, and the cap never goes below 1.
    /// </summary>
    public static int GetKotRightColumnWidth(IEnumerable<ReceiptItem> items, int width, string? headerLabel = null)
    {
        var longestQty = 0;
        foreach (var item in items)
        {
            var qty = (item.Quantity ?? string.Empty).Trim();
            if (qty.Length > longestQty)
            {
                longestQty = qty.Length;
            }
        }

        var headerLen = (headerLabel ?? string.Empty).Trim().Length;
        var max = Math.Max(longestQty, headerLen);

        // Keep qty close to the right edge (reference style).
        var minLockedByContent = Math.Max(5, max + 2);
        // On very narrow paper the cap wins over the content width. The box helper then truncates
        // to fit, e.g. a width of 2 always yields "| ".
        var maxWidthCap = Math.Max(1, width - 4);
        return Math.Min(minLockedByContent, maxWidthCap);
    }

    /// <summary>
    /// The width needed for the largest possible "n)" label. Zero items count as 1, giving 2.
    /// Counts of 1 to 9 give 2, counts of 10 to 99 give 3, and 100 gives 4. The extra 1 makes room
    /// for the ")".
    /// </summary>
    public static int GetKotIndexWidth(IEnumerable<ReceiptItem> items)
    {
        // Support both ICollection and plain IEnumerable to avoid Count() LINQ overhead
        var count = 0;
        // A materialized List implements ICollection, so the usual path reads Count without
        // enumerating.
        if (items is ICollection<ReceiptItem> coll)
        {
            count = coll.Count;
        }
        else
        {
            foreach (var _ in items) count++;
        }

        var lastIndex = Math.Max(1, count);
        return Math.Max(2, lastIndex.ToString().Length + 1);
    }

    /// <summary>
    /// With indexWidth 2 this gives "# " + " " + "Product" = "#  Product", putting the product
    /// label in the same column as item names.
    /// </summary>
    public static string BuildKotHeaderLeft(int indexWidth, string productLabel)
        => "#".PadRight(indexWidth) + " " + productLabel;

    /// <summary>
    /// The label is boxed exactly like a quantity, so "Qty" becomes "| Qty" padded to the column
    /// width. A blank label gives an empty header cell.
    /// </summary>
    public static string BuildKotHeaderRight(int rightColumnWidth, string qtyLabel)
        => BuildKotRightColumn(qtyLabel, rightColumnWidth);

    /// <summary>
    /// A row of dots the full paper width, e.g. 32 dots at width 32. A width of zero or less still
    /// gives one dot.
    /// </summary>
    public static string BuildItemDividerLine(int width) => new string('.', Math.Max(1, width));

    /// <summary>
    /// Builds a right-aligned "| qty" cell. Width 5 and quantity "3" give "  | 3". A width of zero
    /// or less, or a blank quantity, gives an empty string with no bar.
    /// </summary>
    public static string BuildKotRightColumn(string? quantity, int rightColumnWidth)
    {
        if (rightColumnWidth <= 0)
        {
            return string.Empty;
        }

        var qty = (quantity ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(qty))
        {
            return string.Empty;
        }

        var box = "| " + qty;
        // At width 5, quantity "123456" gives "| 123456", 8 characters, which is too long. keep is
        // 3, so the last three characters are kept and the result is "| 456".
        if (box.Length > rightColumnWidth)
        {
            // If the requested width is extremely small, prefer a simple separator when possible
            if (rightColumnWidth == 1)
            {
                return "|";
            }
            if (rightColumnWidth == 2)
            {
                return "| ";
            }

            var keep = Math.Max(0, rightColumnWidth - 2);
            var tail = qty.Length > keep ? qty[^keep..] : qty;
            box = "| " + tail;
        }

        // Left padding pushes the box against the right edge of the column. The result is never
        // longer than rightColumnWidth.
        return box.PadLeft(rightColumnWidth);
    }
}
