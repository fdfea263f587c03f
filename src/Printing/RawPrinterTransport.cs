/*
 * Sends raw bytes to a Windows printer through the spooler: OpenPrinter, a RAW document of one
 * page, WritePrinter until every byte is written, then the matching End and Close calls. Each
 * failure throws with the device name and the Win32 error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SolsaRex.Service.Printing;

public sealed class RawPrinterTransport
{
    public void Send(string deviceName, byte[] bytes, string documentName)
    {
        if (!OpenPrinter(deviceName, out var printer, IntPtr.Zero))
        {
            throw Failure("OpenPrinter", deviceName);
        }

        try
        {
            var docInfo = new DocInfo1 { DocName = documentName, OutputFile = null, DataType = "RAW" };
            if (StartDocPrinter(printer, 1, ref docInfo) == 0)
            {
                throw Failure("StartDocPrinter", deviceName);
            }

            try
            {
                if (!StartPagePrinter(printer))
                {
                    throw Failure("StartPagePrinter", deviceName);
                }

                try
                {
                    var offset = 0;
                    while (offset < bytes.Length)
                    {
                        var remaining = offset == 0 ? bytes : bytes[offset..];
                        if (!WritePrinter(printer, remaining, remaining.Length, out var written) || written <= 0)
                        {
                            throw Failure("WritePrinter", deviceName);
                        }

                        offset += written;
                    }
                }
                finally
                {
                    EndPagePrinter(printer);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    private static Win32Exception Failure(string call, string deviceName)
    {
        var error = Marshal.GetLastPInvokeError();
        return new Win32Exception(error, $"{call} failed for printer '{deviceName}' (Win32 error {error}).");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WritePrinter(IntPtr printer, byte[] buffer, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ClosePrinter(IntPtr printer);
}
