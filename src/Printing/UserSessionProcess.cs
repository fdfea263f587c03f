/*
 * Starts the print-confirm helper that lies beside the service's files (through mono where the
 * machine is not Windows) with the request and result paths, and waits for it. A helper still
 * running at the timeout is killed. Compiled into the helper too, so it uses only APIs that .NET
 * Framework 4.8 has.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SolsaRex.Service.Printing;

internal static class UserSessionProcess
{
    private const string HelperFileName = "SolsaRex.PrintConfirm.exe";

    /// <summary>
    /// True when the helper started and exited within timeoutMs; exitCode is then its exit code.
    /// </summary>
    public static bool LaunchAndWait(string requestPath, string resultPath, out int? exitCode, int timeoutMs)
    {
        exitCode = null;
        try
        {
            var helperPath = Path.Combine(AppContext.BaseDirectory, HelperFileName);
            var arguments = Quote(requestPath) + " " + Quote(resultPath);
            var onWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            var startInfo = new ProcessStartInfo
            {
                FileName = onWindows ? helperPath : "mono",
                Arguments = onWindows ? arguments : Quote(helperPath) + " " + arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return false;
            }

            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(); }
                catch (Exception ex) { PrintConfirmDiagnostics.Error("UserSessionProcess.Kill", "Failed to kill the timed-out preview helper.", ex); }
                return false;
            }

            exitCode = process.ExitCode;
            return true;
        }
        catch (Exception ex)
        {
            PrintConfirmDiagnostics.Error("UserSessionProcess.LaunchAndWait", "Failed to start the preview helper.", ex);
            return false;
        }
    }

    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
