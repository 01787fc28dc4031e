/*
 * Prints from the page through the host example to a paired printer. The host records the bytes
 * sent to each printer under bluetooth/ in the data folder, named by address, and the tests parse
 * that file. ESC/POS commands are matched byte by byte, and raster blocks are read with
 * Slips.Raster, which advances the offset, returns rows of dots and can collect each block's
 * height. The last test shows that the chosen printer is kept in the data folder across runs.
 */
namespace JalvaTro.Tests;

/// <summary>Printing from the page to a paired Bluetooth printer, run through the host example.</summary>
public class PrintTests
{
    /// <summary>
    /// Given to --paired as NAME=ADDRESS, which the host splits at the last '='.
    /// </summary>
    const string Printer = "KPC307 Printer=00:11:22:33:44:55";

    static string Write(Host host, string name, byte[] content)
    {
        var path = Path.Combine(host.DataDir, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    static byte[] Received(Host host) => File.ReadAllBytes(Path.Combine(host.DataDir, "bluetooth", "00:11:22:33:44:55.bin"));

    [Fact]
    public void Pdf_pages_print_as_raster_blocks_to_the_likely_printer()
    {
        // The phone is paired first, yet the toast names the printer, so the likely printer is
        // chosen over the first device.
        using var host = new Host("--paired", "Phone=AA:BB:CC:DD:EE:FF", "--paired", Printer);
        host.Expect("html https://elraren.local/status/");
        // Page 1: black squares at the bottom left and top right; page 2: a bar 240 points wide.
        var pdf = Write(host, "slip.pdf", Slips.Pdf("0 0 0 rg 20 20 40 40 re f 228 84 40 40 re f", "0 0 0 rg 24 60 240 20 re f"));
        host.Send("page printPdfBase64 " + pdf);
        host.Expect("toast Printing to KPC307 Printer…");
        host.Expect("printer KPC307 Printer (00:11:22:33:44:55): ");
        host.Expect("toast Sent to printer.");

        var data = Received(host);
        // ESC @ initializes the printer before the first page.
        Assert.Equal(new byte[] { 0x1b, 0x40 }, data[..2]);
        var at = 2;
        var heights = new List<int>();
        var first = Slips.Raster(data, ref at, heights);
        // Between the two pages, ESC d 2 feeds two lines.
        Assert.Equal(new byte[] { 0x1b, 0x64, 2 }, data[at..(at += 3)]);
        var second = Slips.Raster(data, ref at, heights);
        // After the last page come feeds of 2 and 4 lines, then GS V 0, a full cut.
        Assert.Equal(new byte[] { 0x1b, 0x64, 2, 0x1b, 0x64, 4, 0x1d, 0x56, 0 }, data[at..]);
        // No raster block is taller than 256 rows.
        Assert.All(heights, h => Assert.InRange(h, 1, 256));

        // The ink box (248 x 104 points plus the margin) fills the 576 dots: squares at the corners, blank between.
        Assert.InRange(first.Count, 230, 260);
        // Worked dots: 576 × 11/12 = 528 and 576/12 = 48. The top-right square is inked a sixth of
        // the way down at dot 528, and the bottom-left one five sixths down at dot 48. The middle
        // (dot 288) and the top-left stay blank.
        Assert.True(first[first.Count / 6][576 * 11 / 12] && first[first.Count * 5 / 6][576 / 12]);
        Assert.False(first[first.Count / 2][576 / 2] || first[first.Count / 6][576 / 12]);
        Assert.InRange(second.Count, 52, 60);
        // The bar spans the page width, so the middle row is inked from dot 10 through 565.
        Assert.True(second[second.Count / 2].Skip(10).Take(556).All(dot => dot));
    }

    [Fact]
    public void Html_slip_prints_the_captured_web_view_between_init_and_cut()
    {
        using var host = new Host("--paired", Printer);
        host.Expect("html https://elraren.local/status/");
        host.Send("page printHtml " + Write(host, "slip.html", "<h1>Receipt</h1><p>Total 10.00</p>"u8.ToArray()));
        host.Expect("toast Printing to KPC307 Printer…");
        // The slip is rendered in a web view whose base URL is shown here, and the host prints the
        // page text.
        host.Expect("html https://ixpertoncloud.com/: Receipt Total 10.00");
        host.Expect("toast Sent to printer.", 10);

        var data = Received(host);
        // HTML slips start with ESC @ and then ESC a 0, which sets left alignment.
        Assert.Equal(new byte[] { 0x1b, 0x40, 0x1b, 0x61, 0 }, data[..5]);
        var at = 5;
        var heights = new List<int>();
        var rows = Slips.Raster(data, ref at, heights);
        // The capture gives a single 200-row block with no dot set.
        Assert.Equal(new[] { 200 }, heights);
        Assert.DoesNotContain(rows, row => row.Any(dot => dot));
        // The slip ends with ESC d 2, GS V 66 0 (feed, then cut) and ESC i.
        Assert.Equal(new byte[] { 0x1b, 0x64, 2, 0x1d, 0x56, 0x42, 0, 0x1b, 0x69 }, data[at..]);
    }

    [Fact]
    public void Print_checks_refuse_what_cannot_print()
    {
        using (var host = new Host("--paired", Printer))
        {
            host.Expect("html https://elraren.local/status/");
            host.Send("page printHtml " + Write(host, "empty.html", Array.Empty<byte>()));
            host.Expect("toast Nothing to print (empty slip).");
            host.Send("page printPdfBase64 " + Write(host, "empty.pdf", Array.Empty<byte>()));
            host.Expect("toast Nothing to print (empty PDF).");
            var text = Write(host, "text.pdf", "not a PDF"u8.ToArray());
            // The same non-PDF is sent twice. The second request arrives while the first is still
            // printing and is refused, then the first fails with a print error.
            host.Send("page printPdfBase64 " + text).Send("page printPdfBase64 " + text);
            host.Expect("toast Printing to KPC307 Printer…");
            host.Expect("toast Print already in progress…");
            host.Expect("toast Print error: ");
        }
        // Text that is not base64 converts to nothing ("Could not convert PDF for the printer.").
        Assert.Null(PdfEscPosConverter.ToEscPos("not base64!", Path.GetTempPath()));

        // Without --paired, the device has no paired devices at all.
        using (var host = new Host())
        {
            host.Expect("html https://elraren.local/status/");
            host.Send("page printHtml " + Write(host, "slip.html", "<p>x</p>"u8.ToArray()));
            host.Expect("toast No paired Bluetooth devices. ");
        }

        // The saved printer is no longer paired: the next likely one is chosen and saved; with none likely, the first.
        var data = Host.NewDataDir();
        // This first run picks KPC307 in a new data folder that the next two runs reuse. Waiting
        // for "Sent to printer." lets the run finish before the next one starts.
        using (var host = Host.InData(data, "--paired", Printer))
        {
            host.Send("page printHtml " + Write(host, "slip.html", "<p>x</p>"u8.ToArray()));
            host.Expect("toast Sent to printer.", 10);
        }
        // KPC307 is no longer paired. Of Tablet and Thermal 58, the thermal printer is chosen and
        // saved, as getStatus then reports.
        using (var host = Host.InData(data, "--paired", "Tablet=AA:AA:AA:AA:AA:AA", "--paired", "Thermal 58=BB:BB:BB:BB:BB:BB"))
        {
            host.Send("page printHtml " + Write(host, "slip.html", "<p>x</p>"u8.ToArray()));
            host.Expect("toast Printing to Thermal 58…");
            host.Expect("toast Sent to printer.", 10);
            host.Send("page getStatus");
            Assert.Contains("\"printerName\":\"Thermal 58\",\"printerAddress\":\"BB:BB:BB:BB:BB:BB\"", host.Expect("returned"));
        }
        // Thermal 58 is gone too, and neither Tablet nor Phone looks like a printer, so the first
        // paired device, Tablet, is used.
        using (var host = Host.InData(data, "--paired", "Tablet=AA:AA:AA:AA:AA:AA", "--paired", "Phone=CC:CC:CC:CC:CC:CC"))
        {
            host.Send("page printHtml " + Write(host, "slip.html", "<p>x</p>"u8.ToArray()));
            host.Expect("toast Printing to Tablet…");
        }
    }
}
