/*
 * The config rules: what a config must pass before it is saved or applied, and how a print role
 * resolves to a configured printer with its fall-backs.
 */
using SolsaRex.Service.Printing;

namespace SolsaRex.Service.Tests;

/// <summary>
/// The "in-process" collection gives this class the one shared InProcessService fixture, built once
/// from the config copy, and xUnit runs the collection's classes one after another.
/// </summary>
[Collection("in-process")]
public sealed class ConfigRulesTests
{
    private readonly InProcessService _service;

    public ConfigRulesTests(InProcessService service)
    {
        _service = service;
    }

    /// <summary>
    /// Wraps the given printer object text in a config whose receipt printer is "R"; the $$ raw
    /// string takes {{printer}} as the hole, so single braces stay literal JSON and several
    /// comma-separated objects become several array entries.
    /// </summary>
    private IReadOnlyList<string> Errors(string printer) =>
        _service.Config.ValidateJson($$"""{"receiptPrinter":"R","printers":[{{printer}}]}""").Errors;

    [Fact]
    public void Validation_ChecksWidthPaperAndLayoutOfEachPrinter()
    {
        // Both 20 and 96 pass, so the width range is inclusive, and " Columns " passes, so the
        // layout is matched trimmed and without regard to case.
        Assert.Empty(Errors("""{"name":"R","device":"D","charPerLine":20,"paperWidth":58,"layout":" Columns "},{"name":"K","charPerLine":96,"layout":"android_default"}"""));
        Assert.Equal(
            new[] { "Printer 'R': charPerLine 19 is outside 20..96." },
            Errors("""{"name":"R","charPerLine":19}"""));
        // An unnamed printer is named by its zero-based index, and both of its faults are
        // reported, width before paper.
        Assert.Equal(
            new[] { "printers[1]: charPerLine 97 is outside 20..96.", "printers[1]: paperWidth 0 must be positive." },
            Errors("""{"name":"R"},{"charPerLine":97,"paperWidth":0}"""));
        Assert.Equal(
            new[] { "Printer 'K': layout 'fancy' is not one of slim, minimal, detailed, columns, production, android_default." },
            Errors("""{"name":"K","layout":"fancy"}"""));
    }

    [Fact]
    public void Validation_ToleratesWhatLaterStepsHandleAndRefusesWhatIsNoConfig()
    {
        // A missing receipt printer, an order printer naming no printer, empty keys, a null entry,
        // an empty name, an empty device and names that differ only in case all still count as
        // valid.
        Assert.True(_service.Config.ValidateJson("""
            {"orderPrinters":{"kitchen":"NOWHERE","":""},"printers":[null,{"name":""},{"name":"A","device":""},{"name":"a","device":"x"}]}
            """).IsValid);
        // Unparsable text yields one error carrying the parser's message after the prefix, while
        // the literal null parses but holds no config.
        Assert.StartsWith("Invalid JSON: ", _service.Config.ValidateJson("{ nope").Errors.Single());
        Assert.Equal("Config JSON was empty or invalid.", _service.Config.ValidateJson("null").Errors.Single());
    }

    [Fact]
    public void Roles_ResolveToTheKitchenOrderPrinterANamedPrinterOrTheReceiptPrinter()
    {
        PrinterRoleResolver.PrinterTarget Resolve(string role) => _service.Resolver.Resolve(role);

        // The role is trimmed but keeps its case in the target; "kot" and "KITCHEN" both reach the
        // KOT logical printer, whose device comes from the config copy.
        Assert.Equal(new PrinterRoleResolver.PrinterTarget("kot", "KOT", "KitchenPrinter"), Resolve(" kot "));
        Assert.Equal(new PrinterRoleResolver.PrinterTarget("KITCHEN", "KOT", "KitchenPrinter"), Resolve("KITCHEN"));
        Assert.Equal(new PrinterRoleResolver.PrinterTarget("receipt", "RECEIPT", "ReceiptPrinter"), Resolve("receipt"));
        // An unknown role such as BAR falls back to the receipt printer, and an empty role is
        // taken as BILL.
        Assert.Equal(new PrinterRoleResolver.PrinterTarget("BAR", "RECEIPT", "ReceiptPrinter"), Resolve("BAR"));
        Assert.Equal(new PrinterRoleResolver.PrinterTarget("BILL", "RECEIPT", "ReceiptPrinter"), Resolve(""));
        Assert.Equal("RECEIPT", Resolve("BILL").LogicalName);
    }

    [Fact]
    public void Roles_AreRefusedWhileNoValidConfigIsLoaded()
    {
        // This manager is never started, so it holds no config; using disposes it when the test
        // ends.
        using var unloaded = InProcessService.NewConfigManager();
        var resolver = new PrinterRoleResolver(Microsoft.Extensions.Logging.Abstractions.NullLogger<PrinterRoleResolver>.Instance, unloaded);

        // With nothing loaded the resolver throws rather than falling back to any printer.
        var error = Assert.Throws<InvalidOperationException>(() => resolver.Resolve("BILL"));
        Assert.Equal("Configuration is not loaded or invalid. Check solsarex.config.json.", error.Message);
    }
}
