/*
 * Collects thermal-printer commands in one byte buffer as the public methods are called in print
 * order, and Build hands the buffer out. Bold, double width and alignment are tracked in fields,
 * so a mode command is written only when the state changes. Every Text or Columns call puts the
 * previous state back afterwards. A line of plain ASCII is sent as bytes. A line with any other
 * character is drawn into a one-bit bitmap and sent as a raster image, with bold, width and
 * alignment reproduced in the drawing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text;

namespace SolsaRex.Service.Printing.Layout;

internal sealed class EscPosBuilder
{
    /// <summary>
    /// Number of character columns per line, clamped to 20..96: a request of 10 becomes 20 and 120
    /// becomes 96. It sets the separator length and the column layout, and through
    /// GetMaxWidthPixels it sets the raster image width.
    /// </summary>
    private readonly int _lineWidth;
    /// <summary>
    /// Every byte emitted so far, in emission order.
    /// </summary>
    private readonly List<byte> _buffer = new();
    /// <summary>
    /// These fields mirror the printer's current modes. They are compared before anything is
    /// emitted, so a repeated request adds no bytes.
    /// </summary>
    private bool _boldEnabled;
    private bool _doubleWidthEnabled;
    private Align _currentAlign;

    public EscPosBuilder(int lineWidth = 42)
    {
        _lineWidth = Math.Clamp(lineWidth, 20, 96);
        _currentAlign = Align.Left;
    }

    /// <summary>
    /// Writes the printer reset and sets the tracked modes back to their defaults so they match the
    /// printer after the reset. LayoutEngine calls this before any line.
    /// </summary>
    public EscPosBuilder Initialize()
    {
        Add(EscPosCommands.Initialize);
        _boldEnabled = false;
        _doubleWidthEnabled = false;
        _currentAlign = Align.Left;
        return this;
    }

    public EscPosBuilder Text(
        string value,
        Align align = Align.Left,
        bool bold = false,
        bool doubleWidth = false)
    {
        return WithFormattedSegment(bold, doubleWidth, align, () =>
        {
            AppendLine(value ?? string.Empty);
        });
    }

    public EscPosBuilder Hr()
    {
        // The separator is not wrapped in a segment, so it prints with the current modes. Text and
        // Columns restore their modes, so after Initialize this is plain left-aligned text.
        var line = new string('-', _lineWidth);
        AppendLine(line);
        return this;
    }

    public EscPosBuilder Columns(
        string left,
        string? middle = null,
        string? right = null,
        bool bold = false)
    {
        return WithFormattedSegment(bold, false, Align.Left, () =>
        {
            // ColumnFormatter fits the parts into the line width. A null middle or right part is
            // passed on as it is.
            var line = ColumnFormatter.Format(_lineWidth, left ?? string.Empty, middle, right);
            AppendLine(line);
        });
    }

    public EscPosBuilder Feed(int lines)
    {
        // A zero or negative count writes nothing; a count of 3 writes three line feeds.
        for (var i = 0; i < Math.Max(0, lines); i++)
        {
            Add(EscPosCommands.LineFeed);
        }

        return this;
    }

    public EscPosBuilder Cut()
    {
        Add(EscPosCommands.FullCut);
        return this;
    }

    public byte[] Build()
    {
        // ToArray returns a copy, so the builder can keep appending without changing an array it
        // has already handed out.
        return _buffer.ToArray();
    }

    private EscPosBuilder WithFormattedSegment(
        bool bold,
        bool doubleWidth,
        Align align,
        Action action)
    {
        // Saves the modes, applies the requested ones, writes the line, then restores the saved
        // modes, so each call leaves the printer as it found it. A bold line after plain text
        // emits bold on, the text, a line feed and bold off.
        var previousBold = _boldEnabled;
        var previousDouble = _doubleWidthEnabled;
        var previousAlign = _currentAlign;

        ApplyBold(bold);
        ApplyDoubleWidth(doubleWidth);
        SetAlign(align);

        action();

        ApplyBold(previousBold);
        ApplyDoubleWidth(previousDouble);
        SetAlign(previousAlign);
        return this;
    }

    private void SetAlign(Align align)
    {
        if (_currentAlign == align)
        {
            return;
        }

        _currentAlign = align;
        // Any value other than Center or Right selects left alignment.
        byte[] command = align switch
        {
            Align.Center => EscPosCommands.AlignCenter,
            Align.Right => EscPosCommands.AlignRight,
            _ => EscPosCommands.AlignLeft
        };

        Add(command);
    }

    private void ApplyBold(bool enabled)
    {
        if (_boldEnabled == enabled)
        {
            return;
        }

        _boldEnabled = enabled;
        Add(enabled ? EscPosCommands.BoldOn : EscPosCommands.BoldOff);
    }

    private void ApplyDoubleWidth(bool enabled)
    {
        if (_doubleWidthEnabled == enabled)
        {
            return;
        }

        _doubleWidthEnabled = enabled;
        Add(enabled ? EscPosCommands.DoubleWidthOn : EscPosCommands.DoubleWidthOff);
    }

    private void AppendLine(string text)
    {
        var sanitized = text ?? string.Empty;
        // One character above 127 sends the whole line as an image: "Café" is rasterised while
        // "Cafe" is sent as text bytes. The image line still gets its own line feed.
        if (ContainsNonAscii(sanitized))
        {
            var rasterBytes = RenderTextToRaster(
                sanitized,
                _lineWidth,
                _currentAlign,
                _boldEnabled,
                _doubleWidthEnabled);
            Add(rasterBytes);
            Add(EscPosCommands.LineFeed);
            return;
        }

        // For ASCII-only text, UTF-8 produces one byte per character, equal to the ASCII code.
        var bytes = Encoding.UTF8.GetBytes(sanitized);
        Add(bytes);
        Add(EscPosCommands.LineFeed);
    }

    private void Add(byte[] bytes)
    {
        _buffer.AddRange(bytes);
    }

    private static bool ContainsNonAscii(string value)
    {
        return value.Any(ch => ch > 127);
    }

    private static byte[] RenderTextToRaster(
        string text,
        int lineWidth,
        Align align,
        bool bold,
        bool doubleWidth)
    {
        // At the default of 42 columns the image is 512 pixels wide. Double width is imitated by
        // drawing with a 30-pixel font instead of 24.
        var maxWidthPixels = GetMaxWidthPixels(lineWidth);
        var fontPixels = doubleWidth ? 30f : 24f;
        var style = bold ? FontStyle.Bold : FontStyle.Regular;

        using var font = CreateFont(fontPixels, style);
        // The typographic format with no wrapping keeps the text on one line. Text wider than the
        // image is not wrapped, so anything past the right edge falls outside the bitmap.
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Near,
            LineAlignment = StringAlignment.Near,
            Trimming = StringTrimming.None,
            FormatFlags = StringFormatFlags.NoClip | StringFormatFlags.NoWrap | StringFormatFlags.MeasureTrailingSpaces
        };

        // The 1×1 bitmap only supplies a Graphics for measuring. The measured height, at least 1,
        // sizes the real image.
        using var measurementBitmap = new Bitmap(1, 1);
        using var measurementGraphics = Graphics.FromImage(measurementBitmap);
        measurementGraphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        var size = measurementGraphics.MeasureString(text, font, maxWidthPixels, format);
        var bitmapHeight = Math.Max(1, (int)Math.Ceiling(size.Height));

        using var bitmap = new Bitmap(maxWidthPixels, bitmapHeight);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        var textWidth = size.Width;

        // Alignment is done by offsetting the drawing inside the fixed-width image. With a
        // 512-pixel image and text 200 pixels wide, Center starts at 156 and Right at 312; text
        // wider than the image starts at 0.
        float xOffset = align switch
        {
            Align.Center => Math.Max(0, (maxWidthPixels - textWidth) / 2f),
            Align.Right => Math.Max(0, maxWidthPixels - textWidth),
            _ => 0
        };

        graphics.DrawString(text, font, Brushes.Black, new RectangleF(xOffset, 0, maxWidthPixels - xOffset, bitmapHeight), format);

        // 160 is the gray level below which a pixel prints black.
        return RasterizeToEscPos(bitmap, maxWidthPixels, 160);
    }

    private static Font CreateFont(float size, FontStyle style)
    {
        // The candidate fonts are checked in this order against the installed families, ignoring
        // case, and the first one found is used.
        var fontNames = new[]
        {
            "Nirmala UI",
            "Latha",
            "Vijaya",
            "Tamil Sangam MN",
            "Arial Unicode MS"
        };

        try
        {
            using var installed = new InstalledFontCollection();
            foreach (var name in fontNames)
            {
                if (installed.Families.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    return new Font(name, size, style, GraphicsUnit.Pixel);
                }
            }
        }
        catch
        {
            // fall through to default
        }

        // Reached when no candidate is installed or when listing the installed fonts throws.
        return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Pixel);
    }

    private static int GetMaxWidthPixels(int lineWidth)
    {
        // Maps columns to a dot width: up to 32 gives 384, up to 42 gives 512, up to 48 gives 576,
        // and anything wider falls back to 512.
        if (lineWidth <= 32) return 384;
        if (lineWidth <= 42) return 512;
        if (lineWidth <= 48) return 576;
        return 512;
    }

    private static byte[] RasterizeToEscPos(Bitmap bitmap, int maxWidthPixels, byte threshold)
    {
        using var scaled = ScaleToWidth(bitmap, maxWidthPixels);
        var width = scaled.Width;
        var height = scaled.Height;

        // Each row is packed one bit per pixel, leftmost pixel in the most significant bit,
        // rounded up to whole bytes: 512 pixels give 64 bytes per row.
        var bytesPerRow = (width + 7) / 8;
        var raster = new byte[bytesPerRow * height];

        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var pixel = scaled.GetPixel(x, y);
                // Nearly transparent pixels are left white.
                if (pixel.A < 16)
                {
                    continue;
                }

                // Computes integer luminance with 299/587/114 weights. A dark pixel at x = 10 in
                // row y sets bit 0x20 of byte y * bytesPerRow + 1.
                var gray = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000;
                if (gray < threshold)
                {
                    var index = y * bytesPerRow + (x / 8);
                    raster[index] |= (byte)(0x80 >> (x % 8));
                }
            }
        }

        // Width in bytes and height in dots follow the header, each as a low byte then a high
        // byte; a 40-row image gives 40 and 0.
        var xL = (byte)(bytesPerRow & 0xFF);
        var xH = (byte)((bytesPerRow >> 8) & 0xFF);
        var yL = (byte)(height & 0xFF);
        var yH = (byte)((height >> 8) & 0xFF);

        var rasterHeader = new byte[]
        {
            0x1D, 0x76, 0x30,
            0x00, // normal mode
            xL, xH,
            yL, yH
        };

        return BuildCommand(rasterHeader, raster);
    }

    private static Bitmap ScaleToWidth(Bitmap bitmap, int maxWidthPixels)
    {
        // When no shrinking is needed, a clone is returned so the caller can dispose it without
        // touching the original. RenderTextToRaster always passes an image exactly this wide.
        if (maxWidthPixels <= 0 || bitmap.Width <= maxWidthPixels)
        {
            return (Bitmap)bitmap.Clone();
        }

        // Height keeps the aspect ratio: a 1024×60 image scaled to 512 becomes 512×30.
        var ratio = (double)maxWidthPixels / bitmap.Width;
        var newWidth = maxWidthPixels;
        var newHeight = Math.Max(1, (int)Math.Round(bitmap.Height * ratio));

        return new Bitmap(bitmap, new Size(newWidth, newHeight));
    }

    private static byte[] BuildCommand(params byte[][] parts)
    {
        // Joins the parts into one array in argument order.
        var totalLength = 0;
        foreach (var part in parts)
        {
            totalLength += part.Length;
        }

        var buffer = new byte[totalLength];
        var offset = 0;

        foreach (var part in parts)
        {
            Buffer.BlockCopy(part, 0, buffer, offset, part.Length);
            offset += part.Length;
        }

        return buffer;
    }
}
