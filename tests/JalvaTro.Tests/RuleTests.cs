/*
 * Calls the raster encoder, the Bluetooth printer and the settings inside the test process,
 * setting the static Device state directly rather than through the host. Bitmaps are built white
 * with inked rectangles, so the expected dots can be worked out by hand. Tests that use Device
 * first give it a new data folder, and the assembly attribute in Host.cs keeps tests from running
 * in parallel.
 */
using Android.Graphics;
using JalvaTro.StandIn;

namespace JalvaTro.Tests;

/// <summary>The rules that the jobs rest on, called in this process.</summary>
public class RuleTests
{
    static Bitmap White(int width, int height)
    {
        var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
        new Canvas(bitmap).DrawColor(Color.White);
        return bitmap;
    }

    /// <summary>
    /// Fills a rectangle with one color, opaque black by default, from a row-major array whose
    /// stride is the rectangle's width.
    /// </summary>
    static void Ink(Bitmap bitmap, int x, int y, int width, int height, int color = unchecked((int)0xFF000000))
    {
        var pixels = Enumerable.Repeat(color, width * height).ToArray();
        bitmap.SetPixels(pixels, 0, width, x, y, width, height);
    }

    [Fact]
    public void Raster_splits_strips_orders_bits_and_ends_with_feed_and_cut()
    {
        using var slip = White(576, 600);
        Ink(slip, 0, 0, 1, 600);      // left edge: bit 7 of the first byte
        Ink(slip, 575, 0, 1, 600);    // right edge: bit 0 of the last byte
        var data = EscPosRasterEncoder.FromBitmap(slip);
        // Skips the five header bytes, ESC @ and ESC a 0, which are checked below.
        var at = 5;
        var heights = new List<int>();
        var rows = Slips.Raster(data, ref at, heights);
        // The bitmap is already 576 wide, so its 600 rows are split into blocks of at most 256:
        // 256 + 256 + 88 = 600.
        Assert.Equal(new[] { 256, 256, 88 }, heights);
        Assert.All(rows, row => Assert.Equal(new[] { 0, 575 }, row.Select((dot, x) => dot ? x : -1).Where(x => x >= 0)));
        Assert.Equal(new byte[] { 0x1b, 0x40, 0x1b, 0x61, 0 }, data[..5]);
        Assert.Equal(new byte[] { 0x1b, 0x64, 2, 0x1d, 0x56, 0x42, 0, 0x1b, 0x69 }, data[at..]);
        // Without init and cut, the output is just the raster blocks, so its length is the span
        // from byte 5 to at.
        Assert.Equal(at, EscPosRasterEncoder.FromBitmap(slip, includeInit: false, includeCut: false).Length + 5);
    }

    [Fact]
    public void Raster_crops_to_ink_and_scales_to_576_dots_keeping_thin_strokes()
    {
        // A 1152-wide page with ink from x=100 to 1051 and a one-pixel line: the crop (plus 4) is 960 wide.
        using var page = White(1152, 400);
        Ink(page, 100, 100, 952, 2);
        Ink(page, 576, 100, 1, 200);
        Ink(page, 300, 200, 10, 10, unchecked((int)0xFFD2D2D2));   // light grey is not ink
        var data = EscPosRasterEncoder.FromBitmap(page, false, false);
        var at = 0;
        var rows = Slips.Raster(data, ref at);
        // The crop adds 4 on each side: width 952 + 8 = 960, height 200 + 8 = 208. The scale is
        // 576/960 = 0.6, so 208 × 0.6 = 124.8 rounds to 125 rows.
        Assert.Equal((int)Math.Round(208 / (960 / 576.0)), rows.Count);
        // The two-pixel bar survives the 0.6 scale and lands on row 3, inked from dot 3 through
        // 572.
        Assert.True(rows[3].Skip(3).Take(570).All(dot => dot));
        // Row 65 lies below the bar and crosses only the one-pixel line, which must keep exactly
        // one dot rather than vanish in scaling.
        Assert.Equal(1, rows[65].Count(dot => dot));
        // The 4-pixel margin leaves the first dot blank on the first and last rows.
        Assert.False(rows[0][0] || rows[^1][0]);

        using var blank = White(100, 30);   // no ink: kept whole, then scaled
        at = 0;
        // With no ink, the whole 100 × 30 bitmap is scaled to 576 wide: 30 × 5.76 = 172.8, which
        // rounds to 173 rows.
        Assert.Equal(173, Slips.Raster(EscPosRasterEncoder.FromBitmap(blank, false, false), ref at).Count);
    }

    [Fact]
    public void Printer_falls_back_through_its_sockets_and_keeps_the_last_error()
    {
        Device.DataDir = Host.NewDataDir();
        Device.Paired.Clear();
        Device.Paired.Add(("KPC307", "00:11:22:33:44:55"));
        var printer = new BluetoothEscPosPrinter();
        var slip = new byte[1300];
        Random.Shared.NextBytes(slip);

        Device.RefuseConnects = 2;   // secure and insecure refuse; createRfcommSocket through reflection answers
        // The slip reaches the recorded file unchanged through the third, reflective socket.
        // LastError is the assertion message if the print fails.
        Assert.True(printer.Print("00:11:22:33:44:55", slip), printer.LastError);
        Assert.Equal(slip, File.ReadAllBytes(Path.Combine(Device.DataDir, "bluetooth", "00:11:22:33:44:55.bin")));

        Device.RefuseConnects = 3;
        // With all three sockets refused, Print fails and LastError names the address.
        Assert.False(printer.Print("00:11:22:33:44:55", slip));
        Assert.Equal("00:11:22:33:44:55: no paired device answers", printer.LastError);

        // An address that is not paired also fails, and an empty address gives "No printer
        // selected.".
        Assert.False(printer.Print("66:77:88:99:AA:BB", slip));
        Assert.False(printer.Print("", slip));
        Assert.Equal("No printer selected.", printer.LastError);
        // Reset so that later tests in this process get their connections accepted.
        Device.RefuseConnects = 0;
    }

    [Fact]
    public void Web_view_cache_is_cleared_once_per_app_version()
    {
        Device.DataDir = Host.NewDataDir();
        var context = new Android.Content.Context();
        // A new data folder says clear, and a second call for the same version says no. Storing an
        // older version under the same preference key makes it say clear again.
        Assert.True(AppSettings.ShouldClearWebViewCache(context));
        Assert.False(AppSettings.ShouldClearWebViewCache(context));
        context.GetSharedPreferences("elraren_android_print", Android.Content.FileCreationMode.Private)!
            .Edit()!.PutString("cache_cleared_version", "1.5.6")!.Apply();
        Assert.True(AppSettings.ShouldClearWebViewCache(context));
    }
}
