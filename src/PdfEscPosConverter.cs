/*
 * Turns a base64 PDF into one ESC/POS byte stream for a thermal printer, or returns null when the
 * input is empty, is not valid base64, or has no pages. The PDF is written to a uniquely named
 * file in cacheDir because PdfRenderer reads from a file descriptor. Each page is rendered to a
 * 576-pixel-wide bitmap, converted by EscPosRasterEncoder and appended between a reset and a final
 * feed-and-cut. The file is deleted afterwards, even when rendering throws.
 */
using System;
using System.IO;
using Android.Graphics;
using Android.Graphics.Pdf;
using Android.OS;

namespace JalvaTro
{
    /// <summary>PDF → ESC/POS raster para impresoras térmicas Android.</summary>
    internal static class PdfEscPosConverter
    {
        /// <summary>Devuelve null si no hay PDF renderizable.</summary>
        public static byte[]? ToEscPos(string base64Pdf, string cacheDir)
        {
            if (string.IsNullOrWhiteSpace(base64Pdf))
                return null;

            byte[]? pdfBytes;
            try
            {
                // Any decoding failure is caught below and becomes a null result.
                pdfBytes = Convert.FromBase64String(base64Pdf.Trim());
            }
            catch
            {
                return null;
            }

            if (pdfBytes.Length == 0)
                return null;

            // The GUID in "N" form keeps calls that share cacheDir from overwriting each other's
            // files.
            var temp = Path.Combine(cacheDir, "elraren-print-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                File.WriteAllBytes(temp, pdfBytes);
                using var fd = ParcelFileDescriptor.Open(
                    new Java.IO.File(temp),
                    ParcelFileMode.ReadOnly);
                if (fd == null)
                    return null;
                using var renderer = new PdfRenderer(fd);
                if (renderer.PageCount <= 0)
                    return null;

                using var ms = new MemoryStream();
                // ESC @ — reset
                ms.WriteByte(0x1B);
                ms.WriteByte(0x40);

                for (var pi = 0; pi < renderer.PageCount; pi++)
                {
                    using var page = renderer.OpenPage(pi);
                    var wIn = Math.Max(page.Width, 1);
                    var hIn = Math.Max(page.Height, 1);

                    const int outW = 576;
                    // For example, a page 612 points wide and 792 high gives a scale of 576/612 ≈
                    // 0.941 and outH = round(745.4) = 745.
                    var scale = outW / (double)wIn;
                    var outH = Math.Max(1, (int)Math.Round(hIn * scale));

                    using var bmp = Bitmap.CreateBitmap(outW, outH, Bitmap.Config.Argb8888);
                    using (var canvas = new Canvas(bmp))
                    {
                        // The page is drawn over white rather than over the new bitmap's
                        // transparent pixels.
                        canvas.DrawColor(Color.White);
                        page.Render(bmp, null, null, PdfRenderMode.ForPrint);
                    }

                    var raster = EscPosRasterEncoder.FromBitmap(bmp, false, false);
                    ms.Write(raster, 0, raster.Length);

                    // Avance entre páginas
                    ms.WriteByte(0x1B);
                    ms.WriteByte((byte)'d');
                    // ESC d n feeds n lines, so pages are separated by two lines.
                    ms.WriteByte(2);
                }

                // Avance final antes del corte
                ms.WriteByte(0x1B);
                ms.WriteByte((byte)'d');
                ms.WriteByte(4);
                // GS V 0 cuts the paper after the four-line feed.
                ms.WriteByte(0x1D);
                ms.WriteByte(0x56);
                ms.WriteByte(0x00);

                return ms.ToArray();
            }
            finally
            {
                // A failed delete is ignored so it cannot hide the result or an exception that is
                // already in flight.
                try
                {
                    if (File.Exists(temp))
                        File.Delete(temp);
                }
                catch
                {
                    // ignore
                }
            }
        }
    }
}
