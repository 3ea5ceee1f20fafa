/*
 * Turns parsed income records into spreadsheet output. RowRenderer walks each WorkRow's income
 * element, totals its monthly incomes and declared sums, and writes either CSV through CsvRows or
 * spreadsheet row XML into a private MemoryStream returned as a RenderedBatch. SheetXml supplies
 * the shared row and cell writers, which reuse one StringBuilder per row: Start clears it and End
 * flushes it. Book owns one .xlsx package. Its constructor writes the sheet head and three title
 * rows, Append copies finished batch bytes straight into the open data-sheet entry, and Finish
 * closes that sheet and writes the summary sheet and package parts, so calls go constructor,
 * Append in ascending row order, Finish, Dispose.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Ndfl;

/// <summary>
/// Common[0] is parsed as the certificate number for column A, the other entries fill the following
/// columns, Income may be null for a row with no income data, and Row is the sheet row number used
/// in every cell reference and formula.
/// </summary>
internal sealed record WorkRow(string[] Common, XElement? Income, int Row);

/// <summary>
/// Owns Data, which holds UTF-8 row bytes positioned at 0. Monthly and Declared are batch-wide
/// sums, and Mismatches counts the rows whose rounded difference was nonzero.
/// </summary>
internal sealed record RenderedBatch(MemoryStream Data, int Rows, decimal Monthly,
    decimal Declared, long Mismatches) : IDisposable
{
    public void Dispose() => Data.Dispose();
}

// Low-level writer for the spreadsheet fragment produced by each worker
internal static class SheetXml
{
    internal const string Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    internal const string Declaration = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
    /// <summary>
    /// Text shaped like an escaped character code would be decoded by spreadsheet readers, so it
    /// gets an escaped underscore in front: "_x0041_" becomes "_x005F_x0041_".
    /// </summary>
    private static readonly Regex EscapePattern = new("_x[0-9a-fA-F]{4}_",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Holds the names of all 16384 columns, so index 0 is "A", 25 is "Z" and 26 is "AA".
    /// </summary>
    internal static readonly string[] Columns = Enumerable.Range(0, 16384).Select(ColumnName).ToArray();
    private static string ColumnName(int i)
    {
        string name = "";
        // Bijective base 26, building letters from the right. For i = 27, n = 28 gives 'B' and
        // then n = 1 gives 'A', so the result is "AB".
        for (int n = i + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    internal static void Escape(StringBuilder b, string value)
    {
        // 32767 is the spreadsheet cell text limit. The cut backs off one char so it never splits
        // a surrogate pair.
        if (value.Length > 32767)
        {
            int safe = 32767;
            if (char.IsHighSurrogate(value[safe - 1])) safe--;
            value = value[..safe];
        }
        // The Contains check skips the regex for the common case with no "_x".
        if (value.Contains("_x", StringComparison.Ordinal))
            value = EscapePattern.Replace(value, m => "_x005F_" + m.Value[1..]);
        foreach (char c in value) switch (c)
        {
            case '&': b.Append("&amp;"); break;
            case '<': b.Append("&lt;"); break;
            case '>': b.Append("&gt;"); break;
            // CR is written as a character reference because XML parsers would normalise a literal
            // CR in text to LF.
            case '\r': b.Append("&#13;"); break;
            default: b.Append(c); break;
        }
    }

    /// <summary>
    /// Clearing here means each row starts from an empty builder. customHeight makes the ht value
    /// stick.
    /// </summary>
    internal static void Start(StringBuilder b, int row, int height = 0)
    {
        b.Clear();
        b.Append("<row r=\"").Append(row).Append('"');
        if (height > 0) b.Append(" ht=\"").Append(height).Append("\" customHeight=\"1\"");
        b.Append('>');
    }

    /// <summary>
    /// Inline strings avoid a shared-string table, and xml:space="preserve" keeps leading and
    /// trailing spaces.
    /// </summary>
    internal static void Text(StringBuilder b, int r, int col, string value, int style = 0)
    {
        b.Append("<c r=\"").Append(Columns[col]).Append(r).Append("\" t=\"inlineStr\"");
        if (style > 0) b.Append(" s=\"").Append(style).Append('"');
        b.Append("><is><t xml:space=\"preserve\">");
        Escape(b, value);
        b.Append("</t></is></c>");
    }

    /// <summary>
    /// Default style 3 is the cellXfs entry with numFmtId 4 written in Finish. When a formula is
    /// given, the computed value is still written as the cached value, so the cell shows a number
    /// before any recalculation.
    /// </summary>
    internal static void Number(StringBuilder b, int r, int col, decimal value, int style = 3, string? formula = null)
    {
        b.Append("<c r=\"").Append(Columns[col]).Append(r).Append('"');
        if (style > 0) b.Append(" s=\"").Append(style).Append('"');
        b.Append('>');
        if (formula != null) b.Append("<f>").Append(formula).Append("</f>");
        b.Append("<v>").Append(Schema.D(value)).Append("</v></c>");
    }

    /// <summary>
    /// Writing the builder chunks directly avoids building one string per row.
    /// </summary>
    internal static void End(TextWriter w, StringBuilder b)
    {
        b.Append("</row>");
        foreach (var chunk in b.GetChunks()) w.Write(chunk.Span);
    }

    /// <summary>
    /// Writes UTF-8 without a BOM, throws on invalid surrogates instead of substituting them, and
    /// disposing the writer closes the underlying entry stream.
    /// </summary>
    internal static StreamWriter Writer(Stream s) =>
        new(s, new UTF8Encoding(false, true), 64 * 1024, leaveOpen: false);
}

internal static class RowRenderer
{
    internal static RenderedBatch Render(List<WorkRow> items, CancellationToken ct, bool csv = false)
    {
        // The capacity estimate is about 1300 bytes per row, capped at 16 MB. The capacity
        // constructor also keeps GetBuffer usable in Book.Copy.
        var mem = new MemoryStream(Math.Min(items.Count * 1300, 16 * 1024 * 1024));
        decimal monthly = 0, declared = 0;
        long mismatches = 0;
        try
        {
            using var writer = new StreamWriter(mem, new UTF8Encoding(false, true), 64 * 1024, leaveOpen: true);
            var sb = new StringBuilder(2400);
            // These buffers are reused across rows and cleared at the top of each iteration. The
            // SortedSet both deduplicates the income codes and orders them ordinally.
            var monthlyValues = new decimal[12];
            var totalValues = new decimal[Schema.TotalKeys.Length];
            var codes = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                Array.Clear(monthlyValues);
                Array.Clear(totalValues);
                codes.Clear();
                var income = item.Income;
                int row = item.Row;
                if (income != null)
                {
                    foreach (var e in income.DescendantsAndSelf())
                    {
                        string n = e.Name.LocalName;
                        // The first eight TotalKeys come from СумИтНалПер and the rest from
                        // СумДохНеУд. Several such elements under one income are summed.
                        if (n == "СумИтНалПер") for (int i = 0; i < 8; i++) totalValues[i] += Schema.Money(Schema.A(e, Schema.TotalKeys[i]));
                        else if (n == "СумДохНеУд") for (int i = 8; i < Schema.TotalKeys.Length; i++) totalValues[i] += Schema.Money(Schema.A(e, Schema.TotalKeys[i]));
                        else if (n == "СвСумДох")
                        {
                            // A missing or out-of-range month, or a missing amount, fails the
                            // whole batch with the certificate named.
                            if (!int.TryParse(Schema.A(e, "Месяц"), out int month) || month is < 1 or > 12 ||
                                e.Attribute("СумДоход") == null)
                                throw new InvalidDataException("Справка " + item.Common[0] + ": неверный месяц или сумма дохода");
                            monthlyValues[month - 1] += Schema.Money(Schema.A(e, "СумДоход"));
                            string code = Schema.A(e, "КодДоход");
                            if (code.Length > 0) codes.Add(code);
                        }
                    }
                }
                decimal rowMonthly = 0;
                foreach (decimal v in monthlyValues) rowMonthly += v;
                // Rounded to cents, so sub-cent noise does not count as a mismatch. For months
                // summing to 100.004 against 100.00 declared, the difference is 0.
                decimal difference = Math.Round(rowMonthly - totalValues[0], 2, MidpointRounding.AwayFromZero);
                monthly += rowMonthly;
                declared += totalValues[0];
                if (difference != 0) mismatches++;
                decimal? number = Schema.CertificateNumber(item.Common[0]);
                string rate = Schema.A(income, "Ставка"), kbk = Schema.A(income, "КБК");
                string codeList = string.Join(", ", codes);
                // Rate is a percentage applied to totalValues[1], rounded to whole units. For
                // 12345.67 at rate "13", 1604.9371 becomes 1605.
                decimal calculatedTax = Math.Round(totalValues[1] * Schema.Money(rate) / 100, 0, MidpointRounding.AwayFromZero);
                // CSV output shares the aggregation above and writes through the same writer,
                // skipping the XML cells.
                if (csv)
                {
                    CsvRows.Render(writer, sb, item.Common, number, rate, kbk, monthlyValues,
                        rowMonthly, difference, totalValues, calculatedTax, codeList);
                    continue;
                }
                SheetXml.Start(sb, row);
                // A non-numeric certificate number leaves an empty text cell instead.
                if (number.HasValue) SheetXml.Number(sb, row, 0, number.GetValueOrDefault(), 0);
                else SheetXml.Text(sb, row, 0, "");
                // Common fills columns from B up to K, so it must have at most 11 entries or it
                // collides with the rate in column L.
                for (int c = 1; c < item.Common.Length; c++) SheetXml.Text(sb, row, c, item.Common[c]);
                SheetXml.Text(sb, row, 11, rate);
                SheetXml.Text(sb, row, 12, kbk);
                // Months land in N to Y, and the totals start at Z. The codes at column 35 (AJ)
                // leave room for at most ten TotalKeys.
                for (int m = 0; m < 12; m++) SheetXml.Number(sb, row, 13 + m, monthlyValues[m]);
                for (int t = 0; t < Schema.TotalKeys.Length; t++) SheetXml.Number(sb, row, 25 + t, totalValues[t]);
                SheetXml.Text(sb, row, 35, codeList);
                // Each formula repeats the C# computation above. AK sums N to Y, AL compares AK
                // with the first total in Z, AM taxes AA at the rate in L, and AN subtracts AC
                // from AB.
                SheetXml.Number(sb, row, 36, rowMonthly, 3, $"SUM(N{row}:Y{row})");
                SheetXml.Number(sb, row, 37, difference, 3, $"ROUND(AK{row}-Z{row},2)");
                SheetXml.Number(sb, row, 38, calculatedTax, 3, $"IF(L{row}=\"\",0,ROUND(AA{row}*L{row}/100,0))");
                SheetXml.Number(sb, row, 39, totalValues[2] - totalValues[3], 3, $"AB{row}-AC{row}");
                SheetXml.End(writer, sb);
            }
        }
        catch { mem.Dispose(); throw; }
        // The writer was disposed when the try scope ended, which flushed it and left mem open, so
        // rewinding now covers all written bytes.
        mem.Position = 0;
        return new RenderedBatch(mem, items.Count, monthly, declared, mismatches);
    }
}

// One .xlsx part: the data sheet is streamed into the zip batch by batch, the summary sheet and the package parts follow in Finish
internal sealed class Book : IDisposable
{
    private const string Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string Package = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string Types = "application/vnd.openxmlformats-officedocument.spreadsheetml.";
    /// <summary>
    /// The archive is in Create mode, which allows only one writable entry at a time. The sheet1
    /// writer therefore stays open until Finish, and every other part is written after it.
    /// </summary>
    private readonly ZipArchive zip;
    private readonly Metadata meta;
    private StreamWriter? sheet;

    internal Book(string path, Metadata meta)
    {
        this.meta = meta;
        // CreateNew throws if the file already exists rather than overwriting it.
        zip = new(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20), ZipArchiveMode.Create);
        sheet = Part("xl/worksheets/sheet1.xml");
        // Rows 1 to 3 are frozen, so data rows are expected to start at row 4, which matches the
        // autoFilter range in Finish.
        sheet.Write($"{SheetXml.Declaration}<worksheet xmlns=\"{SheetXml.Ns}\"><sheetViews><sheetView workbookViewId=\"0\">" +
            "<pane ySplit=\"3\" topLeftCell=\"A4\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews><sheetData>");
        string Value(string key) => Schema.Get(meta.Values, key);
        StringBuilder b = new();
        SheetXml.Start(b, 1);
        // Style 1 is bold. Style 2 on the header row adds top alignment and wrapping, which is why
        // that row is 60 points tall.
        SheetXml.Text(b, 1, 0, $"{Value("НаимОрг")}, ИНН {Value("ИННЮЛ")}, КПП {Value("КПП")}", 1);
        SheetXml.End(sheet, b);
        SheetXml.Start(b, 2);
        SheetXml.Text(b, 2, 0, $"6-НДФЛ за {Value("ОтчетГод")} год, период {Value("Период")}, корректировка {Value("НомКорр")}, файл {Value("ИдФайл")}");
        SheetXml.End(sheet, b);
        SheetXml.Start(b, 3, 60);
        for (int c = 0; c < Schema.Headers.Length; c++) SheetXml.Text(b, 3, c, Schema.Headers[c], 2);
        SheetXml.End(sheet, b);
    }

    private StreamWriter Part(string name) => SheetXml.Writer(zip.CreateEntry(name, CompressionLevel.Fastest).Open());

    private void Write(string name, string xml)
    {
        using StreamWriter w = Part(name);
        w.Write(SheetXml.Declaration);
        w.Write(xml);
    }

    /// <summary>
    /// Writes the buffer from offset 0 to Length regardless of Position, in 1 MB slices so
    /// cancellation is checked between them. A batch over int.MaxValue bytes throws an
    /// OverflowException from the checked cast.
    /// </summary>
    internal static void Copy(MemoryStream data, Stream target, CancellationToken cancel)
    {
        byte[] buffer = data.GetBuffer();
        int total = checked((int)data.Length);
        for (int offset = 0; offset < total;)
        {
            cancel.ThrowIfCancellationRequested();
            int count = Math.Min(1 << 20, total - offset);
            target.Write(buffer, offset, count);
            offset += count;
        }
    }

    internal void Append(MemoryStream data, CancellationToken cancel)
    {
        // Flushing first puts the writer's buffered text ahead of the raw batch bytes. Both are
        // UTF-8 without a BOM, so they concatenate into one valid part.
        sheet!.Flush();
        Copy(data, sheet.BaseStream, cancel);
    }

    internal void Finish(int rows, long certificates, CancellationToken cancel)
    {
        // The filter spans the header row 3 down to the last data row, rows + 3. For 10 rows, that
        // ends at row 13.
        sheet!.Write($"</sheetData><autoFilter ref=\"A3:{SheetXml.Columns[Schema.Headers.Length - 1]}{rows + 3}\"/></worksheet>");
        // The entry must be closed before Part can open sheet2 in Create mode.
        sheet.Dispose();
        sheet = null;
        using (StreamWriter w = Part("xl/worksheets/sheet2.xml"))
        {
            w.Write($"{SheetXml.Declaration}<worksheet xmlns=\"{SheetXml.Ns}\"><sheetData>");
            StringBuilder b = new();
            int r = 0;
            // Text cells first, then numbers as numbers (text where a value is not one)
            void Line(IEnumerable<string> texts, IEnumerable<string>? numbers = null, int style = 0)
            {
                cancel.ThrowIfCancellationRequested();
                SheetXml.Start(b, ++r);
                int c = 0;
                foreach (string t in texts) SheetXml.Text(b, r, c++, t, style);
                foreach (string n in numbers ?? [])
                {
                    // Only a sign and a decimal point are accepted, in invariant culture. Anything
                    // else non-empty becomes text, and an empty value leaves a blank cell while
                    // still advancing the column.
                    if (decimal.TryParse(n, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal d)) SheetXml.Number(b, r, c, d, 0);
                    else if (n.Length > 0) SheetXml.Text(b, r, c, n);
                    c++;
                }
                SheetXml.End(w, b);
            }
            // The metadata pairs come first, then the certificate and row counts for this part.
            foreach ((string label, string key) in Schema.Meta) Line([label, Schema.Get(meta.Values, key)]);
            Line(["Справок в части"], [certificates.ToString(CultureInfo.InvariantCulture)]);
            Line(["Строк в части"], [rows.ToString(CultureInfo.InvariantCulture)]);
            foreach ((string title, (string Label, string Key)[] fields, List<Dictionary<string, string>> blocks) in
                new[] { ("Обязательства налогового агента (ОбязНА)", Schema.Oblig, meta.Oblig), ("Расчёт сумм налога (РасчСумНал)", Schema.Calc, meta.Calc) })
            {
                // Skipping a row number leaves a blank line before each section. The heading row
                // numbers the blocks 1 to N as columns.
                r++;
                Line([title, "Атрибут"], Enumerable.Range(1, blocks.Count).Select(i => i.ToString(CultureInfo.InvariantCulture)), 1);
                foreach ((string label, string key) in fields)
                {
                    IEnumerable<string> values = blocks.Select(d => Schema.Get(d, key));
                    // KBK values go through the text list, so long digit codes are never parsed
                    // into numeric cells.
                    if (key == "КБК") Line([label, key, .. values]);
                    else Line([label, key], values);
                }
            }
            w.Write("</sheetData></worksheet>");
        }
        // The cellXfs order fixes the style indices used above: 0 is plain, 1 is bold, 2 is bold
        // wrapped top-aligned, and 3 uses number format 4. The two leading fills are the pair
        // spreadsheet readers expect first.
        Write("xl/styles.xml", $"<styleSheet xmlns=\"{SheetXml.Ns}\">" +
            "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>" +
            "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>" +
            "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>" +
            "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"4\">" +
            "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/>" +
            "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\" applyAlignment=\"1\"><alignment vertical=\"top\" wrapText=\"1\"/></xf>" +
            "<xf numFmtId=\"4\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/></cellXfs></styleSheet>");
        // The r:id values must match the Ids in workbook.xml.rels written next.
        Write("xl/workbook.xml", $"<workbook xmlns=\"{SheetXml.Ns}\" xmlns:r=\"{Relations}\"><sheets><sheet name=\"Справки\" sheetId=\"1\" r:id=\"rId1\"/>" +
            "<sheet name=\"Общие сведения\" sheetId=\"2\" r:id=\"rId2\"/></sheets></workbook>");
        Write("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{Package}\">" +
            $"<Relationship Id=\"rId1\" Type=\"{Relations}/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
            $"<Relationship Id=\"rId2\" Type=\"{Relations}/worksheet\" Target=\"worksheets/sheet2.xml\"/>" +
            $"<Relationship Id=\"rId3\" Type=\"{Relations}/styles\" Target=\"styles.xml\"/></Relationships>");
        Write("_rels/.rels", $"<Relationships xmlns=\"{Package}\"><Relationship Id=\"rId1\" Type=\"{Relations}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        // Every part written above needs a matching content type here, or readers reject the
        // package.
        Write("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
            $"<Override PartName=\"/xl/workbook.xml\" ContentType=\"{Types}sheet.main+xml\"/>" +
            $"<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"{Types}worksheet+xml\"/>" +
            $"<Override PartName=\"/xl/worksheets/sheet2.xml\" ContentType=\"{Types}worksheet+xml\"/>" +
            $"<Override PartName=\"/xl/styles.xml\" ContentType=\"{Types}styles+xml\"/></Types>");
    }

    /// <summary>
    /// The zip is closed even if closing the sheet throws. Without Finish, the package ends up
    /// lacking the summary, styles and package parts.
    /// </summary>
    public void Dispose()
    {
        try { sheet?.Dispose(); }
        finally
        {
            sheet = null;
            zip.Dispose();
        }
    }
}
