/*
 * Turns each incoming request into a response by matching its trimmed, case-insensitive type to a
 * handler. Most handlers pick a printer, build bytes or text, and put a closure on the shared
 * print queue, so the reply only confirms queuing and the printing happens later. A printer comes
 * either from payload hints (printer name, order key or config path) through the printer manager,
 * or from a role such as KOT or BILL through the role resolver. For kitchen roles, a receipt is
 * compared with the last stored state for the same bill number in a local SQLite file, and only
 * the changed quantities are kept. Receipts are logged to bill_records, and kitchen receipts wait
 * up to two minutes for a print confirmation before answering.
 */
using System.Text.Json;
using SolsaRex.Service.Config;
using SolsaRex.Service.Helpers;
using SolsaRex.Service.Printing;

namespace SolsaRex.Service.Messaging;

public sealed class MessageDispatcher
{
    private readonly ILogger<MessageDispatcher> _logger;
    private readonly ConfigManager _configManager;
    private readonly WindowsPrinterLookup _printerLookup;
    private readonly PrinterManager _printerManager;
    private readonly PrinterRoleResolver _printerRoleResolver;
    /// <summary>
    /// Shared queue for every print handler. When TryEnqueue returns false nothing was queued, and
    /// the handler records QUEUE_FULL on the health state and returns a failure.
    /// </summary>
    private readonly PrintJobQueue _printJobQueue;
    private readonly Health.HealthState _healthState;

    public MessageDispatcher(
        ILogger<MessageDispatcher> logger,
        ConfigManager configManager,
        WindowsPrinterLookup printerLookup,
        PrinterManager printerManager,
        PrinterRoleResolver printerRoleResolver,
        PrintJobQueue printJobQueue,
        Health.HealthState healthState)
    {
        _logger = logger;
        _configManager = configManager;
        _printerLookup = printerLookup;
        _printerManager = printerManager;
        _printerRoleResolver = printerRoleResolver;
        _printJobQueue = printJobQueue;
        _healthState = healthState;
    }

    /// <summary>
    /// Never throws for a null request or a blank type; both return a failure response. The type is
    /// trimmed and lower-cased with invariant rules, so " Print-Receipt" reaches the receipt
    /// handler. Only print-receipt is truly asynchronous; the other handlers run synchronously and
    /// are wrapped with Task.FromResult.
    /// </summary>
    public Task<ResponseDto> DispatchAsync(RequestDto request, CancellationToken ct)
    {
        if (request is null)
        {
            // There is no request to echo here, so this response carries no RequestId, unlike the
            // ones built by Failure.
            return Task.FromResult(new ResponseDto
            {
                Success = false,
                Message = "Request was null."
            });
        }

        if (string.IsNullOrWhiteSpace(request.Type))
        {
            return Task.FromResult(Failure(request, "Missing request type."));
        }

        var type = request.Type.Trim();
        _logger.LogInformation("Dispatching type={Type} requestId={RequestId}", type, request.RequestId ?? "-");

        // This catch sees exceptions thrown synchronously by the handlers. HandlePrintReceiptAsync
        // is an async method, so its exceptions are captured in the task it returns and reach the
        // caller through that task, not through this catch.
        try
        {
            // Aliases share handlers: print, solsarex and print-html all go to HandlePrintHtml, and
            // the four list/get printer spellings all go to HandleListPrinters.
            return type.ToLowerInvariant() switch
            {
                "check-status" => Task.FromResult(HandleCheckStatus(request)),
                "print-invoice" => Task.FromResult(HandlePrintInvoice(request)),
                "print-receipt" => HandlePrintReceiptAsync(request, ct),
                "print-html" => Task.FromResult(HandlePrintHtml(request)),
                "print" => Task.FromResult(HandlePrintHtml(request)),
                "solsarex" => Task.FromResult(HandlePrintHtml(request)),
                "print-data" => Task.FromResult(HandlePrintData(request)),
                "print-image" => Task.FromResult(HandlePrintImage(request)),
                "open-cashdrawer" => Task.FromResult(HandleOpenCashdrawer(request)),
                "list-printers" => Task.FromResult(HandleListPrinters(request)),
                "get-printers" => Task.FromResult(HandleListPrinters(request)),
                "list_printers" => Task.FromResult(HandleListPrinters(request)),
                "get_printers" => Task.FromResult(HandleListPrinters(request)),
                _ => Task.FromResult(Failure(request, $"Unsupported request type '{type}'."))
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception while dispatching type={Type} requestId={RequestId}", type, request.RequestId ?? "-");
            return Task.FromResult(Failure(request, ex.Message));
        }
    }

    /// <summary>
    /// Reports runtime, machine name, how many printers are configured, and the receipt printer's
    /// logical name. The name is an empty string when no receipt printer is configured.
    /// </summary>
    private ResponseDto HandleCheckStatus(RequestDto request)
    {
        var runtimeVersion = Environment.Version.ToString();
        var configured = _configManager.GetConfiguredPrinters();
        var receiptLogicalName = _configManager.GetReceiptPrinter()?.Name ?? string.Empty;

        var data = new StatusData(
            Service: "SolsaRex.Service",
            RuntimeVersion: runtimeVersion,
            MachineName: Environment.MachineName,
            ConfiguredPrinters: configured.Count,
            ReceiptPrinter: receiptLogicalName);

        return Success(request, "ok", data);
    }

    /// <summary>
    /// The printer is resolved from the payload hints right away, but the drawer command runs only
    /// when the queue worker invokes the closure. The response therefore carries a job id, not the
    /// outcome of opening the drawer.
    /// </summary>
    private ResponseDto HandleOpenCashdrawer(RequestDto request)
    {
        var (printerName, orderKey) = ExtractPrinterHints(request.Payload);
        var printer = _printerManager.CreateFromHint(printerName, orderKey);

        _logger.LogInformation("open-cashdrawer using printer={PrinterLogicalName} device={Device}", printer.LogicalName, printer.DeviceName ?? "-");

        var id = Guid.NewGuid();
        if (!_printJobQueue.TryEnqueue(new PrintJobQueue.PrintJob(
                id,
                DateTimeOffset.UtcNow,
                printer.LogicalName,
                $"open-cashdrawer printer={printer.LogicalName} device={printer.DeviceName ?? "-"}",
                _ =>
                {
                    printer.OpenDrawer();
                    return Task.CompletedTask;
                })))
        {
            _healthState.RecordError("QUEUE_FULL", "Print queue is full.", DateTimeOffset.UtcNow);
            return Failure(request, "Print queue is full. Try again.");
        }

        return Success(request, "Queued.", new { jobId = id });
    }

    /// <summary>
    /// Lists installed printers sorted by name, ignoring case. The same name is sent under both
    /// name and printerName, so callers that expect either key can read it.
    /// </summary>
    private ResponseDto HandleListPrinters(RequestDto request)
    {
        var printers = _printerLookup.GetPrinters()
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => new { name = p.Name, printerName = p.Name, portName = p.PortName })
            .ToList();

        _logger.LogInformation("Returning {Count} installed printers for requestId={RequestId}", printers.Count, request.RequestId ?? "-");

        return Success(request, "Printers fetched.", new { printers = printers, count = printers.Count });
    }

    /// <summary>
    /// ExtractBytes accepts several payload shapes. Null or empty results are rejected before any
    /// printer is resolved, so bad input never reaches the queue.
    /// </summary>
    private ResponseDto HandlePrintData(RequestDto request)
    {
        var payload = request.Payload;
        var bytes = ExtractBytes(payload);
        if (bytes is null || bytes.Length == 0)
        {
            return Failure(request, "No data provided for print-data.");
        }

        var (printerName, orderKey) = ExtractPrinterHints(payload);
        var printer = _printerManager.CreateFromHint(printerName, orderKey);

        _logger.LogInformation("print-data using printer={PrinterLogicalName} device={Device} bytes={Length}", printer.LogicalName, printer.DeviceName ?? "-", bytes.Length);

        var id = Guid.NewGuid();
        if (!_printJobQueue.TryEnqueue(new PrintJobQueue.PrintJob(
                id,
                DateTimeOffset.UtcNow,
                printer.LogicalName,
                $"print-data bytes={bytes.Length} printer={printer.LogicalName} device={printer.DeviceName ?? "-"}",
                _ =>
                {
                    // The closure captures the decoded bytes and sends them to the printer
                    // unchanged; this handler adds no formatting and no cut.
                    printer.PrintData(bytes);
                    return Task.CompletedTask;
                })))
        {
            _healthState.RecordError("QUEUE_FULL", "Print queue is full.", DateTimeOffset.UtcNow);
            return Failure(request, "Print queue is full. Try again.");
        }

        return Success(request, "Queued.", new { jobId = id, bytes = bytes.Length });
    }

    /// <summary>
    /// Mirrors HandlePrintData, but decodes through ExtractImageBytes and hands the bytes to
    /// PrintImage instead of sending them raw.
    /// </summary>
    private ResponseDto HandlePrintImage(RequestDto request)
    {
        var payload = request.Payload;
        var imageBytes = ExtractImageBytes(payload);
        if (imageBytes is null || imageBytes.Length == 0)
        {
            return Failure(request, "No image provided for print-image.");
        }

        var (printerName, orderKey) = ExtractPrinterHints(payload);
        var printer = _printerManager.CreateFromHint(printerName, orderKey);

        _logger.LogInformation("print-image using printer={PrinterLogicalName} device={Device} bytes={Length}", printer.LogicalName, printer.DeviceName ?? "-", imageBytes.Length);

        var id = Guid.NewGuid();
        if (!_printJobQueue.TryEnqueue(new PrintJobQueue.PrintJob(
                id,
                DateTimeOffset.UtcNow,
                printer.LogicalName,
                $"print-image bytes={imageBytes.Length} printer={printer.LogicalName} device={printer.DeviceName ?? "-"}",
                _ =>
                {
                    printer.PrintImage(imageBytes);
                    return Task.CompletedTask;
                })))
        {
            _healthState.RecordError("QUEUE_FULL", "Print queue is full.", DateTimeOffset.UtcNow);
            return Failure(request, "Print queue is full. Try again.");
        }

        return Success(request, "Queued.", new { jobId = id, bytes = imageBytes.Length });
    }

    /// <summary>
    /// Converts HTML to wrapped plain text for a role's printer and queues it with a paper cut.
    /// BILL is never printed here: it is logged to the bill database and acknowledged as a success.
    /// </summary>
    private ResponseDto HandlePrintHtml(RequestDto request)
    {
        var payload = request.Payload;
        // A missing role defaults to BILL, so a request without a role is logged and ignored
        // rather than printed.
        var role = JsonHelper.TryGetString(payload, "role") ?? "BILL";
        var normalizedRole = NormalizeRole(role);
        if (normalizedRole == "BILL")
        {
            // BILL must be generated on the browser so HTML/CSS/QRCode renders consistently.
            _logger.LogInformation("Ignoring print-html role=BILL (BILL must be browser-printed).");
            SaveBillRecord(request, normalizedRole, _logger);
            return Success(request, "Ignored BILL role.");
        }

        var html = JsonHelper.TryGetString(payload, "html");
        if (string.IsNullOrWhiteSpace(html))
        {
            return Failure(request, "No html provided for print-html.");
        }

        PrinterRoleResolver.PrinterTarget target;
        try
        {
            // The resolver gets the role as sent, not the normalized one. Any exception it throws
            // becomes a failure response carrying the exception's message.
            target = _printerRoleResolver.Resolve(role);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed resolving printer for role={Role}", role);
            return Failure(request, ex.Message);
        }

        // Width precedence: a payload printer_config.char_per_line that parses to a positive
        // integer replaces the configured width, which in turn replaces 42. The result is clamped
        // to 20..96. For example, config 48 with payload "64" gives 64; payload "0" or "abc" keeps
        // 48; payload "120" clamps to 96.
        var printerCfg = _configManager.GetPrinter(target.LogicalName);
        var charPerLine = printerCfg?.CharPerLine ?? 42;
        var pcCharLine = JsonHelper.TryGetNestedString(payload, "printer_config", "char_per_line");
        if (!string.IsNullOrWhiteSpace(pcCharLine) && int.TryParse(pcCharLine, out var parsedCpl) && parsedCpl > 0)
            charPerLine = parsedCpl;
        charPerLine = Math.Clamp(charPerLine, 20, 96);

        // The printer is built from the resolved device name; payload printer hints play no part
        // in this handler.
        var printer = _printerManager.CreateByDeviceName(target.DeviceName);
        _logger.LogInformation(
            "print-html using ESC/POS text role={Role} printer={PrinterLogicalName} device={Device} width={Width}",
            target.Role,
            target.LogicalName,
            target.DeviceName,
            charPerLine);

        var text = HtmlToText(html);
        // Initial capacity only, sized from the text length to avoid regrowth; it does not limit
        // the output.
        var sb = new System.Text.StringBuilder(Math.Max(text.Length + 64, 256));
        AppendWrapped(sb, text, charPerLine);
        sb.AppendLine();
        var output = sb.ToString();

        var id = Guid.NewGuid();
        // This job is tagged with the role, while the other handlers tag jobs with the printer's
        // logical name.
        if (!_printJobQueue.TryEnqueue(new PrintJobQueue.PrintJob(
                id,
                DateTimeOffset.UtcNow,
                target.Role,
                $"print-html role={target.Role} printer={target.LogicalName} device={target.DeviceName}",
                _ =>
                {
                    printer.PrintText(output, cut: true);
                    return Task.CompletedTask;
                })))
        {
            _healthState.RecordError("QUEUE_FULL", "Print queue is full.", DateTimeOffset.UtcNow);
            return Failure(request, "Print queue is full. Try again.");
        }

        return Success(request, "Queued.", new { jobId = id });
    }

    /// <summary>
    /// Greedy fixed-width wrap. Each line is cut at most width characters in, at the last space
    /// inside that window when there is one after its first character, and otherwise hard-split.
    /// Example at width 10: "hello big world" gives the window "hello big ", breaks at index 9, and
    /// emits "hello big" and then "world".
    /// </summary>
    private static void AppendWrapped(System.Text.StringBuilder sb, string text, int width)
    {
        // Wrap to fixed width.
        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        var lines = normalized.Split('\n');
        foreach (var rawLine in lines)
        {
            // Trailing whitespace is dropped, and an empty line is kept as a blank output line so
            // paragraph gaps survive.
            var line = rawLine.TrimEnd();
            if (line.Length == 0)
            {
                sb.AppendLine();
                continue;
            }

            var remaining = line;
            var start = 0;
            while (start < remaining.Length)
            {
                var take = Math.Min(width, remaining.Length - start);
                var end = start + take;
                if (end < remaining.Length)
                {
                    // Prefer breaking at whitespace if available.
                    var slice = remaining.Substring(start, take);
                    var lastSpace = slice.LastIndexOf(' ');
                    // A space at window index 0 does not count, so a word longer than the width is
                    // hard-split: at width 5, "abcdefgh" becomes "abcde" and "fgh".
                    if (lastSpace > 0)
                    {
                        end = start + lastSpace;
                    }
                }

                // Trimming removes leading spaces from the chunk, and chunks that are only spaces
                // are not emitted.
                var chunk = remaining.Substring(start, end - start).Trim();
                if (chunk.Length > 0)
                {
                    sb.AppendLine(chunk);
                }

                start = end;
                // Only spaces are skipped here, so the next chunk never starts with one; tabs are
                // not skipped.
                while (start < remaining.Length && remaining[start] == ' ')
                {
                    start++;
                }
            }
        }
    }

    /// <summary>
    /// Builds a plain-text receipt from payload.data, with no printer commands. The sections come
    /// in a fixed order: centered and wrapped header, separator, invoice number and date, bill-to
    /// block, item lines, totals, payments, footer. It returns a fixed error line when data is not
    /// an object.
    /// </summary>
    private static string BuildReceiptText(JsonElement payload, int width)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Object)
        {
            return "Invalid receipt payload.\r\n";
        }

        var sb = new System.Text.StringBuilder(2048);

        // Header.
        AppendCenteredIfPresent(sb, JsonHelper.TryGetString(data, "business_name"), width);
        AppendCenteredIfPresent(sb, JsonHelper.TryGetString(data, "location_name"), width);
        AppendWrappedIfPresent(sb, JsonHelper.TryGetString(data, "address"), width);
        AppendWrappedIfPresent(sb, JsonHelper.TryGetString(data, "contact"), width);
        AppendWrappedIfPresent(sb, JsonHelper.TryGetString(data, "header_text"), width);
        // Takes up to five optional sub-heading fields, sub_heading_line1 through
        // sub_heading_line5, printing the ones present in that order.
        for (var i = 1; i <= 5; i++)
        {
            AppendWrappedIfPresent(sb, JsonHelper.TryGetString(data, $"sub_heading_line{i}"), width);
        }

        AppendSeparator(sb, width);

        // Invoice meta.
        var heading = JsonHelper.TryGetString(data, "invoice_heading");
        if (!string.IsNullOrWhiteSpace(heading))
        {
            AppendCenteredIfPresent(sb, heading, width);
        }

        // The invoice label defaults to "Invoice No." and is used without an added colon, while
        // the date label below gets a colon appended.
        var invoiceNoLabel = JsonHelper.TryGetString(data, "invoice_no_prefix") ?? "Invoice No.";
        var invoiceNo = JsonHelper.TryGetString(data, "invoice_no");
        if (!string.IsNullOrWhiteSpace(invoiceNo))
        {
            AppendKeyValue(sb, invoiceNoLabel, invoiceNo, width);
        }

        var dateLabel = JsonHelper.TryGetString(data, "date_label") ?? "Date";
        var invoiceDate = JsonHelper.TryGetString(data, "invoice_date");
        if (!string.IsNullOrWhiteSpace(invoiceDate))
        {
            AppendKeyValue(sb, dateLabel + ":", invoiceDate, width);
        }

        // The address can contain HTML, so it goes through the same sanitizer as print-html before
        // wrapping.
        var billTo = HtmlToText(JsonHelper.TryGetString(data, "customer_info_address"));
        if (!string.IsNullOrWhiteSpace(billTo))
        {
            AppendSeparator(sb, width);
            AppendWrapped(sb, billTo, width);
        }

        // Lines.
        if (data.TryGetProperty("lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
        {
            AppendSeparator(sb, width);
            // Entries that are not JSON objects are skipped. Each item prints its wrapped name,
            // then its details line, then a blank line.
            foreach (var line in lines.EnumerateArray())
            {
                if (line.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var name = JsonHelper.TryGetString(line, "name") ?? string.Empty;
                var qty = JsonHelper.TryGetString(line, "quantity") ?? string.Empty;
                var unitPrice = JsonHelper.TryGetString(line, "unit_price") ?? string.Empty;
                var lineTotal = JsonHelper.TryGetString(line, "line_total") ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(name))
                {
                    AppendWrapped(sb, name, width);
                }

                var details = BuildItemDetails(qty, unitPrice, lineTotal);
                if (!string.IsNullOrWhiteSpace(details))
                {
                    AppendWrapped(sb, details, width);
                }

                sb.AppendLine();
            }
        }

        AppendSeparator(sb, width);

        // Totals.
        var subtotalLabel = JsonHelper.TryGetString(data, "subtotal_label");
        var subtotal = JsonHelper.TryGetString(data, "subtotal_exc_tax");
        AppendKeyValueIfPresent(sb, subtotalLabel, subtotal, width);

        var totalLabel = JsonHelper.TryGetString(data, "total_label");
        var total = JsonHelper.TryGetString(data, "total");
        AppendKeyValueIfPresent(sb, totalLabel, total, width);

        if (data.TryGetProperty("payments", out var payments) && payments.ValueKind == JsonValueKind.Array)
        {
            // The "Payments:" heading is written once, just before the first payment whose method
            // or amount is not blank; payments with both blank are skipped.
            var any = false;
            foreach (var p in payments.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var method = JsonHelper.TryGetString(p, "method");
                var amount = JsonHelper.TryGetString(p, "amount");
                if (string.IsNullOrWhiteSpace(method) && string.IsNullOrWhiteSpace(amount))
                {
                    continue;
                }

                if (!any)
                {
                    any = true;
                    sb.AppendLine();
                    AppendWrapped(sb, "Payments:", width);
                }

                // A payment with an amount but no method is labelled "Payment".
                AppendKeyValue(sb, method ?? "Payment", amount ?? string.Empty, width);
            }
        }

        var footer = HtmlToText(JsonHelper.TryGetString(data, "footer_text"));
        if (!string.IsNullOrWhiteSpace(footer))
        {
            sb.AppendLine();
            AppendSeparator(sb, width);
            AppendWrapped(sb, footer, width);
        }

        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Writes a full-width rule of dashes, for example 42 dashes at the default width.
    /// </summary>
    private static void AppendSeparator(System.Text.StringBuilder sb, int width)
    {
        sb.AppendLine(new string('-', width));
    }

    private static void AppendCenteredIfPresent(System.Text.StringBuilder sb, string? text, int width)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        AppendCentered(sb, text, width);
    }

    private static void AppendKeyValueIfPresent(System.Text.StringBuilder sb, string? label, string? value, int width)
    {
        if (string.IsNullOrWhiteSpace(label) && string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        AppendKeyValue(sb, label ?? string.Empty, value ?? string.Empty, width);
    }

    private static void AppendWrappedIfPresent(System.Text.StringBuilder sb, string? text, int width)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        AppendWrapped(sb, text, width);
    }

    /// <summary>
    /// Centers by left-padding with the floor of half the free space. At width 42, "CAFE" (4 chars)
    /// gets 19 leading spaces. Text as wide as the line or wider is written as-is, unwrapped.
    /// </summary>
    private static void AppendCentered(System.Text.StringBuilder sb, string text, int width)
    {
        var t = text.Trim();
        if (t.Length == 0)
        {
            return;
        }

        if (t.Length >= width)
        {
            sb.AppendLine(t);
            return;
        }

        var left = Math.Max(0, (width - t.Length) / 2);
        sb.Append(' ', left).AppendLine(t);
    }

    /// <summary>
    /// Puts the label on the left and the value flush right on one line when both fit with at least
    /// one space between them. Otherwise the label goes on its own line and the value is wrapped
    /// below it. When either side is empty, the other is wrapped alone.
    /// </summary>
    private static void AppendKeyValue(System.Text.StringBuilder sb, string label, string value, int width)
    {
        var l = (label ?? string.Empty).Trim();
        var v = (value ?? string.Empty).Trim();

        if (l.Length == 0)
        {
            AppendWrapped(sb, v, width);
            return;
        }

        if (v.Length == 0)
        {
            AppendWrapped(sb, l, width);
            return;
        }

        if (l.Length + 1 + v.Length <= width)
        {
            // Example at width 20: "Total" and "12.50" need 11 characters, so the label is padded
            // to 15 and the value ends exactly at column 20.
            sb.Append(l.PadRight(width - v.Length)).AppendLine(v);
            return;
        }

        sb.AppendLine(l);
        AppendWrapped(sb, v, width);
    }

    /// <summary>
    /// Formats one item's quantity, unit price and total from their strings without doing any
    /// arithmetic. Example: "2", "3.50", "7.00" gives "2 x 3.50 = 7.00"; "2" and "3.50" give "2 x
    /// 3.50"; a total alone gives the total; a quantity alone gives the quantity.
    /// </summary>
    private static string BuildItemDetails(string qty, string unitPrice, string lineTotal)
    {
        var q = qty.Trim();
        var up = unitPrice.Trim();
        var tot = lineTotal.Trim();

        if (q.Length == 0 && up.Length == 0 && tot.Length == 0)
        {
            return string.Empty;
        }

        // Prefer provided line_total.
        if (tot.Length > 0 && (q.Length > 0 || up.Length > 0))
        {
            return $"{q} x {up} = {tot}".Trim();
        }

        if (q.Length > 0 && up.Length > 0)
        {
            return $"{q} x {up}";
        }

        if (tot.Length > 0)
        {
            return tot;
        }

        return (q + " " + up).Trim();
    }

    /// <summary>
    /// Prints the nested invoice object when the payload has one, and otherwise the whole payload.
    /// The printer comes from the payload hints, and the invoice layout is left to PrintInvoice
    /// when the job runs.
    /// </summary>
    private ResponseDto HandlePrintInvoice(RequestDto request)
    {
        var payload = request.Payload;
        var (printerName, orderKey) = ExtractPrinterHints(payload);

        var invoiceElement = payload;
        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("invoice", out var nested))
        {
            invoiceElement = nested;
        }

        var printer = _printerManager.CreateFromHint(printerName, orderKey);

        _logger.LogInformation("print-invoice using printer={PrinterLogicalName} device={Device}", printer.LogicalName, printer.DeviceName ?? "-");

        var id = Guid.NewGuid();
        if (!_printJobQueue.TryEnqueue(new PrintJobQueue.PrintJob(
                id,
                DateTimeOffset.UtcNow,
                printer.LogicalName,
                $"print-invoice printer={printer.LogicalName} device={printer.DeviceName ?? "-"}",
                _ =>
                {
                    printer.PrintInvoice(invoiceElement);
                    return Task.CompletedTask;
                })))
        {
            _healthState.RecordError("QUEUE_FULL", "Print queue is full.", DateTimeOffset.UtcNow);
            return Failure(request, "Print queue is full. Try again.");
        }

        return Success(request, "Queued.", new { jobId = id });
    }

    /// <summary>
    /// Steps, in order: honour is_enabled, validate data, pick the role, build a kitchen delta
    /// against stored state, log the bill, save the new state, drop BILL, choose a printer and
    /// width, render the main, full and delta tickets, queue the job, and for kitchen roles wait
    /// for confirmation. Moving the state save ahead of the delta lookup would make every
    /// comparison see the current payload and find no changes.
    /// </summary>
    private async Task<ResponseDto> HandlePrintReceiptAsync(RequestDto request, CancellationToken ct)
    {
        var payload = request.Payload;
        // Only an explicit false stops processing; in that case nothing is logged or printed, yet
        // the response is still a success. A missing or true is_enabled continues.
        var isEnabled = JsonHelper.TryGetBool(payload, "is_enabled");
        if (isEnabled.HasValue && isEnabled.Value == false)
        {
            return Success(request, "Printing disabled.");
        }

        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.Object)
        {
            return Failure(request, "Invalid receipt payload.");
        }

        // The role is read from the payload top level first, then from data, and defaults to BILL.
        var role = JsonHelper.TryGetString(payload, "role") ?? JsonHelper.TryGetString(data, "role") ?? "BILL";
        var normalizedRole = NormalizeRole(role);

        // receiptData keeps the full incoming data even if data is later switched to the delta. It
        // feeds the full kitchen ticket and is the fallback source for date_time_format.
        var receiptData = data;
        var recordRequest = request;
        RequestDto? effectiveRequest = null;
        var isDeltaKOT = false;
        var usedDeltaPayload = false;
        var billNumber = ExtractBillNumber(payload);
        // Delta printing defaults to on. It is turned off only by a kitchen printer config whose
        // KotSettings.EnableDeltaPrint is false; a resolver or config failure here leaves it on.
        var allowDeltaKOT = true;
        if (normalizedRole is "KOT" or "KITCHEN")
        {
            try
            {
                var target = _printerRoleResolver.Resolve(normalizedRole);
                var printerConfig = _configManager.GetPrinter(target.LogicalName);
                allowDeltaKOT = printerConfig?.KotSettings?.EnableDeltaPrint ?? true;
            }
            catch
            {
                allowDeltaKOT = true;
            }
        }

        // The comparison needs a bill number. The prior payload is the last raw payload stored for
        // this bill number and role.
        if (normalizedRole is "KOT" or "KITCHEN" && !string.IsNullOrWhiteSpace(billNumber))
        {
            var priorPayload = TryGetLastBillStatePayload(billNumber, normalizedRole, _logger);
            if (!string.IsNullOrWhiteSpace(priorPayload) &&
                TryBuildDeltaReceiptPayload(request.Payload, priorPayload, out var deltaPayloadJson, out var changedLineCount))
            {
                isDeltaKOT = true;
                // No changed lines: the request counts as a delta, but there is nothing new to
                // print, so effectiveRequest stays null and the job's delta action becomes a
                // no-op.
                if (changedLineCount == 0)
                {
                    usedDeltaPayload = true;
                }
                else
                {
                    // Changes found: effectiveRequest carries the delta payload, whose lines hold
                    // only the quantity differences.
                    effectiveRequest = CloneWithPayload(request, deltaPayloadJson);
                }
            }
        }

        // The recorded request, payload and data switch to the delta only when delta printing is
        // allowed. With it disabled, the delta may still be built, but logging and the main ticket
        // use the full payload.
        if (allowDeltaKOT && effectiveRequest is not null)
        {
            recordRequest = effectiveRequest;
            payload = recordRequest.Payload;
            data = payload.TryGetProperty("data", out var deltaData) && deltaData.ValueKind == JsonValueKind.Object
                ? deltaData
                : data;
        }

        // Runs before the BILL check, so BILL receipts are still logged even though they are not
        // printed.
        SaveBillRecord(recordRequest, normalizedRole, _logger);
        if (normalizedRole is "KOT" or "KITCHEN" && !string.IsNullOrWhiteSpace(billNumber))
        {
            // Stores the original full payload, not the delta, so the next request for this bill
            // is compared with the complete latest order.
            SaveBillState(billNumber, normalizedRole, request.Payload.GetRawText(), _logger);
        }

        if (normalizedRole == "BILL")
        {
            // BILL receipts are generated in the browser so formatting is consistent.
            _logger.LogInformation("Ignoring print-receipt role=BILL (BILL must be browser-printed).");
            return Success(request, "Ignored BILL role.");
        }

        var printerConfigHint = JsonHelper.TryGetNestedString(payload, "printer_config", "path");
        var (printerNameHint, orderKey) = ExtractPrinterHints(payload);

        EscPosPrinter printer;
        PrinterConfig? config;

        // Kitchen roles always go through the role resolver and ignore payload hints. Other roles
        // use the hints when any is present, otherwise the resolver. Resolve is not guarded here,
        // so its exceptions fault the returned task.
        if (normalizedRole is "KITCHEN" or "KOT")
        {
            var target = _printerRoleResolver.Resolve(normalizedRole);
            config = _configManager.GetPrinter(target.LogicalName);
            printer = _printerManager.CreateByDeviceName(target.DeviceName);
        }
        else if (!string.IsNullOrWhiteSpace(printerNameHint) ||
                 !string.IsNullOrWhiteSpace(orderKey) ||
                 !string.IsNullOrWhiteSpace(printerConfigHint))
        {
            printer = _printerManager.CreateFromHint(printerNameHint, orderKey, printerConfigHint);
            // The config lookup follows the same precedence as the hints: printer name, then order
            // key, then config path. When a hint is given but matches no config, config stays
            // null.
            config = !string.IsNullOrWhiteSpace(printerNameHint)
                ? _configManager.GetPrinter(printerNameHint)
                : !string.IsNullOrWhiteSpace(orderKey)
                    ? _configManager.GetOrderPrinter(orderKey)
                    : !string.IsNullOrWhiteSpace(printerConfigHint)
                        ? _configManager.GetPrinter(printerConfigHint)
                        : null;
        }
        else
        {
            var target = _printerRoleResolver.Resolve(normalizedRole);
            config = _configManager.GetPrinter(target.LogicalName);
            printer = _printerManager.CreateByDeviceName(target.DeviceName);
        }

        // Payload width: paper_width wins over printer_config.char_per_line, and either must parse
        // to a positive integer.
        int? widthFromPayload = null;
        var widthHint = JsonHelper.TryGetString(payload, "paper_width");
        if (!string.IsNullOrWhiteSpace(widthHint) && int.TryParse(widthHint, out var parsedWidth) && parsedWidth > 0)
        {
            widthFromPayload = parsedWidth;
        }
        else
        {
            var pcChar = JsonHelper.TryGetNestedString(payload, "printer_config", "char_per_line");
            if (!string.IsNullOrWhiteSpace(pcChar) && int.TryParse(pcChar, out var pcCharParsed) && pcCharParsed > 0)
            {
                widthFromPayload = pcCharParsed;
            }
        }

        // A configured CharPerLine beats any payload width. Example: with no config and
        // paper_width "32" the width is 32; with a config of 48 it is 48 whatever the payload
        // says. The result is clamped to 20..96.
        var width = config?.CharPerLine ?? widthFromPayload ?? 42;
        width = Math.Clamp(width, 20, 96);

        var isKitchenRole = normalizedRole is "KITCHEN" or "KOT";
        var layoutOverride = JsonHelper.TryGetString(payload, "layout");
        // Kitchen printers prefer their configured layout and fall back to the payload's; other
        // roles let the payload's layout override the config. The "slim" shown in the log only
        // stands for a null layout in the message.
        var layout = isKitchenRole
            ? config?.Layout ?? layoutOverride
            : layoutOverride ?? config?.Layout;

        var id = Guid.NewGuid();

        _logger.LogInformation(
            "print-receipt using ESC/POS layout role={Role} printer={PrinterLogicalName} device={Device} hint={Hint} width={Width} layout={Layout}",
            normalizedRole, printer.LogicalName, printer.DeviceName ?? "-", printerConfigHint ?? "-", width, layout ?? "slim");

        // Built from data, which after the switch above holds only the delta lines.
        var model = Printing.Layout.ReceiptModelBuilder.Build(data, normalizedRole);
        
        // Inject KOT settings
        model = model with
        {
            KotSettings = config?.KotSettings
        };

        var layoutStrategy = Printing.Layout.ReceiptLayoutFactory.Create(normalizedRole, layout);
        var engine = new Printing.Layout.LayoutEngine();
        // Local time is read once so the main ticket and the delta ticket carry the same stamp.
        var localNow = DateTime.Now;
        var dateTimeFormat = JsonHelper.TryGetString(data, "date_time_format") ?? JsonHelper.TryGetString(receiptData, "date_time_format");

        // The "Updated KOT" stamp goes on the main ticket only when it is the delta version of a
        // kitchen ticket.
        if (isKitchenRole && allowDeltaKOT && effectiveRequest is not null)
        {
            model = ApplyDeltaKOTStamp(model, localNow, dateTimeFormat);
        }
        var receiptBytes = engine.Render(width, layoutStrategy.Build(model, width));
        var receiptPreviewText = Printing.Layout.ReceiptPreviewText.Build(model, normalizedRole, width, layout);
        byte[]? fullReceiptBytes = null;
        byte[]? deltaReceiptBytes = null;
        string? fullReceiptPreviewText = null;
        string? deltaReceiptPreviewText = null;
        // Kitchen roles always also render an unstamped full ticket from the original data. When a
        // delta payload exists they also render a stamped delta ticket, which gives the job both
        // versions and their preview texts.
        if (isKitchenRole)
        {
            var fullModel = Printing.Layout.ReceiptModelBuilder.Build(receiptData, normalizedRole) with
            {
                KotSettings = config?.KotSettings
            };

            fullReceiptBytes = engine.Render(width, layoutStrategy.Build(fullModel, width));
            fullReceiptPreviewText = Printing.Layout.ReceiptPreviewText.Build(fullModel, normalizedRole, width, layout);

            if (effectiveRequest is not null)
            {
                var deltaPayload = effectiveRequest.Payload;
                if (deltaPayload.ValueKind == JsonValueKind.Object &&
                    deltaPayload.TryGetProperty("data", out var deltaReceiptData) &&
                    deltaReceiptData.ValueKind == JsonValueKind.Object)
                {
                    var deltaModel = Printing.Layout.ReceiptModelBuilder.Build(deltaReceiptData, normalizedRole) with
                    {
                        KotSettings = config?.KotSettings
                    };
                    deltaModel = ApplyDeltaKOTStamp(deltaModel, localNow, dateTimeFormat);

                    deltaReceiptBytes = engine.Render(width, layoutStrategy.Build(deltaModel, width));
                    deltaReceiptPreviewText = Printing.Layout.ReceiptPreviewText.Build(deltaModel, normalizedRole, width, layout);
                }
            }
        }

        // Only kitchen jobs carry a completion source; this method waits on it below, where true
        // means printed and false means cancelled.
        TaskCompletionSource<bool>? printConfirmationSource = isKitchenRole ? new TaskCompletionSource<bool>() : null;
        // The job carries previews of the main, delta and full tickets. Delta is chosen when
        // the delta is the main ticket, otherwise Full. The delta action prints the delta
        // bytes when they exist, is a no-op when nothing changed, and is null otherwise. The full
        // action exists only for kitchen roles.
        var printJob = new PrintJobQueue.PrintJob(
            id,
            DateTimeOffset.UtcNow,
            normalizedRole,
            $"print-receipt printer={printer.LogicalName} device={printer.DeviceName ?? "-"}",
            _ =>
            {
                printer.PrintData(receiptBytes);
                return Task.CompletedTask;
            },
            receiptPreviewText,
            deltaReceiptPreviewText,
            fullReceiptPreviewText,
            printConfirmationSource,
            allowDeltaKOT && effectiveRequest is not null ? PrintModePreference.Delta : PrintModePreference.Full,
            isDeltaKOT && deltaReceiptBytes is not null
                ? _ =>
                {
                    printer.PrintData(deltaReceiptBytes);
                    return Task.CompletedTask;
                }
                : usedDeltaPayload
                    ? _ => Task.CompletedTask
                    : null,
            fullReceiptBytes is not null
                ? _ =>
                {
                    printer.PrintData(fullReceiptBytes);
                    return Task.CompletedTask;
                }
                : null);

        if (!_printJobQueue.TryEnqueue(printJob))
        {
            _healthState.RecordError("QUEUE_FULL", "Print queue is full.", DateTimeOffset.UtcNow);
            return Failure(request, "Print queue is full. Try again.");
        }

        // Non-kitchen receipts return "Queued." right away. Kitchen receipts hold the request open
        // until the confirmation source completes, two minutes pass, or the caller cancels.
        if (printConfirmationSource is not null)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                // The linked token fires on whichever comes first, the caller's token or the
                // two-minute timeout, and both cases end up in the same OperationCanceledException
                // branch.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
                var confirmed = await printConfirmationSource.Task.WaitAsync(linked.Token);
                return confirmed
                    ? Success(request, "Printed.")
                    : Failure(request, "Print cancelled by user.");
            }
            catch (OperationCanceledException)
            {
                return Failure(request, "Print confirmation timed out or request was cancelled.");
            }
        }

        return Success(request, "Queued.", new { jobId = id });
    }

    /// <summary>
    /// Blank or null gives "BILL"; otherwise the role is trimmed and upper-cased, so " kot "
    /// becomes "KOT".
    /// </summary>
    private static string NormalizeRole(string? role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return "BILL";
        }

        return role.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Appends one row per call to bill_records and never throws: a payload that cannot be read is
    /// stored as "{}", and database failures are only logged. Each call opens its own connection
    /// and creates the folder and table when they are missing.
    /// </summary>
    private static void SaveBillRecord(RequestDto request, string role, ILogger logger)
    {
        string payloadJson;
        try
        {
            payloadJson = request.Payload.ValueKind == JsonValueKind.Undefined
                ? "{}"
                : request.Payload.GetRawText();
        }
        catch
        {
            payloadJson = "{}";
        }

        try
        {
            var dbPath = ResolveBillDatabasePath();
            var folder = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Cache=Shared");
            connection.Open();
            EnsureBillRecordsTable(connection);

            using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO bill_records (
    timestamp_utc,
    request_type,
    request_id,
    role,
    source_origin,
    bill_number,
    payload_json
)
VALUES (
    $timestamp_utc,
    $request_type,
    $request_id,
    $role,
    $source_origin,
    $bill_number,
    $payload_json
);
""";
            // The timestamp is stored as a round-trip ISO 8601 UTC string, so text ordering
            // follows time ordering.
            command.Parameters.AddWithValue("$timestamp_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            command.Parameters.AddWithValue("$request_type", request.Type ?? string.Empty);
            command.Parameters.AddWithValue("$request_id", request.RequestId ?? string.Empty);
            command.Parameters.AddWithValue("$role", role);
            command.Parameters.AddWithValue("$source_origin", request.SourceOrigin ?? string.Empty);
            // An empty string is stored when the payload has no recognizable bill number.
            command.Parameters.AddWithValue("$bill_number", ExtractBillNumber(request.Payload) ?? string.Empty);
            command.Parameters.AddWithValue("$payload_json", payloadJson);

            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to persist bill record. requestId={RequestId}", request.RequestId ?? "-");
        }
    }

    /// <summary>
    /// Returns null when the database file does not exist (without creating it), when no row
    /// matches, or on any error. Callers treat null as having no prior state, so the full ticket is
    /// printed.
    /// </summary>
    private static string? TryGetLastBillStatePayload(string billNumber, string role, ILogger logger)
    {
        try
        {
            var dbPath = ResolveBillDatabasePath();
            if (!File.Exists(dbPath))
            {
                return null;
            }

            using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Cache=Shared");
            connection.Open();
            EnsureBillStateTable(connection);

            using var command = connection.CreateCommand();
            // The table's primary key allows at most one row per bill and role, so this ordering
            // and limit always pick that single row.
            command.CommandText = """
SELECT payload_json
FROM bill_state
WHERE bill_number = $bill_number
  AND role = $role
ORDER BY updated_utc DESC
LIMIT 1;
""";
            command.Parameters.AddWithValue("$bill_number", billNumber);
            command.Parameters.AddWithValue("$role", role);
            return command.ExecuteScalar() as string;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to load previous bill state for delta comparison bill={BillNumber}.", billNumber);
            return null;
        }
    }

    /// <summary>
    /// Upserts on the (bill_number, role) key, so each bill keeps one state row per role, replaced
    /// with every kitchen receipt. Failures are only logged.
    /// </summary>
    private static void SaveBillState(string billNumber, string role, string payloadJson, ILogger logger)
    {
        try
        {
            var dbPath = ResolveBillDatabasePath();
            var folder = Path.GetDirectoryName(dbPath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Cache=Shared");
            connection.Open();
            EnsureBillStateTable(connection);

            using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO bill_state (bill_number, role, payload_json, updated_utc)
VALUES ($bill_number, $role, $payload_json, $updated_utc)
ON CONFLICT(bill_number, role) DO UPDATE SET
    payload_json = excluded.payload_json,
    updated_utc = excluded.updated_utc;
""";
            command.Parameters.AddWithValue("$bill_number", billNumber);
            command.Parameters.AddWithValue("$role", role);
            command.Parameters.AddWithValue("$payload_json", payloadJson);
            command.Parameters.AddWithValue("$updated_utc", DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to persist bill state for bill={BillNumber}.", billNumber);
        }
    }

    /// <summary>
    /// The composite primary key is the unique constraint that the ON CONFLICT clause in
    /// SaveBillState targets; without it that upsert would fail.
    /// </summary>
    private static void EnsureBillStateTable(Microsoft.Data.Sqlite.SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS bill_state (
    bill_number TEXT NOT NULL,
    role TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    updated_utc TEXT NOT NULL,
    PRIMARY KEY (bill_number, role)
);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns false when either payload is not an object with data.lines arrays, and the caller
    /// then prints in full. Returns true with a count of zero when nothing changed. Otherwise it
    /// returns the current payload with data.lines replaced by the changed lines, each carrying its
    /// quantity difference, and all other fields kept from the current payload.
    /// </summary>
    private static bool TryBuildDeltaReceiptPayload(JsonElement currentPayload, string previousPayloadJson, out string deltaPayloadJson, out int changedLineCount)
    {
        deltaPayloadJson = currentPayload.GetRawText();
        changedLineCount = 0;

        System.Text.Json.Nodes.JsonObject? currentRoot;
        System.Text.Json.Nodes.JsonObject? previousRoot;
        try
        {
            currentRoot = System.Text.Json.Nodes.JsonNode.Parse(deltaPayloadJson) as System.Text.Json.Nodes.JsonObject;
            previousRoot = System.Text.Json.Nodes.JsonNode.Parse(previousPayloadJson) as System.Text.Json.Nodes.JsonObject;
        }
        catch
        {
            return false;
        }

        if (currentRoot is null || previousRoot is null)
        {
            return false;
        }

        if (currentRoot["data"] is not System.Text.Json.Nodes.JsonObject currentData ||
            previousRoot["data"] is not System.Text.Json.Nodes.JsonObject previousData)
        {
            return false;
        }

        if (currentData["lines"] is not System.Text.Json.Nodes.JsonArray currentLines ||
            previousData["lines"] is not System.Text.Json.Nodes.JsonArray previousLines)
        {
            return false;
        }

        var previousQtyByLine = BuildLineQtyMap(previousLines);
        var currentQtyByLine = BuildLineQtyMap(currentLines);
        var deltaLines = new System.Text.Json.Nodes.JsonArray();
        // The keys of lines that made it into the delta; the invoice_data filter below uses them
        // to keep matching lines.
        var includedLineKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deltaQtyByLine = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        foreach (var node in currentLines)
        {
            if (node is not System.Text.Json.Nodes.JsonObject lineObj)
            {
                continue;
            }

            // A line with no usable key cannot be matched, so it is always copied in unchanged,
            // and a fresh random key marks it as included.
            var key = GetLineKey(lineObj);
            if (string.IsNullOrWhiteSpace(key))
            {
                deltaLines.Add(lineObj.DeepClone());
                includedLineKeys.Add(Guid.NewGuid().ToString("N"));
                continue;
            }

            // Lines that share a key are compared by their summed quantities; once the key is in the
            // delta, its later lines are skipped.
            if (includedLineKeys.Contains(key))
            {
                continue;
            }

            var currentQty = currentQtyByLine[key];
            // An item new to the order has no previous quantity and keeps its full quantity.
            // Example: previous Burger 2 and current 3 give +1; current 1 gives -1, kept as a
            // negative line. Items missing from the current lines are never visited, so they
            // produce no line.
            var previousQty = previousQtyByLine.TryGetValue(key, out var qty) ? qty : decimal.Zero;
            var deltaQty = currentQty - previousQty;
            if (deltaQty == decimal.Zero)
            {
                continue;
            }

            var deltaLine = lineObj.DeepClone() as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
            SetLineQuantity(deltaLine, deltaQty);

            deltaLines.Add(deltaLine);
            includedLineKeys.Add(key);
            deltaQtyByLine[key] = deltaQty;
        }

        // Keyless lines count as changes, so a payload that contains any keyless line is never
        // reported as unchanged.
        changedLineCount = deltaLines.Count;
        if (changedLineCount == 0)
        {
            return true;
        }

        // Merge with latest context by filtering non-change lines and preserving current metadata.
        currentData["lines"] = deltaLines;

        // invoice_data.lines is filtered to the included keys and given the same delta quantities;
        // keyless invoice lines are always kept. When the filter leaves nothing, the original
        // invoice lines stay in place.
        if (currentData["invoice_data"] is System.Text.Json.Nodes.JsonObject invoiceData &&
            invoiceData["lines"] is System.Text.Json.Nodes.JsonArray invoiceLines)
        {
            var filteredInvoiceLines = new System.Text.Json.Nodes.JsonArray();
            foreach (var invoiceNode in invoiceLines)
            {
                if (invoiceNode is not System.Text.Json.Nodes.JsonObject invoiceLine)
                {
                    continue;
                }

                var invoiceKey = GetLineKey(invoiceLine);
                if (!string.IsNullOrWhiteSpace(invoiceKey) && !includedLineKeys.Contains(invoiceKey))
                {
                    continue;
                }

                var filteredLine = invoiceLine.DeepClone() as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
                if (!string.IsNullOrWhiteSpace(invoiceKey) && deltaQtyByLine.TryGetValue(invoiceKey, out var invoiceDeltaQty))
                {
                    SetLineQuantity(filteredLine, invoiceDeltaQty);
                }

                filteredInvoiceLines.Add(filteredLine);
            }

            if (filteredInvoiceLines.Count > 0)
            {
                invoiceData["lines"] = filteredInvoiceLines;
            }
        }

        deltaPayloadJson = currentRoot.ToJsonString();
        return true;
    }

    /// <summary>
    /// Maps each line key to its quantity, matching keys case-insensitively. When a key repeats,
    /// the quantities of its lines are added up, and keyless lines are skipped.
    /// </summary>
    private static Dictionary<string, decimal> BuildLineQtyMap(System.Text.Json.Nodes.JsonArray lines)
    {
        var map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in lines)
        {
            if (node is not System.Text.Json.Nodes.JsonObject lineObj)
            {
                continue;
            }

            var key = GetLineKey(lineObj);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            map[key] = map.GetValueOrDefault(key) + GetLineQuantity(lineObj);
        }

        return map;
    }

    /// <summary>
    /// Uses sub_sku, then sku, then name; a number is read as its text. Only a missing or null
    /// sub_sku falls through, so an empty sub_sku yields an empty key, which the callers treat as
    /// keyless.
    /// </summary>
    private static string GetLineKey(System.Text.Json.Nodes.JsonObject line)
    {
        var primaryKey = line["sub_sku"]?.ToString();
        if (primaryKey is null)
        {
            primaryKey = line["sku"]?.ToString()
                ?? line["name"]?.ToString()
                ?? string.Empty;
        }

        return primaryKey.Trim();
    }

    /// <summary>
    /// Reads the first present field among qty, quantity and quantity_uf as raw JSON text, so both
    /// 2.5 and "2.5" parse once the quotes are stripped. It tries invariant culture, then current
    /// culture, and returns zero when neither parses.
    /// </summary>
    private static decimal GetLineQuantity(System.Text.Json.Nodes.JsonObject line)
    {
        var raw = line["qty"]?.ToJsonString()
            ?? line["quantity"]?.ToJsonString()
            ?? line["quantity_uf"]?.ToJsonString()
            ?? "0";
        raw = raw.Trim().Trim('"');

        if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var invariantParsed))
        {
            return invariantParsed;
        }

        if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var cultureParsed))
        {
            return cultureParsed;
        }

        return decimal.Zero;
    }

    /// <summary>
    /// Overwrites only fields the line already has, always as JSON strings: qty keeps up to two
    /// decimals, while the quantity fields always get two. Example: 1.5 gives qty "1.5" and
    /// quantity "1.50"; -1 gives "-1" and "-1.00".
    /// </summary>
    private static void SetLineQuantity(System.Text.Json.Nodes.JsonObject line, decimal qty)
    {
        var asString = qty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var asDecimal = qty.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        if (line.ContainsKey("qty")) line["qty"] = asString;
        if (line.ContainsKey("quantity")) line["quantity"] = asDecimal;
        if (line.ContainsKey("quantity_uf")) line["quantity_uf"] = asDecimal;
    }

    /// <summary>
    /// Clone detaches the root element from the document, which the using declaration disposes at
    /// the end of this method, so the new request's Payload stays readable afterwards.
    /// </summary>
    private static RequestDto CloneWithPayload(RequestDto request, string payloadJson)
    {
        using var doc = JsonDocument.Parse(payloadJson);
        return new RequestDto
        {
            Type = request.Type,
            RequestId = request.RequestId,
            SourceOrigin = request.SourceOrigin,
            Payload = doc.RootElement.Clone()
        };
    }

    /// <summary>
    /// Append-only log; the autoincrement id gives each inserted record its own number, including
    /// repeats of the same bill.
    /// </summary>
    private static void EnsureBillRecordsTable(Microsoft.Data.Sqlite.SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS bill_records (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp_utc TEXT NOT NULL,
    request_type TEXT NOT NULL,
    request_id TEXT,
    role TEXT,
    source_origin TEXT,
    bill_number TEXT,
    payload_json TEXT NOT NULL
);
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The first non-null wins, in this order: data.invoice_no, invoice.invoice_no, the camel-case
    /// forms of both, then the top-level invoice and bill number fields.
    /// </summary>
    private static string? ExtractBillNumber(JsonElement payload)
    {
        return JsonHelper.TryGetNestedString(payload, "data", "invoice_no")
               ?? JsonHelper.TryGetNestedString(payload, "invoice", "invoice_no")
               ?? JsonHelper.TryGetNestedString(payload, "data", "invoiceNo")
               ?? JsonHelper.TryGetNestedString(payload, "invoice", "invoiceNo")
               ?? JsonHelper.TryGetString(payload, "invoice_no")
               ?? JsonHelper.TryGetString(payload, "invoiceNo")
               ?? JsonHelper.TryGetString(payload, "bill_no")
               ?? JsonHelper.TryGetString(payload, "billNo");
    }

    /// <summary>
    /// The environment variable is used as the full file path exactly as given. Otherwise the path
    /// is a fixed location under the machine-wide application data folder.
    /// </summary>
    internal static string ResolveBillDatabasePath()
    {
        var overridePath = Environment.GetEnvironmentVariable("SOLSAREX_BILL_DB_PATH");
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }

        var baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(baseFolder, "SolsaRex", "SolsaRex.Service", "Data", "bills.db");
    }

    /// <summary>
    /// Renders data with the layout the factory returns for the role when no layout name is given.
    /// </summary>
    private static byte[] BuildReceiptBytes(JsonElement data, string role, int width)
    {
        var layout = Printing.Layout.ReceiptLayoutFactory.Create(role, null);
        var model = Printing.Layout.ReceiptModelBuilder.Build(data, role);
        var engine = new Printing.Layout.LayoutEngine();
        return engine.Render(width, layout.Build(model, width));
    }

    /// <summary>
    /// Returns a copy of the model carrying the "Updated KOT" label and a formatted timestamp; the
    /// input model is left unchanged.
    /// </summary>
    private static Printing.Layout.ReceiptModel ApplyDeltaKOTStamp(Printing.Layout.ReceiptModel model, DateTime localNow, string? dateTimeFormat)
    {
        return model with
        {
            UpdateLabel = "Updated KOT",
            UpdateTimestamp = FormatDeltaStamp(localNow, dateTimeFormat)
        };
    }

    /// <summary>
    /// A custom format is applied with the current culture. An invalid pattern throws
    /// FormatException, and then the day/month/year 24-hour default is used instead.
    /// </summary>
    private static string FormatDeltaStamp(DateTime when, string? format)
    {
        if (!string.IsNullOrWhiteSpace(format))
        {
            try
            {
                return when.ToString(format);
            }
            catch (FormatException)
            {
                // Fall through to default.
            }
        }

        return when.ToString("dd/MM/yyyy HH:mm");
    }

    /// <summary>
    /// Printer name hints are read in the order printer, printerName, printerLogicalName, and order
    /// key hints in the order orderPrinterKey, orderKey; the first present value wins.
    /// </summary>
    private static (string? PrinterName, string? OrderKey) ExtractPrinterHints(JsonElement payload)
    {
        var printerName = JsonHelper.TryGetString(payload, "printer")
                          ?? JsonHelper.TryGetString(payload, "printerName")
                          ?? JsonHelper.TryGetString(payload, "printerLogicalName");
        var orderKey = JsonHelper.TryGetString(payload, "orderPrinterKey")
                       ?? JsonHelper.TryGetString(payload, "orderKey");
        return (printerName, orderKey);
    }

    private static string HtmlToText(string? html)
    {
        return TextSanitizer.Clean(html);
    }

    /// <summary>
    /// Accepts these shapes in order: the payload itself as a base64 string, the payload as a
    /// byte-number array, an imageBase64 or dataBase64 property, or an imageBytes array. Invalid
    /// base64 returns null, which the handler reports as no image provided.
    /// </summary>
    private byte[]? ExtractImageBytes(JsonElement payload)
    {
        if (payload.ValueKind == JsonValueKind.String)
        {
            var base64 = payload.GetString();
            if (!string.IsNullOrWhiteSpace(base64))
            {
                try
                {
                    return Convert.FromBase64String(base64);
                }
                catch (FormatException)
                {
                    return null;
                }
            }
        }

        if (payload.ValueKind == JsonValueKind.Array)
        {
            return TryParseByteArray(payload);
        }

        var base64Prop = JsonHelper.TryGetString(payload, "imageBase64") ?? JsonHelper.TryGetString(payload, "dataBase64");
        if (!string.IsNullOrWhiteSpace(base64Prop))
        {
            try
            {
                return Convert.FromBase64String(base64Prop);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("imageBytes", out var imageBytesEl))
        {
            return TryParseByteArray(imageBytesEl);
        }

        return null;
    }

    /// <summary>
    /// A string is read as hex when it looks like hex, else as base64, else as UTF-8 text. Hex wins
    /// when both fit, so "ABCD" gives two bytes, not three. "SGVsbG8=" is not hex and decodes as
    /// base64, and "hello" fails both and is sent as UTF-8. A blank string gives an empty array,
    /// which the handler rejects.
    /// </summary>
    private byte[]? ExtractBytes(JsonElement payload)
    {
        if (payload.ValueKind == JsonValueKind.String)
        {
            var value = payload.GetString();
            if (string.IsNullOrWhiteSpace(value))
            {
                return Array.Empty<byte>();
            }

            if (LooksLikeHex(value))
            {
                return ParseHexString(value);
            }

            try
            {
                return Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                // Treat as UTF-8 string.
            }

            return System.Text.Encoding.UTF8.GetBytes(value);
        }

        if (payload.ValueKind == JsonValueKind.Array)
        {
            return TryParseByteArray(payload);
        }

        var base64 = JsonHelper.TryGetString(payload, "dataBase64");
        if (!string.IsNullOrWhiteSpace(base64))
        {
            try
            {
                return Convert.FromBase64String(base64);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        // Unlike the string cases, invalid dataHex makes ParseHexString throw FormatException, and
        // the dispatcher's catch turns that into a failure response.
        var hex = JsonHelper.TryGetString(payload, "dataHex");
        if (!string.IsNullOrWhiteSpace(hex))
        {
            return ParseHexString(hex);
        }

        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("data", out var dataEl))
        {
            if (dataEl.ValueKind == JsonValueKind.String)
            {
                var value = dataEl.GetString();
                if (string.IsNullOrWhiteSpace(value))
                {
                    return Array.Empty<byte>();
                }

                if (LooksLikeHex(value))
                {
                    return ParseHexString(value);
                }

                try
                {
                    return Convert.FromBase64String(value);
                }
                catch (FormatException)
                {
                    // Treat as UTF-8 string.
                }

                return System.Text.Encoding.UTF8.GetBytes(value);
            }

            if (dataEl.ValueKind == JsonValueKind.Array)
            {
                return TryParseByteArray(dataEl);
            }
        }

        return null;
    }

    private static bool LooksLikeHex(string value)
    {
        return TryNormalizeHex(value, out _);
    }

    /// <summary>
    /// Expects input that TryNormalizeHex accepts and turns each pair of hex digits into one byte,
    /// so "1B40" gives two bytes.
    /// </summary>
    private static byte[] ParseHexString(string value)
    {
        if (!TryNormalizeHex(value, out var normalized))
        {
            throw new FormatException("Invalid hex string.");
        }

        var bytes = new byte[normalized.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(normalized.Substring(i * 2, 2), 16);
        }

        return bytes;
    }

    /// <summary>
    /// Drops "0x" prefixes and the separators space, comma, dash, colon and underscore, and rejects
    /// any other character. Example: "0x1B, 0x40" normalizes to "1B40". The result must be
    /// non-empty with an even digit count, so "1B4" fails.
    /// </summary>
    private static bool TryNormalizeHex(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var sb = new System.Text.StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            // A '0' followed by x or X is consumed as a prefix together with the x, wherever it
            // appears in the string.
            if (ch == '0' && i + 1 < value.Length && (value[i + 1] == 'x' || value[i + 1] == 'X'))
            {
                i++;
                continue;
            }

            if (Uri.IsHexDigit(ch))
            {
                sb.Append(ch);
                continue;
            }

            if (char.IsWhiteSpace(ch) || ch == ',' || ch == '-' || ch == ':' || ch == '_')
            {
                continue;
            }

            normalized = string.Empty;
            return false;
        }

        normalized = sb.ToString();
        if (normalized.Length == 0 || (normalized.Length % 2) != 0)
        {
            normalized = string.Empty;
            return false;
        }

        return true;
    }

    /// <summary>
    /// All-or-nothing: every element must be an integer from 0 to 255, or the whole result is null.
    /// [27, 64] gives two bytes, while [256] or [1.5] gives null. An empty array gives an empty
    /// result, which the handlers reject.
    /// </summary>
    private static byte[]? TryParseByteArray(JsonElement arrayEl)
    {
        if (arrayEl.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var list = new List<byte>(arrayEl.GetArrayLength());
        foreach (var item in arrayEl.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number)
            {
                return null;
            }

            if (!item.TryGetInt32(out var value) || value < 0 || value > 255)
            {
                return null;
            }

            list.Add((byte)value);
        }

        return list.ToArray();
    }

    /// <summary>
    /// Success and Failure both echo the request's RequestId so callers can match responses to
    /// requests.
    /// </summary>
    private static ResponseDto Success(RequestDto request, string message, object? data = null)
        => new() { Success = true, Message = message, Data = data, RequestId = request.RequestId };

    private static ResponseDto Failure(RequestDto request, string message, object? data = null)
        => new() { Success = false, Message = message, Data = data, RequestId = request.RequestId };

    /// <summary>
    /// Payload for the check-status response, sent as its Data.
    /// </summary>
    private sealed record StatusData(
        string Service,
        string RuntimeVersion,
        string MachineName,
        int ConfiguredPrinters,
        string ReceiptPrinter);
}
