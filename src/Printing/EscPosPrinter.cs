/*
 * Turns configured print requests into raw ESC/POS byte streams and hands them to the transport
 * for the configured device. Load must run first: every public print method checks for a loaded
 * config, then builds a payload and passes it to SendRaw, which can hex-dump the bytes to the
 * debug log before sending. Text and invoices are UTF-8 encoded between an initialize command and
 * a cut. Images are passed through if they already start with a raster header; otherwise they are
 * decoded, scaled and thresholded to a monochrome raster.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.Json;
using SolsaRex.Service.Config;
using Microsoft.Extensions.Logging;

namespace SolsaRex.Service.Printing;

public sealed class EscPosPrinter
{
    private static readonly byte[] Initialize = new byte[] { 0x1B, 0x40 };
    private static readonly byte[] LineFeed = new byte[] { 0x0A };
    private static readonly byte[] FullCut = new byte[] { 0x1D, 0x56, 0x41, 0x20 };
    private static readonly byte[] OpenDrawerPulse = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };
    private readonly RawPrinterTransport _transport;
    private readonly ILogger<EscPosPrinter> _logger;
    /// <summary>
    /// Read once in the constructor, so changing the hex-dump environment variable later has no
    /// effect on an existing instance.
    /// </summary>
    private readonly bool _hexDumpEnabled;
    /// <summary>
    /// Null until Load succeeds; LogicalName and DeviceName fall back to placeholder or null while
    /// it is unset.
    /// </summary>
    private PrinterConfig? _config;

    public EscPosPrinter(RawPrinterTransport transport, ILogger<EscPosPrinter> logger)
    {
        _transport = transport;
        _logger = logger;
        _hexDumpEnabled = IsHexDumpEnabled();
    }

    public string LogicalName => _config?.Name ?? "UNCONFIGURED";
    public string? DeviceName => _config?.Device;

    public void Load(PrinterConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        if (string.IsNullOrWhiteSpace(_config.Device))
        {
            throw new ArgumentException("Printer config 'device' was empty.", nameof(config));
        }
    }

    public void PrintData(byte[] data)
    {
        EnsureLoaded();
        SendRaw(data, "SolsaRex print-data");
    }

    public void PrintInvoice(object invoiceDto)
    {
        EnsureLoaded();
        var json = SerializeInvoice(invoiceDto);
        var text = new StringBuilder()
            .AppendLine("Melvotro ERP")
            .AppendLine("Invoice")
            .AppendLine("--------------------------------")
            .AppendLine(json)
            .AppendLine("--------------------------------")
            .AppendLine()
            .ToString();
        // Order matters: initialize resets printer state before the text, and the trailing line
        // feed pushes the last line out before the cut.
        var payload = BuildCommand(Initialize, Encoding.UTF8.GetBytes(text), LineFeed, FullCut);
        SendRaw(payload, "SolsaRex print-invoice");
    }

    public void PrintText(string text, bool cut = true)
    {
        EnsureLoaded();
        // A null text prints as an empty body, so the call still initializes and, if requested,
        // cuts.
        var content = text ?? string.Empty;

        // Build commands with padding to prevent tear before cut
        var commands = new List<byte[]>
        {
            Initialize,
            Encoding.UTF8.GetBytes(content),
            LineFeed  // End with blank line
        };
        
        if (cut)
        {
            // Add padding blank lines after text before cut for clean tear
            commands.Add(CreateLineFeeds(3));  // 3 blank lines before cut
            commands.Add(FullCut);
        }
        
        var payload = BuildCommand(commands.ToArray());
        SendRaw(payload, "SolsaRex print-text");
    }

    private static byte[] CreateLineFeeds(int count)
    {
        // Zero or negative counts give an empty array, which BuildCommand copies as nothing.
        // Example: count 3 gives three line-feed bytes.
        if (count <= 0) return Array.Empty<byte>();
        var result = new byte[count];
        for (int i = 0; i < count; i++)
        {
            result[i] = LineFeed[0];
        }
        return result;
    }

    public void PrintImage(byte[] imageBytes)
    {
        EnsureLoaded();

        // Input already carrying a raster header is sent unchanged, so callers can pre-render
        // images themselves.
        if (LooksLikeEscPosRaster(imageBytes))
        {
            SendRaw(imageBytes, "SolsaRex print-image (escpos)");
            return;
        }

        try
        {
            // All three objects are disposed at the end of the try block; the Bitmap copy gives
            // GetPixel access regardless of the decoded format.
            using var inputStream = new MemoryStream(imageBytes);
            using var image = Image.FromStream(inputStream, useEmbeddedColorManagement: false, validateImageData: true);
            using var bitmap = new Bitmap(image);

            // Convert to ESC/POS raster bytes (thermal printers don't decode PNG/JPEG).
            var raster = RasterizeToEscPos(bitmap, maxWidthPixels: 512, threshold: 160);

            var payload = BuildCommand(Initialize, raster, LineFeed, FullCut);
            SendRaw(payload, "SolsaRex print-image");
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException)
        {
            _logger.LogWarning(ex, "Image decode failed; sending bytes as raw ESC/POS.");
            SendRaw(imageBytes, "SolsaRex print-image (raw)");
        }
    }

    public void OpenDrawer()
    {
        EnsureLoaded();
        var payload = BuildCommand(Initialize, OpenDrawerPulse, LineFeed);
        SendRaw(payload, "SolsaRex open-cashdrawer");
    }

    /// <summary>
    /// Sums the part lengths first so the result is one exactly sized array, then copies each part
    /// in argument order.
    /// </summary>
    private static byte[] BuildCommand(params byte[][] parts)
    {
        var total = 0;
        foreach (var part in parts)
        {
            total += part.Length;
        }
        var buffer = new byte[total];
        var offset = 0;
        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, buffer, offset, part.Length);
            offset += part.Length;
        }
        return buffer;
    }

    private static byte[] RasterizeToEscPos(Bitmap bitmap, int maxWidthPixels, byte threshold)
    {
        using var scaled = ScaleToWidth(bitmap, maxWidthPixels);
        var width = scaled.Width;
        var height = scaled.Height;
        // Each row is padded to whole bytes, one bit per pixel. Example: width 500 gives (500+7)/8
        // = 63 bytes per row; width 512 gives 64.
        var widthBytes = (width + 7) / 8;

        var data = new byte[widthBytes * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var px = scaled.GetPixel(x, y);
                // Nearly transparent pixels (alpha below 16) leave their bit at zero and print as
                // white.
                if (px.A < 16)
                {
                    continue;
                }

                // Luma; threshold to monochrome
                var luma = (px.R * 299 + px.G * 587 + px.B * 114) / 1000;
                var isBlack = luma < threshold;
                if (!isBlack)
                {
                    continue;
                }

                // Bits are packed most-significant first. Example: x = 10 sets mask 0x80 >> 2 =
                // 0x20 in byte 1 of row y.
                var idx = y * widthBytes + (x / 8);
                data[idx] |= (byte)(0x80 >> (x % 8));
            }
        }

        // GS v 0 (raster bit image)
        var xl = (byte)(widthBytes & 0xFF);
        var xh = (byte)((widthBytes >> 8) & 0xFF);
        var yl = (byte)(height & 0xFF);
        var yh = (byte)((height >> 8) & 0xFF);
        var header = new byte[] { 0x1D, 0x76, 0x30, 0x00, xl, xh, yl, yh };

        return BuildCommand(header, data);
    }

    private static Bitmap ScaleToWidth(Bitmap bitmap, int maxWidthPixels)
    {
        // Returns a clone rather than the input so the caller's using statement can dispose the
        // result without disposing the source bitmap.
        if (maxWidthPixels <= 0 || bitmap.Width <= maxWidthPixels)
        {
            return (Bitmap)bitmap.Clone();
        }

        // Keeps the aspect ratio. Example: 1024×300 scaled to 512 wide gives ratio 0.5 and height
        // 150; height never drops below 1.
        var ratio = (double)maxWidthPixels / bitmap.Width;
        var width = maxWidthPixels;
        var height = Math.Max(1, (int)Math.Round(bitmap.Height * ratio));

        return new Bitmap(bitmap, new Size(width, height));
    }

    private static bool LooksLikeEscPosRaster(byte[] bytes)
    {
        // Only the first three bytes are compared; the length check requires at least four bytes.
        return bytes.Length >= 4 && bytes[0] == 0x1D && bytes[1] == 0x76 && bytes[2] == 0x30;
    }

    private static string SerializeInvoice(object invoiceDto)
    {
        if (invoiceDto is JsonElement je)
        {
            // A default JsonElement has kind Undefined and GetRawText would throw on it, so it is
            // printed as an empty object instead.
            return je.ValueKind is JsonValueKind.Undefined ? "{}" : je.GetRawText();
        }

        try
        {
            return JsonSerializer.Serialize(invoiceDto);
        }
        catch
        {
            return invoiceDto?.ToString() ?? "{}";
        }
    }

    private static bool IsHexDumpEnabled()
    {
        var env = Environment.GetEnvironmentVariable("SOLSAREX_HEXDUMP");
        if (string.IsNullOrWhiteSpace(env)) return false;
        return env.Equals("1", StringComparison.OrdinalIgnoreCase)
               || env.Equals("true", StringComparison.OrdinalIgnoreCase)
               || env.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    private static string HexDump(byte[] bytes, int limit)
    {
        // Output is capped at limit bytes, with " ..." marking truncation. Example: bytes 1B 40
        // with limit 2048 give "1B 40".
        var max = Math.Min(bytes.Length, limit);
        var sb = new StringBuilder(max * 3);
        for (var i = 0; i < max; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(bytes[i].ToString("X2"));
        }
        if (max < bytes.Length) sb.Append(" ...");
        return sb.ToString();
    }

    private void EnsureLoaded()
    {
        if (_config == null)
        {
            throw new InvalidOperationException("Printer is not loaded. Call Load() before printing.");
        }
    }

    private void SendRaw(byte[] bytes, string documentName)
    {
        // Checked again here so SendRaw also guards the non-null dereference of _config on its
        // own.
        if (_config == null)
        {
            throw new InvalidOperationException("Printer is not loaded. Call Load() before printing.");
        }

        // The dump is built only when both the environment switch and debug logging are on,
        // avoiding string work for large image payloads.
        if (_hexDumpEnabled && _logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("ESC/POS bytes ({Length}): {Hex}", bytes.Length, HexDump(bytes, limit: 2048));
        }

        _transport.Send(_config.Device, bytes, documentName);
    }
}
