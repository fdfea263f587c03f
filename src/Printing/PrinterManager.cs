/*
 * Turns a caller's printer hints into a loaded EscPosPrinter. CreateFromHint tries the sources in
 * a fixed order: logical name, then device or port hint, then order-printer key, then the receipt
 * printer, then the first configured printer, and throws only when all of these fail. Every
 * successful path ends in Create, which builds a new printer over the shared raw transport and
 * loads the chosen PrinterConfig. CreateByDeviceName handles names that have no config entry by
 * building a config on the fly.
 */
using Microsoft.Extensions.Logging;
using SolsaRex.Service.Config;

namespace SolsaRex.Service.Printing;

/// <summary>
/// Resolves printer configuration by name and creates printer instances.
/// </summary>
public sealed class PrinterManager
{
  private readonly ILogger<PrinterManager> _logger;
  private readonly ILoggerFactory _loggerFactory;
  private readonly ConfigManager _configManager;
  private readonly RawPrinterTransport _transport;
  private readonly WindowsPrinterLookup _printerLookup;

  public PrinterManager(
    ILogger<PrinterManager> logger,
    ILoggerFactory loggerFactory,
    ConfigManager configManager,
    RawPrinterTransport transport,
    WindowsPrinterLookup printerLookup)
  {
    _logger = logger;
    _loggerFactory = loggerFactory;
    _configManager = configManager;
    _transport = transport;
    _printerLookup = printerLookup;
  }

  /// <summary>Resolve logical name first, then optional Electron order key for kitchen/casher labels.</summary>
  public EscPosPrinter CreateFromHint(string? logicalName, string? orderPrinterKey)
  {
    // Passes a null device hint, so this overload only consults the logical name, the order key
    // and the receipt or default printers.
    return CreateFromHint(logicalName, orderPrinterKey, null);
  }

  public EscPosPrinter CreateFromHint(string? logicalName, string? orderPrinterKey, string? deviceOrPortHint)
  {
    // A non-blank logical name wins outright, and the other hints are ignored. An unknown logical
    // name never reaches the order-key or receipt fallbacks, because CreateByLogicalName treats it
    // as a device name instead.
    if (!string.IsNullOrWhiteSpace(logicalName))
      return CreateByLogicalName(logicalName);

    if (!string.IsNullOrWhiteSpace(deviceOrPortHint))
    {
      // The hint is first tried as a config key, so a hint that names a configured printer uses
      // that entry's full settings rather than a bare device.
      var byHint = _configManager.GetPrinter(deviceOrPortHint);
      if (byHint != null)
      {
        _logger.LogInformation("Printer hint '{Hint}' matched config entry '{Printer}'.", deviceOrPortHint, byHint.Name);
        return Create(byHint);
      }

      // If the hint matches no config entry, the OS lookup gets a chance, and any non-blank name
      // it returns is used as the device.
      var resolved = _printerLookup.TryResolvePrinterName(deviceOrPortHint);
      if (!string.IsNullOrWhiteSpace(resolved))
      {
        _logger.LogInformation("Resolved printer hint '{Hint}' -> '{Device}'.", deviceOrPortHint, resolved);
        return CreateByDeviceName(resolved);
      }

      // Last resort for a device hint: the hint text is used verbatim. This branch never falls
      // through to the order-key or receipt defaults.
      _logger.LogWarning("Could not resolve printer hint '{Hint}'. Treating it as a Windows printer device name.", deviceOrPortHint);
      return CreateByDeviceName(deviceOrPortHint);
    }

    if (!string.IsNullOrWhiteSpace(orderPrinterKey))
    {
      var byOrder = _configManager.GetOrderPrinter(orderPrinterKey);
      if (byOrder != null)
        return Create(byOrder);

      // A missing order key is not an error here; control continues to the receipt and
      // first-printer fallbacks below.
      _logger.LogWarning("Order printer key '{Key}' not found in config. Falling back to receipt/default printer.", orderPrinterKey);
    }

    var receiptPrinter = _configManager.GetReceiptPrinter();
    if (receiptPrinter != null)
      return Create(receiptPrinter);

    var printers = _configManager.GetConfiguredPrinters();
    // "First" means the first entry in the order GetConfiguredPrinters returns them.
    var fallback = printers.FirstOrDefault();
    if (fallback != null)
    {
      _logger.LogWarning("Receipt printer not configured; using first configured printer '{PrinterName}'.", fallback.Name);
      return Create(fallback);
    }

    throw new InvalidOperationException("No printers are configured. Update solsarex.config.json.");
  }

  /// <summary>Creates printer configuration from logical name (receipt/kitchen).</summary>
  public EscPosPrinter CreateByLogicalName(string logicalName)
  {
    var printer = _configManager.GetPrinter(logicalName);
    if (printer != null)
      return Create(printer);

    _logger.LogWarning("Logical printer '{LogicalName}' not found in config. Treating it as a Windows printer device name.", logicalName);
    return CreateByDeviceName(logicalName);
  }

  /// <summary>Creates an OS-level printer target from explicit device or port string.</summary>
  public EscPosPrinter CreateByDeviceName(string deviceName)
  {
    if (string.IsNullOrWhiteSpace(deviceName))
      throw new ArgumentException("Device name was empty.", nameof(deviceName));

    // The comparison ignores case, so this device name is rejected in any casing before a printer
    // object is built.
    if (deviceName.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException("Microsoft Print to PDF is not supported for RAW ESC/POS printing. Select a physical ESC/POS printer.");

    // Name and Device are both set to the same string, so logs and errors for an unconfigured
    // device show the raw device name.
    var printer = new PrinterConfig { Name = deviceName, Device = deviceName };
    return Create(printer);
  }

  private EscPosPrinter Create(PrinterConfig cfg)
  {
    // Nothing is cached: each call yields a fresh printer with its own logger, and all of them
    // share the one injected transport.
    var printer = new EscPosPrinter(_transport, _loggerFactory.CreateLogger<EscPosPrinter>());
    printer.Load(cfg);
    return printer;
  }
}
