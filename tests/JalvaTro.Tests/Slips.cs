using System.Text;

namespace JalvaTro.Tests;

/// <summary>Test slips: PDFs made here, and the raster blocks read back from printer bytes.</summary>
static class Slips
{
    /// <summary>A PDF with one page per content stream, each page 288 x 144 points.</summary>
    public static byte[] Pdf(params string[] pages)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{3 + 2 * i} 0 R"))}] /Count {pages.Length} >>",
        };
        foreach (var (content, i) in pages.Select((c, i) => (c, i)))
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 288 144] /Contents {4 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var (body, i) in objects.Select((o, i) => (o, i)))
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{body}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>Reads the GS v 0 blocks from position at on, as rows of dots; stops at the first other byte.</summary>
    public static List<bool[]> Raster(byte[] data, ref int at, List<int>? blockHeights = null)
    {
        var rows = new List<bool[]>();
        while (at + 8 <= data.Length && data[at] == 0x1d && data[at + 1] == 0x76 && data[at + 2] == 0x30 && data[at + 3] == 0)
        {
            int width = data[at + 4] | data[at + 5] << 8, height = data[at + 6] | data[at + 7] << 8;
            Assert.Equal(72, width);
            blockHeights?.Add(height);
            at += 8;
            for (var r = 0; r < height; r++, at += width)
            {
                var row = at;
                rows.Add(Enumerable.Range(0, width * 8).Select(x => (data[row + x / 8] & (0x80 >> x % 8)) != 0).ToArray());
            }
        }
        return rows;
    }
}
