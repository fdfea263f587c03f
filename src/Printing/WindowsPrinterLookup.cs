/*
 * Lists the printers installed on this machine, local ones and connections, through the spooler's
 * EnumPrinters at level 2, and resolves a configured device or port name to an installed printer.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SolsaRex.Service.Printing;

public sealed class WindowsPrinterLookup
{
    private const int PrinterEnumLocal = 0x00000002;
    private const int PrinterEnumConnections = 0x00000004;
    private const int ErrorInsufficientBuffer = 122;

    public IReadOnlyList<InstalledPrinter> GetPrinters()
    {
        const int flags = PrinterEnumLocal | PrinterEnumConnections;
        if (!EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out var needed, out _))
        {
            var error = Marshal.GetLastPInvokeError();
            if (error != ErrorInsufficientBuffer)
            {
                throw new Win32Exception(error, $"EnumPrinters failed (Win32 error {error}).");
            }
        }

        if (needed <= 0)
        {
            return Array.Empty<InstalledPrinter>();
        }

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(flags, null, 2, buffer, needed, out _, out var returned))
            {
                var error = Marshal.GetLastPInvokeError();
                throw new Win32Exception(error, $"EnumPrinters failed (Win32 error {error}).");
            }

            var printers = new List<InstalledPrinter>(returned);
            var size = Marshal.SizeOf<PrinterInfo2>();
            for (var i = 0; i < returned; i++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo2>(buffer + i * size);
                printers.Add(new InstalledPrinter(
                    Marshal.PtrToStringUni(info.PrinterName) ?? string.Empty,
                    Marshal.PtrToStringUni(info.PortName) ?? string.Empty));
            }

            return printers;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The installed printer whose name, else whose port, equals the trimmed hint ignoring case;
    /// null when none does.
    /// </summary>
    public string? TryResolvePrinterName(string hint)
    {
        var trimmed = (hint ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        var printers = GetPrinters();
        return printers.FirstOrDefault(p => p.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase))?.Name
               ?? printers.FirstOrDefault(p => p.PortName.Equals(trimmed, StringComparison.OrdinalIgnoreCase))?.Name;
    }

    public sealed record InstalledPrinter(string Name, string PortName);

    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo2
    {
        public IntPtr ServerName;
        public IntPtr PrinterName;
        public IntPtr ShareName;
        public IntPtr PortName;
        public IntPtr DriverName;
        public IntPtr Comment;
        public IntPtr Location;
        public IntPtr DevMode;
        public IntPtr SepFile;
        public IntPtr PrintProcessor;
        public IntPtr Datatype;
        public IntPtr Parameters;
        public IntPtr SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int bufferSize, out int needed, out int returned);
}
