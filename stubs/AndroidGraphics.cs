// Stand-in for Android.Graphics and Android.Graphics.Pdf: bitmaps with real ARGB pixels, a canvas
// that fills, and PdfRenderer handing on to Docnet.Core (PDFium) to draw PDF pages into bitmaps.
using Android.OS;
using Docnet.Core;
using Docnet.Core.Models;

namespace Android.Graphics
{
    public readonly struct Color
    {
        readonly int _argb;
        Color(int argb) { _argb = argb; }
        public static Color White => new(unchecked((int)0xFFFFFFFF));
        public int ToArgb() => _argb;
    }

    public sealed class Paint : Java.Lang.Object { }
    public sealed class Rect : Java.Lang.Object { }
    public sealed class Matrix : Java.Lang.Object { }

    public sealed class Bitmap : Java.Lang.Object
    {
        internal readonly int[] Pixels;

        Bitmap(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            Width = width;
            Height = height;
            Pixels = new int[width * height];
        }

        public int Width { get; }
        public int Height { get; }

        public static Bitmap CreateBitmap(int width, int height, Config config) => new(width, height);

        public static Bitmap CreateBitmap(Bitmap source) => CreateBitmap(source, 0, 0, source.Width, source.Height);

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || x + width > source.Width || y + height > source.Height)
                throw new Java.Lang.IllegalArgumentException("x + width must be <= bitmap.width()");
            var bitmap = new Bitmap(width, height);
            source.GetPixels(bitmap.Pixels, 0, width, x, y, width, height);
            return bitmap;
        }

        public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            for (var row = 0; row < height; row++)
                Array.Copy(Pixels, (y + row) * Width + x, pixels, offset + row * stride, width);
        }

        public void SetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            for (var row = 0; row < height; row++)
                Array.Copy(pixels, offset + row * stride, Pixels, (y + row) * Width + x, width);
        }

        public sealed class Config : Java.Lang.Object
        {
            public static Config Argb8888 { get; } = new();
        }
    }

    public sealed class Canvas : Java.Lang.Object
    {
        readonly Bitmap _bitmap;
        public Canvas(Bitmap bitmap) { _bitmap = bitmap; }
        public void DrawColor(Color color) => Array.Fill(_bitmap.Pixels, color.ToArgb());
    }
}

namespace Android.Graphics.Pdf
{
    public enum PdfRenderMode { ForPrint = 2 }

    public sealed class PdfRenderer : Java.Lang.Object
    {
        readonly byte[] _pdf;
        bool _pageOpen;

        public PdfRenderer(ParcelFileDescriptor input)
        {
            _pdf = File.ReadAllBytes(input.Path);
            try
            {
                using var reader = DocLib.Instance.GetDocReader(_pdf, new PageDimensions(1.0));
                PageCount = reader.GetPageCount();
            }
            catch (Exception)
            {
                throw new Java.IO.IOException("file not in PDF format or corrupted");
            }
        }

        public int PageCount { get; }

        public Page OpenPage(int index)
        {
            // Android throws IllegalStateException with this message rather than
            // InvalidOperationException.
            if (_pageOpen) throw new InvalidOperationException("Current page not closed");
            if (index < 0 || index >= PageCount) throw new Java.Lang.IllegalArgumentException("Invalid page index");
            _pageOpen = true;
            return new Page(this, index);
        }

        public sealed class Page : Java.Lang.Object
        {
            readonly PdfRenderer _owner;
            readonly int _index;

            internal Page(PdfRenderer owner, int index)
            {
                _owner = owner;
                _index = index;
                using var reader = DocLib.Instance.GetDocReader(owner._pdf, new PageDimensions(1.0));
                using var page = reader.GetPageReader(index);
                Width = page.GetPageWidth();
                Height = page.GetPageHeight();
            }

            /// <summary>Page size in points.</summary>
            public int Width { get; }
            public int Height { get; }

            /// <summary>Draws the page scaled to the bitmap's width over what the bitmap holds.</summary>
            public void Render(Bitmap destination, Rect? destClip, Matrix? transform, PdfRenderMode renderMode)
            {
                // The clip, transform and render mode are ignored, and the page is scaled by width
                // only, so its aspect is kept; Android, given a null transform, stretches the page
                // to fill the bitmap in both directions.
                var scale = destination.Width / (double)Width;
                using var reader = DocLib.Instance.GetDocReader(_owner._pdf, new PageDimensions(scale));
                using var page = reader.GetPageReader(_index);
                var bgra = page.GetImage();
                var w = page.GetPageWidth();
                var h = page.GetPageHeight();
                for (var y = 0; y < Math.Min(h, destination.Height); y++)
                for (var x = 0; x < Math.Min(w, destination.Width); x++)
                {
                    var i = (y * w + x) * 4;
                    var a = bgra[i + 3];
                    var dst = destination.Pixels[y * destination.Width + x];
                    int Mix(int src, int shift) => (src * a + ((dst >> shift) & 0xff) * (255 - a)) / 255;
                    destination.Pixels[y * destination.Width + x] = unchecked((int)0xFF000000)
                        | Mix(bgra[i + 2], 16) << 16 | Mix(bgra[i + 1], 8) << 8 | Mix(bgra[i], 0);
                }
            }

            public override void Dispose() => _owner._pageOpen = false;
        }
    }
}
