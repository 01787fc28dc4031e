/*
 * Drives the page's native barcode scan through a Host that takes text commands and reports what
 * happened as lines, which the tests wait for with Expect. Barcode pictures are encoded with ZXing
 * and saved as greyscale PGM files in the host's data directory. The path of such a file is sent
 * as the camera image before the page asks to scan. Each test then checks that the scan activity
 * starts and finishes and compares the JavaScript call handed back to the page. That call carries
 * the scanned text, or an empty string after a cancel or a denied permission.
 */
using System.Text;
using ZXing;
using ZXing.Common;

namespace JalvaTro.Tests;

/// <summary>The page's native barcode scan, run through the host example with pictures made here.</summary>
public class ScanTests
{
    /// <summary>
    /// Every callback line starts with this prefix; the tests append the JSON-encoded argument and
    /// the closing parenthesis.
    /// </summary>
    const string Result = "js window.ixBarcodeScanner&&ixBarcodeScanner.onNativeResult&&ixBarcodeScanner.onNativeResult(";

    static string Picture(Host host, BarcodeFormat format, string value)
    {
        var writer = new BarcodeWriterPixelData { Format = format, Options = new EncodingOptions { Width = 480, Height = 240, Margin = 20 } };
        var pixels = writer.Write(value);
        // The file name comes from the format, so each case in a loop writes its own picture.
        var path = Path.Combine(host.DataDir, format + ".pgm");
        using var file = File.Create(path);
        // Binary PGM header: magic P5, the encoded value as a comment line, width and height, then
        // a maximum grey of 255.
        file.Write(Encoding.ASCII.GetBytes($"P5\n# {value}\n{pixels.Width} {pixels.Height}\n255\n"));
        // The writer gives four bytes per pixel, so byte 1 of each group supplies the grey level;
        // this is enough because the barcode is pure black and white.
        for (var i = 0; i < pixels.Width * pixels.Height; i++) file.WriteByte(pixels.Pixels[i * 4 + 1]);
        return path;
    }

    static Host Started()
    {
        var host = new Host();
        host.Expect("html https://elraren.local/status/");
        return host;
    }

    [Fact]
    public void Scanned_value_goes_back_to_the_page_trimmed()
    {
        using var host = Started();
        foreach (var (format, value, page) in new[]
                 {
                     (BarcodeFormat.CODE_128, "ABC-12345", "\"ABC-12345\")"),
                     (BarcodeFormat.EAN_13, "5901234123457", "\"5901234123457\")"),
                     (BarcodeFormat.QR_CODE, "  ORDER \"42\"  ", "\"ORDER \\u002242\\u0022\")"),
                 })
        {
            host.Send("camera " + Picture(host, format, value)).Send("page scanBarcode");
            host.Expect("start-for-result BarcodeScanActivity");
            host.Expect("finish BarcodeScanActivity Ok", 10);
            Assert.Equal(Result + page, host.Expect("js "));
        }
    }

    [Fact]
    public void Cancel_or_back_hands_the_page_an_empty_result()
    {
        using var host = Started();
        // Both the cancel button and the back key must finish the activity as Canceled and return
        // an empty string.
        foreach (var command in new[] { "click cancelScan", "back" })
        {
            host.Send("page scanBarcode").Expect("start-for-result BarcodeScanActivity");
            host.Send("wait 300").Send(command);
            host.Expect("finish BarcodeScanActivity Canceled");
            Assert.Equal(Result + "\"\")", host.Expect("js "));
        }
    }

    [Fact]
    public void Scan_asks_for_the_camera_and_starts_only_when_allowed()
    {
        using var host = Started();
        host.Send("deny android.permission.CAMERA").Send("page scanBarcode");
        host.Expect("permissions asked android.permission.CAMERA -> Denied");
        Assert.Equal(Result + "\"\")", host.Expect("js "));
        // Seen holds every line reported so far, so this checks that a denied permission never
        // started the activity.
        Assert.DoesNotContain(host.Seen, l => l.StartsWith("start-for-result"));
        host.Send("allow android.permission.CAMERA").Send("page scanBarcode");
        host.Expect("start-for-result BarcodeScanActivity");
    }
}
