using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
#if NETFRAMEWORK
using System.Windows.Forms;
#endif

namespace SolsaRex.Service.Printing;

/// <summary>
/// Shows a print confirmation preview dialog before printing.
/// Asks the agent user whether to approve or cancel the print job.
/// </summary>
internal static class PrintConfirmationDialog
{
    // Win32 MessageBox with YES/NO buttons
    private const uint MB_YESNO = 0x00000004;
    private const uint MB_ICONQUESTION = 0x00000020;
    private const uint MB_TOPMOST = 0x00040000;
    private const int IDYES = 6;
    private const int IDNO = 7;
    private const int ServiceHelperTimeoutMs = 120000;
    private const int ServiceHelperResultGraceMs = 2000;
    private const int ServiceHelperResultPollMs = 50;
    private const int HelperExitApproved = 10;
    private const int HelperExitCancelled = 11;
    private const int HelperExitError = 12;

    /// <summary>
    /// Gets the directory for print confirmation request/result files.
    /// Creates the directory if it doesn't exist and grants authenticated users read access.
    /// </summary>
    private static string GetPrintConfirmDirectory()
    {
        var commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var dir = Path.Combine(commonData, "SolsaRex", "PrintConfirm");
        try
        {
            Directory.CreateDirectory(dir);
            try
            {
                var dirInfo = new DirectoryInfo(dir);
                var security = dirInfo.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
                dirInfo.SetAccessControl(security);
            }
            catch (Exception aclEx)
            {
                PrintConfirmDiagnostics.Error(
                    "GetPrintConfirmDirectory.SetAcl",
                    "Failed to set ACL on print confirm directory.",
                    aclEx);
            }
            return dir;
        }
        catch (Exception ex)
        {
            PrintConfirmDiagnostics.Error(
                "GetPrintConfirmDirectory.Create",
                "Failed to create print confirm directory. Falling back to temp path.",
                ex);
            return Path.GetTempPath();
        }
    }

    /// <summary>
    /// Shows a preview dialog and returns true if the user confirms printing.
    /// </summary>
    public static bool ShowConfirmation(
        string role,
        string printerName,
        string summary,
        string? previewText = null)
    {
        var detailed = ShowConfirmationDetailed(role, printerName, summary, previewText);
        return detailed.approved;
    }

    public static (bool approved, string status, string? message) ShowConfirmationDetailed(
        string role,
        string printerName,
        string summary,
        string? previewText = null)
    {
        var detailed = ShowConfirmationDetailed(
            role,
            printerName,
            summary,
            previewText,
            allowModeSelection: false,
            defaultMode: PrintModePreference.ConfigDefault,
            deltaPreviewText: null,
            fullPreviewText: null);
        return (detailed.approved, detailed.status, detailed.message);
    }

    public static (bool approved, string status, string? message, PrintModePreference selectedMode) ShowConfirmationDetailed(
        string role,
        string printerName,
        string summary,
        string? previewText,
        bool allowModeSelection,
        PrintModePreference defaultMode,
        string? deltaPreviewText,
        string? fullPreviewText)
    {
#if NETFRAMEWORK
        if (Environment.UserInteractive)
        {
            return ShowConfirmationCoreDetailed(role, printerName, summary, previewText, allowModeSelection, defaultMode, deltaPreviewText, fullPreviewText);
        }
#endif

        // Two-process architecture for Windows Service (Session 0) isolation
        try
        {
            var tempDir = GetPrintConfirmDirectory();
            var token = Guid.NewGuid().ToString("N");
            var requestPath = Path.Combine(tempDir, $"solsarex-print-{token}.req");
            var resultPath = Path.Combine(tempDir, $"solsarex-print-{token}.result");

            try
            {
                var request = new PrintConfirmRequest
                {
                    Role = role,
                    Printer = printerName,
                    Summary = summary ?? string.Empty,
                    Preview = previewText ?? string.Empty,
                    AllowModeSelection = allowModeSelection,
                    DefaultMode = defaultMode.ToString(),
                    DeltaPreview = deltaPreviewText,
                    FullPreview = fullPreviewText
                };
                File.WriteAllText(requestPath, JsonSerializer.Serialize(request));
                TryGrantAuthenticatedUsersAccess(requestPath, FileSystemRights.Read, "ShowConfirmationDetailed.RequestAcl");
                File.WriteAllText(resultPath, string.Empty);
                TryGrantAuthenticatedUsersAccess(resultPath, FileSystemRights.Write, "ShowConfirmationDetailed.ResultAcl");

                if (!UserSessionProcess.LaunchAndWait(requestPath, resultPath, out var serviceHelperExitCode, ServiceHelperTimeoutMs))
                {
                    PrintConfirmDiagnostics.Error(
                        "ShowConfirmationDetailed.LaunchAndWait",
                        $"Failed to launch preview helper or helper timed out. requestPath={requestPath} resultPath={resultPath}");
                    return (false, "ui_unavailable", "Preview window could not be opened in the active user session. Make sure a user is logged in locally or via RDP.", PrintModePreference.ConfigDefault);
                }

                if (!TryReadHelperResult(resultPath, ServiceHelperResultGraceMs, out var helperResult))
                {
                    if (TryMapHelperExitCode(serviceHelperExitCode, out var exitApproved, out var exitStatus, out var exitMessage))
                    {
                        PrintConfirmDiagnostics.Error(
                            "ShowConfirmationDetailed.ResultMissingFallbackExitCode",
                            $"Result file missing/unreadable; using helper exit code fallback. requestPath={requestPath} resultPath={resultPath} exitCode={serviceHelperExitCode}");
                        return (exitApproved, exitStatus, exitMessage, PrintModePreference.ConfigDefault);
                    }

                    PrintConfirmDiagnostics.Error(
                        "ShowConfirmationDetailed.ResultMissing",
                        $"Preview helper finished but result file was missing or unreadable after grace wait. requestPath={requestPath} resultPath={resultPath} graceMs={ServiceHelperResultGraceMs} exitCode={serviceHelperExitCode?.ToString() ?? "<null>"}");
                    return (false, "error", "Preview helper did not return a result.", PrintModePreference.ConfigDefault);
                }

                if (TryParseHelperResult(helperResult, out var helperApproved, out var parsedMode))
                {
                    // Other users may write to the result file, so an approval counts only when the
                    // helper's own exit code says approved too.
                    return helperApproved && serviceHelperExitCode == HelperExitApproved
                        ? (true, "approved", null, parsedMode)
                        : (false, "cancelled", null, parsedMode);
                }

                if (TryMapHelperExitCode(serviceHelperExitCode, out var mappedApproved, out var mappedStatus, out var mappedMessage))
                {
                    PrintConfirmDiagnostics.Error(
                        "ShowConfirmationDetailed.ResultInvalidFallbackExitCode",
                        $"Helper result '{helperResult}' invalid; using exit code fallback {serviceHelperExitCode}. resultPath={resultPath}");
                    return (mappedApproved, mappedStatus, mappedMessage, PrintModePreference.ConfigDefault);
                }

                PrintConfirmDiagnostics.Error(
                    "ShowConfirmationDetailed.ResultInvalid",
                    $"Preview helper returned unexpected result '{helperResult}'. resultPath={resultPath}");
                return (false, "error", "Preview helper returned an unexpected result.", PrintModePreference.ConfigDefault);
            }
            finally
            {
                try { File.Delete(requestPath); }
                catch (Exception ex) { PrintConfirmDiagnostics.Error("ShowConfirmationDetailed.DeleteRequest", $"Failed deleting request file {requestPath}", ex); }
                try { File.Delete(resultPath); }
                catch (Exception ex) { PrintConfirmDiagnostics.Error("ShowConfirmationDetailed.DeleteResult", $"Failed deleting result file {resultPath}", ex); }
            }
        }
        catch (Exception ex)
        {
            PrintConfirmDiagnostics.Error("ShowConfirmationDetailed", "Preview confirmation failed.", ex);
            return (false, "error", $"Preview confirmation failed: {ex.Message}", PrintModePreference.ConfigDefault);
        }
    }

    private static bool TryReadHelperResult(string resultPath, int graceMs, out string helperResult)
    {
        helperResult = string.Empty;
        var deadlineUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(0, graceMs));
        Exception? lastReadException = null;

        while (true)
        {
            try
            {
                if (File.Exists(resultPath))
                {
                    helperResult = File.ReadAllText(resultPath).Trim();
                    return true;
                }
            }
            catch (Exception ex)
            {
                lastReadException = ex;
            }

            if (DateTime.UtcNow >= deadlineUtc)
            {
                break;
            }

            Thread.Sleep(ServiceHelperResultPollMs);
        }

        if (lastReadException != null)
        {
            PrintConfirmDiagnostics.Error(
                "ShowConfirmationDetailed.ResultRead",
                $"Result file could not be read after helper exit. resultPath={resultPath}",
                lastReadException);
        }

        return false;
    }

    private static void TryGrantAuthenticatedUsersAccess(string path, FileSystemRights rights, string stage)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            var security = fileInfo.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                rights,
                AccessControlType.Allow));
            fileInfo.SetAccessControl(security);
        }
        catch (Exception ex)
        {
            PrintConfirmDiagnostics.Error(
                stage,
                $"Failed to set file ACL on '{path}'.",
                ex);
        }
    }

    private static bool TryMapHelperExitCode(int? helperExitCode, out bool approved, out string status, out string? message)
    {
        approved = false;
        status = "error";
        message = null;

        if (!helperExitCode.HasValue)
        {
            return false;
        }

        switch (helperExitCode.Value)
        {
            case HelperExitApproved:
                approved = true;
                status = "approved";
                return true;
            case HelperExitCancelled:
                approved = false;
                status = "cancelled";
                return true;
            case HelperExitError:
                approved = false;
                status = "error";
                message = "Preview helper exited with an error before returning a result file.";
                return true;
            default:
                return false;
        }
    }

    [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int NativeMessageBox(IntPtr hWnd, string lpText, string lpCaption, uint uType);

    private sealed class PrintConfirmRequest
    {
        public string? Role { get; set; }
        public string? Printer { get; set; }
        public string? Summary { get; set; }
        public string? Preview { get; set; }
        public bool AllowModeSelection { get; set; }
        public string? DefaultMode { get; set; }
        public string? DeltaPreview { get; set; }
        public string? FullPreview { get; set; }
    }

#if NETFRAMEWORK
    public static void RunAsPrintConfirmHelper(string requestPath, string resultPath)
    {
        Environment.ExitCode = HelperExitError;
        try
        {
            var json = File.ReadAllText(requestPath);
            var req = JsonSerializer.Deserialize<PrintConfirmRequest>(json);
            if (req == null)
            {
                PrintConfirmDiagnostics.Error(
                    "RunAsPrintConfirmHelper.Deserialize",
                    $"Request deserialized to null. requestPath={requestPath}");
                try { File.WriteAllText(resultPath, "0"); } catch (Exception ex) { PrintConfirmDiagnostics.Error("RunAsPrintConfirmHelper.WriteResult", $"Failed writing helper result file {resultPath}", ex); }
                Environment.ExitCode = HelperExitError;
                return;
            }

            var result = ShowConfirmationCoreDetailed(
                req.Role ?? "", req.Printer ?? "", req.Summary ?? "", string.IsNullOrEmpty(req.Preview) ? null : req.Preview,
                req.AllowModeSelection, ParseMode(req.DefaultMode), req.DeltaPreview, req.FullPreview);
            try
            {
                var payload = JsonSerializer.Serialize(new
                {
                    approved = result.approved,
                    mode = result.selectedMode.ToString()
                });
                File.WriteAllText(resultPath, payload);
            }
            catch (Exception ex) { PrintConfirmDiagnostics.Error("RunAsPrintConfirmHelper.WriteResult", $"Failed writing helper result file {resultPath}", ex); }
            Environment.ExitCode = result.status switch
            {
                "approved" => HelperExitApproved,
                "cancelled" => HelperExitCancelled,
                _ => HelperExitError
            };
        }
        catch (Exception ex)
        {
            PrintConfirmDiagnostics.Error(
                "RunAsPrintConfirmHelper",
                $"Helper failed for requestPath={requestPath} resultPath={resultPath}",
                ex);
            try { File.WriteAllText(resultPath, "0"); } catch (Exception ex2) { PrintConfirmDiagnostics.Error("RunAsPrintConfirmHelper.WriteResult", $"Failed writing helper result file {resultPath}", ex2); }
            Environment.ExitCode = HelperExitError;
        }
    }



    private static bool ShowConfirmationCore(string role, string printerName, string summary, string? previewText)
    {
        return ShowConfirmationCoreDetailed(role, printerName, summary, previewText, false, PrintModePreference.ConfigDefault, null, null).approved;
    }

    private static (bool approved, string status, string? message, PrintModePreference selectedMode) ShowConfirmationCoreDetailed(
        string role,
        string printerName,
        string summary,
        string? previewText,
        bool allowModeSelection,
        PrintModePreference defaultMode,
        string? deltaPreviewText,
        string? fullPreviewText)
    {
        bool? result = null;
        PrintModePreference selectedMode = PrintModePreference.ConfigDefault;
        string? errorMessage = null;
        var evt = new ManualResetEventSlim(false);

        try
        {
            Console.WriteLine($"[SolsaRex] ShowConfirmationCore invoked for role={role}, printer={printerName}, previewLength={previewText?.Length ?? 0}");

            var uiThread = new Thread(() =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(previewText))
                    {
                        // Use the preview form when preview text is available
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        using (var previewForm = new PrintPreviewForm(
                                   role,
                                   printerName,
                                   summary,
                                   previewText,
                                   allowModeSelection,
                                   defaultMode,
                                   deltaPreviewText,
                                   fullPreviewText))
                        {
                            result = previewForm.ShowDialog() == DialogResult.OK;
                            selectedMode = previewForm.SelectedPrintMode;
                        }
                        return;
                    }

                    // Fallback to Win32 YES/NO Dialog
                    var title = "SolsaRex Print Confirmation";
                    var body = new StringBuilder()
                        .AppendLine("Print job received:")
                        .AppendLine()
                        .AppendLine($"Role: {role}")
                        .AppendLine($"Printer: {printerName}")
                        .AppendLine()
                        .Append("Do you want to print?")
                        .ToString();

                    var mbResult = NativeMessageBox(IntPtr.Zero, body, title, MB_YESNO | MB_ICONQUESTION | MB_TOPMOST);
                    result = mbResult == IDYES;
                }
                catch (Exception ex)
                {
                    result = false;
                    errorMessage = ex.Message;
                    PrintConfirmDiagnostics.Error("ShowConfirmationCoreDetailed.UIThread", "Preview dialog UI thread failed.", ex);
                }
                finally
                {
                    evt.Set();
                }
            })
            {
                IsBackground = false,
                Name = "SolsaRex.PrintConfirm.UI"
            };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            evt.Wait();

            if (result == true)
            {
                return (true, "approved", null, selectedMode);
            }

            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                return (false, "error", $"Preview dialog failed: {errorMessage}", PrintModePreference.ConfigDefault);
            }

            return (false, "cancelled", null, PrintModePreference.ConfigDefault);
        }
        catch (Exception ex)
        {
            PrintConfirmDiagnostics.Error("ShowConfirmationCoreDetailed", "Preview dialog failed.", ex);
            return (false, "error", $"Preview dialog failed: {ex.Message}", PrintModePreference.ConfigDefault);
        }
    }
#endif

    private static bool TryParseHelperResult(string helperResult, out bool approved, out PrintModePreference selectedMode)
    {
        approved = false;
        selectedMode = PrintModePreference.ConfigDefault;

        if (helperResult == "1")
        {
            approved = true;
            return true;
        }

        if (helperResult == "0")
        {
            approved = false;
            return true;
        }

        try
        {
            using var document = JsonDocument.Parse(helperResult);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!root.TryGetProperty("approved", out var approvedElement))
            {
                return false;
            }

            approved = approvedElement.ValueKind == JsonValueKind.True;
            if (root.TryGetProperty("mode", out var modeElement) &&
                modeElement.ValueKind == JsonValueKind.String)
            {
                selectedMode = ParseMode(modeElement.GetString());
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static PrintModePreference ParseMode(string? mode)
    {
        return Enum.TryParse<PrintModePreference>(mode, ignoreCase: true, out var parsed)
            ? parsed
            : PrintModePreference.ConfigDefault;
    }
}
