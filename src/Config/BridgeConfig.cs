/*
 * Defines the JSON shape of the bridge configuration: a receipt printer, a map of order printers,
 * and a list of printer entries with optional layout settings, all bound by camelCase property
 * names.
 */
using SolsaRex.Service.Printing.Layout;
using System.Text.Json.Serialization;

namespace SolsaRex.Service.Config;

public sealed class BridgeConfig
{
    [JsonPropertyName("receiptPrinter")]
    public string ReceiptPrinter { get; set; } = string.Empty;

    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive.
    /// </summary>
    [JsonPropertyName("orderPrinters")]
    public Dictionary<string, string> OrderPrinters { get; set; } = new(StringComparer.Ordinal);

    [JsonPropertyName("printers")]
    public List<PrinterConfig> Printers { get; set; } = new();
}

public sealed class PrinterConfig
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The printer health refresh trims and resolves this name; a blank value marks the printer as
    /// not existing.
    /// </summary>
    [JsonPropertyName("device")]
    public string Device { get; set; } = string.Empty;

    /// <summary>
    /// The nullable settings are null when the JSON omits them.
    /// </summary>
    [JsonPropertyName("charPerLine")]
    public int? CharPerLine { get; set; }

    [JsonPropertyName("layout")]
    public string? Layout { get; set; }

    [JsonPropertyName("paperWidth")]
    public int? PaperWidth { get; set; }

    [JsonPropertyName("kotSettings")]
    public KotSettings? KotSettings { get; set; }
}
