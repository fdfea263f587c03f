/*
 * Test helper: the service's config manager, role resolver, print queue and dispatcher built in
 * the test process as Program.cs joins them, over a copy of the shipped config whose kitchen
 * printer names no layout, with the bill database in a temporary folder. Nothing is printed: tests
 * read the jobs from the queue.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using SolsaRex.Service.Config;
using SolsaRex.Service.Health;
using SolsaRex.Service.Messaging;
using SolsaRex.Service.Printing;

namespace SolsaRex.Service.Tests;

[CollectionDefinition("in-process")]
public sealed class InProcessCollection : ICollectionFixture<InProcessService>
{
}

public sealed class InProcessService : IAsyncLifetime
{
    public readonly string Dir = Directory.CreateTempSubdirectory("solsarex-inproc-").FullName;
    public readonly PrintJobQueue Queue = new();
    public ConfigManager Config = null!;
    public PrinterRoleResolver Resolver = null!;
    public MessageDispatcher Dispatcher = null!;

    public string BillDbPath => Path.Combine(Dir, "bills.db");

    public static ConfigManager NewConfigManager() =>
        new(NullLogger<ConfigManager>.Instance, new HostingEnvironment { ContentRootPath = AppContext.BaseDirectory },
            new JsonSerializerOptions(JsonSerializerDefaults.Web), new WindowsPrinterLookup(), new HealthState());

    public async Task InitializeAsync()
    {
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(RunningService.RepoRoot, "src", "solsarex.config.json")))!;
        config["printers"]![1]!.AsObject().Remove("layout");
        var configPath = Path.Combine(Dir, "solsarex.config.json");
        File.WriteAllText(configPath, config.ToJsonString());
        Environment.SetEnvironmentVariable("SOLSAREX_CONFIG_PATH", configPath);
        Environment.SetEnvironmentVariable("SOLSAREX_BILL_DB_PATH", BillDbPath);

        Config = NewConfigManager();
        await Config.StartAsync(CancellationToken.None);
        var lookup = new WindowsPrinterLookup();
        Resolver = new PrinterRoleResolver(NullLogger<PrinterRoleResolver>.Instance, Config);
        var printers = new PrinterManager(NullLogger<PrinterManager>.Instance, NullLoggerFactory.Instance, Config, new RawPrinterTransport(), lookup);
        Dispatcher = new MessageDispatcher(NullLogger<MessageDispatcher>.Instance, Config, lookup, printers, Resolver, Queue, new HealthState());
    }

    /// <summary>
    /// Dispatches a kitchen receipt and takes its job from the queue; the answer completes once
    /// the job's WhenDone is set.
    /// </summary>
    public (PrintJobQueue.PrintJob Job, Task<ResponseDto> Answer) QueueKitchenReceipt(object payload)
    {
        var answer = Dispatcher.DispatchAsync(new RequestDto { Type = "print-receipt", Payload = JsonSerializer.SerializeToElement(payload) }, CancellationToken.None);
        Assert.True(Queue.TryGetReader("KOT")!.TryRead(out var job));
        Queue.MarkDequeued();
        return (job!, answer);
    }

    public async Task DisposeAsync()
    {
        await Config.StopAsync(CancellationToken.None);
        Config.Dispose();
        try { Directory.Delete(Dir, recursive: true); } catch { }
    }
}
