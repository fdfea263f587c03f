/*
 * Entry point of the print-confirm helper: shows the preview dialog for the request file, writes
 * the result file, and exits with the dialog's exit code.
 */
using System;
using System.Diagnostics;

// The shared files' namespace, so that they see the Environment extension below.
namespace SolsaRex.Service.Printing;

internal static class Program
{
    private static int Main(string[] args)
    {
        PrintConfirmationDialog.RunAsPrintConfirmHelper(args[0], args[1]);
        return Environment.ExitCode;
    }
}

/// <summary>
/// Environment.ProcessId, which .NET Framework lacks, for the shared diagnostics code.
/// </summary>
internal static class EnvironmentExtensions
{
    extension(Environment)
    {
        public static int ProcessId => Process.GetCurrentProcess().Id;
    }
}
