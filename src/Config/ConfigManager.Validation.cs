/*
 * The rules a parsed config must pass before it is saved or applied, checked per printer entry:
 * charPerLine within the 20..96 range that every reader clamps to, a positive paperWidth, and a
 * layout that is one of the styles the config page offers. Unnamed and duplicate entries, blank
 * devices and unknown order targets are tolerated by the later steps, and ApplyConfigAsync checks
 * the receipt printer.
 */
namespace SolsaRex.Service.Config;

public sealed partial class ConfigManager
{
    private static readonly string[] LayoutStyles = { "slim", "minimal", "detailed", "columns", "production", "android_default" };

    private static List<string> ValidateConfig(BridgeConfig cfg)
    {
        var errors = new List<string>();
        for (var i = 0; i < cfg.Printers.Count; i++)
        {
            var printer = cfg.Printers[i];
            if (printer is null)
            {
                continue;
            }

            var label = string.IsNullOrWhiteSpace(printer.Name) ? $"printers[{i}]" : $"Printer '{printer.Name.Trim()}'";
            if (printer.CharPerLine is < 20 or > 96)
            {
                errors.Add($"{label}: charPerLine {printer.CharPerLine} is outside 20..96.");
            }

            if (printer.PaperWidth is <= 0)
            {
                errors.Add($"{label}: paperWidth {printer.PaperWidth} must be positive.");
            }

            if (printer.Layout is not null && !LayoutStyles.Contains(printer.Layout.Trim().ToLowerInvariant()))
            {
                errors.Add($"{label}: layout '{printer.Layout}' is not one of {string.Join(", ", LayoutStyles)}.");
            }
        }

        return errors;
    }
}
