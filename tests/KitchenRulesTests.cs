/*
 * The rules that kitchen tickets rest on: the delta against the bill's last ticket (line keys,
 * quantity parsing, negative, unchanged and keyless lines, invoice_data filtering), the print mode
 * that each ticket offers, each kitchen layout style, and how the dialog helper's answer is read.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SolsaRex.Service.Messaging;
using SolsaRex.Service.Printing;

namespace SolsaRex.Service.Tests;

/// <summary>
/// Shares the single InProcessService with the config tests, so its queue and bill database hold
/// the jobs of every test here.
/// </summary>
[Collection("in-process")]
public sealed class KitchenRulesTests
{
    private readonly InProcessService _service;

    public KitchenRulesTests(InProcessService service)
    {
        _service = service;
    }

    /// <summary>
    /// Builds a print-receipt payload for the KOT role; each line is an anonymous object, so field
    /// names and value kinds vary per case.
    /// </summary>
    private static object Receipt(string invoice, params object[] lines) =>
        new { role = "KOT", data = new { invoice_no = invoice, lines } };

    /// <summary>
    /// QueueKitchenReceipt leaves the answer pending; setting WhenDone to true stands for the
    /// worker finishing the job, which lets the dispatcher answer "Printed.". Nothing is sent to a
    /// printer.
    /// </summary>
    private async Task<PrintJobQueue.PrintJob> PrintAsync(object payload)
    {
        var (job, answer) = _service.QueueKitchenReceipt(payload);
        job.WhenDone!.TrySetResult(true);
        Assert.Equal("Printed.", (await answer).Message);
        return job;
    }

    [Fact]
    public async Task Delta_KeysLinesBySubSkuThenSkuThenNameAndKeepsEachQuantityChange()
    {
        // A fresh invoice number per test keeps earlier bill records in the shared database from
        // serving as this ticket's last ticket.
        var invoice = Guid.NewGuid().ToString("N");
        // The first ticket stores the baseline; the two Dumpling lines share the key D and sum to
        // 3.
        await PrintAsync(Receipt(invoice,
            new { sub_sku = "S1", sku = "A", name = "Burger", quantity = "2" },
            new { sku = "B", name = "Fries", qty = "1" },
            new { name = "Tea", quantity = "1" },
            new { name = "Soup", quantity = "3" },
            new { name = "Water", quantity = "1" },
            new { sku = 7, name = "Cola", quantity = "1" },
            new { sku = "D", name = "Dumpling", quantity = "2" },
            new { sku = "D", name = "Dumpling", quantity = "1" }));

        // Burger keeps sub_sku S1, so it matches despite a new sku and name; Fries match by sku
        // with qty 1.5 against 1; TEA matches Tea regardless of case; Soup drops from 3 to 1; Cake
        // is new; Water is gone; Cola's numeric sku 7 matches; the Dumplings now sum to 4.
        var job = await PrintAsync(Receipt(invoice,
            new { sub_sku = "S1", sku = "Z", name = "Burger (large)", quantity = "2" },
            new { sku = "B", name = "Fries (salted)", qty = 1.5 },
            new { name = "TEA", quantity = 1 },
            new { name = "Soup", quantity = "1" },
            new { name = "Cake", quantity = "2" },
            new { sku = 7, name = "Cola", quantity = "2" },
            new { sku = "D", name = "Dumpling", quantity = "2" },
            new { sku = "D", name = "Dumpling", quantity = "2" }));

        // A ticket with changes defaults to the delta, and the shown preview is the delta one.
        Assert.Equal(PrintModePreference.Delta, job.DefaultPrintMode);
        Assert.Equal(job.PreviewText, job.DeltaPreviewText);
        var delta = job.DeltaPreviewText!;
        Assert.Contains("Updated KOT: ", delta);
        // Quantities are differences: Fries 1.5 - 1 = 0.5, Soup 1 - 3 = -2, Cake 2 - 0, Cola 2 -
        // 1.
        Assert.Contains("1) Fries (salted)\n   Qty : 0.5\n", delta);
        Assert.Contains("2) Soup\n   Qty : -2.00\n", delta);
        Assert.Contains("3) Cake\n   Qty : 2.00\n", delta);
        Assert.Contains("4) Cola\n   Qty : 1.00\n", delta);
        // Lines that share a key are compared by their sums: 3, then 4 dumplings.
        Assert.Contains("5) Dumpling\n   Qty : 1.00\n", delta);
        // Exactly five changed lines: the unchanged Burger and Tea and the removed Water are left
        // out.
        Assert.DoesNotContain("6)", delta);
        Assert.DoesNotContain("Burger", delta);
        Assert.DoesNotContain("Tea", delta, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("Water", delta);
        // The full preview lists the second payload as sent, with its own quantity text and its
        // new names.
        Assert.Contains("1) Burger (large)\n   Qty : 2\n", job.FullPreviewText);
        Assert.DoesNotContain("Updated KOT", job.FullPreviewText);
    }

    [Fact]
    public async Task Modes_AFirstTicketPrintsInFullAndAnUnchangedOneHasAnEmptyDelta()
    {
        var invoice = Guid.NewGuid().ToString("N");
        // No earlier record exists for this invoice, so the first ticket offers only the full
        // print.
        var first = await PrintAsync(Receipt(invoice, new { sku = "A", name = "Burger", quantity = "2" }));
        Assert.Equal(PrintModePreference.Full, first.DefaultPrintMode);
        Assert.Null(first.ExecuteDeltaAsync);
        Assert.NotNull(first.ExecuteFullAsync);
        Assert.Equal(first.FullPreviewText, first.PreviewText);

        // "2.00" and "2" parse to the same quantity, so nothing changed: no delta preview and full
        // as default, yet a delta action is still set.
        var again = await PrintAsync(Receipt(invoice, new { sku = "A", name = "Burger", quantity = "2.00" }));
        Assert.Equal(PrintModePreference.Full, again.DefaultPrintMode);
        Assert.Null(again.DeltaPreviewText);
        Assert.NotNull(again.ExecuteFullAsync);
        // The delta action exists and prints nothing (the job's printer does not exist here).
        await again.ExecuteDeltaAsync!(CancellationToken.None);

        // A line without a key cannot be matched, so it is always a change.
        var keyless = Guid.NewGuid().ToString("N");
        // product_name supplies the printed name but not a key.
        await PrintAsync(Receipt(keyless, new { product_name = "Special", quantity = "1" }));
        var repeated = await PrintAsync(Receipt(keyless, new { product_name = "Special", quantity = "1" }));
        // The identical keyless line counts as new again, so the repeat defaults to the delta.
        Assert.Equal(PrintModePreference.Delta, repeated.DefaultPrintMode);
        Assert.Contains("1) Special\n", repeated.DeltaPreviewText);
    }

    [Fact]
    public async Task Delta_FiltersInvoiceDataLinesToTheChangedOnesInTheBillRecord()
    {
        var invoice = Guid.NewGuid().ToString("N");
        // Builds the same bill with Burger's quantity varied; invoice_data.lines mirrors the lines
        // by sku and adds one keyless note.
        object Payload(string qtyA) => new
        {
            role = "KOT",
            data = new
            {
                invoice_no = invoice,
                lines = new[] { new { sku = "A", name = "Burger", quantity = qtyA }, new { sku = "B", name = "Fries", quantity = "1" } },
                invoice_data = new { lines = new object[] { new { sku = "A", quantity = qtyA }, new { sku = "B", quantity = "1" }, new { note = "keyless" } } }
            }
        };
        await PrintAsync(Payload("2"));

        // Burger goes from 2 to 5, a change of 3; Fries stays at 1.
        await PrintAsync(Payload("5"));

        // Reads the service's bill database directly; Pooling=False keeps this connection out of
        // the pool once disposed.
        using var db = new SqliteConnection($"Data Source={_service.BillDbPath};Pooling=False");
        db.Open();
        using var command = db.CreateCommand();
        // Takes the newest record for this bill, the one written by the second ticket.
        command.CommandText = "SELECT payload_json FROM bill_records WHERE bill_number = $bill ORDER BY id DESC LIMIT 1;";
        command.Parameters.AddWithValue("$bill", invoice);
        var data = JsonDocument.Parse((string)command.ExecuteScalar()!).RootElement.GetProperty("data");
        // The stored lines keep only Burger, holding the change 3.00 instead of the sent 5.
        Assert.Equal("""[{"sku":"A","name":"Burger","quantity":"3.00"}]""", data.GetProperty("lines").GetRawText());
        // invoice_data lines are filtered by the same keys down to A, while the keyless note is
        // kept.
        Assert.Equal("""[{"sku":"A","quantity":"3.00"},{"note":"keyless"}]""", data.GetProperty("invoice_data").GetProperty("lines").GetRawText());
    }

    /// <summary>
    /// Each case pairs a layout name with a regex its preview must match.
    /// </summary>
    [Theory]
    [InlineData("slim", @"-\n#  Product\n1\) Burger\n   Qty : 2\n")]
    [InlineData("minimal", @"^ +KOT +\n1\) Burger\n   Qty : 2\n")]
    [InlineData("detailed", @"Cafe Uno")]
    [InlineData("columns", @"\n1\) Burger {30}\| 2\n")]
    [InlineData("production", @"KITCHEN ORDER TICKET")]
    [InlineData("android_default", @"\n1\) 2 x Burger\n")]
    public async Task KitchenLayouts_TakeThePayloadsStyleWhereThePrinterHasNone(string layout, string pattern)
    {
        // InProcessService removed the kitchen printer's layout, so the payload's layout decides
        // the style; its paper_width of 32 shows that the printer's width wins.
        var job = await PrintAsync(new
        {
            role = "KOT",
            layout,
            paper_width = 32,
            data = new { business_name = "Cafe Uno", lines = new[] { new { name = "Burger", quantity = "2" } } }
        });

        var preview = job.PreviewText!;
        Assert.Matches(pattern, preview);
        // Only the detailed style prints the business name, and every style but minimal draws a
        // dashed rule.
        Assert.Equal(layout == "detailed", preview.Contains("Cafe Uno"));
        Assert.Equal(layout != "minimal", preview.Contains("---"));
        // The kitchen printer's 42 characters win over the payload's 32.
        var lines = preview.Split('\n');
        // At least one line uses the full 42 characters and none exceeds them.
        Assert.Contains(lines, line => line.Length == 42);
        Assert.All(lines, line => Assert.True(line.Length <= 42));
    }

    [Fact]
    public void HelperResult_IsReadAsOneZeroOrJsonWithTheChosenMode()
    {
        (bool Ok, bool Approved, PrintModePreference Mode) Parse(string result)
        {
            // Out parameters come back through the args array, so slots 1 and 2 start as null and
            // are read after the call.
            var args = new object?[] { result, null, null };
            var ok = (bool)Dialog("TryParseHelperResult").Invoke(null, args)!;
            return (ok, (bool)args[1]!, (PrintModePreference)args[2]!);
        }

        // The bare answers "1" and "0" approve or cancel and leave the mode to the config default.
        Assert.Equal((true, true, PrintModePreference.ConfigDefault), Parse("1"));
        Assert.Equal((true, false, PrintModePreference.ConfigDefault), Parse("0"));
        // In JSON the mode is matched regardless of case, and an unknown mode falls back to the
        // config default while approval is still read.
        Assert.Equal((true, true, PrintModePreference.Delta), Parse("""{"approved":true,"mode":"Delta"}"""));
        Assert.Equal((true, false, PrintModePreference.Full), Parse("""{"approved":false,"mode":"full"}"""));
        Assert.Equal((true, true, PrintModePreference.ConfigDefault), Parse("""{"approved":true,"mode":"sideways"}"""));
        // JSON without "approved" and empty text are both rejected.
        Assert.False(Parse("""{"mode":"Full"}""").Ok);
        Assert.False(Parse("").Ok);
    }

    [Fact]
    public void HelperExitCode_StandsInForAMissingResult()
    {
        (bool Mapped, bool Approved, string Status, string? Message) Map(int? exitCode)
        {
            // The exit code and the three out parameters share one args array, read back after the
            // call.
            var args = new object?[] { exitCode, null, null, null };
            var mapped = (bool)Dialog("TryMapHelperExitCode").Invoke(null, args)!;
            return (mapped, (bool)args[1]!, (string)args[2]!, (string?)args[3]);
        }

        // Codes 10, 11 and 12 map to approved, cancelled and error; only the error carries a
        // message, and 0 or no code is not mapped.
        Assert.Equal((true, true, "approved", (string?)null), Map(10));
        Assert.Equal((true, false, "cancelled", (string?)null), Map(11));
        var error = Map(12);
        Assert.Equal((true, false, "error"), (error.Mapped, error.Approved, error.Status));
        Assert.NotNull(error.Message);
        Assert.False(Map(0).Mapped);
        Assert.False(Map(null).Mapped);
    }

    /// <summary>
    /// Looks up a non-public static method of the internal dialog type by name; if either is
    /// renamed the lookup gives null and the test fails at Invoke.
    /// </summary>
    private static MethodInfo Dialog(string name) =>
        typeof(MessageDispatcher).Assembly.GetType("SolsaRex.Service.Printing.PrintConfirmationDialog")!
            .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
}
