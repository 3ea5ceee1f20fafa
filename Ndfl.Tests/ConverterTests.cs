/*
 * Tests for Converter. Each test writes a sample report into its own temporary folder and converts
 * it into an xlsx workbook, into numbered parts, or into CSV under an "out" subfolder. The tests
 * then check the report counters and selected cells, reading the zip parts with LINQ to XML. The
 * failure cases assert the exact error message and that the output folder is left empty.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace Ndfl.Tests;

public sealed class ConverterTests : IDisposable
{
    /// <summary>
    /// Cell elements are matched in the SpreadsheetML main namespace, so a bare "c" name would find
    /// nothing.
    /// </summary>
    static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    readonly string dir = Sample.Folder();
    string Output => Path.Combine(dir, "out");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Maps each cell's reference such as "A4" to its element. A missing part fails on the
    /// null-forgiving GetEntry, and a repeated reference makes ToDictionary throw.
    /// </summary>
    static Dictionary<string, XElement> Cells(ZipArchive zip, string part) =>
        XDocument.Load(zip.GetEntry(part)!.Open()).Descendants(Ns + "c").ToDictionary(c => (string)c.Attribute("r")!);

    /// <summary>
    /// Takes the text of the first descendant named t or v, so inline-string cells and plain value
    /// cells can be read alike.
    /// </summary>
    static string Value(Dictionary<string, XElement> cells, string r) => cells[r].Descendants().First(e => e.Name.LocalName is "t" or "v").Value;

    [Fact]
    public async Task ConvertsToOneWorkbookWithTotals()
    {
        ConversionResult result = await Converter.ConvertAsync(Sample.Write(dir), Output);

        ConversionReport r = result.Report;
        // The two totals differ by 1000 (31000.50 - 30000.50), which is the -1000 asserted in AL6
        // and the single mismatch counted here.
        Assert.Equal((2L, 3L, 30000.50m, 31000.50m, 1L), (r.Certificates, r.Rows, r.MonthlyTotal, r.DeclaredTotal, r.Mismatches));
        Assert.Equal("report.xlsx", Assert.Single(r.Parts).File);
        using ZipArchive zip = ZipFile.OpenRead(Path.Combine(result.Folder, "report.xlsx"));
        var data = Cells(zip, "xl/worksheets/sheet1.xml");
        Assert.Equal(("№ справки", "Ставка, %", "КБК"), (Value(data, "A3"), Value(data, "L3"), Value(data, "M3")));
        Assert.Equal(("1", "Иванов", "Иванович", "45 01 123456"), (Value(data, "A4"), Value(data, "D4"), Value(data, "F4"), Value(data, "K4")));
        Assert.Equal(("13", "18210102010011000110", "10000.25", "10000.25"), (Value(data, "L4"), Value(data, "M4"), Value(data, "N4"), Value(data, "O4")));
        Assert.Equal(("30", "300"), (Value(data, "L5"), Value(data, "AM5")));
        // AK6 must hold a formula element rather than a computed value, while AL6 holds the plain
        // difference.
        Assert.Equal(("SUM(N6:Y6)", "-1000"), ((string)data["AK6"].Element(Ns + "f")!, Value(data, "AL6")));
        var summary = Cells(zip, "xl/worksheets/sheet2.xml");
        Assert.Equal("ООО Ромашка", Value(summary, "B12"));
        // c.Key[1..] drops the one-letter column of the label cell, so the amount is looked up in
        // column C of the same row. This only works while the label sits in a single-letter
        // column.
        Assert.Contains(summary, c => c.Value.Value == "СумНалУд" && Value(summary, "C" + c.Key[1..]) == "4100");
    }

    [Fact]
    public void SplitsIntoNumberedParts()
    {
        // With maxRows 2, the three rows split into parts of 2 and 1. The counts show a
        // certificate is not divided between parts, and the mismatch lands in the second part.
        ConversionReport r = Converter.Run(Sample.Write(dir), Output, maxRows: 2).Report;

        Assert.Equal([("report_001.xlsx", 1L, 2L, 0L), ("report_002.xlsx", 1L, 1L, 1L)], r.Parts.Select(p => (p.File, p.Certificates, p.Rows, p.Mismatches)));
        using ZipArchive zip = ZipFile.OpenRead(Path.Combine(Output, "report_002.xlsx"));
        // In xlsx a value starting with "=" stays literal text, while the CSV test expects it
        // prefixed with an apostrophe.
        Assert.Equal("=Сидоров", Value(Cells(zip, "xl/worksheets/sheet1.xml"), "D4"));
    }

    [Fact]
    public async Task WritesCsvWithCommaDecimalsAndQuotedFormulas()
    {
        // The CSV file uses ";" as separator and a decimal comma, quotes text, and leaves numbers
        // bare. A header plus three rows gives four lines.
        ConversionResult result = await Converter.ConvertAsync(Sample.Write(dir), Output, csv: true);

        Assert.Equal((2L, 3L, 1L), (result.Report.Certificates, result.Report.Rows, result.Report.Mismatches));
        string[] lines = File.ReadAllLines(Path.Combine(Output, "report.csv"));
        Assert.Equal(4, lines.Length);
        string[] first = lines[1].Split(';'), last = lines[3].Split(';');
        Assert.Equal(["1", "\"0\"", "\"500100732259\"", "\"Иванов\""], first[..4]);
        Assert.Equal(["\"13\"", "\"18210102010011000110\"", "10000,25", "10000,25", "0"], first[11..16]);
        Assert.Equal(["20000,5", "20000,5", "2600"], first[25..28]);
        Assert.Equal(("\"'=Сидоров\"", "9000", "-1000", "1300"), (last[3], last[24], last[37], last[38]));
    }

    [Fact]
    public void BadMonthFailsAndLeavesNoFile()
    {
        // Month "13" is invalid. With batchSize 1, the error must name certificate 2, and no file
        // may remain even though earlier batches already ran.
        var error = Assert.Throws<InvalidDataException>(() => Converter.Run(Sample.Write(dir, month: "13"), Output, batchSize: 1));

        Assert.StartsWith("Справка 2:", error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(Output));
    }

    /// <summary>
    /// Each case breaks the expected structure: a wrong root, a general section after the
    /// certificates, or an unknown block.
    /// </summary>
    [Theory]
    [InlineData("Отчёт", "", "Ожидался корневой элемент Файл")]
    [InlineData("Файл", "<ОбязНА КБК=\"1\"/>", "Общий раздел после справок")]
    [InlineData("Файл", "<Прочее/>", "Неизвестный блок НДФЛ6.2: Прочее")]
    public void RejectsReportsOutOfOrder(string root, string section, string message)
    {
        var error = Assert.Throws<InvalidDataException>(() => Converter.Run(Sample.Write(dir, section: section, root: root), Output));

        Assert.Equal(message, error.Message);
        Assert.Empty(Directory.GetFileSystemEntries(Output));
    }
}
