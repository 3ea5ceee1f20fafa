using System.Buffers;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Ndfl;

internal sealed record WorkRow(string[] Common, XElement? Income, int Row);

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
    private static readonly Regex EscapePattern = new("_x[0-9a-fA-F]{4}_",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    internal static readonly string[] Columns = Enumerable.Range(0, 16384).Select(ColumnName).ToArray();
    private static string ColumnName(int i)
    {
        string name = "";
        for (int n = i + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    internal static void Escape(StringBuilder b, string value)
    {
        if (value.Length > 32767)
        {
            int safe = 32767;
            if (char.IsHighSurrogate(value[safe - 1])) safe--;
            value = value[..safe];
        }
        if (value.Contains("_x", StringComparison.Ordinal))
            value = EscapePattern.Replace(value, m => "_x005F_" + m.Value[1..]);
        foreach (char c in value) switch (c)
        {
            case '&': b.Append("&amp;"); break;
            case '<': b.Append("&lt;"); break;
            case '>': b.Append("&gt;"); break;
            case '\r': b.Append("&#13;"); break;
            default: b.Append(c); break;
        }
    }

    internal static void Start(StringBuilder b, int row, int height = 0)
    {
        b.Clear();
        b.Append("<row r=\"").Append(row).Append('"');
        if (height > 0) b.Append(" ht=\"").Append(height).Append("\" customHeight=\"1\"");
        b.Append('>');
    }

    internal static void Text(StringBuilder b, int r, int col, string value, int style = 0)
    {
        b.Append("<c r=\"").Append(Columns[col]).Append(r).Append("\" t=\"inlineStr\"");
        if (style > 0) b.Append(" s=\"").Append(style).Append('"');
        b.Append("><is><t xml:space=\"preserve\">");
        Escape(b, value);
        b.Append("</t></is></c>");
    }

    internal static void Number(StringBuilder b, int r, int col, decimal value, int style = 3, string? formula = null)
    {
        b.Append("<c r=\"").Append(Columns[col]).Append(r).Append('"');
        if (style > 0) b.Append(" s=\"").Append(style).Append('"');
        b.Append('>');
        if (formula != null) b.Append("<f>").Append(formula).Append("</f>");
        b.Append("<v>").Append(Schema.D(value)).Append("</v></c>");
    }

    internal static void End(TextWriter w, StringBuilder b)
    {
        b.Append("</row>");
        foreach (var chunk in b.GetChunks()) w.Write(chunk.Span);
    }

    internal static StreamWriter Writer(Stream s) =>
        new(s, new UTF8Encoding(false, true), 64 * 1024, leaveOpen: false);
}

internal static class RowRenderer
{
    internal static RenderedBatch Render(List<WorkRow> items, CancellationToken ct, bool csv = false)
    {
        var mem = new MemoryStream(Math.Min(items.Count * 1300, 16 * 1024 * 1024));
        decimal monthly = 0, declared = 0;
        long mismatches = 0;
        try
        {
            using var writer = new StreamWriter(mem, new UTF8Encoding(false, true), 64 * 1024, leaveOpen: true);
            var sb = new StringBuilder(2400);
            var monthlyValues = new decimal[12];
            var totalValues = new decimal[10];
            var components = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                Array.Clear(monthlyValues);
                Array.Clear(totalValues);
                components.Clear();
                var income = item.Income;
                int row = item.Row;
                if (income != null)
                {
                    foreach (var e in income.DescendantsAndSelf())
                    {
                        string n = e.Name.LocalName;
                        if (n == "СумИтНалПер") for (int i = 0; i < 8; i++) totalValues[i] += Schema.Money(Schema.A(e, Schema.TotalKeys[i]));
                        else if (n == "СумДохНеУд") for (int i = 8; i < 10; i++) totalValues[i] += Schema.Money(Schema.A(e, Schema.TotalKeys[i]));
                        else if (n == "СвСумДох")
                        {
                            if (!int.TryParse(Schema.A(e, "Месяц"), out int month) || month is < 1 or > 12 ||
                                e.Attribute("СумДоход") == null)
                                throw new InvalidDataException("Справка " + item.Common[0] + ": неверный месяц или сумма дохода");
                            monthlyValues[month - 1] += Schema.Money(Schema.A(e, "СумДоход"));
                            string component = Schema.A(e, "КодДоход");
                            if (component.Length > 0) components.Add(component);
                        }
                    }
                }
                decimal rowMonthly = 0;
                foreach (decimal v in monthlyValues) rowMonthly += v;
                decimal difference = Math.Round(rowMonthly - totalValues[0], 2, MidpointRounding.AwayFromZero);
                monthly += rowMonthly;
                declared += totalValues[0];
                if (difference != 0) mismatches++;
                decimal? number = Schema.CertificateNumber(item.Common[0]);
                string kind = Schema.A(income, "Признак"), rate = Schema.A(income, "Ставка");
                string componentList = string.Join(", ", components);
                decimal extraTax = Math.Round(totalValues[1] * Schema.Money(kind) / 100, 0, MidpointRounding.AwayFromZero);
                if (csv)
                {
                    CsvRows.Render(writer, sb, item.Common, number, kind, rate, monthlyValues,
                        rowMonthly, difference, totalValues, extraTax, componentList);
                    continue;
                }
                SheetXml.Start(sb, row);
                if (number.HasValue) SheetXml.Number(sb, row, 0, number.GetValueOrDefault(), 0);
                else SheetXml.Text(sb, row, 0, "");
                for (int c = 1; c < item.Common.Length; c++) SheetXml.Text(sb, row, c, item.Common[c]);
                SheetXml.Text(sb, row, 11, kind);
                SheetXml.Text(sb, row, 12, rate);
                for (int m = 0; m < 12; m++) SheetXml.Number(sb, row, 13 + m, monthlyValues[m]);
                for (int t = 0; t < 10; t++) SheetXml.Number(sb, row, 25 + t, totalValues[t]);
                SheetXml.Text(sb, row, 35, componentList);
                SheetXml.Number(sb, row, 36, rowMonthly, 3, $"SUM(N{row}:Y{row})");
                SheetXml.Number(sb, row, 37, difference, 3, $"ROUND(AK{row}-Z{row},2)");
                SheetXml.Number(sb, row, 38, extraTax, 3, $"IF(L{row}=\"\",0,ROUND(AA{row}*L{row}/100,0))");
                SheetXml.Number(sb, row, 39, totalValues[2] - totalValues[3], 3, $"AB{row}-AC{row}");
                SheetXml.End(writer, sb);
            }
        }
        catch { mem.Dispose(); throw; }
        mem.Position = 0;
        return new RenderedBatch(mem, items.Count, monthly, declared, mismatches);
    }
}
