/*
 * The kitchen ticket jobs, run against the service process: the preview dialog is shown by the
 * print-confirm helper and answered with xdotool, and the tickets land in the stand-in kitchen
 * printer's folder.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolsaRex.Service.Tests;

/// <summary>
/// Tests in the "service" collection run one after another, each against a service process it
/// starts itself.
/// </summary>
[Collection("service")]
public sealed class KitchenTicketJobTests
{
    /// <summary>
    /// Builds the message text for a KOT ticket with table T5 and staff Ann; each tuple becomes one
    /// line with sku, name and quantity as strings.
    /// </summary>
    private static string Kot(string invoice, params (string Sku, string Name, string Qty)[] lines) =>
        JsonSerializer.Serialize(new
        {
            type = "print-receipt",
            payload = new
            {
                role = "KOT",
                data = new { invoice_no = invoice, table_name = "T5", service_staff = "Ann", lines = lines.Select(l => new { sku = l.Sku, name = l.Name, quantity = l.Qty }) }
            }
        });

    /// <summary>
    /// The send starts before the keys go out because the answer only arrives once the dialog is
    /// closed; awaiting it first would leave the dialog unanswered.
    /// </summary>
    private static async Task<string> SendAnsweredAsync(RunningService service, string message, params string[] keys)
    {
        var answer = service.SendOneAsync(message);
        await RunningService.AnswerDialogAsync(keys);
        return (await answer).GetProperty("message").GetString()!;
    }

    /// <summary>
    /// ASCII keeps each printer byte as one character, so control codes stay visible to the
    /// asserts.
    /// </summary>
    private static string Text(byte[] document) => Encoding.ASCII.GetString(document);

    [Fact]
    public async Task KitchenTicket_PrintsTheFullTicketWhenApprovedAndNothingWhenCancelled()
    {
        // Each test starts its own process, disposed by await using when the test ends.
        await using var service = await RunningService.StartAsync();

        // Return approves the dialog; the kitchen printer then holds exactly one document.
        Assert.Equal("Printed.", await SendAnsweredAsync(service, Kot("K-1", ("B1", "Burger", "2"), ("F1", "Fries", "1")), "Return"));
        var ticket = Text(service.Documents("KitchenPrinter").Single());
        Assert.Contains("KOT", ticket);
        Assert.Contains("INVOICE NO.: K-1", ticket);
        Assert.Contains("Staff: Ann", ticket);
        Assert.Contains("1) Burger\n   Qty : 2\n", ticket);
        Assert.Contains("2) Fries\n   Qty : 1\n", ticket);
        // The ticket ends with the ESC/POS GS V cut command and its two parameter bytes.
        Assert.EndsWith("\u001DVA ", ticket);

        // Escape cancels: the answer reports it, no new document appears, and the health report
        // records the last job as cancelled.
        Assert.Equal("Print cancelled by user.", await SendAnsweredAsync(service, Kot("K-2", ("B1", "Burger", "1")), "Escape"));
        Assert.Single(service.Documents("KitchenPrinter"));
        Assert.Equal("cancelled", (await service.GetJsonAsync("/health.json")).GetProperty("queue").GetProperty("last_job").GetProperty("status").GetString());
    }

    [Fact]
    public async Task RepeatedKitchenTicket_OffersTheDeltaFirstAndTheFullTicketOnRequest()
    {
        await using var service = await RunningService.StartAsync();
        // The first ticket for K-3 sets the baseline of Burger 2 and Fries 1.
        await SendAnsweredAsync(service, Kot("K-3", ("B1", "Burger", "2"), ("F1", "Fries", "1")), "Return");

        // Burger rises to 3, Fries is unchanged and Cola is new.
        var changed = Kot("K-3", ("B1", "Burger", "3"), ("F1", "Fries", "1"), ("C1", "Cola", "2"));
        Assert.Equal("Printed.", await SendAnsweredAsync(service, changed, "Return"));
        // The second document is the delta: Burger 1.00, Cola 2.00 and no Fries.
        var delta = Text(service.Documents("KitchenPrinter")[1]);
        Assert.Contains("Updated KOT: ", delta);
        Assert.Contains("1) Burger\n   Qty : 1.00\n", delta);
        Assert.Contains("2) Cola\n   Qty : 2.00\n", delta);
        Assert.DoesNotContain("Fries", delta);

        // Alt+D picks the delta, which is empty for an unchanged resend, so the answer is still
        // "Printed." but no document is added.
        Assert.Equal("Printed.", await SendAnsweredAsync(service, changed, "alt+d", "Return"));
        Assert.Equal(2, service.Documents("KitchenPrinter").Length);

        // Alt+F picks the full ticket, which prints every line with its sent quantity and no delta
        // heading.
        Assert.Equal("Printed.", await SendAnsweredAsync(service, Kot("K-3", ("B1", "Burger", "4"), ("F1", "Fries", "1"), ("C1", "Cola", "2")), "alt+f", "Return"));
        var full = Text(service.Documents("KitchenPrinter")[2]);
        Assert.DoesNotContain("Updated KOT", full);
        Assert.Contains("1) Burger\n   Qty : 4\n", full);
        Assert.Contains("2) Fries\n   Qty : 1\n", full);
        Assert.Contains("3) Cola\n   Qty : 2\n", full);
    }

    [Fact]
    public async Task KitchenPrinterWithoutDeltaPrint_PrintsTheFullTicketAgain()
    {
        // Turns delta printing off in the kotSettings of printers[1], the kitchen printer.
        await using var service = await RunningService.StartAsync(config =>
            config["printers"]![1]!["kotSettings"] = new JsonObject { ["enableDeltaPrint"] = false });
        await SendAnsweredAsync(service, Kot("K-4", ("B1", "Burger", "2")), "Return");

        await SendAnsweredAsync(service, Kot("K-4", ("B1", "Burger", "3"), ("C1", "Cola", "1")), "Return");

        // With delta printing off, the changed resend prints the whole ticket with the new
        // quantities.
        var second = Text(service.Documents("KitchenPrinter")[1]);
        Assert.DoesNotContain("Updated KOT", second);
        Assert.Contains("1) Burger\n   Qty : 3\n", second);
        Assert.Contains("2) Cola\n   Qty : 1\n", second);
    }

    [Fact]
    public async Task KitchenLayout_ComesFromThePrinterElseThePayloadWithItsSwitches()
    {
        // The kitchen printer loses its layout and gets showTable false, so the payload's
        // production style applies.
        await using var service = await RunningService.StartAsync(config =>
        {
            config["printers"]![1]!.AsObject().Remove("layout");
            config["printers"]![1]!["kotSettings"] = new JsonObject { ["showTable"] = false };
        });
        // KITCHEN is used as the role here and resolves to the kitchen printer as KOT does.
        var message = JsonSerializer.Serialize(new
        {
            type = "print-receipt",
            payload = new { role = "KITCHEN", layout = "production", data = new { invoice_no = "K-5", table_name = "T9", lines = new[] { new { name = "Soup", quantity = "1" } } } }
        });

        await SendAnsweredAsync(service, message, "Return");
        var production = Text(service.Documents("KitchenPrinter").Single());
        Assert.Contains("KITCHEN ORDER TICKET", production);
        Assert.Contains("TOTAL ITEMS: 1", production);
        // showTable false keeps table T9 off the production ticket.
        Assert.DoesNotContain("T9", production);

        // Posts layout minimal for the kitchen printer; the next bill, renamed to K-6, is expected
        // in the minimal style with the table line and without a dashed rule.
        await service.Http.PostAsJsonAsync("/config", new { kotPrinter = "KitchenPrinter", layout = "minimal" });
        await SendAnsweredAsync(service, message.Replace("K-5", "K-6"), "Return");
        var minimal = Text(service.Documents("KitchenPrinter")[1]);
        Assert.DoesNotContain("KITCHEN ORDER TICKET", minimal);
        Assert.Contains("Table: T9", minimal);
        Assert.DoesNotContain("-----", minimal);
    }

    [Fact]
    public async Task ConfigTestPreview_ShowsTheSampleTicketAndAnswersTheDialogsResult()
    {
        await using var service = await RunningService.StartAsync();
        // One body serves both runs; the preview prints nothing either way.
        var body = new { charPerLine = 32, layout = "production", kotSettings = new { showTable = true } };

        var approved = service.Http.PostAsJsonAsync("/config/test-preview", body);
        await RunningService.AnswerDialogAsync("Return");
        var result = JsonDocument.Parse(await (await approved).Content.ReadAsStringAsync()).RootElement;
        // Return gives approved with status "approved"; Escape below gives false and "cancelled".
        Assert.Equal((true, "approved"), (result.GetProperty("approved").GetBoolean(), result.GetProperty("status").GetString()));

        var cancelled = service.Http.PostAsJsonAsync("/config/test-preview", body);
        await RunningService.AnswerDialogAsync("Escape");
        result = JsonDocument.Parse(await (await cancelled).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal((false, "cancelled"), (result.GetProperty("approved").GetBoolean(), result.GetProperty("status").GetString()));
        // Neither preview leaves a document at the kitchen printer.
        Assert.Empty(service.Documents("KitchenPrinter"));
    }

    [Fact]
    public async Task ConfigTestPrint_PrintsTheSampleKitchenTicketOnceApproved()
    {
        await using var service = await RunningService.StartAsync();

        // Requests a test print of the sample ticket at 42 characters in production style; the
        // dialog still has to be approved.
        var answer = service.Http.PostAsJsonAsync("/config/test-print", new { charPerLine = 42, layout = "production" });
        await RunningService.AnswerDialogAsync("Return");
        var result = JsonDocument.Parse(await (await answer).Content.ReadAsStringAsync()).RootElement;

        // On success the printer holds one document built from the sample bill TEST-9999 and its
        // bulk test item.
        Assert.True(result.GetProperty("success").GetBoolean());
        var ticket = Text(service.Documents("KitchenPrinter").Single());
        Assert.Contains("TEST PRINT JOB", ticket);
        Assert.Contains("INVOICE NO.: TEST-9999", ticket);
        Assert.Contains("Test Item 2 (Bulk)", ticket);
    }
}
