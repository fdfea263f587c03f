/*
 * Test helper: runs the built service as a user does, in its own process with the shipped config,
 * the stand-in spooler and its two printers in a temporary folder, and talks to it over HTTP and
 * WebSocket on port 6441. Also answers the print preview dialog through xdotool.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolsaRex.Service.Tests;

[CollectionDefinition("service", DisableParallelization = true)]
public sealed class ServiceCollection
{
}

public sealed class RunningService : IAsyncDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    public readonly HttpClient Http = new() { BaseAddress = new Uri("http://localhost:6441/") };
    public readonly string Dir = Directory.CreateTempSubdirectory("solsarex-test-").FullName;
    public readonly ConcurrentQueue<string> Output = new();
    private Process? _process;

    public string ConfigPath => Path.Combine(Dir, "solsarex.config.json");
    public string BillDbPath => Path.Combine(Dir, "bills.db");
    public string SpoolDir => Path.Combine(Dir, "spool");
    public string RequestLogDir => Path.Combine(Dir, "logs");

    /// <summary>
    /// Starts the service with the shipped config, changed by editConfig when given, and waits
    /// until it answers. beforeStart runs once the files are laid out.
    /// </summary>
    public static async Task<RunningService> StartAsync(Action<JsonNode>? editConfig = null, bool requestLogInDefaultDir = false, Action<RunningService>? beforeStart = null)
    {
        var service = new RunningService();
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(RepoRoot, "src", "solsarex.config.json")))!;
        editConfig?.Invoke(config);
        File.WriteAllText(service.ConfigPath, config.ToJsonString());
        foreach (var (printer, port) in new[] { ("ReceiptPrinter", "USB001"), ("KitchenPrinter", "USB002") })
        {
            Directory.CreateDirectory(Path.Combine(service.SpoolDir, printer));
            File.WriteAllText(Path.Combine(service.SpoolDir, printer, "port"), port + "\n");
        }

        beforeStart?.Invoke(service);
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        var serviceDir = Path.Combine(RepoRoot, "src", "bin", configuration, "net10.0");
        // env resets SIGINT to its default, so that Ctrl+C reaches the service even when the test
        // run itself ignores it.
        var startInfo = new ProcessStartInfo("env", ["--default-signal=INT", "dotnet", Path.Combine(serviceDir, "SolsaRex.Service.dll")])
        {
            WorkingDirectory = serviceDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.Environment["SOLSAREX_CONFIG_PATH"] = service.ConfigPath;
        startInfo.Environment["SOLSAREX_BILL_DB_PATH"] = service.BillDbPath;
        startInfo.Environment["SOLSAREX_SPOOL_DIR"] = service.SpoolDir;
        startInfo.Environment["LD_LIBRARY_PATH"] = AppContext.BaseDirectory;
        if (!requestLogInDefaultDir)
        {
            startInfo.Environment["SOLSAREX_REQUEST_LOG_DIR"] = service.RequestLogDir;
        }

        service._process = Process.Start(startInfo)!;
        service._process.OutputDataReceived += (_, e) => { if (e.Data != null) service.Output.Enqueue(e.Data); };
        service._process.ErrorDataReceived += (_, e) => { if (e.Data != null) service.Output.Enqueue(e.Data); };
        service._process.BeginOutputReadLine();
        service._process.BeginErrorReadLine();
        await service.WaitUntilAsync(() => service.Output.Any(l => l.Contains("WebSocketHost started.")), "the service to start");
        return service;
    }

    public string Log => string.Join("\n", Output);

    /// <summary>
    /// Sends each message over one WebSocket connection and returns the answers in order. A
    /// message of null sends a binary frame.
    /// </summary>
    public async Task<JsonElement[]> SendAsync(params string?[] messages)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri("ws://localhost:6441/"), CancellationToken.None);
        var answers = new List<JsonElement>();
        var buffer = new byte[1 << 16];
        foreach (var message in messages)
        {
            var bytes = message is null ? new byte[] { 1, 2, 3 } : Encoding.UTF8.GetBytes(message);
            var type = message is null ? WebSocketMessageType.Binary : WebSocketMessageType.Text;
            await socket.SendAsync(bytes, type, true, CancellationToken.None);
            using var answer = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                answer.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            answers.Add(JsonDocument.Parse(answer.ToArray()).RootElement.Clone());
        }

        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        return answers.ToArray();
    }

    public async Task<JsonElement> SendOneAsync(string message) => (await SendAsync(message))[0];

    public async Task<JsonElement> GetJsonAsync(string path) =>
        JsonDocument.Parse(await Http.GetStringAsync(path)).RootElement.Clone();

    /// <summary>
    /// The documents printed on a stand-in printer, oldest first.
    /// </summary>
    public byte[][] Documents(string printer) =>
        Directory.GetFiles(Path.Combine(SpoolDir, printer), "*.prn").Order(StringComparer.Ordinal).Select(File.ReadAllBytes).ToArray();

    public async Task<byte[]> WaitForDocumentAsync(string printer, int count = 1)
    {
        await WaitUntilAsync(() => Documents(printer).Length >= count, $"document {count} on {printer}");
        return Documents(printer)[count - 1];
    }

    public async Task WaitUntilAsync(Func<bool> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline || _process is { HasExited: true })
            {
                throw new TimeoutException($"Waited for {what}.\n{Log}");
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Sends Ctrl+C and returns the exit code.
    /// </summary>
    public async Task<int> StopAsync()
    {
        Process.Start("kill", ["-INT", _process!.Id.ToString()])!.WaitForExit();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await _process.WaitForExitAsync(timeout.Token);
        return _process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is { HasExited: false })
        {
            _process.Kill();
            await _process.WaitForExitAsync();
        }

        Http.Dispose();
        try { Directory.Delete(Dir, recursive: true); } catch { }
    }

    /// <summary>
    /// Waits for the print preview dialog, then focuses it and presses the keys (Return approves,
    /// Escape cancels, alt+d and alt+f choose the delta or full ticket).
    /// </summary>
    public static async Task AnswerDialogAsync(params string[] keys)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        string window;
        while ((window = Run("xdotool", "search", "--name", "SolsaRex Print Preview").Split('\n')[0]).Length == 0)
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The print preview dialog did not open.");
            }

            await Task.Delay(200);
        }

        Run("xdotool", "windowfocus", "--sync", window);
        await Task.Delay(300);
        foreach (var key in keys)
        {
            Run("xdotool", "key", key);
        }
    }

    private static string Run(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "SolsaRex.Service.csproj")))
        {
            dir = dir.Parent ?? throw new InvalidOperationException("Repository root not found.");
        }

        return dir.FullName;
    }
}
