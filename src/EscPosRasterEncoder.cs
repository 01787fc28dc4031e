/*
 * Turns a bitmap into a byte stream for a 576-dot-wide ESC/POS printer. The bitmap is cropped to
 * its dark content, rescaled to exactly 576 pixels wide, and reduced to pure black and white. The
 * result is written as GS v 0 raster blocks of at most 256 rows each. Printer initialisation can
 * be added in front and feed and cut commands after.
 */
using Android.Graphics;

namespace JalvaTro;

/// <summary>
/// Converts bitmap pixels into an ESC/POS GS v 0 raster buffer.
/// </summary>
internal static class EscPosRasterEncoder
{
    /// <summary>
    /// Every raster row is (576 + 7) / 8 = 72 bytes.
    /// </summary>
    const int TargetWidth = 576;

    public static byte[] FromBitmap(Bitmap source)
    {
        // Includes both the init prefix and the cut suffix; the overload can leave either one out.
        return FromBitmap(source, includeInit: true, includeCut: true);
    }

    public static byte[] FromBitmap(Bitmap source, bool includeInit, bool includeCut)
    {
        using var cropped = CropToInk(source);
        using var scaled = ScaleExactWidth(cropped, TargetWidth);
        using var mono = ToMonoBitmap(scaled);

        var width = mono.Width;
        var height = mono.Height;
        var bytesPerRow = (width + 7) / 8;

        using var ms = new MemoryStream();

        if (includeInit)
        {
            // ESC @ — initialize printer
            ms.WriteByte(0x1b);
            ms.WriteByte(0x40);
            // ESC a 0 — left align
            ms.WriteByte(0x1b);
            ms.WriteByte(0x61);
            ms.WriteByte(0x00);
        }

        const int stripHeight = 256;
        // A 600-row image goes out as blocks of 256, 256 and 88 rows, each with its own header.
        for (var y0 = 0; y0 < height; y0 += stripHeight)
        {
            var rows = Math.Min(stripHeight, height - y0);

            // GS v 0 0 xL xH yL yH
            ms.WriteByte(0x1d);
            ms.WriteByte(0x76);
            ms.WriteByte(0x30);
            ms.WriteByte(0x00);
            // Width in bytes and height in rows are sent low byte first. A width of 72 becomes 72,
            // 0, and 256 rows become 0, 1.
            ms.WriteByte((byte)(bytesPerRow & 0xff));
            ms.WriteByte((byte)((bytesPerRow >> 8) & 0xff));
            ms.WriteByte((byte)(rows & 0xff));
            ms.WriteByte((byte)((rows >> 8) & 0xff));

            var pixels = new int[width * rows];
            mono.GetPixels(pixels, 0, width, 0, y0, width, rows);

            for (var row = 0; row < rows; row++)
            {
                for (var xByte = 0; xByte < bytesPerRow; xByte++)
                {
                    byte b = 0;
                    for (var bit = 0; bit < 8; bit++)
                    {
                        // Bits fill from the most significant end, so the leftmost pixel of each
                        // group of eight uses 0x80. For example, x = 9 falls in byte 1, bit 1,
                        // with mask 0x40. Padding bits past the width stay 0 and print nothing.
                        var x = xByte * 8 + bit;
                        if (x >= width)
                            continue;

                        var color = pixels[row * width + x];
                        var r = (color >> 16) & 0xff;
                        var g = (color >> 8) & 0xff;
                        var bb = color & 0xff;
                        var lum = (r * 30 + g * 59 + bb * 11) / 100;
                        // By this point the bitmap is pure black or white, so this cut-off of 180
                        // and the 200 used earlier give the same answer.
                        var ink = lum < 180;
                        if (ink)
                            b |= (byte)(0x80 >> bit);
                    }

                    ms.WriteByte(b);
                }
            }
        }

        if (includeCut)
        {
            // feed + partial cut
            ms.WriteByte(0x1b);
            ms.WriteByte(0x64);
            ms.WriteByte(0x02);
            ms.WriteByte(0x1d);
            ms.WriteByte(0x56);
            ms.WriteByte(0x42);
            ms.WriteByte(0x00);

            // ESC i — partial cut
            ms.WriteByte(0x1b);
            ms.WriteByte(0x69);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// The dark test used for cropping and scaling. Grey 200,200,200 gives 200 and is not ink,
    /// while 199,199,199 is.
    /// </summary>
    static bool IsInk(int color)
    {
        var r = (color >> 16) & 0xff;
        var g = (color >> 8) & 0xff;
        var b = color & 0xff;
        var lum = (r * 30 + g * 59 + b * 11) / 100;
        return lum < 200;
    }

    /// <summary>
    /// Finds the bounding box of ink pixels, widens it by 4 pixels on each side within the image,
    /// and returns a copy of that region. A bitmap with no ink at all is copied whole.
    /// </summary>
    static Bitmap CropToInk(Bitmap source)
    {
        var w = source.Width;
        var h = source.Height;
        var pixels = new int[w * h];
        source.GetPixels(pixels, 0, w, 0, 0, w, h);

        var minX = w;
        var minY = h;
        var maxX = -1;
        var maxY = -1;

        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                if (!IsInk(pixels[y * w + x]))
                    continue;

                if (x < minX)
                    minX = x;
                if (y < minY)
                    minY = y;
                if (x > maxX)
                    maxX = x;
                if (y > maxY)
                    maxY = y;
            }
        }

        if (maxX < 0)
            return Bitmap.CreateBitmap(source);

        minX = Math.Max(0, minX - 4);
        minY = Math.Max(0, minY - 4);
        maxX = Math.Min(w - 1, maxX + 4);
        maxY = Math.Min(h - 1, maxY + 4);

        return Bitmap.CreateBitmap(source, minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// <summary>
    /// Each output pixel covers a block of source pixels and turns black if any of them is ink, so
    /// thin lines survive downscaling. A 1152×800 source has scale 2.0, giving 576×400 with each
    /// pixel taken from a 2×2 block. A source narrower than 576 has a scale below 1, so its pixels
    /// are repeated. If the width already matches, the source itself is returned.
    /// </summary>
    static Bitmap ScaleExactWidth(Bitmap source, int targetWidth)
    {
        if (source.Width == targetWidth)
            return source;

        var scale = (double)source.Width / targetWidth;
        var targetHeight = Math.Max(1, (int)Math.Round(source.Height / scale));

        var srcPixels = new int[source.Width * source.Height];
        source.GetPixels(srcPixels, 0, source.Width, 0, 0, source.Width, source.Height);

        var dst = new int[targetWidth * targetHeight];

        for (var y = 0; y < targetHeight; y++)
        {
            var y0 = (int)Math.Floor(y * scale);
            var y1 = Math.Min(source.Height, (int)Math.Ceiling((y + 1) * scale));

            for (var x = 0; x < targetWidth; x++)
            {
                var x0 = (int)Math.Floor(x * scale);
                var x1 = Math.Min(source.Width, (int)Math.Ceiling((x + 1) * scale));

                var ink = false;
                for (var sy = y0; sy < y1 && !ink; sy++)
                {
                    for (var sx = x0; sx < x1; sx++)
                    {
                        if (IsInk(srcPixels[sy * source.Width + sx]))
                        {
                            ink = true;
                            break;
                        }
                    }
                }

                dst[y * targetWidth + x] = ink ? unchecked((int)0xFF000000) : unchecked((int)0xFFFFFFFF);
            }
        }

        var bitmap = Bitmap.CreateBitmap(targetWidth, targetHeight, Bitmap.Config.Argb8888!);
        bitmap.SetPixels(dst, 0, targetWidth, 0, 0, targetWidth, targetHeight);
        return bitmap;
    }

    /// <summary>
    /// Uses the same cut-off of 200 as IsInk and maps each pixel to opaque black or opaque white.
    /// </summary>
    static Bitmap ToMonoBitmap(Bitmap source)
    {
        var width = source.Width;
        var height = source.Height;
        var pixels = new int[width * height];
        source.GetPixels(pixels, 0, width, 0, 0, width, height);

        for (var i = 0; i < pixels.Length; i++)
        {
            var color = pixels[i];
            var r = (color >> 16) & 0xff;
            var g = (color >> 8) & 0xff;
            var b = color & 0xff;
            var lum = (r * 30 + g * 59 + b * 11) / 100;
            pixels[i] = lum < 200 ? unchecked((int)0xFF000000) : unchecked((int)0xFFFFFFFF);
        }

        var mono = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888!);
        mono.SetPixels(pixels, 0, width, 0, 0, width, height);
        return mono;
    }
}
