/*
 * Turns a receipt into printer output in three chained steps. Render draws the journal text and
 * the QR image with WPF and thresholds the result into black and white dots. Encode packs those
 * dots into one ESC/POS raster command followed by a feed, a cut and an optional drawer pulse.
 * Send hands the bytes to the Windows spooler as a single RAW document.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Melvira.Kasa.Windows;

/// <summary>Prints a receipt on an ESC/POS thermal printer as one raster image.</summary>
internal static class ThermalReceipt
{
    /// <summary>The journal text with the QR below it, one bit per dot (true is black), dotWidth dots wide.</summary>
    public static bool[,] Render(string text, BitmapSource qr, int dotWidth)
    {
        var lines = text.Replace("\r", "").Split('\n');
        // Consolas advances about 0.55 em, so the longest line (at least 32 columns) fills the width.
        var size = dotWidth / (Math.Max(32, lines.Max(line => line.Length)) * 0.55);
        // With 576 dots and a 48-character longest line, size is 576 / (48 × 0.55) ≈ 21.8 and each
        // line is 26.2 dots tall.
        var lineHeight = size * 1.2;
        var qrSize = dotWidth * 0.6;
        // The QR is 60% of the width, centered 12 dots below the text, and the 24 spare dots leave
        // 12 more below it.
        var height = (int)Math.Ceiling(lines.Length * lineHeight + qrSize + 24);
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            // White first: the bitmap starts transparent, all channels 0, which the threshold
            // would read as black.
            drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, dotWidth, height));
            for (var i = 0; i < lines.Length; i++)
                drawing.DrawText(new FormattedText(lines[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Consolas"), size, Brushes.Black, 1.0), new Point(0, i * lineHeight));
            drawing.DrawImage(qr, new Rect((dotWidth - qrSize) / 2, lines.Length * lineHeight + 12, qrSize, qrSize));
        }
        var bitmap = new RenderTargetBitmap(dotWidth, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var bgra = new byte[dotWidth * height * 4];
        bitmap.CopyPixels(bgra, dotWidth * 4, 0);
        var dots = new bool[height, dotWidth];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < dotWidth; x++)
            {
                var i = (y * dotWidth + x) * 4;
                // Luma weights on the blue, green and red bytes of BGRA; anything darker than 128
                // of 255 prints black.
                dots[y, x] = bgra[i] * 0.114 + bgra[i + 1] * 0.587 + bgra[i + 2] * 0.299 < 128;
            }
        return dots;
    }

    /// <summary>ESC @, the raster (GS v 0), a feed and a cut; then the drawer pulse (ESC p) when asked.</summary>
    public static byte[] Encode(bool[,] dots, bool openDrawer = false)
    {
        var (height, width) = (dots.GetLength(0), dots.GetLength(1));
        // Bytes per row, rounded up: 576 dots give 72, and 580 give 73 with the last byte padded.
        var row = (width + 7) / 8;
        // ESC @ resets the printer; GS v 0 in normal mode then takes the width in bytes and the
        // height in dots, each low byte first.
        var output = new List<byte> { 0x1B, 0x40, 0x1D, 0x76, 0x30, 0x00, (byte)row, (byte)(row >> 8), (byte)height, (byte)(height >> 8) };
        for (var y = 0; y < height; y++)
            for (var column = 0; column < row; column++)
            {
                byte bits = 0;
                for (var bit = 0; bit < 8; bit++)
                    if (column * 8 + bit < width && dots[y, column * 8 + bit]) bits |= (byte)(0x80 >> bit);
                output.Add(bits);
            }
        // ESC d 4 feeds four lines; GS V 66 0 feeds to the cutter and cuts.
        output.AddRange([0x1B, 0x64, 0x04, 0x1D, 0x56, 0x42, 0x00]);
        // ESC p on pin 2, with 25 and 250 as the pulse on and off times in 2 ms units.
        if (openDrawer) output.AddRange([0x1B, 0x70, 0x00, 0x19, 0xFA]);
        return output.ToArray();
    }

    /// <summary>Sends the bytes as a RAW job to the named Windows print queue.</summary>
    public static void Send(string queueName, byte[] bytes, string documentName)
    {
        if (!OpenPrinter(queueName, out var printer, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (StartDocPrinter(printer, 1, new DocInfo { Name = documentName, DataType = "RAW" }) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The finally blocks end the document and close the handle even when a write fails.
            try
            {
                if (!StartPagePrinter(printer) || !WritePrinter(printer, bytes, bytes.Length, out var written) || written != bytes.Length)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                EndPagePrinter(printer);
            }
            finally { EndDocPrinter(printer); }
        }
        finally { ClosePrinter(printer); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public string? Name;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
}
