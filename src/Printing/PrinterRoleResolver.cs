/*
 * Maps a print role to a PrinterTarget made of the role, the logical printer name and the device,
 * without creating a printer. A blank role or BILL goes to the receipt printer. KOT looks up the
 * fixed order key "kitchen". Any other role is tried as a lowercased order key, then as a logical
 * printer name. Every miss falls back to the receipt printer, or failing that to the first
 * configured printer. The receipt path refuses to run while the configuration is invalid.
 */
using Microsoft.Extensions.Logging;
using SolsaRex.Service.Config;

namespace SolsaRex.Service.Printing;

public sealed class PrinterRoleResolver
{
  private readonly ILogger<PrinterRoleResolver> _logger;
  private readonly ConfigManager _configManager;

  public PrinterRoleResolver(
    ILogger<PrinterRoleResolver> logger,
    ConfigManager configManager)
  {
    _logger = logger;
    _configManager = configManager;
  }

  public PrinterTarget Resolve(string role)
  {
    var normalized = (role ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(normalized) || normalized.Equals("BILL", StringComparison.OrdinalIgnoreCase))
      return ResolveReceiptPrinter("BILL");

    if (normalized.Equals("KOT", StringComparison.OrdinalIgnoreCase))
    {
      // KOT only ever uses the order key "kitchen" and is never tried as a logical printer name.
      var kot = _configManager.GetOrderPrinter("kitchen");
      if (kot != null)
        return Target(normalized, kot);

      _logger.LogWarning("Role {Role} requested but order printer key 'kitchen' not found. Falling back to receipt printer.", normalized);
      return ResolveReceiptPrinter(normalized);
    }

    // Order keys are looked up lowercased, so "Bar" is looked up as "bar", while the logical-name
    // lookup below uses the trimmed original casing.
    var normalizedLower = normalized.Trim().ToLowerInvariant();
    var byOrderKey = _configManager.GetOrderPrinter(normalizedLower);
    if (byOrderKey != null)
      return Target(normalized, byOrderKey);

    var byLogicalName = _configManager.GetPrinter(normalized);
    if (byLogicalName != null)
      return Target(normalized, byLogicalName);

    _logger.LogWarning("Unknown print role {Role}. Falling back to receipt printer.", normalized);
    return ResolveReceiptPrinter(normalized);
  }

  private PrinterTarget ResolveReceiptPrinter(string role)
  {
    // Config validity is only checked on this receipt path; the order-key and logical-name paths
    // above return without checking HasValidConfig.
    if (!_configManager.HasValidConfig)
    {
      var snapshot = _configManager.GetRuntimeSnapshot();
      // Only the first validation error is surfaced in the exception message.
      var hint = snapshot.Errors.Count > 0
        ? $"Configuration is invalid: {snapshot.Errors[0]}. Fix solsarex.config.json and reload."
        : "Configuration is not loaded or invalid. Check solsarex.config.json.";
      throw new InvalidOperationException(hint);
    }

    var receipt = _configManager.GetReceiptPrinter();
    if (receipt != null)
      return Target(role, receipt);

    var printers = _configManager.GetConfiguredPrinters();
    var fallback = printers.FirstOrDefault();
    if (fallback != null)
    {
      _logger.LogWarning("Receipt printer not configured; using first configured printer '{PrinterName}'.", fallback.Name);
      return Target(role, fallback);
    }

    throw new InvalidOperationException("No printers are configured in solsarex.config.json. Add at least one printer to the 'printers' array.");
  }

  private static PrinterTarget Target(string role, PrinterConfig cfg)
  {
    if (cfg is null) throw new ArgumentNullException(nameof(cfg));
    // A matched entry with a blank Device throws here rather than falling back to another printer.
    if (string.IsNullOrWhiteSpace(cfg.Device))
      throw new InvalidOperationException($"Printer '{cfg.Name}' has empty device name in config.");
    return new PrinterTarget(role, cfg.Name, cfg.Device);
  }

  public sealed record PrinterTarget(string Role, string LogicalName, string DeviceName);
}
