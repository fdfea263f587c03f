/*
 * The printing jobs, each run against the service process and checked by the bytes that land in
 * the stand-in printers' folders.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolsaRex.Service.Tests;

/// <summary>
/// Tests in the "service" collection run one at a time, which they must, since every test starts
/// its own service process on the same port 6441.
/// </summary>
[Collection("service")]
public sealed class PrintingJobTests
{
    /// <summary>
    /// Init and Cut are the framing the service puts around image and HTML documents, so the
    /// expected documents below are built from these two arrays instead of repeating the bytes.
    /// </summary>
    private static readonly byte[] Init = { 0x1B, 0x40 };
    private static readonly byte[] Cut = { 0x1D, 0x56, 0x41, 0x20 };

    // 600 x 4 dots, the left half black.
    private const string WidePng = "iVBORw0KGgoAAAANSUhEUgAAAlgAAAAEAQAAAAB6znzUAAAAFUlEQVQY02NgIAbw/ycGEGXUEDcLAMBgk6kuvuWVAAAAAElFTkSuQmCC";
    // 16 x 2 dots, all black.
    private const string SmallJpeg = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAIBAQEBAQIBAQECAgICAgQDAgICAgUEBAMEBgUGBgYFBgYGBwkIBgcJBwYGCAsICQoKCgoKBggLDAsKDAkKCgr/wAALCAACABABAREA/8QAFQABAQAAAAAAAAAAAAAAAAAAAAr/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/9oACAEBAAA/AJ/x/9k=";

    [Fact]
    public async Task ListPrinters_GivesTheInstalledPrintersWithTheirPortsSortedByName()
    {
        // The await using kills the process if it is still running and deletes the temp folder
        // when the test ends, whether it passes or fails.
        await using var service = await RunningService.StartAsync();

        // Four spellings of the same request go over one connection, and each is expected to give
        // the same list.
        var answers = await service.SendAsync(
            """{"type":"list-printers"}""", """{"type":"get-printers"}""", """{"type":"list_printers"}""", """{"type":"get_printers"}""");
        var page = await service.GetJsonAsync("/printers.json");

        // Both HTTP pages are held to the same expectation as the four WebSocket answers, so all
        // six sources must agree.
        foreach (var answer in answers.Append(page).Append(await service.GetJsonAsync("/printers")))
        {
            var printers = answer.GetProperty("data").GetProperty("printers").EnumerateArray()
                .Select(p => (p.GetProperty("name").GetString(), p.GetProperty("portName").GetString())).ToArray();
            Assert.Equal(new[] { ("KitchenPrinter", "USB002"), ("ReceiptPrinter", "USB001") }, printers);
        }
    }

    [Fact]
    public async Task PrintData_PrintsExactlyTheDecodedBytesAndRefusesBadData()
    {
        await using var service = await RunningService.StartAsync();

        // The first nine messages cover each accepted payload shape: hex with spaces, a comma list
        // with 0x prefixes, Base64, a number array, plain text taken as its UTF-8 bytes, and the
        // object keys dataBase64, dataHex with - and : separators, data as text and data as an
        // array. The last three are refused: an empty string, hex with three digits, and an array
        // holding 256, which does not fit a byte.
        var answers = await service.SendAsync(
            """{"type":"print-data","payload":"1B 40 41 0A"}""",
            """{"type":"print-data","payload":"0x1B,0x40"}""",
            """{"type":"print-data","payload":"SGVsbG8="}""",
            """{"type":"print-data","payload":[27,64,0,255]}""",
            """{"type":"print-data","payload":"Hello, printer!"}""",
            """{"type":"print-data","payload":{"dataBase64":"AAEC"}}""",
            """{"type":"print-data","payload":{"dataHex":"1b-40:42"}}""",
            """{"type":"print-data","payload":{"data":"1B 43"}}""",
            """{"type":"print-data","payload":{"data":[1,2]}}""",
            """{"type":"print-data","payload":""}""",
            """{"type":"print-data","payload":{"dataHex":"1B4"}}""",
            """{"type":"print-data","payload":[1,256]}""");

        Assert.All(answers.Take(9), a => Assert.Equal("Queued.", a.GetProperty("message").GetString()));
        // An out-of-range array value gets the same message as an empty payload, not a message of
        // its own.
        Assert.Equal("No data provided for print-data.", answers[9].GetProperty("message").GetString());
        Assert.Equal("Invalid hex string.", answers[10].GetProperty("message").GetString());
        Assert.Equal("No data provided for print-data.", answers[11].GetProperty("message").GetString());
        // Skip(9) covers the three refusals, and each must also carry success false.
        Assert.All(answers.Skip(9), a => Assert.False(a.GetProperty("success").GetBoolean()));

        // Waiting for the ninth document and then half a second more gives a wrongly accepted
        // refusal time to land in the folder, where the exact nine-document comparison below would
        // catch it.
        await service.WaitForDocumentAsync("ReceiptPrinter", 9);
        await Task.Delay(500);
        // The comparison relies on the .prn file names sorting in the order the jobs were sent;
        // print-data writes the bytes exactly as decoded, with no Init or Cut added.
        Assert.Equal(
            new[]
            {
                new byte[] { 0x1B, 0x40, 0x41, 0x0A }, new byte[] { 0x1B, 0x40 }, "Hello"u8.ToArray(), new byte[] { 27, 64, 0, 255 },
                "Hello, printer!"u8.ToArray(), new byte[] { 0, 1, 2 }, new byte[] { 0x1B, 0x40, 0x42 }, new byte[] { 0x1B, 0x43 }, new byte[] { 1, 2 }
            },
            service.Documents("ReceiptPrinter"));
    }

    [Fact]
    public async Task PrintImage_SendsARasterAtMost512DotsWideThenFeedAndCut()
    {
        await using var service = await RunningService.StartAsync();
        // A ready-made raster passed as imageBase64 is expected to reach the printer unchanged,
        // with nothing added before or after it.
        var raster = new byte[] { 0x1D, 0x76, 0x30, 0x00, 0x01, 0x00, 0x01, 0x00, 0x80 };

        // The wide PNG is sent as a bare string, the JPEG as an array of byte values, the raster
        // as imageBase64, and the last message as text that is not Base64.
        var answers = await service.SendAsync(
            $$"""{"type":"print-image","payload":"{{WidePng}}"}""",
            """{"type":"print-image","payload":{"imageBytes":""" + JsonSerializer.Serialize(Convert.FromBase64String(SmallJpeg).Select(b => (int)b)) + "}}",
            "{\"type\":\"print-image\",\"payload\":{\"imageBase64\":\"" + Convert.ToBase64String(raster) + "\"}}",
            """{"type":"print-image","payload":{"imageBase64":"not base64!"}}""");

        // Only the fourth answer is checked by message; the first three must each produce one
        // document.
        Assert.Equal("No image provided for print-image.", answers[3].GetProperty("message").GetString());
        await service.WaitForDocumentAsync("ReceiptPrinter", 3);
        var documents = service.Documents("ReceiptPrinter");

        // Scaled from 600 to 512 dots: 64 bytes a row, 3 rows, the left half black.
        var wide = documents[0];
        // Init takes the first two bytes; the header's last four are the row width in bytes, 64,
        // and the row count, 3, each low byte first. Scaling 600 by 4 dots down to 512 wide gives
        // 4 × 512 / 600 ≈ 3.41 rows, so 3.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1D, 0x76, 0x30, 0x00, 64, 0, 3, 0 }, wide[..10]);
        // 10 header bytes, plus 64 × 3 = 192 raster bytes, plus one feed byte, plus the 4 cut
        // bytes, makes 207.
        Assert.Equal(10 + 64 * 3 + 1 + Cut.Length, wide.Length);
        for (var row = 0; row < 3; row++)
        {
            var bits = wide.AsSpan(10 + row * 64, 64);
            // Half of 512 dots is 256, which falls at byte 32 of each row; bytes 30 to 33 around
            // that edge are left unchecked, so rounding by the scaler there cannot fail the test.
            Assert.All(bits[..30].ToArray(), b => Assert.Equal(0xFF, b));
            Assert.All(bits[34..].ToArray(), b => Assert.Equal(0x00, b));
        }

        // The last five bytes are one 0x0A feed followed by Cut.
        Assert.Equal(new byte[] { 0x0A }.Concat(Cut), wide[^5..]);
        // The 16 by 2 JPEG is already narrower than 512 and is not scaled: 2 bytes a row, 2 rows,
        // all 0xFF, in the same Init, feed and Cut framing as the PNG.
        Assert.Equal(Init.Concat(new byte[] { 0x1D, 0x76, 0x30, 0x00, 2, 0, 2, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0x0A }).Concat(Cut), documents[1]);
        Assert.Equal(raster, documents[2]);
    }

    [Fact]
    public async Task PrintInvoiceAndCashDrawer_PrintTheInvoiceUnderItsHeaderAndPulseTheDrawer()
    {
        await using var service = await RunningService.StartAsync();

        // The first invoice names the printer KOT and wraps its fields in "invoice"; the second
        // has neither, so its whole payload is printed as the invoice and it goes to the receipt
        // printer.
        await service.SendAsync(
            """{"type":"print-invoice","payload":{"printer":"KOT","invoice":{"invoice_no":"INV-7","total":"12.50"}}}""",
            """{"type":"print-invoice","payload":{"invoice_no":"INV-8"}}""",
            """{"type":"open-cashdrawer"}""");

        var invoice = Encoding.UTF8.GetString(await service.WaitForDocumentAsync("KitchenPrinter"));
        // The invoice fields are printed as compact JSON between two 32-dash rules under a
        // two-line header, followed by three feeds and then the Cut bytes read as text.
        Assert.Equal("\u001B@Melvotro ERP\nInvoice\n" + new string('-', 32) + "\n{\"invoice_no\":\"INV-7\",\"total\":\"12.50\"}\n" + new string('-', 32) + "\n\n\n\u001DVA ", invoice);
        Assert.Contains("{\"invoice_no\":\"INV-8\"}", Encoding.UTF8.GetString(await service.WaitForDocumentAsync("ReceiptPrinter")));
        // The cash-drawer pulse is the second receipt document, after INV-8, with Init in front
        // and one feed after.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x70, 0x00, 0x19, 0xFA, 0x0A }, await service.WaitForDocumentAsync("ReceiptPrinter", 2));
    }

    [Fact]
    public async Task PrintHtml_PrintsWrappedTextOnTheRolesPrinter()
    {
        await using var service = await RunningService.StartAsync();

        // The first message tests the HTML rules: the non-breaking space entity becomes a space,
        // runs of spaces collapse, br breaks the line, block elements end a line, and script
        // content is dropped. The second uses type "print", gives char_per_line as a string and
        // holds a word longer than a line. The third has no html.
        var answers = await service.SendAsync(
            """{"type":"print-html","payload":{"role":"KOT","html":"<h1>Order&nbsp;12</h1><p>Two   burgers,<br>no onions</p><script>x()</script>"}}""",
            """{"type":"print","payload":{"role":"RECEIPT","printer_config":{"char_per_line":"20"},"html":"<div>one two three four five six seven Supercalifragilisticexpialidocious</div>"}}""",
            """{"type":"solsarex","payload":{"role":"KOT"}}""");

        Assert.Equal("No html provided for print-html.", answers[2].GetProperty("message").GetString());
        Assert.Equal(Init.Concat("Order 12\nTwo burgers,\nno onions\n\n\n\n\n\n"u8.ToArray()).Concat(Cut), await service.WaitForDocumentAsync("KitchenPrinter"));
        var wrapped = Encoding.ASCII.GetString(await service.WaitForDocumentAsync("ReceiptPrinter"));
        // At 20 characters, "one two three four" is 18 and adding " five" would make 23, so the
        // line breaks there; the 34-letter word is cut into its first 20 letters and the 14 that
        // remain.
        Assert.StartsWith("\u001B@one two three four\nfive six seven\nSupercalifragilistic\nexpialidocious\n", wrapped);
    }

    [Fact]
    public async Task PrintReceipt_PrintsTheBillLayoutAndNonAsciiLinesAsImages()
    {
        await using var service = await RunningService.StartAsync();

        // The payload asks for 32 characters a line and holds a business name with a non-ASCII
        // letter.
        var answer = await service.SendOneAsync("""
            {"type":"print-receipt","payload":{"role":"RECEIPT","paper_width":32,"data":{"business_name":"Café Uno","invoice_no":"R-1","invoice_date":"2026-12-18 10:00","total":"9.00","lines":[{"name":"Tea","quantity":"3","line_total":"9.00"}]}}}
            """);

        Assert.Equal("Queued.", answer.GetProperty("message").GetString());
        var receipt = await service.WaitForDocumentAsync("ReceiptPrinter");
        var text = Encoding.ASCII.GetString(receipt);
        // The configured 42 characters win over the payload's 32.
        Assert.Contains("\nInvoice:" + new string(' ', 42 - 8 - 3) + "R-1\n", text);
        // The item name is padded to put the quantity at character 15, and 42 − 15 − 4 leaves 23
        // spaces, so the four-character line total ends at the right margin.
        Assert.Contains("Tea" + new string(' ', 11) + "3" + new string(' ', 42 - 15 - 4) + "9.00\n", text);
        Assert.Contains("TOTAL", text);
        // "Café Uno" is drawn: 512 dots (64 bytes) wide, bold and centred.
        var raster = text.IndexOf("\u001Dv0\0", StringComparison.Ordinal);
        Assert.True(raster > 0);
        // Byte 4 after the start of the command is the low byte of the width in bytes: 64 for 512
        // dots.
        Assert.Equal(64, receipt[raster + 4]);
        // The non-ASCII name appears only as an image, never as text.
        Assert.DoesNotContain("Caf", text);
        Assert.EndsWith("\n\n\n\u001DVA ", text);
    }

    [Fact]
    public async Task PrinterHints_PickTheNamedPrinterElseTheReceiptThenTheFirstConfiguredPrinter()
    {
        await using (var service = await RunningService.StartAsync())
        {
            // Five print-data hints and three printer_config paths go out in order, and each
            // document is matched below by its single byte or its invoice number.
            await service.SendAsync(
                """{"type":"print-data","payload":{"printer":"KOT","dataHex":"01"}}""",
                """{"type":"print-data","payload":{"printerName":"ReceiptPrinter","dataHex":"02"}}""",
                """{"type":"print-data","payload":{"printerLogicalName":"kot","dataHex":"03"}}""",
                """{"type":"print-data","payload":{"orderPrinterKey":"Kitchen","dataHex":"04"}}""",
                """{"type":"print-data","payload":{"orderKey":"no-such-key","dataHex":"05"}}""",
                """{"type":"print-receipt","payload":{"role":"RECEIPT","printer_config":{"path":"USB002"},"data":{"invoice_no":"P-6"}}}""",
                """{"type":"print-receipt","payload":{"role":"RECEIPT","printer_config":{"path":"KitchenPrinter"},"data":{"invoice_no":"P-7"}}}""",
                """{"type":"print-receipt","payload":{"role":"RECEIPT","printer_config":{"path":"KOT"},"data":{"invoice_no":"P-8"}}}""");

            // Six documents are expected on the kitchen printer (hints 01, 03 and 04 plus all
            // three paths) and two on the receipt printer.
            await service.WaitForDocumentAsync("KitchenPrinter", 6);
            await service.WaitForDocumentAsync("ReceiptPrinter", 2);
            var kitchen = service.Documents("KitchenPrinter");
            Assert.Equal(new byte[] { 1 }, kitchen[0]);
            // The logical name "kot" matches in spite of its lower case.
            Assert.Equal(new byte[] { 3 }, kitchen[1]);
            // orderPrinterKey "Kitchen" also lands on KitchenPrinter.
            Assert.Equal(new byte[] { 4 }, kitchen[2]);
            // The paths USB002 (a port), KitchenPrinter (a device name) and KOT (a logical name)
            // all reach the kitchen printer.
            Assert.All(kitchen[3..], d => Assert.Contains("P-", Encoding.ASCII.GetString(d)));
            // The unknown orderKey falls back to the receipt printer, next to the document that
            // named ReceiptPrinter outright.
            Assert.Equal(new[] { new byte[] { 2 }, new byte[] { 5 } }, service.Documents("ReceiptPrinter"));
        }

        // In the second service, receiptPrinter names no configured printer and the receipt entry
        // is moved to the end, so KOT becomes the first configured printer; BAR is added with an
        // empty device.
        await using (var service = await RunningService.StartAsync(config =>
        {
            config["receiptPrinter"] = "MISSING";
            var printers = config["printers"]!.AsArray();
            var receipt = printers[0]!;
            printers.RemoveAt(0);
            printers.Add(receipt);
            printers.Add(new JsonObject { ["name"] = "BAR", ["device"] = "" });
        }))
        {
            var answers = await service.SendAsync(
                """{"type":"open-cashdrawer"}""",
                """{"type":"print-html","payload":{"role":"BAR","html":"x"}}""");

            // With no usable receipt printer, the drawer pulse goes to the first configured
            // printer, which is now KitchenPrinter.
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x70, 0x00, 0x19, 0xFA, 0x0A }, await service.WaitForDocumentAsync("KitchenPrinter"));
            Assert.Equal("Printer 'BAR' has empty device name in config.", answers[1].GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task FailingPrinter_IsReportedInHealthAndTheNextJobStillPrints()
    {
        // GHOST's device matches no installed printer, so its job is accepted and then fails in
        // the queue instead of being refused.
        await using var service = await RunningService.StartAsync(config =>
            config["printers"]!.AsArray().Add(new JsonObject { ["name"] = "GHOST", ["device"] = "NoSuchPrinter" }));

        // The jobId from the answer is kept so it can be matched against the last job on the
        // health page.
        var failed = (await service.SendOneAsync("""{"type":"print-data","payload":{"printer":"GHOST","dataHex":"01"}}""")).GetProperty("data").GetProperty("jobId").GetString();
        // Jobs finish after the answer is sent; last_job only becomes an object once a job has
        // finished.
        await service.WaitUntilAsync(() => service.GetJsonAsync("/health.json").Result.GetProperty("queue").GetProperty("last_job").ValueKind == JsonValueKind.Object, "the job to finish");
        var health = await service.GetJsonAsync("/health.json");
        var lastJob = health.GetProperty("queue").GetProperty("last_job");
        // The failed job is reported under its logical printer name, GHOST.
        Assert.Equal((failed, "GHOST", "failed"), (lastJob.GetProperty("job_id").GetString(), lastJob.GetProperty("role").GetString(), lastJob.GetProperty("status").GetString()));
        var lastError = health.GetProperty("last_error");
        Assert.Equal("PRINT_FAILED", lastError.GetProperty("code").GetString());
        Assert.Contains("'NoSuchPrinter' (Win32 error 1801)", lastError.GetProperty("message").GetString());

        // A job with no printer hint, sent right after the failure, still prints, so the failure
        // did not stop the queue.
        await service.SendOneAsync("""{"type":"print-data","payload":{"dataHex":"02"}}""");
        Assert.Equal(new byte[] { 2 }, await service.WaitForDocumentAsync("ReceiptPrinter"));
    }

    [Fact]
    public async Task HealthPrinters_ShowEachConfiguredPrinterAndReadinessFollowsThem()
    {
        await using (var service = await RunningService.StartAsync(config =>
        {
            // The KOT entry's device is given as its port, in lower case with spaces around it.
            config["printers"]![1]!["device"] = " usb002 ";
            config["printers"]!.AsArray().Add(new JsonObject { ["name"] = "GHOST", ["device"] = "NoSuchPrinter" });
        }))
        {
            var printers = (await service.GetJsonAsync("/health.json")).GetProperty("printers").EnumerateArray()
                .Select(p => (p.GetProperty("logical_name").GetString(), p.GetProperty("configured").GetString(), p.GetProperty("resolved").GetString(), p.GetProperty("exists").GetBoolean()))
                .ToArray();
            // Health shows the device as configured once trimmed, the installed printer it
            // resolved to, and for GHOST no resolution and exists false.
            Assert.Equal(new[] { ("RECEIPT", "ReceiptPrinter", "ReceiptPrinter", true), ("KOT", "usb002", "KitchenPrinter", true), ("GHOST", "NoSuchPrinter", (string?)null, false) }, printers);
            // One unresolvable printer among resolvable ones still leaves /ready at 200.
            Assert.Equal(HttpStatusCode.OK, (await service.Http.GetAsync("/ready")).StatusCode);
        }

        await using (var service = await RunningService.StartAsync(config =>
        {
            config["printers"]![0]!["device"] = "Elsewhere";
            config["printers"]![1]!["device"] = "Nowhere";
        }))
        {
            // With neither shipped printer resolvable, /ready answers 503.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await service.Http.GetAsync("/ready")).StatusCode);
        }
    }
}
