/*
 * Starts the print bridge: registers the config manager first so the config is loaded before the
 * listener starts, then the printers, the print queue and its worker, the dispatcher, the request
 * log, the health services and the HTTP and WebSocket listener, and runs the host.
 */
using System.Text.Json;
using SolsaRex.Service.Config;
using SolsaRex.Service.Health;
using SolsaRex.Service.Logging;
using SolsaRex.Service.Messaging;
using SolsaRex.Service.Printing;
using SolsaRex.Service.WebSocket;

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddSingleton(new JsonSerializerOptions(JsonSerializerDefaults.Web));
builder.Services.AddSingleton<HealthState>();
builder.Services.AddSingleton<HealthService>();
builder.Services.AddSingleton<ConfigManager>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<ConfigManager>());
builder.Services.AddSingleton<WindowsPrinterLookup>();
builder.Services.AddSingleton<RawPrinterTransport>();
builder.Services.AddSingleton<PrinterManager>();
builder.Services.AddSingleton<PrinterRoleResolver>();
builder.Services.AddSingleton<PrintJobQueue>();
builder.Services.AddSingleton<MessageDispatcher>();
builder.Services.AddSingleton<IRequestLogSink, NdjsonRequestLogSink>();
builder.Services.AddHostedService<PrintQueueWorker>();
builder.Services.AddHostedService<PrinterHealthCache>();
builder.Services.AddHostedService<BillDatabaseCleanupService>();
builder.Services.AddHostedService<WebSocketHost>();

builder.Build().Run();
