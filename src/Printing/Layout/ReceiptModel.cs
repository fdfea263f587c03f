/*
 * Defines an immutable record with the fields for one receipt or kitchen ticket, and a separate
 * mutable settings class that the record can reference. Every value, including the date and the
 * total, is held as a ready-made string, so nothing here formats or calculates anything.
 */
namespace SolsaRex.Service.Printing.Layout;

/// <summary>
/// Parameters up to Role are required; every one after it defaults to null, so callers pass only
/// the labels and sections they need.
/// </summary>
internal sealed record ReceiptModel(
    string BusinessName,
    string InvoiceNumber,
    string Date,
    string TableLabel,
    string TableNumber,
    string OrderNumber,
    string ServiceStaff,
    string ServiceTypeLabel,
    string ServiceType,
    IEnumerable<ReceiptItem> Items,
    string TotalLabel,
    string TotalAmount,
    string Role,
    string? InvoiceLabel = null,
    string? DateLabel = null,
    string? ServiceStaffLabel = null,
    string? HeaderText = null,
    string? CustomerLabel = null,
    string? CustomerName = null,
    string? SalesPersonLabel = null,
    string? SalesPersonName = null,
    string? CommissionAgentLabel = null,
    string? CommissionAgentName = null,
    string? TableProductLabel = null,
    string? TableQtyLabel = null,
    string? UpdateLabel = null,
    string? UpdateTimestamp = null,
    KotSettings? KotSettings = null,
    string? TicketLabel = null,
    string? TicketNumber = null,
    string? Phone = null,
    string? SuspendNote = null
);

/// <summary>
/// A new instance turns on every section except ShowBusinessName, which starts false.
/// </summary>
public sealed class KotSettings
{
    public bool ShowBusinessName { get; set; }
    public bool EnableDeltaPrint { get; set; } = true;
    public bool ShowHeader { get; set; } = true;
    public bool ShowTable { get; set; } = true;
    public bool ShowServiceType { get; set; } = true;
    public bool ShowInvoiceNo { get; set; } = true;
    public bool ShowDate { get; set; } = true;
    public bool ShowStaff { get; set; } = true;
    public bool ShowCustomer { get; set; } = true;
    public bool ShowTotalItems { get; set; } = true;
}
