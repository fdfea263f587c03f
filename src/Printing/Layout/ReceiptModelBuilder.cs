/*
 * Reads a flat JSON object of invoice or bill fields and turns it into a ReceiptModel with its
 * item rows. Build looks up each header, label and total field through PickFirst. PickFirst tries
 * a list of alternative key names in order and keeps the first one whose cleaned text is not
 * blank, so the same builder accepts several spellings of each field. BuildItems then turns the
 * lines array into product rows and appends one note row per line of the additional notes. All
 * helpers are static and only read the JsonElement, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using SolsaRex.Service.Helpers;
using SolsaRex.Service.Messaging;
using SolsaRex.Service.Printing.Layout;

namespace SolsaRex.Service.Printing.Layout;

/// <summary>
/// Converts the raw receipt/bill JSON blob (web envelope's data object, fields flat at top level)
/// into a canonical <see cref="ReceiptModel"/>.
///
/// The envelope data object is delivered FLAT — business info, invoice info, customer,
/// sales_person, commission_agent, product labels, lines[], total and payment_lines[] all live
/// at the top level (not nested under a "receipt" key). Customer/sales/commission names and their
/// labels, plus product_label/qty_label, are read from the same object.
/// Invoice/order number, date, location and totals come from the web envelope's data.
/// </summary>
internal static class ReceiptModelBuilder
{
    public static ReceiptModel Build(JsonElement data, string role)
    {
        // Key order sets precedence: when both display_name and business_name hold text,
        // display_name wins, and a whitespace-only display_name falls through to business_name.
        var businessName = PickFirst(data, "display_name", "business_name", "location_name", "business");
        var headerText   = PickFirst(data, "header_text");

        var docNumber = PickFirst(data, "invoice_no", "invoice_number", "receipt_number");
        var docLabel  = PickFirst(data, "invoice_label", "invoice_no_prefix");
        var date      = PickFirst(data, "invoice_date", "date", "transaction_date");
        var dateLabel = PickFirst(data, "date_label");

        // Dine-in table / order / service-staff (flat names)
        var tableLabel   = PickFirst(data, "table_label");
        var tableName    = PickFirst(data, "table_name", "table_number", "table");
        var orderNumber  = PickFirst(data, "order_number", "order_no", "order_reference", "order");
        var staffLabel   = PickFirst(data, "service_staff_label");
        var staffName    = PickFirst(data, "service_staff", "service_staff_name", "staff");

        // Types of service (flat names)
        var serviceLabel = PickFirst(data, "service_type_label", "types_of_service_label");
        var serviceName  = PickFirst(data, "service_type", "types_of_service", "type_of_service");

        // Customer / sales person / commission agent (label + name pairs, flat names).
        var customerLabel = PickFirst(data, "customer_label");
        var customerName  = PickFirst(data, "customer_name");
        var salesLabel    = PickFirst(data, "sales_person_label");
        var salesName     = PickFirst(data, "sales_person");
        var commLabel     = PickFirst(data, "commission_agent_label");
        var commName      = PickFirst(data, "commission_agent");

        // Product/item-row table headings.
        var productLabel = PickFirst(data, "table_product_label", "product_label");
        var qtyLabel     = PickFirst(data, "table_qty_label", "qty_label");

        // Notes are read as multiline text so their line breaks survive for the split in
        // BuildItems. The nested invoice_data.additional_notes is tried only when none of the
        // three top-level keys yields text, and it is cleaned the same multiline way.
        var additionalNotes = PickFirstMultiline(data, "additional_notes", "additional_note", "note")
                           ?? TextSanitizer.Clean(JsonHelper.TryGetNestedString(data, "invoice_data", "additional_notes"));
        // Turns a blank result from the nested fallback into null, so notes are either real text
        // or absent.
        if (string.IsNullOrWhiteSpace(additionalNotes))
        {
            additionalNotes = null;
        }

        // Only the total heading gets a default; every other label stays null when the data lacks
        // it.
        var totalLabel = PickFirst(data, "total_label") ?? "TOTAL";
        var finalTotal = PickFirst(data, "total", "grand_total", "total_amount", "line_total");

        // Token-request fields (flat names)
        var ticketLabel  = PickFirst(data, "ticket_label");
        var ticketNumber = PickFirst(data, "ticket_number");
        var phone        = PickFirst(data, "phone", "customer_phone", "customer_mobile", "mobile");
        var suspendNote  = PickFirst(data, "suspend_note", "suspended_note", "hold_note");

        var items = BuildItems(data, additionalNotes);

        // BusinessName is the only text field forced to a non-null value, and the role argument is
        // stored as Role.
        return new ReceiptModel(
            BusinessName: businessName ?? string.Empty,
            InvoiceNumber: docNumber,
            Date: date,
            TableLabel: tableLabel,
            TableNumber: tableName,
            OrderNumber: orderNumber,
            ServiceStaff: staffName,
            ServiceTypeLabel: serviceLabel,
            ServiceType: serviceName,
            Items: items,
            TotalLabel: totalLabel,
            TotalAmount: finalTotal,
            Role: role,
            InvoiceLabel: docLabel,
            DateLabel: dateLabel,
            ServiceStaffLabel: staffLabel,
            HeaderText: headerText,

            CustomerLabel: customerLabel,
            CustomerName: customerName,
            SalesPersonLabel: salesLabel,
            SalesPersonName: salesName,
            CommissionAgentLabel: commLabel,
            CommissionAgentName: commName,
            TableProductLabel: productLabel,
            TableQtyLabel: qtyLabel,

            TicketLabel: ticketLabel,
            TicketNumber: ticketNumber,
            Phone: phone,
            SuspendNote: suspendNote
        );
    }

    /// <summary>
    /// Builds receipt items from the flat web `lines[]` array, followed by one note row per
    /// additional-notes line. Without a `lines[]` array no items are returned.
    /// </summary>
    private static List<ReceiptItem> BuildItems(JsonElement data, string? additionalNotes)
    {
        var items = new List<ReceiptItem>();

        // Returning here also skips the note rows, so notes never appear when there is no lines
        // array.
        if (!data.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
        {
            return items;
        }

        foreach (var line in lines.EnumerateArray())
        {
            // Array entries that are not objects, such as numbers or nulls, produce no row.
            if (line.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var name        = PickFirst(line, "name", "product_name", "item_name", "product");
            var quantity    = PickFirst(line, "quantity", "qty");
            var unitPrice   = PickFirst(line, "unit_price", "unit_price_inc_tax", "price");
            var lineTotal   = PickFirst(line, "line_total", "subtotal", "total");
            var desc        = PickFirst(line, "product_description", "description");
            var sellNote    = PickFirst(line, "sell_line_note", "note");
            // Description and sell-line note are appended to the name with " - ". For example,
            // "Latte", "Large" and "no sugar" give "Latte - Large - no sugar". With no name and a
            // description of "Large", the result is " - Large".
            var combinedName = name ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(desc))
            {
                combinedName = $"{combinedName} - {desc.Trim()}";
            }
            if (!string.IsNullOrWhiteSpace(sellNote))
            {
                combinedName = $"{combinedName} - {sellNote.Trim()}";
            }

            // Description and note are also stored on their own, trimmed, besides being folded
            // into Name. A blank price or line total becomes null, while a missing quantity
            // becomes an empty string.
            items.Add(new ReceiptItem(
                Name: combinedName,
                Quantity: quantity ?? string.Empty,
                UnitPrice: string.IsNullOrWhiteSpace(unitPrice) ? null : unitPrice,
                LineTotal: string.IsNullOrWhiteSpace(lineTotal) ? null : lineTotal,
                IsDetail: false,
                Description: string.IsNullOrWhiteSpace(desc) ? null : desc.Trim(),
                Note: string.IsNullOrWhiteSpace(sellNote) ? null : sellNote.Trim()));
        }

        if (!string.IsNullOrWhiteSpace(additionalNotes))
        {
            // CRLF is replaced first so it counts as one break rather than two; any lone CR left
            // over is then treated as a break too.
            var normalized = additionalNotes.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            var notes = normalized.Split('\n');
            foreach (var rawNote in notes)
            {
                // Blank lines between notes are dropped, so "Extra napkins\r\n\r\nNo onions"
                // yields exactly two rows, "+ Extra napkins" and "+ No onions".
                var note = rawNote.Trim();
                if (note.Length == 0)
                {
                    continue;
                }

                items.Add(new ReceiptItem(
                    Name: $"+ {note}",
                    Quantity: string.Empty,
                    UnitPrice: null,
                    LineTotal: null,
                    IsDetail: true,
                    Description: null,
                    Note: null));
            }
        }

        return items;
    }

    private static string? PickFirst(JsonElement element, params string[] keys)
        => PickFirstSanitized(element, multiline: false, keys);

    private static string? PickFirstMultiline(JsonElement element, params string[] keys)
        => PickFirstSanitized(element, multiline: true, keys);

    /// <summary>
    /// A key is accepted only if both its raw value and its sanitized value are non-blank, so a
    /// value that cleans down to nothing lets the next key be tried. Single-line fields go through
    /// CleanInline and multiline ones through Clean. Null means no key produced text.
    /// </summary>
    private static string? PickFirstSanitized(JsonElement element, bool multiline, params string[] keys)
    {
        foreach (var key in keys)
        {
            var raw = JsonHelper.TryGetString(element, key);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var cleaned = multiline ? TextSanitizer.Clean(raw) : TextSanitizer.CleanInline(raw);
                if (!string.IsNullOrWhiteSpace(cleaned))
                {
                    return cleaned;
                }
            }
        }
        return null;
    }
}
