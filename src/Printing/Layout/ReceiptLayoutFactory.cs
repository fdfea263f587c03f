/*
 * Picks a receipt layout from a role and an optional style. Both are trimmed and compared in upper
 * case.
 */
namespace SolsaRex.Service.Printing.Layout;

internal static class ReceiptLayoutFactory
{
    public static IReceiptLayout Create(string? role, string? layoutStyle = null)
    {
        // A missing or blank role means a bill.
        var normalizedRole = string.IsNullOrWhiteSpace(role)
            ? "BILL"
            : role.Trim().ToUpperInvariant();

        var style = (layoutStyle ?? string.Empty).Trim().ToUpperInvariant();

        // Kitchen roles choose a layout by style, and an unknown or empty style gives the slim
        // kitchen layout; " kitchen " with "detailed" gives KotDetailedLayout. Every other role,
        // recognised or not, gets the slim bill, and its style is ignored.
        return normalizedRole switch
        {
            "KOT" or "KOT_SLIM" or "KITCHEN" => style switch
            {
                "MINIMAL" => new KotMinimalLayout(),
                "DETAILED" => new KotDetailedLayout(),
                "COLUMNS" => new KotColumnsLayout(),
                "PRODUCTION" => new KotProductionLayout(),
                "ANDROID_DEFAULT" => new KotAndroidDefaultLayout(),
                _ => new KotSlimLayout()
            },
            "BILL_SLIM" or "RECEIPT" or "RECEIPT_SLIM" => new BillSlimLayout(),
            _ => new BillSlimLayout()
        };
    }
}
