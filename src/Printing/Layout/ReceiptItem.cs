/*
 * One ticket row, all values as strings; IsDetail marks a component under the previous item.
 */
namespace SolsaRex.Service.Printing.Layout;

internal sealed record ReceiptItem(
    string Name,
    string Quantity,
    string? UnitPrice = null,
    string? LineTotal = null,
    bool IsDetail = false,
    string? Description = null,
    string? Note = null
);
