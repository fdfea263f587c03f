/*
 * Records print-confirmation failures as one JSON object per line in an error log under the
 * machine-wide application data folder, then echoes the same error to standard error. The file
 * append runs under a static lock so concurrent callers in one process do not interleave lines.
 * Failures in either output are swallowed, so calling Error never throws to the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SolsaRex.Service.Printing;

internal static class PrintConfirmDiagnostics
{
    private static readonly object _sync = new();
    /// <summary>
    /// Web defaults give camelCase property names, so the nested exception's Message and StackTrace
    /// are written as message and stackTrace.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    public static void Error(
        string stage,
        string message,
        Exception? ex = null,
        int? win32Error = null,
        string source = "PrintConfirm")
    {
        try
        {
            var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var logDir = Path.Combine(commonData, "SolsaRex", "SolsaRex.Service", "Logs");
            // Creates the folder on each call, which succeeds silently when it already exists.
            Directory.CreateDirectory(logDir);

            var row = new
            {
                tsUtc = DateTimeOffset.UtcNow.ToString("O"),
                level = "error",
                source,
                stage,
                message,
                win32Error,
                processId = Environment.ProcessId,
                userInteractive = Environment.UserInteractive,
                exception = ex == null ? null : new
                {
                    type = ex.GetType().FullName,
                    ex.Message,
                    ex.StackTrace,
                    inner = ex.InnerException?.ToString()
                }
            };

            var line = JsonSerializer.Serialize(row, _jsonOptions) + Environment.NewLine;
            var path = Path.Combine(logDir, "print-confirm-errors.ndjson");
            lock (_sync)
            {
                File.AppendAllText(path, line);
            }
        }
        catch
        {
            // Keep diagnostics non-fatal.
        }

        try
        {
            // Runs even when the file write failed, so the error still reaches the console output.
            Console.Error.WriteLine($"[SolsaRex][{source}][{stage}] {message}{(ex == null ? string.Empty : " :: " + ex)}");
        }
        catch
        {
            // ignore console failures
        }
    }
}
