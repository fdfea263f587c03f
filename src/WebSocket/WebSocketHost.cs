/*
 * Runs an HTTP listener on one fixed port that serves both WebSocket clients and plain HTTP
 * requests for the service. StartAsync binds the listener with tiered fallbacks and starts a
 * background accept loop, and each accepted context is handled on its own task. WebSocket messages
 * are parsed into RequestDto, sent through MessageDispatcher, and answered with a ResponseDto;
 * each message is also recorded to the request log sink. Plain HTTP serves health, readiness,
 * printer, config-page, preview, test and log endpoints, and most of the config and printer
 * endpoints are limited to loopback callers. StopAsync clears the shared listener state under
 * _gate, cancels, and then awaits the accept loop and any open connections.
 */
using System.Drawing;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SolsaRex.Service.Health;
using SolsaRex.Service.Config;
using SolsaRex.Service.Logging;
using SolsaRex.Service.Messaging;
using SolsaRex.Service.Printing;
using SolsaRex.Service.Printing.Layout;
namespace SolsaRex.Service.WebSocket;
public sealed class WebSocketHost : IHostedService
{
    /// <summary>
    /// All three prefixes use the same port. The "+" host form is the HttpListener wildcard that
    /// matches requests for any host name on that port, and every prefix ends in a slash as
    /// HttpListener requires.
    /// </summary>
    private const string LocalhostPrefix = "http://localhost:6441/";
    private const string LoopbackPrefix = "http://127.0.0.1:6441/";
    private const string AllInterfacesPrefix = "http://+:6441/";
    // Prefer all interfaces so other machines can connect/call; fallback to same-machine if http add urlacl denied.
    private static readonly string[] AllInterfacesPrefixes = { AllInterfacesPrefix };
    /// <summary>
    /// The second tier registers both loopback spellings, so a client that uses either the name or
    /// the dotted address reaches the same listener.
    /// </summary>
    private static readonly string[] SameMachinePrefixes = { LocalhostPrefix, LoopbackPrefix };
    /// <summary>
    /// The last tier keeps only the host-name form, for when even the two-prefix registration is
    /// refused.
    /// </summary>
    private static readonly string[] FallbackPrefixes = { LocalhostPrefix };
    private readonly ILogger<WebSocketHost> _logger;
    private readonly MessageDispatcher _dispatcher;
    private readonly IRequestLogSink _requestLogSink;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly HealthState _healthState;
    private readonly HealthService _healthService;
    private readonly ConfigManager _configManager;
    private readonly WindowsPrinterLookup _printerLookup;
    /// <summary>
    /// Guards _listener, _cts and _acceptLoopTask so that StartAsync and StopAsync always see all
    /// three set together or all three cleared together.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds one entry per accepted WebSocket, keyed by a fresh Guid. The entry is added after the
    /// upgrade and removed by a continuation when the connection task ends, so StopAsync awaits
    /// only connections that are still open.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Task> _connectionTasks = new();
    /// <summary>
    /// A non-null listener means the host is running; StartAsync uses it to make a second start a
    /// no-op, and StopAsync clears it.
    /// </summary>
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoopTask;
    /// <summary>
    /// Compared with the declared Content-Length on the config validate and save endpoints; 1024 *
    /// 1024 is 1,048,576 bytes, and a larger declared body gets a 413 before anything is read.
    /// </summary>
    private const int MaxRequestBodyBytes = 1024 * 1024; // 1 MB
    public WebSocketHost(
        ILogger<WebSocketHost> logger,
        MessageDispatcher dispatcher,
        IRequestLogSink requestLogSink,
        JsonSerializerOptions jsonOptions,
        HealthState healthState,
        HealthService healthService,
        ConfigManager configManager,
        WindowsPrinterLookup printerLookup)
    {
        // Stores the injected collaborators only; nothing binds or listens until StartAsync runs.
        _logger = logger;
        _dispatcher = dispatcher;
        _requestLogSink = requestLogSink;
        _jsonOptions = jsonOptions;
        _healthState = healthState;
        _healthService = healthService;
        _configManager = configManager;
        _printerLookup = printerLookup;
    }
    /// <summary>
    /// Binds the listener, publishes the endpoints to the health state, and launches the accept
    /// loop, all under _gate. It returns a completed task because the loop runs in the background.
    /// If binding fails, all state is cleared and the exception is rethrown, so host startup fails.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            // A repeated start while already running returns at once and keeps the existing
            // listener, token and loop.
            if (_listener != null) return Task.CompletedTask;
            // The linked source cancels when the caller's token cancels or when StopAsync cancels
            // it, and either one ends the accept loop and every connection that shares its token.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // Tries all interfaces first, then the same-machine prefixes, then the host-name
                // prefix alone; see StartListenerWithFallback.
                _listener = StartListenerWithFallback();
            }
            catch
            {
                // Clearing the fields here leaves the host in the same state as before the call,
                // so a later StartAsync can try again instead of hitting the early return.
                _listener?.Close();
                _listener = null;
                _cts.Dispose();
                _cts = null;
                throw;
            }
            _healthState.SetWebSocketStatus(true, BuildWebSocketEndpoints(_listener));
            // CancellationToken.None makes Task.Run always schedule the loop; the loop watches the
            // linked token itself and exits when it cancels.
            _acceptLoopTask = Task.Run(() => AcceptLoopAsync(_cts!.Token), CancellationToken.None);
            _logger.LogInformation("WebSocketHost started.");
            return Task.CompletedTask;
        }
    }
    /// <summary>
    /// Shuts down in a fixed order: take and clear the state, cancel, stop and close the listener,
    /// await the accept loop, then await the open connections. Both waits are bounded by the
    /// caller's token, and the health status is always reset at the end.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        HttpListener? listener;
        CancellationTokenSource? cts;
        Task? acceptLoopTask;
        // Taking all three fields and nulling them in one lock makes a concurrent StopAsync find
        // nothing to stop and lets a new StartAsync proceed at once.
        lock (_gate)
        {
            listener = _listener;
            cts = _cts;
            acceptLoopTask = _acceptLoopTask;
            _listener = null;
            _cts = null;
            _acceptLoopTask = null;
        }
        // Nothing was started, or another StopAsync already took the listener.
        if (listener == null) return;
        try
        {
            // Cancelling before closing means the GetContextAsync failure raised by Stop and Close
            // matches the cancellation filters in the accept loop and ends it quietly instead of
            // being logged as an error.
            cts?.Cancel();
            // HttpListener.Close() is not thread-safe for pending async calls, but cancellation will stop loop.
            try { listener.Stop(); } catch { }
            // Stop and Close errors are ignored so that shutdown always goes on to waiting and to
            // the health reset.
            try { listener.Close(); } catch { }
            if (acceptLoopTask != null)
            {
                // Exceptions other than cancellation are only logged at debug level. A
                // cancellation of the caller's token is not caught and leaves the method through
                // the finally block.
                try { await WaitWithCancellationAsync(acceptLoopTask, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "Accept loop ended with an exception during shutdown.");
                }
            }
            // Wait for any in-flight WebSocket connections to finish (bounded by token).
            var connectionTasks = _connectionTasks.Values.ToArray();
            // This is a snapshot. A connection accepted after this point is not awaited, but it
            // still ends when the cancelled token reaches its receive loop.
            if (connectionTasks.Length > 0)
            {
                try { await WaitWithCancellationAsync(Task.WhenAll(connectionTasks), ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "One or more WebSocket connections ended with an exception during shutdown.");
                }
            }
            _logger.LogInformation("WebSocketHost stopped.");
        }
        finally
        {
            // Runs whether shutdown completed or was cut short, so health reports never show the
            // socket as up after a stop.
            _healthState.SetWebSocketStatus(false, Array.Empty<string>());
            cts?.Dispose();
        }
    }
    /// <summary>
    /// Accepts contexts until the token cancels and hands each one to HandleHttpContextAsync on its
    /// own task, so a slow request or a long WebSocket session never blocks accepting the next one.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // Reads the field once; StopAsync may null it later, and the local copy keeps the loop
        // working with the listener it started with.
        var listener = _listener;
        if (listener == null)
        {
            return;
        }
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // GetContextAsync takes no token; shutdown unblocks it by stopping and closing the
                // listener, which surfaces as one of the two exceptions filtered below.
                context = await listener.GetContextAsync();
            }
            catch (HttpListenerException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (ObjectDisposedException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, or a listener exception while not cancelled, is logged and
                // retried after one second so that a persistent fault does not spin the loop. If
                // the token cancels during that delay, the delay throws and ends the loop.
                _logger.LogError(ex, "HttpListener.GetContextAsync failed.");
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                continue;
            }
            // Fire-and-forget: the handler catches its own errors, and only WebSocket connections
            // are tracked for shutdown through _connectionTasks.
            _ = Task.Run(() => HandleHttpContextAsync(context, ct), CancellationToken.None);
        }
    }
    /// <summary>
    /// Binds in three tiers and returns the first listener that starts. Only the access-denied (5)
    /// and conflicting-registration (183) codes move on to the next tier. Any other error on the
    /// first attempt goes to the outer catch, is logged and is rethrown, and a failure in the last
    /// tier is logged and rethrown too.
    /// </summary>
    private HttpListener StartListenerWithFallback()
    {
        try
        {
            var primary = CreateAndStartListener(AllInterfacesPrefixes);
            _logger.LogInformation("Listening on all interfaces {Prefixes}. Requests from any machine will be accepted.", string.Join(", ", AllInterfacesPrefixes));
            return primary;
        }
        catch (HttpListenerException ex) when (ex.ErrorCode == 5 || ex.ErrorCode == 183) // 5: Access denied; 183: already exists / conflicting registration
        {
            // The warning gives the URL reservation command an administrator can run so that the
            // all-interfaces prefix binds on the next start.
            _logger.LogWarning(ex, "Could not bind to all interfaces (ErrorCode={ErrorCode}). Falling back to same-machine only. To accept requests from other machines, run as Administrator: netsh http add urlacl url=http://+:6441/ user=Everyone", ex.ErrorCode);
            try
            {
                // A failure here with any code other than 5 or 183 is not caught by the filter
                // below; it leaves the method without being logged here, because catch clauses of
                // one try never handle exceptions thrown from a sibling catch.
                var sameMachine = CreateAndStartListener(SameMachinePrefixes);
                _logger.LogInformation("Listening on {Prefixes} (same machine only). Use scripts/reserve-url-acl.ps1 as Administrator to enable all interfaces.", string.Join(", ", SameMachinePrefixes));
                return sameMachine;
            }
            catch (HttpListenerException ex2) when (ex2.ErrorCode == 5 || ex2.ErrorCode == 183)
            {
                try
                {
                    // The final tier; if this also fails, the error is logged once here and
                    // rethrown.
                    var fallback = CreateAndStartListener(FallbackPrefixes);
                    _logger.LogInformation("Listening on {Prefixes} only. Run reserve-url-acl.ps1 as Administrator to enable 127.0.0.1 and remote requests.", string.Join(", ", FallbackPrefixes));
                    return fallback;
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogError(fallbackEx, "Failed to start listener.");
                    throw;
                }
            }
        }
        catch (Exception ex)
        {
            // Reached only for errors from the first attempt that the filtered clause above did
            // not match.
            _logger.LogError(ex, "Failed to start HTTP listener.");
            throw;
        }
    }
    /// <summary>
    /// Creates a listener, adds each prefix and starts it; Start is where registration conflicts
    /// and access errors surface.
    /// </summary>
    private static HttpListener CreateAndStartListener(IEnumerable<string> prefixes)
    {
        var listener = new HttpListener();
        foreach (var p in prefixes)
        {
            listener.Prefixes.Add(p);
        }
        try
        {
            listener.Start();
            return listener;
        }
        catch
        {
            // Closing on failure releases the prefixes added so far, so the next tier can register
            // overlapping ones without conflict.
            listener.Close();
            throw;
        }
    }
    /// <summary>
    /// Splits each incoming context into plain HTTP or a WebSocket upgrade. A WebSocket request
    /// with a disallowed Origin header gets a 403. An accepted upgrade starts
    /// HandleConnectionAsync, which is tracked in _connectionTasks until it ends.
    /// </summary>
    private async Task HandleHttpContextAsync(HttpListenerContext context, CancellationToken ct)
    {
        // A missing URL is treated as the root path, so routing and logging always have a value.
        var path = context.Request.Url?.AbsolutePath ?? "/";
        var method = context.Request.HttpMethod;
        // "-" stands in for an unknown remote end point in the log text.
        var remote = context.Request.RemoteEndPoint?.ToString() ?? "-";
        var isWs = context.Request.IsWebSocketRequest;
        _logger.LogInformation("Incoming {Method} {Path} from {Remote} WebSocket={IsWebSocket}", method, path, remote, isWs);
        try
        {
            // Root (/) with Upgrade: websocket should always be treated as WebSocket; log if ever missed for diagnostics.
            if (!isWs && (path == "/" || path == ""))
            {
                _logger.LogDebug("Request to root is not a WebSocket upgrade. Client must use ws://host:6441/ with Upgrade: websocket.");
            }
            // Every request without the upgrade goes to HandleHttpRequestAsync, which writes and
            // closes its own response.
            if (!isWs)
            {
                // Simple endpoints (health/readiness) for NSSM/Windows Services monitoring.
                await HandleHttpRequestAsync(context, ct);
                return;
            }
            // The normalized origin is used only for logging and is passed along to the
            // connection; the allow check below reads the raw header itself.
            var origin = NormalizeOriginHeader(context.Request.Headers["Origin"]);
            // Clients that send no Origin (not browsers) may connect; a browser page must come from
            // an allowed origin.
            if (IsFromOtherSite(context.Request))
            {
                // A request with no Origin header passes the check, so non-browser clients
                // connect; a request naming an origin that IsAllowedOrigin rejects is refused
                // before the upgrade.
                _logger.LogWarning("Refused WebSocket connection from {Remote} with Origin {Origin}.", remote, context.Request.Headers["Origin"]);
                context.Response.StatusCode = 403;
                context.Response.Close();
                return;
            }
            // No subprotocol is negotiated; the client must not demand one.
            var wsContext = await context.AcceptWebSocketAsync(subProtocol: null);
            var socket = wsContext.WebSocket;
            var connectionId = Guid.NewGuid();
            // The task starts before it is registered. The removal continuation is attached only
            // after the add, so removal always runs after the add even when the connection ends at
            // once.
            var connectionTask = HandleConnectionAsync(connectionId, remote, origin, socket, ct);
            _connectionTasks[connectionId] = connectionTask;
            // TaskScheduler.Default runs the removal on the thread pool and not on any ambient
            // scheduler.
            _ = connectionTask.ContinueWith(_ => { _connectionTasks.TryRemove(connectionId, out _); }, TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            // Also catches upgrade failures, for example missing or malformed Upgrade and
            // Connection headers.
            _logger.LogError(ex, "Failed to accept WebSocket connection from {Remote} path={Path}. Check Upgrade/Connection headers and ws:// URL.", remote, path);
            try
            {
                // Setting a 500 status can itself throw if the response was already upgraded or
                // closed, so the attempt is wrapped and its errors ignored.
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
            catch { }
        }
    }
    /// <summary>
    /// Routes plain HTTP by method and path. It tags every response with a correlation id, adds
    /// CORS headers for allowed origins, and maps any unhandled exception to a 500 JSON body. The
    /// finally block closes the response on every path except the OPTIONS early return, which
    /// closes it itself.
    /// </summary>
    private async Task HandleHttpRequestAsync(HttpListenerContext context, CancellationToken ct)
    {
        // Reusing the caller's id lets a client match a response and the server log scope to its
        // own request id.
        var correlationId = GetOrCreateCorrelationId(context.Request);
        context.Response.Headers["X-Correlation-ID"] = correlationId;
        
        // Add CORS headers for the web POS sites
        var origin = context.Request.Headers["Origin"];
        // CORS headers are added only when the origin is allowed, and they echo that exact origin
        // rather than a wildcard; requests without an Origin get no CORS headers.
        if (IsAllowedOrigin(origin, context.Request))
        {
            context.Response.Headers["Access-Control-Allow-Origin"] = origin;
            context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Correlation-ID, X-Requested-With";
            // 86400 seconds lets a browser cache the preflight result for 24 hours.
            context.Response.Headers["Access-Control-Max-Age"] = "86400";
        }
        
        // Handle OPTIONS preflight
        if (context.Request.HttpMethod == "OPTIONS")
        {
            // Every OPTIONS request gets an empty 204 whatever its path, before routing and before
            // the correlation log scope; the CORS headers above are what tell the browser whether
            // the real request may follow.
            context.Response.StatusCode = 204;
            context.Response.Close();
            return;
        }
        
        try
        {
            // Every log line written during routing carries the correlation id through this scope.
            using (_logger.BeginScope("CorrelationId={CorrelationId}", correlationId))
            {
                try
                {
                    var method = context.Request.HttpMethod;
                    var path = context.Request.Url?.AbsolutePath ?? "/";
                    // Normalize path: remove trailing slash (except for root)
                    if (path.Length > 1)
                    {
                        // For example "/config/" becomes "/config" and "/health.json/" becomes
                        // "/health.json", while "/" is left as the root.
                        path = path.TrimEnd('/');
                    }
                    
                    // Config endpoints (localhost only)
                    if (path.Equals("/config", StringComparison.OrdinalIgnoreCase))
                    {
                        // GET serves the config page and POST saves. Another method from loopback
                        // matches neither branch and falls through to the 404 at the end, while a
                        // caller that is not local gets 403 whatever its method.
                        if (IsLocalhost(context.Request))
                        {
                            if (HttpMethods.IsGet(method))
                            {
                                await WriteConfigUIAsync(context, ct);
                                return;
                            }
                            if (HttpMethods.IsPost(method))
                            {
                                await HandleConfigSaveAsync(context, ct);
                                return;
                            }
                        }
                        else
                        {
                            context.Response.StatusCode = 403;
                            context.Response.ContentType = "text/plain; charset=utf-8";
                            await WriteBodyAsync(context, "Config endpoints are only accessible from localhost.\n", ct);
                            return;
                        }
                    }

                    // POST only, from loopback; it validates a config body without saving it.
                    if (path.Equals("/config/validate", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsLocalhost(context.Request))
                        {
                            if (HttpMethods.IsPost(method))
                            {
                                await HandleConfigValidateAsync(context, ct);
                                return;
                            }
                        }
                        else
                        {
                            context.Response.StatusCode = 403;
                            context.Response.ContentType = "text/plain; charset=utf-8";
                            await WriteBodyAsync(context, "Config endpoints are only accessible from localhost.\n", ct);
                            return;
                        }
                    }

                    // GET only, from loopback; the config page fetches the preview text from here
                    // whenever a setting changes.
                    if (path.Equals("/config/preview", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsLocalhost(context.Request))
                        {
                            if (HttpMethods.IsGet(method))
                            {
                                await HandleConfigPreviewAsync(context, ct);
                                return;
                            }
                        }
                        else
                        {
                            context.Response.StatusCode = 403;
                            context.Response.ContentType = "text/plain; charset=utf-8";
                            await WriteBodyAsync(context, "Config endpoints are only accessible from localhost.\n", ct);
                            return;
                        }
                    }

                    // Unlike the three paths above, a caller that is not local, or a method other
                    // than POST, falls through to the 404 instead of getting a 403.
                    if (path.Equals("/config/test-preview", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsLocalhost(context.Request) && HttpMethods.IsPost(method))
                        {
                            await HandleTestPreviewAsync(context, ct);
                            return;
                        }
                    }

                    // POST from loopback only; the request sends a sample KOT through the
                    // dispatcher to the configured printer.
                    if (path.Equals("/config/test-print", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsLocalhost(context.Request) && HttpMethods.IsPost(method))
                        {
                            await HandleTestPrintAsync(context, ct);
                            return;
                        }
                    }
                    
                    // GET from loopback only; any other caller or method falls through to the 404.
                    if (path.Equals("/config/logs", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsLocalhost(context.Request) && HttpMethods.IsGet(method))
                        {
                            await HandleLogsAsync(context, ct);
                            return;
                        }
                    }

                    // Printers endpoint (localhost only)
                    if (path.Equals("/printers", StringComparison.OrdinalIgnoreCase) || path.Equals("/printers.json", StringComparison.OrdinalIgnoreCase))
                    {
                        // Both spellings map to the same JSON list; the locality check comes
                        // before the method check, so a caller that is not local gets 403 for any
                        // method.
                        if (!IsLocalhost(context.Request))
                        {
                            context.Response.StatusCode = 403;
                            context.Response.ContentType = "text/plain; charset=utf-8";
                            await WriteBodyAsync(context, "Printer endpoints are only accessible from localhost.\n", ct);
                            return;
                        }
                        // HEAD gets the same headers and Content-Length as GET with no body,
                        // because WriteBodyAsync skips the write for HEAD.
                        if (HttpMethods.IsGetOrHead(method))
                        {
                            await WritePrintersJsonAsync(context, ct);
                            return;
                        }
                    }
                    
                    // Health, readiness and the root text are open to any caller, but only for GET
                    // and HEAD.
                    if (HttpMethods.IsGetOrHead(method))
                    {
                        if (path.Equals("/health.json", StringComparison.OrdinalIgnoreCase))
                        {
                            await WriteHealthJsonAsync(context, ct);
                            return;
                        }
                        if (path.Equals("/ready", StringComparison.OrdinalIgnoreCase))
                        {
                            await WriteReadyAsync(context, ct);
                            return;
                        }
                        if (path.Equals("/", StringComparison.OrdinalIgnoreCase))
                        {
                            context.Response.StatusCode = 200;
                            context.Response.ContentType = "text/plain; charset=utf-8";
                            var host = context.Request.Url?.Host ?? "localhost";
                            // The links are built from the Host the client used, so a remote
                            // caller sees URLs that point back at this machine as it addressed it.
                            await WriteBodyAsync(context, $"SolsaRex.Service running.\nHealth: http://{host}:6441/health.json\nReady: http://{host}:6441/ready\nPrinters: http://{host}:6441/printers.json\nConfig: http://{host}:6441/config\nWebSocket: ws://{host}:6441/ (use Upgrade: websocket; browser: new WebSocket('ws://{host}:6441/'))\n", ct);
                            return;
                        }
                    }
                    // Every route that did not return above ends here, including the localhost
                    // routes called with a method they do not handle.
                    context.Response.StatusCode = 404;
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    await WriteBodyAsync(context, "Not found.\n", ct);
                }
                catch (Exception ex)
                {
                    // The log gets the full exception; the client gets only a generic message plus
                    // the correlation id for looking it up.
                    _logger.LogError(ex, "Unhandled exception in HTTP request path={Path} method={Method}", context.Request.Url?.AbsolutePath ?? "/", context.Request.HttpMethod);
                    context.Response.StatusCode = 500;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    // Do not expose raw exception details to clients (avoids leaking env/config/stack in logs or error pages).
                    var safeBody = JsonSerializer.Serialize(new { error = "An error occurred.", correlationId = correlationId }, _jsonOptions);
                    // If the response was already partly written, this write or the status change
                    // can throw; that escapes this catch, and the finally below still closes the
                    // response.
                    await WriteBodyAsync(context, safeBody + "\n", ct);
                }
                // Returning inside the using block disposes the log scope before the finally
                // closes the response.
                return; // using scope ends here
            }
        }
        finally
        {
            // Handlers do not close the response themselves, so this close is what sends it;
            // errors are ignored because it may already be closed.
            try { context.Response.Close(); }
            catch { /* may already be closed */ }
        }
    }
    /// <summary>
    /// Takes X-Correlation-ID first and Request-Id second, trimmed. If both are missing or blank,
    /// it creates a Guid in "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    private static string GetOrCreateCorrelationId(HttpListenerRequest request)
    {
        var header = request.Headers["X-Correlation-ID"] ?? request.Headers["Request-Id"];
        if (string.IsNullOrWhiteSpace(header))
            return Guid.NewGuid().ToString("N");
        return header.Trim();
    }
    /// <summary>
    /// Serializes the current health snapshot with the shared options; no-store stops monitors from
    /// reading a cached status.
    /// </summary>
    private async Task WriteHealthJsonAsync(HttpListenerContext context, CancellationToken ct)
    {
        var snapshot = _healthService.GetSnapshot();
        var json = JsonSerializer.Serialize(snapshot, _jsonOptions);
        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.Headers["Cache-Control"] = "no-store";
        await WriteBodyAsync(context, json + "\n", ct);
    }
    
    /// <summary>
    /// Readiness is only a status code, 200 or 503, with an empty body, so probes need no parsing;
    /// Content-Length is set to zero because nothing is written.
    /// </summary>
    private Task WriteReadyAsync(HttpListenerContext context, CancellationToken ct)
    {
        // Readiness checks dependencies (health ok + websocket ready).
        context.Response.StatusCode = _healthService.IsReady() ? 200 : 503;
        context.Response.Headers["Cache-Control"] = "no-store";
        context.Response.ContentLength64 = 0;
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Lists installed printers sorted by name, ignoring case. Each entry repeats the name under
    /// both name and printerName and includes its port, and the count matches the list length.
    /// </summary>
    private Task WritePrintersJsonAsync(HttpListenerContext context, CancellationToken ct)
    {
        var printers = _printerLookup.GetPrinters()
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => new
            {
                name = p.Name,
                printerName = p.Name,
                portName = p.PortName
            })
            .ToList();

        // The success/message/data envelope matches the shape of the other JSON endpoints'
        // responses.
        var payload = new
        {
            success = true,
            message = "Printers fetched.",
            data = new
            {
                printers = printers,
                count = printers.Count
            }
        };
        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.Headers["Cache-Control"] = "no-store";
        // Plain JSON (no UTF-8 BOM); some tools/proxies mishandle a leading BOM.
        return WriteBodyAsync(context, JsonSerializer.Serialize(payload, _jsonOptions) + "\n", ct);
    }
    
    /// <summary>
    /// Encodes the body as UTF-8 without a byte order mark and sets Content-Length from the byte
    /// count, not the character count. A HEAD request gets the length but no bytes written.
    /// </summary>
    private static async Task WriteBodyAsync(HttpListenerContext context, string body, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.ContentLength64 = bytes.Length;
        if (!context.Request.HttpMethod.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
        {
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length, ct);
        }
    }
    
    /// <summary>
    /// Serves one WebSocket until the client closes, the token cancels or an error occurs. Each
    /// loop reads one whole message and accepts only text. It parses the JSON into a request,
    /// dispatches it, logs it to the request sink, and sends exactly one response that carries the
    /// request's id. The socket is always disposed at the end.
    /// </summary>
    private async Task HandleConnectionAsync(Guid connectionId, string remoteEndPoint, string? origin, System.Net.WebSockets.WebSocket socket, CancellationToken ct)
    {
        _logger.LogInformation(
            "WebSocket connected id={ConnectionId} from={RemoteEndPoint} origin={Origin}",
            connectionId,
            remoteEndPoint,
            origin ?? "-");
        // An 8 KB receive buffer; a larger message arrives in several frames, which the inner loop
        // appends to the memory stream.
        var buffer = new byte[1024 * 8];
        var segment = new ArraySegment<byte>(buffer);
        using var ms = new MemoryStream();
        RequestDto? request = null;
        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // The stream is reused across messages and reset to empty before each one, so
                // nothing from the previous message is left in it.
                ms.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    // A receive cancelled by the token throws OperationCanceledException, which is
                    // caught below as a normal shutdown.
                    result = await socket.ReceiveAsync(segment, ct);
                    // On a close frame the handshake is completed and the method returns; the
                    // finally block then disposes the socket.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", ct);
                        return;
                    }
                    // Only the bytes actually received are appended; zero-length frames add
                    // nothing.
                    if (result.Count > 0)
                        ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // The type of the final frame decides the message type; binary messages get an
                // error reply, and the connection stays open for the next message.
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    await SendAsync(socket, new ResponseDto { Success = false, Message = "Only text messages are supported." }, ct);
                    continue;
                }
                // The whole message is decoded only after all its frames are joined, so a
                // multi-byte UTF-8 character split across frames decodes correctly.
                var json = Encoding.UTF8.GetString(ms.ToArray());
                // Only log full payload when interactive (avoid huge logs in production). Use Debug for full payload, Information for summary.
                if (Environment.UserInteractive)
                {
                    // The payload is cut to 2048 characters in both log paths; when running as a
                    // service, the payload is logged only if Debug is enabled.
                    _logger.LogInformation("Received message id={ConnectionId}: {Json}", connectionId, Truncate(json, 2048));
                }
                else if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("Received message id={ConnectionId}: {Json}", connectionId, Truncate(json, 2048));
                }
                try
                {
                    // ParseRequest throws JsonException on malformed text; it does not check the
                    // type, so an empty type still goes to the dispatcher.
                    request = ParseRequest(json);
                    request.SourceOrigin = origin;
                }
                catch (JsonException jex)
                {
                    // Unparseable input is still logged to the request sink, with Parsed=false and
                    // the raw text, so it shows up in the logs page.
                    _requestLogSink.TryWrite(new RequestLogEntry
                    {
                        TimestampUtc = DateTimeOffset.UtcNow,
                        ConnectionId = connectionId,
                        RemoteEndPoint = remoteEndPoint,
                        Parsed = false,
                        Raw = json
                    });
                    _logger.LogWarning(jex, "Invalid JSON received id={ConnectionId}", connectionId);
                    await SendAsync(socket, new ResponseDto { Success = false, Message = "Invalid JSON." }, ct);
                    continue;
                }
                Exception? invokeError = null;
                ResponseDto response;
                try
                {
                    // A dispatcher exception becomes a failure response carrying the exception
                    // message, so the client always gets a reply and the connection stays open.
                    response = await _dispatcher.DispatchAsync(request, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Dispatcher threw id={ConnectionId}", connectionId);
                    invokeError = ex;
                    response = new ResponseDto { Success = false, Message = ex.Message, RequestId = request.RequestId };
                }
                // One log entry per parsed message, written after dispatch so that a dispatcher
                // exception can be recorded in its Error field.
                _requestLogSink.TryWrite(new RequestLogEntry
                {
                    TimestampUtc = DateTimeOffset.UtcNow,
                    ConnectionId = connectionId,
                    RemoteEndPoint = remoteEndPoint,
                    Type = request.Type,
                    RequestId = request.RequestId,
                    Parsed = true,
                    Raw = json,
                    Error = invokeError?.ToString()
                });
                // The request's id overwrites whatever the dispatcher set, so the client can
                // always match the reply to its request, even for the error response above.
                response.RequestId = request.RequestId;
                await SendAsync(socket, response, ct);
                // Clearing these makes each loop pass start with no leftover request or error.
                request = null;
                invokeError = null;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // ignore
        }
        catch (System.Net.WebSockets.WebSocketException wex)
        {
            // Socket faults, such as a client dropping without a close frame, are expected and
            // logged as warnings; a cancellation that did not come from the token falls to the
            // general catch below.
            _logger.LogWarning(wex, "WebSocket error id={ConnectionId}", connectionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled WebSocket exception id={ConnectionId}", connectionId);
        }
        finally
        {
            try
            {
                // Dispose errors are ignored so that the disconnect is always logged.
                socket.Dispose();
            }
            catch { }
            ms.Dispose();
            _logger.LogInformation("WebSocket disconnected id={ConnectionId}", connectionId);
        }
    }
    /// <summary>
    /// Serializes with the shared options and sends the whole response as one text message with
    /// endOfMessage set.
    /// </summary>
    private async Task SendAsync(System.Net.WebSockets.WebSocket socket, ResponseDto response, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(response, _jsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
    }
    /// <summary>
    /// WaitAsync stops waiting when the token cancels and throws OperationCanceledException; the
    /// awaited task itself keeps running.
    /// </summary>
    private static async Task WaitWithCancellationAsync(Task task, CancellationToken ct)
    {
        await task.WaitAsync(ct);
    }
    /// <summary>
    /// For example, a 3000-character value with a limit of 2048 returns its first 2048 characters
    /// plus "...", which is 2051 characters; null or empty values are returned as they are.
    /// </summary>
    private static string Truncate(string value, int maxChars)
    {
        if (string.IsNullOrEmpty(value)) return value;
        if (value.Length <= maxChars) return value;
        return value.Substring(0, maxChars) + "...";
    }
    /// <summary>
    /// Turns one JSON message into a RequestDto. The type comes from the first non-blank string
    /// among type, action, command and event, matched ignoring case. The payload is the "payload"
    /// property if there is one, otherwise the whole object; for example
    /// {"Action":"print","Payload":{"x":1}} gives Type "print" and Payload {"x":1}.
    /// </summary>
    private static RequestDto ParseRequest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A root that is not an object, such as an array or a bare string, is passed on whole as
        // the payload, with an empty type and no request id.
        if (root.ValueKind != JsonValueKind.Object)
            return new RequestDto { Type = string.Empty, Payload = root.Clone(), RequestId = null };
        // Only string values count, so {"type":5,"action":"print"} still resolves to "print".
        var type = TryGetStringPropertyInsensitive(root, "type");
        if (string.IsNullOrWhiteSpace(type))
            type = TryGetStringPropertyInsensitive(root, "action");
        if (string.IsNullOrWhiteSpace(type))
            type = TryGetStringPropertyInsensitive(root, "command");
        if (string.IsNullOrWhiteSpace(type))
            type = TryGetStringPropertyInsensitive(root, "event");
        // If none of the four names holds a string, the type is empty rather than null.
        type ??= string.Empty;
        // A request id that is a number, not a string, is read as null.
        var requestId = TryGetStringPropertyInsensitive(root, "requestId");
        // If "payload" exists (any casing), use it; otherwise entire object is the payload (e.g. { "type": "receipt-preview", "layout": "slim", "charPerLine": 42 })
        if (TryGetPropertyInsensitive(root, "payload", out var payloadEl))
            return new RequestDto { Type = type, Payload = payloadEl.Clone(), RequestId = requestId };
        // Clone is required because the JsonDocument is disposed when this method returns, and an
        // uncloned element would point at freed memory.
        return new RequestDto { Type = type, Payload = root.Clone(), RequestId = requestId };
    }
    /// <summary>
    /// Scans the properties in document order and returns the first one whose name matches ignoring
    /// case, so if the message has both "Type" and "type", the one written first wins. The object
    /// must be an object element; EnumerateObject throws otherwise.
    /// </summary>
    private static bool TryGetPropertyInsensitive(JsonElement obj, string propertyName, out JsonElement value)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
    /// <summary>
    /// Returns null when the property is missing or holds anything other than a JSON string,
    /// including null, numbers and objects.
    /// </summary>
    private static string? TryGetStringPropertyInsensitive(JsonElement obj, string propertyName)
    {
        if (!TryGetPropertyInsensitive(obj, propertyName, out var el))
            return null;
        if (el.ValueKind != JsonValueKind.String)
            return null;
        return el.GetString();
    }
    /// <summary>
    /// Null, blank and the literal "null" all become null, so logs show "-" instead of a misleading
    /// origin; other values are trimmed.
    /// </summary>
    private static string? NormalizeOriginHeader(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin)) return null;
        var trimmed = origin.Trim();
        // Some clients send the literal string "null" for origin (e.g. non-browser clients using a hardcoded fallback).
        // Treat it as missing origin to avoid confusing diagnostics.
        if (trimmed.Length == 0) return null;
        // Browsers send the literal "null" for opaque origins such as local files and sandboxed
        // frames.
        if (trimmed.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        return trimmed;
    }
    private static string[] BuildWebSocketEndpoints(HttpListener? listener)
    {
        if (listener == null) return Array.Empty<string>();
        var httpPrefixes = listener.Prefixes.ToArray();
        var endpoints = new List<string>(httpPrefixes.Length);
        foreach (var httpPrefix in httpPrefixes)
        {
            if (Uri.TryCreate(httpPrefix, UriKind.Absolute, out var uri))
            {
                // Only the scheme changes; the host and port come from the prefix as registered.
                var scheme = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
                var wsUri = new UriBuilder(uri)
                {
                    Scheme = scheme,
                    Path = string.Empty,
                    Query = string.Empty,
                    Fragment = string.Empty
                };
                // UriBuilder renders an empty path as a trailing slash, which is trimmed so the
                // endpoint ends at the port.
                endpoints.Add(wsUri.Uri.ToString().TrimEnd('/'));
            }
        }
        return endpoints.ToArray();
    }
    
    /// <summary>
    /// True only for a loopback remote address whose request carries no Origin header from another
    /// site. Both conditions are needed because a browser on this machine opening another site's
    /// page would still connect from loopback.
    /// </summary>
    private static bool IsLocalhost(HttpListenerRequest request)
    {
        var remoteEndPoint = request.RemoteEndPoint;
        // A missing end point counts as not local, so the localhost-only endpoints refuse it.
        if (remoteEndPoint == null) return false;
        // A page of another site, opened in a browser on this machine, also comes from loopback.
        if (IsFromOtherSite(request)) return false;
        // IPv4 and IPv6 loopback are both accepted.
        var address = remoteEndPoint.Address;
        return address.Equals(IPAddress.Loopback) || 
               address.Equals(IPAddress.IPv6Loopback) ||
               address.Equals(IPAddress.Parse("127.0.0.1"));
    }

    /// <summary>
    /// The web POS sites (pos-portal.example and its subdomains), pages from localhost, and the
    /// service's own pages.
    /// </summary>
    private static bool IsAllowedOrigin(string? origin, HttpListenerRequest request)
    {
        // Null, empty or relative origins fail to parse and are not allowed.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        // The POS host and its subdomains, any localhost page whatever its port, and pages served
        // by this listener under the same host and port. The leading dot in the suffix check means
        // a host that only ends in the same letters, without a dot boundary, does not count as a
        // subdomain.
        return uri.Host.Equals("pos-portal.example", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.EndsWith(".pos-portal.example", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               uri.Authority.Equals(request.Url?.Authority, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the request names an Origin that is not allowed: a browser page of another site.
    /// </summary>
    private static bool IsFromOtherSite(HttpListenerRequest request)
    {
        // Read raw, without normalization, so an Origin of "null" fails to parse as a URI and
        // counts as another site.
        var origin = request.Headers["Origin"];
        // A missing or empty Origin is treated as not another site, which is what lets non-browser
        // clients through.
        return !string.IsNullOrEmpty(origin) && !IsAllowedOrigin(origin, request);
    }
    
    /// <summary>
    /// Builds the config page from the current config file and the installed printers. It reads the
    /// KOT printer entry for its device, width, layout and visibility settings, falls back to
    /// defaults when the file is missing or unreadable, and renders the HTML with the page builder.
    /// </summary>
    private async Task WriteConfigUIAsync(HttpListenerContext context, CancellationToken ct)
    {
        var snapshot = _configManager.GetRuntimeSnapshot();
        var installedPrinters = _printerLookup.GetPrinters();
        var printerNames = installedPrinters
            .Select(p => p.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var kotDevice = "";
        var charPerLine = 42; // default
        var kotLayout = "production"; // default layout
        KotSettings? kotSettings = null;
        // If there is no config file, the page shows the defaults: width 42, layout production, no
        // KOT settings, and the first installed printer.
        if (File.Exists(snapshot.Path))
        {
            try
            {
                // The file is read directly from disk, so the page shows what is saved now, not
                // only what the service loaded at startup.
                var json = await File.ReadAllTextAsync(snapshot.Path, ct);
                // OrderPrinters maps logical printers like {"kitchen":"KOT"}.
                // For this page we configure the KOT printer device + per-printer CharPerLine (under Printers).
                var cfg = JsonSerializer.Deserialize<BridgeConfig>(json, _jsonOptions);
                // The logical name for the kitchen role comes from the order-printer map, and a
                // missing or blank mapping means "KOT"; for example {"kitchen":"Bar"} makes the
                // page edit the printer entry named "Bar".
                var kotLogicalName =
                    cfg?.OrderPrinters != null &&
                    cfg.OrderPrinters.TryGetValue("kitchen", out var kitchenMapped) &&
                    !string.IsNullOrWhiteSpace(kitchenMapped)
                        ? kitchenMapped.Trim()
                        : "KOT";
                // The printer name is matched ignoring case; null entries in the list are skipped.
                var kotPrinter = cfg?.Printers?.FirstOrDefault(p => p != null && string.Equals(p.Name, kotLogicalName, StringComparison.OrdinalIgnoreCase));
                if (kotPrinter != null)
                {
                    kotDevice = (kotPrinter.Device ?? string.Empty).Trim();
                    // With no device set, the logical name is used as the selection; if no
                    // installed printer has that name, no option is marked selected and the
                    // browser shows the first one.
                    if (string.IsNullOrEmpty(kotDevice)) kotDevice = kotLogicalName; // fallback: KOT printer name in dropdown
                    // Only a positive width replaces the default of 42; the clamp below then
                    // applies.
                    if (kotPrinter.CharPerLine.HasValue && kotPrinter.CharPerLine.Value > 0)
                        charPerLine = kotPrinter.CharPerLine.Value;
                    var layout = (kotPrinter.Layout ?? string.Empty).Trim().ToLowerInvariant();
                    var validLayouts = new[] { "slim", "minimal", "detailed", "columns", "production", "android_default" };
                    // With an entry present, an unknown or empty layout falls back to "slim",
                    // while without an entry the default stays "production".
                    var validLayout = validLayouts.Contains(layout) ? layout : "slim";
                    kotLayout = validLayout;
                    kotSettings = kotPrinter.KotSettings;
                }
            }
            catch
            {
                // ignore parse errors; keep defaults
            }
        }
        // For example, a saved 120 is shown as 96 and a saved 10 as 20, matching the range the
        // input field allows.
        charPerLine = Math.Clamp(charPerLine, 20, 96);
        // The list is sorted, so this picks the alphabetically first printer when nothing is
        // configured.
        if (string.IsNullOrEmpty(kotDevice) && printerNames.Count > 0)
            kotDevice = printerNames[0];
        var optionsHtml = new StringBuilder();
        foreach (var name in printerNames)
        {
            // Printer names are escaped for both element text and the double-quoted value
            // attribute; ampersand goes first so the entities added next are not escaped again.
            var escapedName = name.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
            // Matching ignores case, so a configured device that differs from the installed name
            // only in case is still preselected.
            var sel = string.Equals(name, kotDevice, StringComparison.OrdinalIgnoreCase) ? " selected" : "";
            optionsHtml.Append($"<option value=\"{escapedName}\"{sel}>{escapedName}</option>");
        }
        // The path appears only as element text inside a code tag, so quotes are left alone.
        var escapedPath = snapshot.Path.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        // The page embeds a server-rendered preview and then refreshes it through the preview
        // endpoint as the user edits.
        var html = BuildModernConfigUiHtml(
            escapedConfigPath: escapedPath,
            printerOptionsHtml: optionsHtml.ToString(),
            charPerLine: charPerLine,
            layoutStyle: kotLayout,
            kotSettings: kotSettings,
            isValid: snapshot.Valid,
            errors: snapshot.Errors);
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/html; charset=utf-8";
        await WriteBodyAsync(context, html, ct);
    }
    private static string BuildConfigUiHtml(string escapedConfigPath, string printerOptionsHtml, int charPerLine, string layoutStyle, bool isValid, IReadOnlyList<string> errors)
    {
        var clampedChars = Math.Clamp(charPerLine, 20, 96);
        var safeLayout = (layoutStyle ?? "slim").Trim().ToLowerInvariant();
        var validLayouts = new[] { "slim", "minimal", "detailed", "columns" };
        safeLayout = validLayouts.Contains(safeLayout) ? safeLayout : "slim";
        var statusText = isValid ? "Valid" : "Invalid";
        var statusClass = isValid ? "ok" : "err";
        var statusDetail = isValid ? "ok" : errors.Count > 0 ? errors[0] : "not loaded";
        var statusDetailHtml = HtmlEncode(statusDetail);

        return $@"<!DOCTYPE html>
<html>
<head>
    <title>SolsaRex – KOT Printer</title>
    <meta charset=""utf-8"">
    <style>
        body {{ font-family: ""Segoe UI"", sans-serif; margin: 24px; background: #f0f4f8; }}
        .container {{ background: white; padding: 24px; border-radius: 8px; box-shadow: 0 2px 8px rgba(0,0,0,0.08); max-width: 720px; }}
        h1 {{ color: #1a365d; font-size: 1.25rem; margin: 0 0 8px 0; }}
        .hint {{ color: #718096; font-size: 0.875rem; margin-bottom: 16px; }}
        label {{ display: block; font-weight: 600; color: #2d3748; margin-bottom: 6px; }}
        input, select {{ width: 100%; padding: 10px 12px; font-size: 14px; border: 1px solid #cbd5e0; border-radius: 6px; background: white; box-sizing: border-box; }}
        input:focus, select:focus {{ outline: none; border-color: #3182ce; box-shadow: 0 0 0 3px rgba(49,130,206,0.15); }}
        .btn {{ margin-top: 16px; padding: 10px 20px; font-size: 14px; cursor: pointer; border: none; border-radius: 6px; background: #3182ce; color: white; font-weight: 500; }}
        .btn:hover {{ background: #2c5282; }}
        .msg {{ margin-top: 12px; padding: 10px; border-radius: 6px; font-size: 13px; display: none; }}
        .msg.err {{ background: #fed7d7; color: #c53030; }}
        .msg.ok {{ background: #c6f6d5; color: #276749; }}
        .status {{ font-size: 0.85rem; color: #4a5568; margin-bottom: 16px; display: grid; gap: 8px; }}
        .status code {{ font-size: 0.8rem; color: #2d3748; background: #edf2f7; padding: 2px 6px; border-radius: 4px; }}
        .badge {{ display: inline-block; padding: 2px 8px; border-radius: 999px; font-size: 0.75rem; font-weight: 700; margin-right: 6px; }}
        .badge.ok {{ background: #c6f6d5; color: #276749; }}
        .badge.err {{ background: #fed7d7; color: #c53030; }}
        .logo {{ display: block; margin: 0 auto 16px auto; max-height: 48px; max-width: 180px; object-fit: contain; }}
        .grid {{ display: grid; grid-template-columns: 1fr 1fr; gap: 14px 16px; }}
        .full {{ grid-column: 1 / -1; }}
        .chips {{ display: flex; gap: 8px; flex-wrap: wrap; margin-top: 8px; }}
        .chip {{ padding: 6px 10px; border: 1px solid #cbd5e0; border-radius: 999px; background: #fff; cursor: pointer; font-size: 12px; color: #2d3748; }}
        .chip:hover {{ border-color: #3182ce; color: #1a365d; }}
        .help {{ color: #718096; font-size: 12px; margin-top: 6px; }}
        .previewWrap {{ margin-top: 20px; display: flex; justify-content: center; }}
        .previewPaper {{ position: relative; background: #fff; border: 1px dashed #d6d6d6; border-radius: 10px; box-shadow: 0 18px 40px rgba(15, 23, 42, 0.15); padding: 18px 24px 22px; width: min(100%, 58ch); max-width: 100%; min-height: 260px; color: #1f2937; font-family: ""Consolas"", ""Courier New"", ui-monospace, ""SFMono-Regular"", Menlo, Monaco, monospace; letter-spacing: 0.01em; transition: width 0.15s ease; margin: 0 auto; }}
        .previewHeader {{ display: flex; flex-direction: column; align-items: center; gap: 6px; margin-bottom: 10px; }}
        .previewTitle {{ font-size: 1.2rem; font-weight: 700; letter-spacing: 0.12em; text-align: center; }}
        .previewMeta {{ font-size: 0.8rem; color: #4b5563; text-transform: uppercase; text-align: center; letter-spacing: 0.1em; }}
        .previewDetails {{ display: flex; flex-direction: column; gap: 4px; font-size: 0.85rem; }}
        .previewDetailLine {{ display: flex; justify-content: space-between; font-size: 0.85rem; }}
        .previewDetailLabel {{ font-weight: 600; color: #111827; }}
        .previewDetailValue {{ text-align: right; color: #1f2937; }}
        .previewSeparator {{ border-top: 1px dashed #cbd5e0; margin: 12px 0 10px; }}
        .previewItems {{ display: flex; flex-direction: column; gap: 4px; font-size: 0.9rem; }}
        .previewItem {{ display: flex; justify-content: space-between; gap: 10px; align-items: flex-start; }}
        .previewItemName {{ flex: 1; word-break: break-word; }}
        .previewItemQty {{ min-width: 3ch; text-align: right; font-weight: 600; }}
        .previewNotes {{ margin-top: 8px; display: flex; flex-direction: column; gap: 2px; }}
        .previewNoteLine {{ font-size: 0.8rem; color: #9b1c1c; font-style: italic; }}
        .previewFooter {{ margin-top: 12px; text-align: right; font-size: 0.75rem; color: #6b7280; }}
    </style>
</head>
        <body>
            <div class=""container"">
        <img class=""logo"" src=""https://brand-assets.example/images/logo.jpg"" alt=""MELVOTRO"" />
        <h1>KOT printer setup</h1>
        <p class=""hint"">Choose the Windows printer used for Kitchen Order Tickets (KOT). You can also set the receipt width (characters per line) and layout style.</p>

        <div class=""status"">
            <div><strong>Config:</strong> <code>{escapedConfigPath}</code></div>
            <div><strong>Status:</strong> <span class=""badge {statusClass}"">{statusText}</span> {statusDetailHtml}</div>
        </div>

        <div class=""grid"">
            <div class=""full"">
                <label for=""kotPrinter"">KOT printer</label>
                <select id=""kotPrinter"" name=""kotPrinter"">
                    {printerOptionsHtml}
                </select>
            </div>

            <div>
                <label for=""charPerLine"">Chars per line</label>
                <input id=""charPerLine"" name=""charPerLine"" type=""number"" min=""20"" max=""96"" step=""1"" value=""{clampedChars}"" />
                <div class=""chips"">
                    <button class=""chip"" type=""button"" onclick=""setCharPerLine(32)"">32</button>
                    <button class=""chip"" type=""button"" onclick=""setCharPerLine(42)"">42</button>
                    <button class=""chip"" type=""button"" onclick=""setCharPerLine(48)"">48</button>
                </div>
                <div class=""help"">Tip: 32 is common for 58mm printers; 42/48 for 80mm printers.</div>
            </div>

            <div>
                <label for=""layoutStyle"">Layout style</label>
                <select id=""layoutStyle"" name=""layoutStyle"">
                    <option value=""slim""{(safeLayout == "slim" ? " selected" : "")}>Slim (qty below)</option>
                    <option value=""columns""{(safeLayout == "columns" ? " selected" : "")}>Columns (qty right)</option>
                    <option value=""minimal""{(safeLayout == "minimal" ? " selected" : "")}>Minimal (less paper)</option>
                    <option value=""detailed""{(safeLayout == "detailed" ? " selected" : "")}>Detailed (with header)</option>
                    <option value=""android_default""{(safeLayout == "android_default" ? " selected" : "")}>Android Default</option>
                </select>
                <div class=""help"">This affects KOT receipt formatting printed by SolsaRex.</div>
            </div>
        </div>

        <div class=""previewWrap"">
            <div id=""previewPaper"" class=""previewPaper"">
                <div class=""previewHeader"">
                    <div class=""previewTitle"">KOT</div>
                    <div id=""previewMeta"" class=""previewMeta""></div>
                </div>
                <div id=""previewDetails"" class=""previewDetails""></div>
                <div id=""previewSeparator"" class=""previewSeparator""></div>
                <div id=""previewItems"" class=""previewItems""></div>
                <div id=""previewNotes"" class=""previewNotes""></div>
                <div id=""previewFooter"" class=""previewFooter""></div>
            </div>
        </div>

        <button class=""btn"" type=""button"" onclick=""saveKot()"">Save</button>
        <div id=""msg"" class=""msg""></div>
    </div>
    <script>
        function clamp(n, min, max) {{
            n = parseInt(n, 10);
            if (isNaN(n)) return min;
            return Math.max(min, Math.min(max, n));
        }}
        function pad2(n) {{
            return String(n).padStart(2, '0');
        }}
        function formatLocalDateTime(d) {{
            return d.getFullYear() + '-' + pad2(d.getMonth() + 1) + '-' + pad2(d.getDate()) + ' ' + pad2(d.getHours()) + ':' + pad2(d.getMinutes());
        }}
        function renderDetailLines(container, rows) {{
            if (!container) return;
            container.innerHTML = '';
            rows.forEach(function(row) {{
                var line = document.createElement('div');
                line.className = 'previewDetailLine';
                var label = document.createElement('span');
                label.className = 'previewDetailLabel';
                label.textContent = row.label;
                var value = document.createElement('span');
                value.className = 'previewDetailValue';
                value.textContent = row.value;
                line.appendChild(label);
                line.appendChild(value);
                container.appendChild(line);
            }});
        }}
        function renderItems(container, items) {{
            if (!container) return;
            container.innerHTML = '';
            items.forEach(function(item) {{
                var row = document.createElement('div');
                row.className = 'previewItem';
                var name = document.createElement('span');
                name.className = 'previewItemName';
                name.textContent = item.name;
                var qty = document.createElement('span');
                qty.className = 'previewItemQty';
                qty.textContent = item.qty;
                row.appendChild(name);
                row.appendChild(qty);
                container.appendChild(row);
            }});
        }}
        function renderNotes(container, notes) {{
            if (!container) return;
            container.innerHTML = '';
            notes.forEach(function(note) {{
                var line = document.createElement('div');
                line.className = 'previewNoteLine';
                line.textContent = note;
                container.appendChild(line);
            }});
        }}
        function renderPreview() {{
            var width = clamp(document.getElementById('charPerLine').value || 42, 20, 96);
            var style = (document.getElementById('layoutStyle').value || 'slim').toLowerCase();
            var meta = document.getElementById('previewMeta');
            if (meta) meta.textContent = width + ' chars/line · ' + style;
            var previewPaper = document.getElementById('previewPaper');
            if (previewPaper) previewPaper.style.width = width + 'ch';
            var now = new Date();
            var table = 'Table 12';
            var staff = 'Kasun';
            var invoice = 'INV-10342';
            var date = formatLocalDateTime(now);
            var order = 'ORD-00518';
            var items = [
                {{ name: 'Chicken Kottu Roti (Large) – Extra spicy + extra cheese', qty: '1' }},
                {{ name: 'Devilled Chicken (Double portion)', qty: '2' }},
                {{ name: 'Vegetable Spring Rolls (6 pcs)', qty: '3' }},
                {{ name: 'Chicken Fried Rice (Seafood mix)', qty: '1' }},
                {{ name: 'Iced Lemon Tea (No sugar)', qty: '2' }}
            ];
            renderDetailLines(document.getElementById('previewDetails'), [
                {{ label: 'Table', value: table }},
                {{ label: 'Staff', value: staff }},
                {{ label: 'Order', value: order }},
                {{ label: 'Date', value: date }}
            ]);
            renderItems(document.getElementById('previewItems'), items);
            var notes = [
                'Special instruction: NO ONION / NO GARLIC',
                'Priority: Send within 8 minutes'
            ];
            if (style === 'minimal') {{
                notes.unshift('Layout: Minimal (paper saver)');
            }} else if (style === 'detailed') {{
                notes.unshift('Layout: Detailed – full header');
            }} else {{
                notes.unshift('Layout: Slim – compact');
            }}
            renderNotes(document.getElementById('previewNotes'), notes);
            var separator = document.getElementById('previewSeparator');
            if (separator) separator.style.visibility = style === 'minimal' ? 'hidden' : 'visible';
            var footer = document.getElementById('previewFooter');
            if (footer) footer.textContent = 'Kitchen copy • ' + style.toUpperCase() + ' layout';
        }}
        function setCharPerLine(value) {{
            document.getElementById('charPerLine').value = value;
            renderPreview();
        }}
        function showMsg(text, isErr) {{
            var el = document.getElementById('msg');
            el.textContent = text;
            el.className = 'msg ' + (isErr ? 'err' : 'ok');
            el.style.display = 'block';
            setTimeout(function() {{ el.style.display = 'none'; }}, 5000);
        }}
        async function saveKot() {{
            try {{
                var sel = document.getElementById('kotPrinter');
                var printer = sel.value;
                var width = clamp(document.getElementById('charPerLine').value || 42, 20, 96);
                var layout = (document.getElementById('layoutStyle').value || 'slim').toLowerCase();
                var r = await fetch('/config', {{
                    method: 'POST',
                    headers: {{ 'Content-Type': 'application/json' }},
                    body: JSON.stringify({{ kotPrinter: printer, charPerLine: width, layout: layout }})
                }});
                var result = await r.json();
                if (result.isValid) {{
                    showMsg('Saved. KOT printer: ' + printer + ' | chars: ' + width + ' | layout: ' + layout, false);
                    setTimeout(function() {{ location.reload(); }}, 1000);
                }} else {{
                    showMsg((result.errors || ['Save failed']).join(' '), true);
                }}
            }} catch (e) {{
                showMsg('Request failed: ' + e.message, true);
            }}
        }}
        document.getElementById('charPerLine').addEventListener('input', renderPreview);
        document.getElementById('layoutStyle').addEventListener('change', renderPreview);
        renderPreview();
    </script>
        </body>
</html>";
    }

    /// <summary>
    /// Renders the config page as one HTML string. The server fills in the current values, the
    /// checkbox states and a first preview, and the embedded script keeps the preview live through
    /// GET /config/preview. The script saves through POST /config and runs the test buttons through
    /// POST /config/test-preview and /config/test-print. Inside the interpolated verbatim string,
    /// doubled braces produce the literal braces of the CSS and script.
    /// </summary>
    private static string BuildModernConfigUiHtml(
        string escapedConfigPath,
        string printerOptionsHtml,
        int charPerLine,
        string layoutStyle,
        KotSettings? kotSettings,
        bool isValid,
        IReadOnlyList<string> errors)
    {
        // Clamped again here, so the value in the input, the preview width and the preview text
        // agree even if a caller passes a value out of range.
        var clampedChars = Math.Clamp(charPerLine, 20, 96);
        var safeLayout = (layoutStyle ?? "slim").Trim().ToLowerInvariant();
        var validLayouts = new[] { "slim", "minimal", "detailed", "columns", "production", "android_default" };
        // Unlike the preview endpoint, a missing layout here becomes "slim"; an unknown one
        // becomes "slim" in both.
        safeLayout = validLayouts.Contains(safeLayout) ? safeLayout : "slim";
        // Without saved settings the checkboxes reflect the KotSettings defaults.
        var ks = kotSettings ?? new KotSettings();
        
        var statusText = isValid ? "Valid" : "Invalid";
        var statusClass = isValid ? "ok" : "err";
        var statusDetail = isValid ? "ok" : errors.Count > 0 ? errors[0] : "not loaded";
        // The status line shows only the first validation error; with no errors and an invalid
        // snapshot it says "not loaded".
        var statusDetailHtml = HtmlEncode(statusDetail);

        // Generate initial preview for server-side fallback/verification
        var previewInitial = BuildSampleReceiptPreview(clampedChars, safeLayout, ks);
        // The preview text goes into a pre element, so only the HTML characters are encoded and
        // the spacing of the receipt is kept.
        var previewEncoded = HtmlEncode(previewInitial);

        // The script clamps the width to 20–96, with 42 when empty and 20 for text that is not a
        // number. It sends every checkbox as a query flag and saves the printer name, width,
        // layout and settings as JSON; the page reloads one second after a successful save so the
        // server-rendered values refresh.
        return $@"<!DOCTYPE html>
<html>
<head>
    <title>SolsaRex – KOT Printer</title>
    <meta charset=""utf-8"">
    <style>
        body {{ font-family: ""Segoe UI"", sans-serif; margin: 24px; background: #f0f4f8; }}
        .container {{ background: white; padding: 24px; border-radius: 8px; box-shadow: 0 2px 8px rgba(0,0,0,0.08); max-width: 720px; }}
        h1 {{ color: #1a365d; font-size: 1.25rem; margin: 0 0 8px 0; }}
        .hint {{ color: #718096; font-size: 0.875rem; margin-bottom: 16px; }}
        label {{ display: block; font-weight: 600; color: #2d3748; margin-bottom: 6px; }}
        input[type=""number""], select {{ width: 100%; padding: 10px 12px; font-size: 14px; border: 1px solid #cbd5e0; border-radius: 6px; background: white; box-sizing: border-box; }}
        input:focus, select:focus {{ outline: none; border-color: #3182ce; box-shadow: 0 0 0 3px rgba(49,130,206,0.15); }}
        .btn {{ margin-top: 16px; padding: 10px 20px; font-size: 14px; cursor: pointer; border: none; border-radius: 6px; background: #3182ce; color: white; font-weight: 500; }}
        .btn:hover {{ background: #2c5282; }}
        .msg {{ margin-top: 12px; padding: 10px; border-radius: 6px; font-size: 13px; display: none; }}
        .msg.err {{ background: #fed7d7; color: #c53030; }}
        .msg.ok {{ background: #c6f6d5; color: #276749; }}
        .status {{ font-size: 0.85rem; color: #4a5568; margin-bottom: 16px; display: grid; gap: 8px; }}
        .status code {{ font-size: 0.8rem; color: #2d3748; background: #edf2f7; padding: 2px 6px; border-radius: 4px; }}
        .badge {{ display: inline-block; padding: 2px 8px; border-radius: 999px; font-size: 0.75rem; font-weight: 700; margin-right: 6px; }}
        .badge.ok {{ background: #c6f6d5; color: #276749; }}
        .badge.err {{ background: #fed7d7; color: #c53030; }}
        .logo {{ display: block; margin: 0 auto 16px auto; max-height: 48px; max-width: 180px; object-fit: contain; }}
        .grid {{ display: grid; grid-template-columns: 1fr 1fr; gap: 14px 16px; }}
        .full {{ grid-column: 1 / -1; }}
        .chips {{ display: flex; gap: 8px; flex-wrap: wrap; margin-top: 8px; }}
        .chip {{ padding: 6px 10px; border: 1px solid #cbd5e0; border-radius: 999px; background: #fff; cursor: pointer; font-size: 12px; color: #2d3748; }}
        .chip:hover {{ border-color: #3182ce; color: #1a365d; }}
        .help {{ color: #718096; font-size: 12px; margin-top: 6px; }}
        .previewWrap {{ margin-top: 24px; display: flex; justify-content: center; }}
        .previewFrame {{ background: #fff; border: 1px solid #e5e7eb; border-radius: 10px; padding: 12px 14px 14px; width: min(100%, 62ch); box-shadow: 0 12px 32px rgba(15,23,42,0.08); }}
        .previewHeader {{ display: flex; justify-content: space-between; align-items: center; font-family: ""Consolas"", ""Courier New"", monospace; font-size: 0.8rem; color: #4b5563; margin-bottom: 6px; letter-spacing: 0.04em; }}
        .previewTitle {{ font-weight: 600; }}
        .previewMeta {{ font-size: 0.75rem; text-transform: uppercase; letter-spacing: 0.08em; }}
        .preview {{ margin: 0; background: #fff; border: 1px solid #e5e7eb; border-radius: 6px; padding: 12px; font-family: ""Consolas"", ""Courier New"", monospace; font-size: 13px; line-height: 1.35; white-space: pre; overflow: auto; min-height: 100px; }}
        .settings-grid {{ display: grid; grid-template-columns: repeat(3, 1fr); gap: 10px; margin-top: 20px; padding: 16px; background: #f7fafc; border-radius: 8px; border: 1px solid #e2e8f0; }}
        .settings-title {{ grid-column: 1 / -1; font-weight: 700; font-size: 14px; color: #4a5568; margin-bottom: 5px; }}
        .check-item {{ display: flex; align-items: center; gap: 8px; font-size: 13px; color: #4a5568; cursor: pointer; }}
        .check-item input {{ width: 16px; height: 16px; cursor: pointer; }}
        .btn-group {{ display: flex; gap: 12px; margin-top: 16px; }}
        .btn-alt {{ background: #718096; }}
        .btn-alt:hover {{ background: #4a5568; }}
    </style>
</head>
<body>
    <div class=""container"">
        <img class=""logo"" src=""https://brand-assets.example/images/logo.jpg"" alt=""MELVOTRO"" />
        <h1>KOT printer setup</h1>
        <p class=""hint"">Configure your kitchen printer and customize the details shown on Kitchen Order Tickets (KOT).</p>

        <div class=""status"">
            <div><strong>Config:</strong> <code>{escapedConfigPath}</code></div>
            <div><strong>Status:</strong> <span class=""badge {statusClass}"">{statusText}</span> {statusDetailHtml}</div>
        </div>

        <div class=""grid"">
            <div class=""full"">
                <label for=""kotPrinter"">KOT printer</label>
                <select id=""kotPrinter"" name=""kotPrinter"">
                    {printerOptionsHtml}
                </select>
            </div>

            <div>
                <label for=""charPerLine"">Chars per line</label>
                <input id=""charPerLine"" name=""charPerLine"" type=""number"" min=""20"" max=""96"" step=""1"" value=""{clampedChars}"" />
                <div class=""chips"">
                    <button class=""chip"" type=""button"" onclick=""setCharPerLine(32)"">32</button>
                    <button class=""chip"" type=""button"" onclick=""setCharPerLine(42)"">42</button>
                    <button class=""chip"" type=""button"" onclick=""setCharPerLine(48)"">48</button>
                </div>
                <div class=""help"">Common widths: 32 (58mm), 42/48 (80mm).</div>
            </div>

            <div>
                <label for=""layoutStyle"">Layout style</label>
                <select id=""layoutStyle"" name=""layoutStyle"">
                    <option value=""production""{(safeLayout == "production" ? " selected" : "")}>Production (Professional)</option>
                    <option value=""slim""{(safeLayout == "slim" ? " selected" : "")}>Slim (Qty below)</option>
                    <option value=""columns""{(safeLayout == "columns" ? " selected" : "")}>Columns (Qty right)</option>
                    <option value=""minimal""{(safeLayout == "minimal" ? " selected" : "")}>Minimal (Compact)</option>
                    <option value=""detailed""{(safeLayout == "detailed" ? " selected" : "")}>Detailed (Legacy)</option>
                    <option value=""android_default""{(safeLayout == "android_default" ? " selected" : "")}>Android Default</option>
                </select>
                <div class=""help"">Determines the visual appearance of the ticket.</div>
            </div>
        </div>

        <div class=""settings-grid"">
            <div class=""settings-title"">Visibility Settings</div>
            <label class=""check-item""><input type=""checkbox"" id=""enableDeltaPrint"" {(ks.EnableDeltaPrint ? "checked" : "")}> Delta Print</label>
            <label class=""check-item""><input type=""checkbox"" id=""showBusinessName"" {(ks.ShowBusinessName ? "checked" : "")}> Business Name</label>
            <label class=""check-item""><input type=""checkbox"" id=""showHeader"" {(ks.ShowHeader ? "checked" : "")}> Header Text</label>
            <label class=""check-item""><input type=""checkbox"" id=""showTable"" {(ks.ShowTable ? "checked" : "")}> Table Number</label>
            <label class=""check-item""><input type=""checkbox"" id=""showServiceType"" {(ks.ShowServiceType ? "checked" : "")}> Service Type</label>
            <label class=""check-item""><input type=""checkbox"" id=""showInvoiceNo"" {(ks.ShowInvoiceNo ? "checked" : "")}> Invoice/Token No</label>
            <label class=""check-item""><input type=""checkbox"" id=""showDate"" {(ks.ShowDate ? "checked" : "")}> Date/Time</label>
            <label class=""check-item""><input type=""checkbox"" id=""showStaff"" {(ks.ShowStaff ? "checked" : "")}> Service Staff</label>
            <label class=""check-item""><input type=""checkbox"" id=""showCustomer"" {(ks.ShowCustomer ? "checked" : "")}> Customer Info</label>
            <label class=""check-item""><input type=""checkbox"" id=""showTotalItems"" {(ks.ShowTotalItems ? "checked" : "")}> Total Items Count</label>
        </div>

        <div class=""previewWrap"">
            <div class=""previewFrame"">
                <div class=""previewHeader"">
                    <div class=""previewTitle"">Live Preview</div>
                    <div id=""previewMeta"" class=""previewMeta"">{clampedChars} chars/line · {safeLayout}</div>
                </div>
                <pre id=""preview"" class=""preview"" style=""width:{clampedChars}ch;min-width:{clampedChars}ch;"">{previewEncoded}</pre>
            </div>
        </div>

        <div class=""btn-group"">
            <button class=""btn"" type=""button"" onclick=""saveKot()"">Save Configuration</button>
            <button class=""btn btn-alt"" type=""button"" onclick=""testPreview()"">Test Preview</button>
            <button class=""btn btn-alt"" type=""button"" onclick=""testPrint()"">Test Print</button>
        </div>
        <div id=""msg"" class=""msg""></div>
    </div>
    <script>
        function clamp(n, min, max) {{
            n = parseInt(n, 10);
            if (isNaN(n)) return min;
            return Math.max(min, Math.min(max, n));
        }}
        function getKotSettings() {{
            return {{
                enableDeltaPrint: document.getElementById('enableDeltaPrint').checked,
                showBusinessName: document.getElementById('showBusinessName').checked,
                showHeader: document.getElementById('showHeader').checked,
                showTable: document.getElementById('showTable').checked,
                showServiceType: document.getElementById('showServiceType').checked,
                showInvoiceNo: document.getElementById('showInvoiceNo').checked,
                showDate: document.getElementById('showDate').checked,
                showStaff: document.getElementById('showStaff').checked,
                showCustomer: document.getElementById('showCustomer').checked,
                showTotalItems: document.getElementById('showTotalItems').checked
            }};
        }}
        async function renderPreview() {{
            var width = clamp(document.getElementById('charPerLine').value || 42, 20, 96);
            var style = (document.getElementById('layoutStyle').value || 'production').toLowerCase();
            var settings = getKotSettings();
            
            var meta = document.getElementById('previewMeta');
            if (meta) meta.textContent = width + ' chars/line · ' + style;
            var preview = document.getElementById('preview');
            if (preview) {{
                preview.style.width = width + 'ch';
                preview.style.minWidth = width + 'ch';
            }}
            try {{
                var url = new URL('/config/preview', window.location.origin);
                url.searchParams.set('width', width);
                url.searchParams.set('layout', style);
                Object.keys(settings).forEach(key => url.searchParams.set(key, settings[key]));
                
                var response = await fetch(url.toString(), {{ cache: 'no-store' }});
                if (response.ok) {{
                    var text = await response.text();
                    if (preview) preview.textContent = text.replace(/\\r/g, '');
                }} else {{
                    if (preview) preview.textContent = 'Preview unavailable';
                }}
            }} catch (err) {{
                if (preview) preview.textContent = 'Preview error: ' + (err && err.message ? err.message : err);
            }}
        }}
        function setCharPerLine(value) {{
            document.getElementById('charPerLine').value = value;
            renderPreview();
        }}
        function showMsg(text, isErr) {{
            var el = document.getElementById('msg');
            el.textContent = text;
            el.className = 'msg ' + (isErr ? 'err' : 'ok');
            el.style.display = 'block';
            setTimeout(function() {{ el.style.display = 'none'; }}, 5000);
        }}
        async function saveKot() {{
            var sel = document.getElementById('kotPrinter');
            var printer = sel.value;
            var width = clamp(document.getElementById('charPerLine').value || 42, 20, 96);
            var layout = (document.getElementById('layoutStyle').value || 'production').toLowerCase();
            var settings = getKotSettings();
            
            try {{
                var r = await fetch('/config', {{
                    method: 'POST',
                    headers: {{ 'Content-Type': 'application/json' }},
                    body: JSON.stringify({{ 
                        kotPrinter: printer, 
                        charPerLine: width, 
                        layout: layout,
                        kotSettings: settings
                    }})
                }});
                var result = await r.json();
                if (result.isValid) {{
                    showMsg('Configuration saved successfully!', false);
                    setTimeout(function() {{ location.reload(); }}, 1000);
                }} else {{
                    showMsg((result.errors || ['Save failed']).join(' '), true);
                }}
            }} catch (e) {{
                showMsg('Request failed: ' + e.message, true);
            }}
        }}
        async function testPreview() {{
            try {{
                var width = clamp(document.getElementById('charPerLine').value || 42, 20, 96);
                var layout = (document.getElementById('layoutStyle').value || 'production').toLowerCase();
                var settings = getKotSettings();

                showMsg('Opening print preview...', false);
                var r = await fetch('/config/test-preview', {{ 
                    method: 'POST',
                    headers: {{ 'Content-Type': 'application/json' }},
                    body: JSON.stringify({{ 
                        charPerLine: width, 
                        layout: layout,
                        kotSettings: settings
                    }})
                }});
                var res = await r.json();
                if (res.approved) {{
                    showMsg('Preview Approved!', false);
                }} else if (res.status === 'cancelled') {{
                    showMsg('Preview cancelled.', false);
                }} else if (res.status === 'ui_unavailable') {{
                    showMsg(res.message || 'Preview window could not be opened. Make sure a user is logged in locally or via RDP.', true);
                }} else {{
                    showMsg(res.message || 'Preview failed.', true);
                }}
            }} catch (e) {{
                showMsg('Preview test failed: ' + e.message, true);
            }}
        }}
        async function testPrint() {{
            try {{
                var width = clamp(document.getElementById('charPerLine').value || 42, 20, 96);
                var layout = (document.getElementById('layoutStyle').value || 'production').toLowerCase();
                var settings = getKotSettings();
                
                showMsg('Sending test print job...', false);
                var r = await fetch('/config/test-print', {{
                    method: 'POST',
                    headers: {{ 'Content-Type': 'application/json' }},
                    body: JSON.stringify({{ 
                        charPerLine: width, 
                        layout: layout,
                        kotSettings: settings
                    }})
                }});
                var result = await r.json();
                if (result.success) {{
                    showMsg('Test print succeeded!', false);
                }} else {{
                    showMsg('Test print failed: ' + (result.message || 'Unknown error'), true);
                }}
            }} catch (e) {{
                showMsg('Test print failed: ' + e.message, true);
            }}
        }}
        document.getElementById('charPerLine').addEventListener('input', renderPreview);
        document.getElementById('layoutStyle').addEventListener('change', renderPreview);
        document.querySelectorAll('.check-item input').forEach(input => {{
            input.addEventListener('change', renderPreview);
        }});
        renderPreview();
    </script>
</body>
</html>";
    }
    /// <summary>
    /// Renders a fixed sample KOT as plain text with the given width, layout and visibility
    /// settings, using the same ReceiptPreviewText builder as the print styles. The width is used
    /// as given, so callers clamp it first.
    /// </summary>
    private static string BuildSampleReceiptPreview(int width, string layoutStyle, KotSettings? kotSettings = null)
    {
        // Keep the preview style stable to the common print styles used by SolsaRex.
        var safeLayout = layoutStyle == "slim" || layoutStyle == "minimal" || layoutStyle == "detailed" || layoutStyle == "columns" || layoutStyle == "production" || layoutStyle == "android_default" ? layoutStyle : "slim";
        // The layout match is exact and case-sensitive, so "Slim" is not recognized and falls back
        // to "slim".
        var isAndroidDefault = safeLayout == "android_default";
        // The model arguments are positional; the extra fields filled only for android_default let
        // that layout show a kitchen name, phone and note that the other layouts leave out.
        var model = new ReceiptModel(
            "MELVOTRO RESTAURANT",
            "INV-10342",
            "2026-01-31 18:22",
            "Table",
            "T12",
            "ORD-00518",
            "Kasun",
            "Service",
            "Dine In",
            new[]
            {
                new ReceiptItem("Chicken Kottu Roti (Large) – Extra spicy + extra cheese", "1"),
                new ReceiptItem("Devilled Chicken (Double portion)", "2"),
                new ReceiptItem("Vegetable Spring Rolls (6 pcs)", "3"),
                new ReceiptItem("Chicken Fried Rice (Seafood mix)", "1"),
                new ReceiptItem("Iced Lemon Tea (No sugar)", "2"),
                new ReceiptItem("Special instruction: NO ONION / NO GARLIC", "")
            },
            null,
            null,
            "KOT",
            null,
            null,
            null,
            isAndroidDefault ? "Main Kitchen" : null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            kotSettings,
            "Order No",
            "0003",
            isAndroidDefault ? "+94 77 123 4567" : null,
            isAndroidDefault ? "Guest requested 10 min hold" : null);
        // "KOT" is passed as the receipt kind along with the width and the checked layout.
        return ReceiptPreviewText.Build(model, "KOT", width, safeLayout);
    }
    /// <summary>
    /// Serves the preview text for the config page from query parameters. The width defaults to 42
    /// and is clamped to 20–96, the layout defaults to production, and each visibility flag is true
    /// only when its value is exactly "true".
    /// </summary>
    private async Task HandleConfigPreviewAsync(HttpListenerContext context, CancellationToken ct)
    {
        var query = context.Request.QueryString;
        var width = 42;
        // For example width=200 gives 96, width=5 gives 20, and width=abc or a missing width keeps
        // 42.
        if (int.TryParse(query["width"], out var parsed))
        {
            width = Math.Clamp(parsed, 20, 96);
        }
        // A missing layout means production; the value is trimmed and lowercased before the check,
        // so "Slim " becomes "slim".
        var layoutStyle = (query["layout"] ?? "production").Trim().ToLowerInvariant();
        var validLayouts = new[] { "slim", "minimal", "detailed", "columns", "production", "android_default" };
        // Any layout outside the list becomes "slim".
        layoutStyle = validLayouts.Contains(layoutStyle) ? layoutStyle : "slim";
        
        // The comparison is case-sensitive, so "True" or "1" reads as false; settings not listed
        // here keep their KotSettings defaults.
        var kotSettings = new KotSettings
        {
            ShowBusinessName = query["showBusinessName"] == "true",
            ShowHeader = query["showHeader"] == "true",
            ShowTable = query["showTable"] == "true",
            ShowServiceType = query["showServiceType"] == "true",
            ShowInvoiceNo = query["showInvoiceNo"] == "true",
            ShowDate = query["showDate"] == "true",
            ShowStaff = query["showStaff"] == "true",
            ShowCustomer = query["showCustomer"] == "true",
            ShowTotalItems = query["showTotalItems"] == "true"
        };

        // A newline is added after the text; the page script shows the body as it arrives.
        var previewText = BuildSampleReceiptPreview(width, layoutStyle, kotSettings);
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await WriteBodyAsync(context, previewText + "\n", ct);
    }
    
    /// <summary>
    /// Checks a posted config body without saving it. A declared size over 1 MB gets a 413, a read
    /// failure gets a 400 with the error, and otherwise the validation result is returned with
    /// status 200 whether or not the config is valid.
    /// </summary>
    private async Task HandleConfigValidateAsync(HttpListenerContext context, CancellationToken ct)
    {
        // Only the declared Content-Length is checked here; the body is then read in full.
        if (context.Request.ContentLength64 > MaxRequestBodyBytes)
        {
            context.Response.StatusCode = 413;
            context.Response.ContentType = "application/json; charset=utf-8";
            var payload = JsonSerializer.Serialize(new { error = "Request body exceeds 1 MB.", correlationId = GetOrCreateCorrelationId(context.Request) }, _jsonOptions);
            await WriteBodyAsync(context, payload + "\n", ct);
            return;
        }
        string json;
        try
        {
            // The stream is read as UTF-8 whatever charset the request names.
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                json = await reader.ReadToEndAsync(ct);
            }
        }
        catch (Exception ex)
        {
            // The failure is reported in the same result shape as validation, so the page can show
            // its errors list either way.
            context.Response.StatusCode = 400;
            context.Response.ContentType = "application/json; charset=utf-8";
            var error = JsonSerializer.Serialize(new ConfigValidationResult(false, new[] { "Failed to read request body: " + ex.Message }), _jsonOptions);
            await WriteBodyAsync(context, error + "\n", ct);
            return;
        }
        // ValidateJson decides validity; this handler only carries the result back.
        var result = _configManager.ValidateJson(json);
        var resultJson = JsonSerializer.Serialize(result, _jsonOptions);
        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json; charset=utf-8";
        await WriteBodyAsync(context, resultJson + "\n", ct);
    }
    
    /// <summary>
    /// Saves config from the page in one of two forms. A body with a kotPrinter property is a
    /// partial update that is merged into the current file's KOT printer entry. Any other body is
    /// taken as a complete config. Either way, SaveIfValidAsync validates before writing, and the
    /// response is 200 or 400 with its result.
    /// </summary>
    private async Task HandleConfigSaveAsync(HttpListenerContext context, CancellationToken ct)
    {
        // The same 1 MB limit on declared length as the validate endpoint.
        if (context.Request.ContentLength64 > MaxRequestBodyBytes)
        {
            context.Response.StatusCode = 413;
            context.Response.ContentType = "application/json; charset=utf-8";
            var payload = JsonSerializer.Serialize(new { error = "Request body exceeds 1 MB.", correlationId = GetOrCreateCorrelationId(context.Request) }, _jsonOptions);
            await WriteBodyAsync(context, payload + "\n", ct);
            return;
        }
        string body;
        try
        {
            // The body is read as UTF-8, like the validate endpoint.
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync(ct);
            }
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 400;
            context.Response.ContentType = "application/json; charset=utf-8";
            var error = JsonSerializer.Serialize(new ConfigValidationResult(false, new[] { "Failed to read request body: " + ex.Message }), _jsonOptions);
            await WriteBodyAsync(context, error + "\n", ct);
            return;
        }
        
        string jsonToSave;
        try
        {
            // A body that is not JSON throws JsonException, which the catch below turns into a
            // pass-through so the validator reports the error.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            
            // Check if this is a simple kot-printer update
            if (root.ValueKind == JsonValueKind.Object && 
                root.TryGetProperty("kotPrinter", out var kotPrinterElem))
            {
                // kotPrinter must be a JSON string or null; null becomes an empty device. Any
                // other kind throws InvalidOperationException, which escapes here and becomes the
                // request-level 500.
                var kotDevice = (kotPrinterElem.GetString() ?? "").Trim();
                int? charPerLine = null;
                // The width may arrive as a JSON number or a numeric string, so 48 and "48" both
                // work; anything else leaves it null, which means unchanged.
                if (root.TryGetProperty("charPerLine", out var cpl))
                {
                    if (cpl.ValueKind == JsonValueKind.Number && cpl.TryGetInt32(out var n))
                        charPerLine = n;
                    else if (cpl.ValueKind == JsonValueKind.String && int.TryParse(cpl.GetString(), out var parsed))
                        charPerLine = parsed;
                }
                // For example 10 is stored as 20 and 200 as 96, the same range the page enforces.
                if (charPerLine.HasValue) charPerLine = Math.Clamp(charPerLine.Value, 20, 96);
                string? layoutStyle = null;
                // An unknown or non-string layout stays null and leaves the saved layout as it is.
                if (root.TryGetProperty("layout", out var layout) && layout.ValueKind == JsonValueKind.String)
                {
                    var normalized = (layout.GetString() ?? string.Empty).Trim().ToLowerInvariant();
                    var validLayouts = new[] { "slim", "minimal", "detailed", "columns", "production", "android_default" };
                    if (validLayouts.Contains(normalized)) layoutStyle = normalized;
                }
                
                KotSettings? kotSettings = null;
                // Settings are replaced as a whole object when present; with no kotSettings
                // property the saved settings are kept.
                if (root.TryGetProperty("kotSettings", out var kSettingsElem))
                {
                    kotSettings = JsonSerializer.Deserialize<KotSettings>(kSettingsElem.GetRawText(), _jsonOptions);
                }
                // Merging needs the current file so that other printers and top-level settings
                // survive the save.
                var snapshot = _configManager.GetRuntimeSnapshot();
                string currentJson = "{}";
                if (File.Exists(snapshot.Path))
                {
                    // An unreadable existing file stops the save with a 500; a missing file starts
                    // from an empty object.
                    try { currentJson = await File.ReadAllTextAsync(snapshot.Path, ct); }
                    catch (Exception ex)
                    {
                        // Saving over a config that could not be read would drop its other printers and settings.
                        context.Response.StatusCode = 500;
                        context.Response.ContentType = "application/json; charset=utf-8";
                        var error = JsonSerializer.Serialize(new ConfigValidationResult(false, new[] { "Failed to read config file: " + ex.Message }), _jsonOptions);
                        await WriteBodyAsync(context, error + "\n", ct);
                        return;
                    }
                }
                
                // Map kot-printer -> OrderPrinters["kitchen"] and update the KOT printer entry in Printers.
                var fullConfig = JsonSerializer.Deserialize<BridgeConfig>(currentJson, _jsonOptions) ?? new BridgeConfig();
                // The kitchen role always points at the printer named "KOT" after this save,
                // replacing any other mapping.
                fullConfig.OrderPrinters ??= new Dictionary<string, string>();
                // For example a saved {"kitchen":"Bar"} becomes {"kitchen":"KOT"}, and the device
                // is written to the "KOT" entry.
                fullConfig.OrderPrinters["kitchen"] = "KOT";

                fullConfig.Printers ??= new List<PrinterConfig>();
                // The match ignores case, so an existing "kot" entry is updated rather than
                // duplicated.
                var kitchenPrinter = fullConfig.Printers.FirstOrDefault(p => string.Equals(p.Name, "KOT", StringComparison.OrdinalIgnoreCase));
                // An existing entry keeps its other fields; only the device always changes, and
                // width, layout and settings change only when the request supplied them.
                if (kitchenPrinter != null)
                {
                    kitchenPrinter.Device = kotDevice;
                    if (charPerLine.HasValue)
                        kitchenPrinter.CharPerLine = charPerLine;
                    if (!string.IsNullOrWhiteSpace(layoutStyle))
                        kitchenPrinter.Layout = layoutStyle;
                    if (kotSettings != null)
                        kitchenPrinter.KotSettings = kotSettings;
                }
                else
                {
                    // A new entry gets a paper width of 80 plus whatever the request supplied;
                    // width, layout and settings may be null here.
                    fullConfig.Printers.Add(new PrinterConfig
                    {
                        Name = "KOT",
                        Device = kotDevice,
                        PaperWidth = 80,
                        CharPerLine = charPerLine,
                        Layout = layoutStyle,
                        KotSettings = kotSettings
                    });
                }
                
                // Ensure "make-payment" still has a valid printer.
                if (string.IsNullOrWhiteSpace(fullConfig.ReceiptPrinter))
                     fullConfig.ReceiptPrinter = "KOT";
                
                // The merged config is written with indentation so the saved file stays readable.
                jsonToSave = JsonSerializer.Serialize(fullConfig, new JsonSerializerOptions { WriteIndented = true });
            }
            else
            {
                // Treat as full config object
                jsonToSave = body;
            }
        }
        catch (JsonException)
        {
            // Not valid JSON at all, pass through to be rejected
            jsonToSave = body;
        }

        // Validation happens before any write, so an invalid body, including the pass-through of
        // invalid JSON, leaves the file unchanged and returns its errors.
        var result = await _configManager.SaveIfValidAsync(jsonToSave, ct);
        var resultJson = JsonSerializer.Serialize(result, _jsonOptions);
        // Status and body both come from the validation result; the page reads isValid from the
        // body.
        context.Response.StatusCode = result.IsValid ? 200 : 400;
        context.Response.ContentType = "application/json; charset=utf-8";
        await WriteBodyAsync(context, resultJson + "\n", ct);
    }
    
    /// <summary>
    /// Reads the whole request body as UTF-8 with no length check, for the two test endpoints.
    /// </summary>
    private async Task<string> ReadBodyAsync(HttpListenerContext context, CancellationToken ct)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        return await reader.ReadToEndAsync(ct);
    }
    
    /// <summary>
    /// Renders the sample KOT from the posted width, layout and settings and shows it in a
    /// confirmation dialog through PrintConfirmationDialog. It logs the outcome and returns
    /// approved, status and message with status 200 whatever the outcome. A body that is not JSON
    /// throws, and the request-level catch turns that into a 500.
    /// </summary>
    private async Task HandleTestPreviewAsync(HttpListenerContext context, CancellationToken ct)
    {
        var body = await ReadBodyAsync(context, ct);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // The layout is passed through as given, without lowercasing or checking;
        // BuildSampleReceiptPreview falls back to "slim" for anything it does not recognize
        // exactly.
        var layoutStyle = root.TryGetProperty("layout", out var l) ? l.GetString() ?? "production" : "production";
        // The width is parsed from the raw JSON text, so a number such as 48 parses while the
        // quoted string "48" does not and gives 42; no clamp is applied.
        var charPerLine = root.TryGetProperty("charPerLine", out var c) ? (int.TryParse(c.GetRawText(), out var i) ? i : 42) : 42;
        KotSettings? kotSettings = null;
        if (root.TryGetProperty("kotSettings", out var ks))
        {
            kotSettings = JsonSerializer.Deserialize<KotSettings>(ks.GetRawText(), _jsonOptions);
        }
        
        // The request thread waits here for the dialog's result.
        var previewText = BuildSampleReceiptPreview(charPerLine, layoutStyle, kotSettings);
        // Log preview text length to help debug empty/missing output from the receipt preview builder
        _logger.LogInformation("HandleTestPreviewAsync: generated preview text (length {Len})", previewText.Length);
        // The page script treats status "cancelled" and "ui_unavailable" specially and shows the
        // message for any other failure.
        var confirmed = PrintConfirmationDialog.ShowConfirmationDetailed("KITCHEN", "TEST PRINTER", "Test preview from SolsaRex Config.", previewText);
        _logger.LogInformation("HandleTestPreviewAsync: dialog result approved={Approved}, status={Status}", confirmed.approved, confirmed.status);
        // A user cancel is logged only as information; any other failure without approval is
        // logged as an error with its status and message.
        if (!confirmed.approved && !string.Equals(confirmed.status, "cancelled", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError(
                "HandleTestPreviewAsync: preview confirmation failed status={Status} message={Message}",
                confirmed.status,
                confirmed.message ?? string.Empty);
        }
        var resultJson = JsonSerializer.Serialize(
            new
            {
                approved = confirmed.approved,
                status = confirmed.status,
                message = confirmed.message
            },
            _jsonOptions);
        // The outcome is in the body and not in the status code, so the page always reads the
        // JSON.
        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json; charset=utf-8";
        await WriteBodyAsync(context, resultJson + "\n", ct);
    }
    
    /// <summary>
    /// Builds a log page from the NDJSON files in the service's log folder under the common
    /// application data folder. It shows up to 200 of the newest entries from the most recent
    /// request log as a table, then one collapsible table for each other log file. A modal script
    /// shows each row's full JSON.
    /// </summary>
    private async Task HandleLogsAsync(HttpListenerContext context, CancellationToken ct)
    {
        // The folder is derived from the machine-wide application data folder, so it does not
        // depend on the account the service runs under.
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolsaRex", "SolsaRex.Service", "Logs");
        var html = new StringBuilder();
        html.AppendLine("<!DOCTYPE html><html><head><title>SolsaRex Logs</title>");
        html.AppendLine("<style>");
        html.AppendLine("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, arial, sans-serif; background: #f8f9fa; margin: 2rem; color: #333; }");
        html.AppendLine("h1 { color: #0d6efd; border-bottom: 2px solid #dee2e6; padding-bottom: 0.5rem; }");
        html.AppendLine("table { width: 100%; border-collapse: collapse; margin-top: 1.5rem; background: white; box-shadow: 0 1px 3px rgba(0,0,0,0.1); }");
        html.AppendLine("th, td { padding: 12px 15px; text-align: left; border-bottom: 1px solid #dee2e6; max-width: 400px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; }");
        html.AppendLine("th { background-color: #f1f3f5; font-weight: bold; }");
        html.AppendLine("tr:hover { background-color: #f8f9fa; }");
        html.AppendLine(".clickable { cursor: pointer; color: #0d6efd; text-decoration: underline; }");
        html.AppendLine(".modal { display: none; position: fixed; z-index: 1000; left: 0; top: 0; width: 100%; height: 100%; overflow: auto; background-color: rgba(0,0,0,0.5); }");
        html.AppendLine(".modal-content { background-color: #fefefe; margin: 5% auto; padding: 20px; border: 1px solid #888; width: 80%; border-radius: 8px; font-family: monospace; white-space: pre-wrap; word-break: break-all; max-height: 80vh; overflow-y: auto; }");
        html.AppendLine(".close { color: #aaa; float: right; font-size: 28px; font-weight: bold; cursor: pointer; }");
        html.AppendLine(".close:hover, .close:focus { color: black; text-decoration: none; }");
        html.AppendLine("</style>");
        html.AppendLine("</head><body>");
        html.AppendLine("<h1>SolsaRex Logs</h1>");
        if (Directory.Exists(logDir))
        {
            var dirInfo = new DirectoryInfo(logDir);
            // All files are ordered by last write, newest first, so the other-log sections also
            // list the newest file first.
            var ndjsonFiles = dirInfo.GetFiles("*.ndjson")
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            // Only the single newest "requests-" file is shown; older request logs are left out.
            var latestRequestLogFile = ndjsonFiles
                .Where(f => f.Name.StartsWith("requests-", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();

            // Every NDJSON file whose name does not start with "requests-" gets its own section.
            var otherNdjsonLogFiles = ndjsonFiles
                .Where(f => !f.Name.StartsWith("requests-", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (latestRequestLogFile != null)
            {
                html.AppendLine("<h2>Request Logs</h2>");
                html.AppendLine($"<p>Showing latest logs from current session. <b>File:</b> {latestRequestLogFile.Name}</p>");
                html.AppendLine("<table>");
                html.AppendLine("<thead><tr><th style='width: 15%'>Time (UTC)</th><th style='width: 10%'>Type</th><th style='width: 15%'>Client</th><th style='width: 60%'>Payload (click to view full)</th></tr></thead>");
                html.AppendLine("<tbody>");
                
                try
                {
                    // ReadWrite sharing lets the file be read while the request sink may still
                    // hold it open for writing.
                    using var fs = new FileStream(latestRequestLogFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var sr = new StreamReader(fs);
                    string? line;
                    var logEntries = new List<string>();
                    // Every entry is parsed and kept before the newest are picked; blank lines and
                    // lines that do not deserialize are skipped.
                    while ((line = await sr.ReadLineAsync(ct)) != null)
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        try
                        {
                            // Deserializing uses the shared options, so the field names must match
                            // what the request sink writes.
                            var entry = JsonSerializer.Deserialize<RequestLogEntry>(line, _jsonOptions);
                            if (entry != null)
                            {
                                var time = entry.TimestampUtc.ToString("yy-MM-dd HH:mm:ss");
                                var type = entry.Type ?? "Unknown";
                                var client = entry.RemoteEndPoint;
                                var hasError = !string.IsNullOrEmpty(entry.Error);
                                var rowStyle = hasError ? "background-color: #fff3cd; color: #856404;" : "";
                                
                                // The raw payload is HTML-encoded for the data-raw attribute;
                                // getAttribute returns it decoded, so the modal receives the
                                // original text.
                                var encodedRaw = System.Net.WebUtility.HtmlEncode(entry.Raw);
                                var errHtml = hasError ? "<br><span style='color:red; font-size:0.9em;'>⚠ " + System.Net.WebUtility.HtmlEncode(entry.Error) + "</span>" : "";
                                
                                // Every field shown is HTML-encoded; rows with an error get a
                                // highlight and the error text under the payload.
                                logEntries.Add($"<tr style='{rowStyle}'><td>{time}</td><td>{System.Net.WebUtility.HtmlEncode(type)}</td><td>{System.Net.WebUtility.HtmlEncode(client)}</td>" +
                                               $"<td class='clickable' onclick='showModal(this.getAttribute(\"data-raw\"))' data-raw=\"{encodedRaw}\">{System.Net.WebUtility.HtmlEncode(entry.Raw)}{errHtml}</td></tr>");
                            }
                        }
                        catch
                        {
                            // Ignore unparseable lines
                        }
                    }
                    
                    // Take last 200, reverse to newest first
                    logEntries.Reverse();
                    // After the reverse the list runs newest first, so taking 200 keeps the 200
                    // newest entries.
                    foreach (var log in logEntries.Take(200))
                    {
                        html.AppendLine(log);
                    }
                }
                catch (Exception ex)
                {
                    // A read failure becomes a single row that spans all four columns.
                    html.AppendLine($"<tr><td colspan='4'>Error reading log file: {ex.Message}</td></tr>");
                }
                html.AppendLine("</tbody></table>");
            }
            else
            {
                html.AppendLine("<h2>Request Logs</h2>");
                html.AppendLine("<p>No request logs found yet.</p>");
            }

            html.AppendLine("<h2>Other Runtime/Diagnostics Logs</h2>");
            if (otherNdjsonLogFiles.Count == 0)
            {
                html.AppendLine("<p>No additional runtime/diagnostics log files found.</p>");
            }
            else
            {
                // Each file is shown as a collapsed details block with its last write time in UTC
                // and its size in bytes.
                foreach (var logFile in otherNdjsonLogFiles)
                {
                    html.AppendLine("<details style='margin: 0 0 12px 0; background: #fff; border: 1px solid #dee2e6; border-radius: 8px; padding: 8px 10px;'>");
                    html.AppendLine($"<summary style='cursor:pointer; font-weight:600;'>{System.Net.WebUtility.HtmlEncode(logFile.Name)} " +
                                    $"<span style='font-weight:400; color:#666;'>(LastWrite: {logFile.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss}Z, Size: {logFile.Length} bytes)</span></summary>");
                    html.AppendLine("<div style='margin-top:8px;'>");
                    // Other logs show at most 120 rows each, the newest lines of the file.
                    AppendGenericNdjsonLogTable(html, logFile.FullName, maxRows: 120);
                    html.AppendLine("</div>");
                    html.AppendLine("</details>");
                }
            }
        }
        else
        {
            html.AppendLine("<p>Log directory does not exist.</p>");
        }
        
        // The modal tries to pretty-print the content as JSON and falls back to plain text;
        // clicking the dimmed backdrop closes it.
        html.AppendLine(@"
<div id='myModal' class='modal'>
  <div class='modal-content'>
    <span class='close' onclick='closeModal()'>&times;</span>
    <div id='modalText'></div>
  </div>
</div>
<script>
function showModal(content) {
    try {
        var obj = JSON.parse(content);
        document.getElementById('modalText').textContent = JSON.stringify(obj, null, 2);
    } catch(e) {
        document.getElementById('modalText').textContent = content;
    }
    document.getElementById('myModal').style.display = 'block';
}
function closeModal() {
    document.getElementById('myModal').style.display = 'none';
}
window.onclick = function(event) {
    var modal = document.getElementById('myModal');
    if (event.target == modal) {
        modal.style.display = 'none';
    }
}
</script>
</body></html>");
        
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/html; charset=utf-8";
        await WriteBodyAsync(context, html.ToString(), ct);
    }

    private static string ReadLastLines(string path, int maxLines)
    {
        if (maxLines <= 0)
            return string.Empty;
        try
        {
            var lastLines = new Queue<string>(maxLines);
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (lastLines.Count == maxLines)
                    {
                        lastLines.Dequeue();
                    }
                    lastLines.Enqueue(line);
                }
                return string.Join(Environment.NewLine, lastLines);
            }
        }
        catch (Exception ex)
        {
            return "Failed to read file: " + ex.Message;
        }
    }

    /// <summary>
    /// Appends one table for an NDJSON log file, showing its last maxRows non-blank lines with the
    /// newest first. Each line is read for time, level, source, area and message under a few
    /// alternative field names. A line that does not parse becomes its own error row, and a file
    /// that cannot be read becomes an error paragraph.
    /// </summary>
    private static void AppendGenericNdjsonLogTable(StringBuilder htmlContent, string path, int maxRows)
    {
        try
        {
            // A sliding window: once the list holds more than maxRows lines the oldest is dropped,
            // so at most maxRows lines stay in memory however large the file is.
            var tailLines = new List<string>();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    tailLines.Add(line);
                    // For example, with a limit of 120, the 121st line pushes out the first, so
                    // the list always ends with the newest lines.
                    if (tailLines.Count > maxRows)
                    {
                        tailLines.RemoveAt(0);
                    }
                }
            }

            if (tailLines.Count == 0)
            {
                htmlContent.AppendLine("<p style='margin:0; color:#666;'>(empty)</p>");
                return;
            }

            htmlContent.AppendLine("<table style='margin-top:0;'>");
            htmlContent.AppendLine("<thead><tr><th style='width:15%'>Time (UTC)</th><th style='width:8%'>Level</th><th style='width:12%'>Source</th><th style='width:15%'>Area</th><th style='width:40%'>Message</th><th style='width:10%'>Details</th></tr></thead>");
            htmlContent.AppendLine("<tbody>");

            // Reversed so the newest line is at the top of the table.
            tailLines.Reverse();
            foreach (var line in tailLines)
            {
                var time = "-";
                var level = "";
                var source = "";
                var area = "";
                var message = "";
                var hasException = false;
                var parseError = false;

                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    // Each field falls back to an alternative name, which lets files written by
                    // different loggers share one table; for example, a record with "category" and
                    // no "stage" shows its category under Area.
                    time = FormatLogTimeUtc(GetJsonString(root, "tsUtc") ?? GetJsonString(root, "timestampUtc"));
                    level = GetJsonString(root, "level") ?? "";
                    source = GetJsonString(root, "source") ?? GetJsonString(root, "type") ?? "";
                    area = GetJsonString(root, "stage") ?? GetJsonString(root, "category") ?? "";
                    message = GetJsonString(root, "message") ?? GetJsonString(root, "error") ?? "";
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = GetJsonString(root, "raw") ?? "";
                    }
                    // A present, non-null exception only changes the label of the details link;
                    // the full line is still what the modal shows.
                    if (root.TryGetProperty("exception", out var ex) &&
                        ex.ValueKind != JsonValueKind.Null &&
                        ex.ValueKind != JsonValueKind.Undefined)
                    {
                        hasException = true;
                    }
                }
                catch
                {
                    // Parse failures, including a line whose root is not a JSON object, become a
                    // synthetic error row, and the raw line stays available through the modal.
                    parseError = true;
                    level = "ERROR";
                    source = "LogViewer";
                    area = "NDJSON Parse";
                    message = "Failed to parse log line JSON.";
                }

                var levelUpper = (level ?? string.Empty).ToUpperInvariant();
                // Errors and warnings share one row color, and critical gets a stronger one; other
                // levels keep the default row.
                var rowStyle = levelUpper switch
                {
                    "CRITICAL" => "background-color:#f8d7da; color:#842029;",
                    "ERROR" => "background-color:#fff3cd; color:#664d03;",
                    "WARNING" => "background-color:#fff3cd; color:#664d03;",
                    _ => ""
                };
                var levelStyle = levelUpper switch
                {
                    "CRITICAL" => "background:#b42318;color:#fff;",
                    "ERROR" => "background:#d92d20;color:#fff;",
                    "WARNING" => "background:#f79009;color:#111827;",
                    "INFO" or "INFORMATION" => "background:#1570ef;color:#fff;",
                    _ => "background:#e5e7eb;color:#111827;"
                };

                // The whole raw line is encoded into the data-raw attribute so the modal can show
                // it in full.
                var encodedLine = System.Net.WebUtility.HtmlEncode(line);
                var encodedTime = System.Net.WebUtility.HtmlEncode(time);
                // The cell text is cut to 240 characters, while the title attribute keeps the full
                // message for hovering.
                var encodedMessage = System.Net.WebUtility.HtmlEncode(TruncateForTable(message, 240));
                var encodedSource = System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(source) ? "-" : source);
                var encodedArea = System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(area) ? "-" : area);
                var encodedLevel = System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(level) ? "-" : levelUpper);
                // The label tells the reader what the modal will show: the raw line, an exception
                // record, or the plain record.
                var modalLabel = parseError ? "Raw" : (hasException ? "Exception" : "View");

                // Every value that came from the file is HTML-encoded before it goes into the
                // markup.
                htmlContent.AppendLine($"<tr style='{rowStyle}'>" +
                                       $"<td>{encodedTime}</td>" +
                                       $"<td><span style='display:inline-block;padding:2px 8px;border-radius:999px;font-size:11px;font-weight:700;{levelStyle}'>{encodedLevel}</span></td>" +
                                       $"<td>{encodedSource}</td>" +
                                       $"<td>{encodedArea}</td>" +
                                       $"<td title='{System.Net.WebUtility.HtmlEncode(message)}'>{encodedMessage}</td>" +
                                       $"<td class='clickable' onclick='showModal(this.getAttribute(\"data-raw\"))' data-raw=\"{encodedLine}\">{System.Net.WebUtility.HtmlEncode(modalLabel)}</td>" +
                                       $"</tr>");
            }

            htmlContent.AppendLine("</tbody></table>");
        }
        catch (Exception ex)
        {
            htmlContent.AppendLine($"<p style='margin:0; color:#b42318;'>Error reading log file: {System.Net.WebUtility.HtmlEncode(ex.Message)}</p>");
        }
    }

    /// <summary>
    /// Returns a property of an object element as text, with a case-sensitive name. Strings come
    /// back unescaped; numbers, objects and arrays come back as raw JSON text; booleans come back
    /// as "true" or "false"; and null or missing properties come back as null. A root that is not
    /// an object throws.
    /// </summary>
    private static string? GetJsonString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var prop))
            return null;

        return prop.ValueKind switch
        {
            JsonValueKind.String => prop.GetString(),
            JsonValueKind.Number => prop.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => null,
            _ => prop.GetRawText()
        };
    }

    /// <summary>
    /// Shows any parseable timestamp in UTC as yy-MM-dd HH:mm:ss, for example 14:00 at offset
    /// +02:00 becomes 12:00; an empty or unparseable value shows as "-". A value without an offset
    /// is read as local time.
    /// </summary>
    private static string FormatLogTimeUtc(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value) &&
            DateTimeOffset.TryParse(value, out var dto))
        {
            return dto.UtcDateTime.ToString("yy-MM-dd HH:mm:ss");
        }

        return "-";
    }

    /// <summary>
    /// For example, a 300-character message with a limit of 240 keeps its first 237 characters plus
    /// "...", exactly 240 in all; Math.Max keeps a limit below 3 from giving a negative length.
    /// </summary>
    private static string TruncateForTable(string? value, int maxChars)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        if (value.Length <= maxChars)
            return value;
        return value.Substring(0, Math.Max(0, maxChars - 3)) + "...";
    }
    /// <summary>
    /// Sends a fixed sample kitchen ticket through the same dispatcher as WebSocket print-receipt
    /// requests, using the posted layout, width and settings. A failed print gets a 400 with the
    /// dispatcher's response, and an exception gets a 500 with its message. Both cases are also
    /// recorded through PrintConfirmDiagnostics.
    /// </summary>
    private async Task HandleTestPrintAsync(HttpListenerContext context, CancellationToken ct)
    {
        try
        {
            var body = await ReadBodyAsync(context, ct);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Without a layout property the sample uses production; a present layout is passed on
            // as given.
            var layout = root.TryGetProperty("layout", out var l) ? l.GetString() : "production";
            // The width is copied from the raw JSON text of the property, so the number 42 becomes
            // the text "42" in the payload.
            var charPerLine = root.TryGetProperty("charPerLine", out var c) ? c.GetRawText() : "42";
            KotSettings? kotSettings = null;
            if (root.TryGetProperty("kotSettings", out var ks))
            {
                kotSettings = JsonSerializer.Deserialize<KotSettings>(ks.GetRawText(), _jsonOptions);
            }
            
            // Serialized with default options, so the property names stay in snake_case exactly as
            // written, the shape the print-receipt handler reads. The invoice date uses the
            // machine's local time.
            var dummyJson = JsonSerializer.Serialize(new {
                role = "KITCHEN",
                is_enabled = true,
                layout = layout,
                paper_width = charPerLine,
                data = new {
                    business_name = "MELVOTRO TEST RESTAURANT",
                    header_text = "TEST PRINT JOB",
                    invoice_no = "TEST-9999",
                    invoice_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                    table_name = "Table 42",
                    service_staff = "Test Staff",
                    ticket_label = "Order No",
                    ticket_number = "0003",
                    lines = new[]
                    {
                        new { name = "Test Item 1", qty = "1" },
                        new { name = "+ Extra spicy", qty = "" },
                        new { name = "Test Item 2 (Bulk)", qty = "10" }
                    }
                }
            });
            
            // The id is "test-" plus the first 8 hex digits of a new Guid, which marks test jobs
            // in the logs.
            var req = new RequestDto
            {
                Type = "print-receipt",
                RequestId = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Payload = JsonDocument.Parse(dummyJson).RootElement
            };
            
            // Runs the same dispatch path as a real print, so printer selection, the KOT settings
            // and any confirmation step all apply.
            var response = await _dispatcher.DispatchAsync(req, ct);
            if (!response.Success)
            {
                // A blank failure message is replaced so that the page and the logs always have a
                // reason to show.
                var reason = string.IsNullOrWhiteSpace(response.Message) ? "Test print failed." : response.Message;
                response.Message = reason;
                // A message mentioning "cancel" in any case is treated as a user choice and logged
                // as information rather than as an error.
                if (reason.Contains("cancel", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation(
                        "HandleTestPrintAsync: test print not completed requestId={RequestId} message={Message}",
                        response.RequestId ?? "-",
                        reason);
                }
                else
                {
                    _logger.LogError(
                        "HandleTestPrintAsync: test print failed requestId={RequestId} message={Message}",
                        response.RequestId ?? "-",
                        reason);
                }
                // Failed test prints also go to the print-confirmation diagnostics log under the
                // ConfigTestPrint area.
                PrintConfirmDiagnostics.Error(
                    "HandleTestPrintAsync.Dispatch",
                    "Test print failed requestId=" + (response.RequestId ?? "-") + " message=" + reason,
                    null,
                    null,
                    "ConfigTestPrint");
            }
            var resultJson = JsonSerializer.Serialize(response, _jsonOptions);
            // The status follows the dispatcher's Success flag; the page reads success and message
            // from the body.
            context.Response.StatusCode = response.Success ? 200 : 400;
            context.Response.ContentType = "application/json; charset=utf-8";
            await WriteBodyAsync(context, resultJson + "\n", ct);
        }
        catch (Exception ex)
        {
            // Catches body parsing, deserialization and dispatch failures alike and answers with a
            // 500 and a JSON message.
            _logger.LogError(ex, "HandleTestPrintAsync failed.");
            PrintConfirmDiagnostics.Error("HandleTestPrintAsync", "Unhandled exception in test print endpoint.", ex, null, "ConfigTestPrint");
            var friendlyMessage = string.IsNullOrWhiteSpace(ex.Message)
                ? "Test print request failed. Check service logs for details."
                : ex.Message;
            var resultJson = JsonSerializer.Serialize(new
            {
                success = false,
                message = friendlyMessage
            }, _jsonOptions);
            // The 500 body has the same success/message shape as a dispatcher response, so the
            // page handles both.
            context.Response.StatusCode = 500;
            context.Response.ContentType = "application/json; charset=utf-8";
            await WriteBodyAsync(context, resultJson + "\n", ct);
        }
    }
    /// <summary>
    /// Compares HTTP method names ignoring case, for routing in HandleHttpRequestAsync.
    /// </summary>
    private static class HttpMethods
    {
        public static bool IsGetOrHead(string method) =>
            string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
        public static bool IsGet(string method) =>
            string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase);
        public static bool IsPost(string method) =>
            string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);
    }
    
    /// <summary>
    /// Encodes text for HTML element content and double-quoted attributes, with null treated as
    /// empty. Ampersand is replaced first, because in the reverse order "&lt;" would become
    /// "&amp;lt;" and then "&amp;amp;lt;".
    /// </summary>
    internal static string HtmlEncode(string? value)
    {
        return (value ?? string.Empty)
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }
}
