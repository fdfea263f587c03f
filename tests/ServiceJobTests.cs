/*
 * The jobs of the service as a whole, each run against the service process as Program.cs joins it:
 * start and stop, WebSocket requests, the HTTP pages, the config page, hot reload, the log page and
 * the bill records.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace SolsaRex.Service.Tests;

/// <summary>
/// This class shares the "service" collection, so its tests never run alongside the printing tests
/// on port 6441.
/// </summary>
[Collection("service")]
public sealed class ServiceJobTests
{
    [Fact]
    public async Task Start_LogsTheConfigPathListensAndEndsCleanlyOnCtrlC()
    {
        await using var service = await RunningService.StartAsync();

        // The config path passed in SOLSAREX_CONFIG_PATH by RunningService must be the one the
        // service logs.
        Assert.Contains($"Config path: {service.ConfigPath}", service.Log);
        Assert.Equal(HttpStatusCode.OK, (await service.Http.GetAsync("/")).StatusCode);
        // StopAsync sends SIGINT; exit code 0 and the "stopped" log line show that the service
        // shut itself down and was not killed.
        Assert.Equal(0, await service.StopAsync());
        Assert.Contains("WebSocketHost stopped.", service.Log);
    }

    [Fact]
    public async Task WebSocket_AnswersEachMessageAndLogsIt()
    {
        await using var service = await RunningService.StartAsync();

        // The request type may come from "type", "action", "command" or "event". The four valid
        // shapes are followed by one message with no type, one with an unknown type, text that is
        // not JSON, and null, which SendAsync sends as a binary frame.
        var answers = await service.SendAsync(
            """{"type":"check-status","requestId":"r1"}""",
            """{"action":"check-status"}""",
            """{"command":"print-receipt","payload":{"is_enabled":false}}""",
            """{"event":"print-receipt","is_enabled":false}""",
            """{"requestId":"r2"}""",
            """{"type":"no-such-type"}""",
            "not json",
            null);

        var status = answers[0];
        Assert.True(status.GetProperty("success").GetBoolean());
        Assert.Equal("r1", status.GetProperty("requestId").GetString());
        var data = status.GetProperty("data");
        Assert.Equal("SolsaRex.Service", data.GetProperty("service").GetString());
        // runtimeVersion and machineName are compared with the test process's own values, since
        // both processes run on this machine under dotnet.
        Assert.Equal(Environment.Version.ToString(), data.GetProperty("runtimeVersion").GetString());
        Assert.Equal(Environment.MachineName, data.GetProperty("machineName").GetString());
        // Two printers and RECEIPT as the receipt printer come from the shipped config, unedited
        // here.
        Assert.Equal(2, data.GetProperty("configuredPrinters").GetInt32());
        Assert.Equal("RECEIPT", data.GetProperty("receiptPrinter").GetString());
        Assert.True(answers[1].GetProperty("success").GetBoolean());
        // The payload comes from "payload", or else is the whole object.
        Assert.Equal("Printing disabled.", answers[2].GetProperty("message").GetString());
        Assert.Equal("Printing disabled.", answers[3].GetProperty("message").GetString());
        // A message with no type still has its requestId echoed back.
        Assert.Equal(("Missing request type.", "r2"), (answers[4].GetProperty("message").GetString(), answers[4].GetProperty("requestId").GetString()));
        Assert.Equal("Unsupported request type 'no-such-type'.", answers[5].GetProperty("message").GetString());
        Assert.Equal("Invalid JSON.", answers[6].GetProperty("message").GetString());
        Assert.Equal("Only text messages are supported.", answers[7].GetProperty("message").GetString());
        Assert.All(answers.Skip(4), a => Assert.False(a.GetProperty("success").GetBoolean()));

        // Single requires exactly one request log file in the test's own log folder.
        var log = File.ReadAllLines(Directory.GetFiles(service.RequestLogDir, "requests-*.ndjson").Single())
            .Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        // Eight messages give seven lines: the binary frame is not logged, while the text that is
        // not JSON is, with parsed false and its raw text.
        Assert.Equal(7, log.Length);
        Assert.Equal("check-status", log[0].GetProperty("type").GetString());
        Assert.Equal("r1", log[0].GetProperty("requestId").GetString());
        Assert.False(log[6].GetProperty("parsed").GetBoolean());
        Assert.Equal("not json", log[6].GetProperty("raw").GetString());

        // A page of another site may not connect.
        using var foreign = new ClientWebSocket();
        foreign.Options.SetRequestHeader("Origin", "http://shop.other.example");
        // The foreign Origin is refused during the handshake, so ConnectAsync itself throws.
        await Assert.ThrowsAsync<WebSocketException>(() => foreign.ConnectAsync(new Uri("ws://localhost:6441/"), CancellationToken.None));
    }

    [Fact]
    public async Task Http_ServesTheBannerHealthReadinessPreflightAndNotFound()
    {
        await using var service = await RunningService.StartAsync();

        Assert.StartsWith("SolsaRex.Service running.", await service.Http.GetStringAsync("/"));
        var health = await service.GetJsonAsync("/health.json");
        Assert.True(health.GetProperty("ws_listening").GetProperty("enabled").GetBoolean());
        Assert.Equal(service.ConfigPath, health.GetProperty("config").GetProperty("path").GetString());
        Assert.Equal("ok", health.GetProperty("config").GetProperty("last_reload_status").GetString());
        // The shipped config has two printers, so health lists two.
        Assert.Equal(2, health.GetProperty("printers").GetArrayLength());
        Assert.Equal(HttpStatusCode.OK, (await service.Http.GetAsync("/ready")).StatusCode);

        var preflight = new HttpRequestMessage(HttpMethod.Options, "/health.json");
        // A preflight from a localhost page on another port is answered 204 with its own origin
        // echoed back.
        preflight.Headers.Add("Origin", "http://localhost:3000");
        var answer = await service.Http.SendAsync(preflight);
        Assert.Equal(HttpStatusCode.NoContent, answer.StatusCode);
        Assert.Equal("http://localhost:3000", answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("POST", answer.Headers.GetValues("Access-Control-Allow-Methods").Single());
        var lookAlike = new HttpRequestMessage(HttpMethod.Options, "/health.json");
        // An origin whose host only starts with "localhost" gets no CORS header, so the host is
        // checked as a whole, not by prefix.
        lookAlike.Headers.Add("Origin", "http://localhost.other.example");
        Assert.False((await service.Http.SendAsync(lookAlike)).Headers.Contains("Access-Control-Allow-Origin"));

        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync("/no-such-page")).StatusCode);
    }

    [Fact]
    public async Task ConfigPage_ShowsSavesValidatesAndPreviewsForLocalhostOnly()
    {
        await using var service = await RunningService.StartAsync();

        // The shipped config already selects KitchenPrinter for KOT, the slim layout and delta
        // printing, and the page must show each as selected or checked.
        var page = await service.Http.GetStringAsync("/config");
        Assert.Contains("<option value=\"KitchenPrinter\" selected>", page);
        Assert.Contains("<option value=\"slim\" selected>", page);
        Assert.Contains("id=\"enableDeltaPrint\" checked", page);

        // A partial save with form-style keys changes only the KOT entry.
        var saved = await service.Http.PostAsync("/config", Json("""{"kotPrinter":"ReceiptPrinter","charPerLine":32,"layout":"columns","kotSettings":{"showTable":false}}"""));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.True(JsonDocument.Parse(await saved.Content.ReadAsStringAsync()).RootElement.GetProperty("isValid").GetBoolean());
        var kot = JsonNode.Parse(File.ReadAllText(service.ConfigPath))!["printers"]!.AsArray().Single(p => (string?)p!["name"] == "KOT")!;
        Assert.Equal(("ReceiptPrinter", 32, "columns"), ((string?)kot["device"], (int?)kot["charPerLine"], (string?)kot["layout"]));
        // The saved key is ShowTable, with a capital S, though the request sent showTable.
        Assert.False((bool)kot["kotSettings"]!["ShowTable"]!);
        // Applied at once: kitchen HTML now prints on the receipt printer at 32 characters.
        await service.SendOneAsync("""{"type":"print-html","payload":{"role":"KOT","html":"<p>one two three four five six seven eight</p>"}}""");
        var text = Encoding.ASCII.GetString(await service.WaitForDocumentAsync("ReceiptPrinter"));
        // At 32 characters, "one two three four five six" is 27 and adding " seven" would make 33,
        // so the line breaks before "seven".
        Assert.Contains("one two three four five six\nseven eight", text);

        // A whole config whose only printer has charPerLine 10 is refused by both save and
        // validate below.
        var broken = """{"receiptPrinter":"RECEIPT","printers":[{"name":"RECEIPT","device":"ReceiptPrinter","charPerLine":10}]}""";
        var refused = await service.Http.PostAsync("/config", Json(broken));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("charPerLine 10", await refused.Content.ReadAsStringAsync());
        // The refused save leaves the file as the earlier save wrote it, layout "columns"
        // included.
        Assert.Contains("\"columns\"", File.ReadAllText(service.ConfigPath));

        // After the earlier save the file is indented, with a space after each colon, which this
        // replace relies on; posting the whole file switches the receipt printer to KOT.
        var whole = File.ReadAllText(service.ConfigPath).Replace("\"receiptPrinter\": \"RECEIPT\"", "\"receiptPrinter\": \"KOT\"");
        Assert.Equal(HttpStatusCode.OK, (await service.Http.PostAsync("/config", Json(whole))).StatusCode);
        Assert.Equal("KOT", ReceiptPrinterOf(service));

        // A config file that cannot be read is not saved over.
        using (new FileStream(service.ConfigPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // While the file is held with FileShare.None the service cannot read it, and the save
            // fails with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await service.Http.PostAsync("/config", Json("""{"kotPrinter":"KitchenPrinter"}"""))).StatusCode);
        }
        // Both printers are still in the file, so the failed save did not write the partial body
        // over it.
        Assert.Equal(2, JsonNode.Parse(File.ReadAllText(service.ConfigPath))!["printers"]!.AsArray().Count);

        // /config/validate gives the same verdict as a save would, with exactly one error, and
        // writes nothing.
        var validation = JsonDocument.Parse(await (await service.Http.PostAsync("/config/validate", Json(broken))).Content.ReadAsStringAsync()).RootElement;
        Assert.False(validation.GetProperty("isValid").GetBoolean());
        Assert.Single(validation.GetProperty("errors").EnumerateArray());

        // The preview sample has six items in all; showTable=false hides the table line that
        // showTable=true brings back below.
        var preview = await service.Http.GetStringAsync("/config/preview?width=32&layout=production&showTable=false&showTotalItems=true");
        var lines = preview.TrimEnd('\n').Split('\n');
        // Every preview line must fit the requested width of 32.
        Assert.All(lines, line => Assert.True(line.Length <= 32, line));
        Assert.Contains("KITCHEN ORDER TICKET", preview);
        Assert.Contains("TOTAL ITEMS: 6", preview);
        Assert.DoesNotContain("Table: T12", preview);
        Assert.Contains("Table: T12", await service.Http.GetStringAsync("/config/preview?width=32&layout=production&showTable=true"));

        using var remote = new HttpClient(new SocketsHttpHandler { ConnectCallback = ConnectFromOtherAddressAsync }) { BaseAddress = service.Http.BaseAddress };
        Assert.Equal(HttpStatusCode.Forbidden, (await remote.GetAsync("/config")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await remote.PostAsync("/config/validate", Json(broken))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await remote.GetAsync("/config/preview")).StatusCode);
        var fromOtherSite = new HttpRequestMessage(HttpMethod.Post, "/config/validate") { Content = Json(broken) };
        fromOtherSite.Headers.Add("Origin", "http://shop.other.example");
        // A request from localhost itself is forbidden too when it carries a foreign Origin.
        Assert.Equal(HttpStatusCode.Forbidden, (await service.Http.SendAsync(fromOtherSite)).StatusCode);
    }

    [Fact]
    public async Task HotReload_AppliesAnEditAndKeepsTheLastGoodConfigOnABrokenOne()
    {
        await using var service = await RunningService.StartAsync();

        // Saved with a byte-order mark, as Windows editors do.
        File.WriteAllText(service.ConfigPath, File.ReadAllText(service.ConfigPath).Replace("\"receiptPrinter\":\"RECEIPT\"", "\"receiptPrinter\":\"KOT\""), new UTF8Encoding(true));
        // The reload is polled through check-status until the new receipt printer shows up.
        await service.WaitUntilAsync(() => ReceiptPrinterOf(service) == "KOT", "the edit to be applied");

        File.WriteAllText(service.ConfigPath, "{ broken");
        await service.WaitUntilAsync(() => HealthConfigOf(service).GetProperty("last_reload_status").GetString() == "failed", "the broken edit to be seen");
        var config = HealthConfigOf(service);
        // valid stays true because the last good config is still in force, while errors describes
        // the broken file.
        Assert.True(config.GetProperty("valid").GetBoolean());
        Assert.StartsWith("Invalid JSON", config.GetProperty("errors")[0].GetString());
        // The broken edit did not undo the earlier reload.
        Assert.Equal("KOT", ReceiptPrinterOf(service));
    }

    [Fact]
    public async Task LogsPage_ShowsTheRequestLogAndTheOtherNdjsonLogs()
    {
        // This run writes its request log to the default folder instead of the temp one, so the
        // logs page below can show it.
        await using var service = await RunningService.StartAsync(requestLogInDefaultDir: true);
        // A fresh GUID keeps this run's entries apart from anything already in the shared log
        // folder.
        var requestId = Guid.NewGuid().ToString("N");
        // This folder lies under CommonApplicationData, outside the temp folder that DisposeAsync
        // deletes.
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolsaRex", "SolsaRex.Service", "Logs");
        var otherLog = Path.Combine(logDir, $"test-{requestId}.ndjson");
        Directory.CreateDirectory(logDir);
        File.WriteAllText(otherLog, $$"""{"tsUtc":"2026-01-01T00:00:00Z","level":"error","source":"Test","message":"other {{requestId}}"}""" + "\n");
        try
        {
            await service.SendOneAsync($$"""{"type":"check-status","requestId":"{{requestId}}"}""");

            var page = await service.Http.GetStringAsync("/config/logs");
            Assert.Contains("<h2>Request Logs</h2>", page);
            // The logged request must appear HTML-encoded on the page.
            Assert.Contains($"&quot;requestId&quot;:&quot;{requestId}&quot;", page);
            Assert.Contains($"test-{requestId}.ndjson", page);
            Assert.Contains($"other {requestId}", page);
        }
        finally
        {
            // The extra log is deleted here, since it sits in the shared folder that nothing else
            // cleans.
            File.Delete(otherLog);
        }
    }

    [Fact]
    public async Task Bills_AreRecordedAndIgnoredAndOldOnesAreSwept()
    {
        var started = DateTime.UtcNow;
        // beforeStart runs after the files are laid out but before the process starts, so the
        // service finds the table already holding a 25-hour-old and a 23-hour-old row.
        await using var service = await RunningService.StartAsync(beforeStart: s =>
        {
            using var db = Open(s.BillDbPath);
            Execute(db, "CREATE TABLE bill_records (id INTEGER PRIMARY KEY AUTOINCREMENT, timestamp_utc TEXT NOT NULL, request_type TEXT NOT NULL, request_id TEXT, role TEXT, source_origin TEXT, bill_number TEXT, payload_json TEXT NOT NULL);");
            Execute(db, $"INSERT INTO bill_records (timestamp_utc, request_type, bill_number, payload_json) VALUES ('{DateTime.UtcNow.AddHours(-25):O}', 'print-receipt', 'OLD', '{{}}');");
            Execute(db, $"INSERT INTO bill_records (timestamp_utc, request_type, bill_number, payload_json) VALUES ('{DateTime.UtcNow.AddHours(-23):O}', 'print-receipt', 'RECENT', '{{}}');");
        });

        // A receipt for role BILL, HTML with no role, and a receipt with printing disabled.
        var answers = await service.SendAsync(
            """{"type":"print-receipt","payload":{"role":"BILL","data":{"invoice_no":"B-1","lines":[]}}}""",
            """{"type":"print-html","payload":{"html":"<p>bill</p>"}}""",
            """{"type":"print-receipt","payload":{"is_enabled":false,"data":{"invoice_no":"B-3"}}}""");

        // HTML with no role is ignored as BILL too.
        Assert.Equal(new[] { "Ignored BILL role.", "Ignored BILL role.", "Printing disabled." }, answers.Select(a => a.GetProperty("message").GetString()));
        // Both ignored requests are stored after the seeded rows, the HTML one with an empty bill
        // number; the disabled receipt is not stored.
        Assert.Equal(new[] { "OLD", "RECENT", "B-1", "" }, BillNumbers(service));
        Assert.Equal(new[] { "print-receipt", "print-html" }, Query(service, "SELECT request_type FROM bill_records WHERE role = 'BILL' ORDER BY id"));
        // No request here produces a document on either printer.
        Assert.Empty(Directory.GetFiles(service.SpoolDir, "*.prn", SearchOption.AllDirectories));

        // The first sweep runs a minute after the start.
        await service.WaitUntilAsync(() => BillNumbers(service)[0] != "OLD", "the sweep", seconds: 90);
        // The sweep removed only the 25-hour-old row; the 23-hour-old row and the two new ones
        // stay.
        Assert.Equal(new[] { "RECENT", "B-1", "" }, BillNumbers(service));
        // The sweep cannot have run much before a minute had passed since just before the start.
        Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(55));
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// .Result blocks on the call so this can serve as a WaitUntilAsync condition, which takes a
    /// Func&lt;bool&gt;.
    /// </summary>
    private static string? ReceiptPrinterOf(RunningService service) =>
        service.SendOneAsync("""{"type":"check-status"}""").Result.GetProperty("data").GetProperty("receiptPrinter").GetString();

    private static JsonElement HealthConfigOf(RunningService service) =>
        service.GetJsonAsync("/health.json").Result.GetProperty("config");

    /// <summary>
    /// The rows come back in insertion order, oldest first.
    /// </summary>
    private static string[] BillNumbers(RunningService service) =>
        Query(service, "SELECT bill_number FROM bill_records ORDER BY id");

    private static string[] Query(RunningService service, string sql)
    {
        using var db = Open(service.BillDbPath);
        using var command = db.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        while (reader.Read())
        {
            values.Add(reader.GetString(0));
        }

        return values.ToArray();
    }

    private static SqliteConnection Open(string path)
    {
        // Pooling=False makes each Dispose close the database file instead of keeping the
        // connection in a pool, so the file is not left open after a query.
        var db = new SqliteConnection($"Data Source={path};Pooling=False");
        db.Open();
        return db;
    }

    private static void Execute(SqliteConnection db, string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Connects from 127.0.0.2, a loopback address that the service does not count as localhost.
    /// </summary>
    private static async ValueTask<Stream> ConnectFromOtherAddressAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        // Port 0 lets the system pick a free local port; only the source address matters here.
        socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        await socket.ConnectAsync(IPAddress.Loopback, 6441, ct);
        // With ownsSocket true, disposing the stream also closes the socket.
        return new NetworkStream(socket, ownsSocket: true);
    }
}
