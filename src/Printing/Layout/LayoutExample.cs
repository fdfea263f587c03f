/*
 * Builds two sample tickets from hard-coded receipt models and runs each through its layout and
 * the layout engine: a customer bill at 42 columns and a kitchen ticket at 32 columns.
 */
namespace SolsaRex.Service.Printing.Layout;

internal static class LayoutExample
{
    public static byte[] BuildBillSlim(int paperWidth = 42)
    {
        // The positional nulls fill the remaining constructor slots in order and leave those model
        // fields unset.
        var model = new ReceiptModel(
            BusinessName: "MELVOTRO RETAIL",
            InvoiceNumber: "AS0008",
            Date: "25/01/2026 18:58",
            null,
            null,
            null,
            null,
            null,
            null,
            Items: new List<ReceiptItem>
            {
                new("Coffee", "2", "250.00", "500.00"),
                new("Sandwich", "1", "250.00", "250.00")
            },
            "TOTAL",
            TotalAmount: "750.00",
            "BILL");

        var layout = new BillSlimLayout();
        var engine = new LayoutEngine();
        return engine.Render(paperWidth, layout.Build(model, paperWidth));
    }

    public static byte[] BuildKotSlim(int paperWidth = 32)
    {
        // Invoice and date are null here, so KotSlimLayout leaves those lines out. The total slots
        // are null because a kitchen ticket prints no totals.
        var model = new ReceiptModel(
            BusinessName: "MELVOTRO KITCHEN",
            null,
            null,
            TableLabel: "Table",
            TableNumber: "T1",
            OrderNumber: "ORD-123",
            ServiceStaff: "John",
            ServiceTypeLabel: "Service",
            ServiceType: "Dine In",
            Items: new List<ReceiptItem>
            {
                new("Coffee", "2"),
                new("Sandwich", "1")
            },
            null,
            null,
            "KOT");

        var layout = new KotSlimLayout();
        var engine = new LayoutEngine();
        return engine.Render(paperWidth, layout.Build(model, paperWidth));
    }
}
