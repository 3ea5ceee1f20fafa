/*
 * Converts a 6-NDFL XML file into one or more XLSX workbooks or a single CSV file, streaming the
 * XML with a forward-only reader and materializing only one certificate element at a time. Run
 * collects file-level metadata and the common blocks first, then turns each income detail of every
 * СправДох into a WorkRow, groups rows into batches and renders them on up to Workers background
 * tasks. Finished batches are written strictly in submission order into the current part. For XLSX
 * a new part starts every maxRows rows. Parts are written to temporary files and published under
 * their final names only after the whole input has been read; on any failure every temporary and
 * published file is deleted.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Ndfl;

/// <summary>
/// Formats rendered rows as semicolon-separated, double-quoted CSV with decimal commas; numeric
/// cells are left unquoted.
/// </summary>
static class CsvRows
{
    /// <summary>
    /// Appends one quoted cell, adding the separator only when the row already has content, and
    /// doubling embedded quotes, so a"b becomes "a""b".
    /// </summary>
    private static void Text(StringBuilder b, string value)
    {
        if (b.Length > 0) b.Append(';');
        b.Append('"');
        // CSV injection: Excel и LibreOffice исполняют ячейки, начинающиеся с =, +, -, @ и табуляции.
        ReadOnlySpan<char> s = value.AsSpan().TrimStart();
        // The sign check looks past leading spaces, so "  =1" is still prefixed with an
        // apostrophe, while tab, newline and carriage return count only as the very first
        // character.
        if (s.Length != 0 && (s[0] is '+' or '-' or '=' or '@') || (value.Length != 0 && value[0] is '\t' or '\n' or '\r'))
            b.Append('\'');
        foreach (char c in value)
        {
            if (c == '"') b.Append('"');
            b.Append(c);
        }
        b.Append('"');
    }

    /// <summary>
    /// Always prepends the separator, so it must never be the first cell of a row; 1234.50m is
    /// written as 1234,5.
    /// </summary>
    private static void Number(StringBuilder b, decimal value) => b.Append(';').Append(Schema.D(value).Replace('.', ','));

    private static void End(TextWriter writer, StringBuilder b)
    {
        b.Append("\r\n");
        // Writes the builder chunk by chunk, so no string is built for the whole row.
        foreach (ReadOnlyMemory<char> chunk in b.GetChunks()) writer.Write(chunk.Span);
    }

    /// <summary>
    /// The BOM is written once by hand, and the writer's encoding emits none, so the file starts
    /// with exactly one; its encoding throws on text that cannot be encoded instead of substituting
    /// it.
    /// </summary>
    internal static void WriteHeader(Stream stream)
    {
        stream.Write(Encoding.UTF8.GetPreamble());
        using StreamWriter writer = new(stream, new UTF8Encoding(false, true), 1 << 16, leaveOpen: true);
        StringBuilder b = new();
        foreach (string h in Schema.Headers) Text(b, h);
        End(writer, b);
    }

    /// <summary>
    /// Produces one data row in the column order of Schema.Headers; with 11 common values, 12
    /// months and 10 totals the row has the same 40 cells as the header.
    /// </summary>
    internal static void Render(TextWriter writer, StringBuilder b, string[] common, decimal? certificateNumber, string rate, string kbk, decimal[] months, decimal actual, decimal diff, decimal[] totals, decimal calculated, string codes)
    {
        b.Clear();
        // A valid certificate number is written as a bare number, and because the builder was just
        // cleared it needs no leading separator; common[0] is skipped below because this cell
        // already stands in for it.
        if (certificateNumber is { } number) b.Append(Schema.D(number));
        else Text(b, "");
        for (int i = 1; i < common.Length; i++) Text(b, common[i]);
        Text(b, rate);
        Text(b, kbk);
        foreach (decimal m in months) Number(b, m);
        foreach (decimal t in totals) Number(b, t);
        Text(b, codes);
        Number(b, actual);
        Number(b, diff);
        Number(b, calculated);
        // The last column is the third total minus the fourth, for example 1300 − 1250 gives 50.
        Number(b, totals[2] - totals[3]);
        End(writer, b);
    }
}

public static class Converter
{
    /// <summary>
    /// A full XLSX part numbers its rows from 4 up to maxRows + 3, which for this value is
    /// 1,048,576.
    /// </summary>
    public const int MaxRows = 1048573;
    /// <summary>
    /// Caps concurrent renderers, and twice this value caps the number of batches held in memory
    /// before the oldest must be written.
    /// </summary>
    public const int Workers = 4;
    public const int BatchSize = 10000;

    public static Task<ConversionResult> ConvertAsync(string source, string output, IProgress<ConversionProgress>? progress = null, CancellationToken cancel = default, bool csv = false)
        => Task.Run(() => Run(source, output, progress, cancel, csv: csv), cancel);

    // Moves a finished temporary file into the output folder under the preferred name, never overwriting: "name (2).ext" and so on.
    internal static string Publish(string path, string output, string preferred, CancellationToken cancel)
    {
        string stem = Path.GetFileNameWithoutExtension(preferred);
        string ext = Path.GetExtension(preferred);
        for (int serial = 1; ; serial++)
        {
            cancel.ThrowIfCancellationRequested();
            string name = serial == 1 ? preferred : $"{stem} ({serial}){ext}";
            string destination = Path.Combine(output, name);
            try
            {
                File.Move(path, destination, false);
                return name;
            }
            catch (IOException) when (File.Exists(destination) || Directory.Exists(destination)) { }
        }
    }

    public static ConversionResult Run(string source, string output, IProgress<ConversionProgress>? progress = null, CancellationToken cancel = default, int maxRows = MaxRows, int batchSize = BatchSize, bool csv = false)
    {
        // Both limits must stay within the constants, because the row index of an XLSX part and
        // the size of the render queue depend on them.
        if (maxRows is < 1 or > MaxRows || batchSize is < 1 or > BatchSize) throw new ArgumentOutOfRangeException();
        source = Path.GetFullPath(source);
        output = Path.GetFullPath(output);
        Directory.CreateDirectory(output);
        long size = new FileInfo(source).Length;
        Stopwatch sw = Stopwatch.StartNew();
        // Starting at −1 lets the first throttled report through immediately, because any elapsed
        // time minus −1 is at least 0.2.
        double last = -1;
        long bytes = 0, certs = 0, rows = 0, mismatches = 0, partCerts = 0, partRows = 0, partMismatch = 0;
        decimal monthly = 0, declared = 0, partMonthly = 0, partDeclared = 0;
        List<PartReport> parts = [];
        List<string> temporary = [], published = [];
        Metadata meta = new();
        Book? book = null;
        FileStream? csvStream = null;
        // The random id keeps temporary names of concurrent conversions into the same folder
        // apart.
        string id = Guid.NewGuid().ToString("N")[..10];
        var queue = new Queue<Task<RenderedBatch>>();
        var batch = new List<WorkRow>(batchSize);
        using CancellationTokenSource owned = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cancel = owned.Token;
        using SemaphoreSlim slots = new(Workers);
        void Progress(string phase, bool force = false)
        {
            double s = sw.Elapsed.TotalSeconds;
            // Reports at most every 0.2 seconds unless forced, so per-certificate calls stay
            // cheap.
            if (force || s - last >= .2) { progress?.Report(new(phase, bytes, size, certs, rows, parts.Count, s)); last = s; }
        }
        // Opens the sink of the current part lazily and registers its path for cleanup before
        // creating the file; the part number in the name is one more than the number of finished
        // parts, so temporary[i] always belongs to parts[i].
        void Ready()
        {
            if (book is not null || csvStream is not null) return;
            string path = Path.Combine(output, $".ndfl_work_{id}_{parts.Count + 1:D3}.tmp");
            temporary.Add(path);
            if (csv)
            {
                // CreateNew fails instead of reusing a file that already has this name.
                csvStream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
                CsvRows.WriteHeader(csvStream);
            }
            else book = new(path, meta);
        }
        void Write(MemoryStream data)
        {
            if (!csv) book!.Append(data, cancel);
            else Book.Copy(data, csvStream!, cancel);
        }
        // Published paths are remembered so that a failure while publishing a later part also
        // removes the parts already moved.
        string Reserve(string path, string preferred)
        {
            string name = Publish(path, output, preferred, cancel);
            published.Add(Path.Combine(output, name));
            return name;
        }
        void WriteFirst()
        {
            cancel.ThrowIfCancellationRequested();
            // Always waiting on the oldest task keeps the output in source order regardless of
            // which worker finishes first; a worker's exception or cancellation surfaces here and
            // aborts the conversion.
            RenderedBatch rendered = queue.Dequeue().GetAwaiter().GetResult();
            try
            {
            Ready();
            Write(rendered.Data);
            rows += rendered.Rows;
            monthly += rendered.Monthly;
            declared += rendered.Declared;
            mismatches += rendered.Mismatches;
            partMonthly += rendered.Monthly;
            partDeclared += rendered.Declared;
            partMismatch += rendered.Mismatches;
            // Rows and sums come from the rendered batch, whereas partRows is counted while
            // reading; the two are compared after the last part.
            Progress(csv ? "Формирование CSV" : "Формирование Excel");
            }
            finally { rendered.Dispose(); }
        }
        void Submit()
        {
            if (batch.Count == 0) return;
            // The full list is handed to the worker and replaced, so the reader never touches a
            // list that is being rendered.
            List<WorkRow> work = batch;
            batch = new(batchSize);
            queue.Enqueue(Task.Run(async () =>
            {
                await slots.WaitAsync(cancel).ConfigureAwait(false);
                try { return RowRenderer.Render(work, cancel, csv); }
                finally { slots.Release(); }
            }, cancel));
            // With Workers at 4, the ninth queued batch forces the oldest to be written, so the
            // reader cannot run arbitrarily far ahead of the writer.
            if (queue.Count >= Workers * 2) WriteFirst();
        }
        // Completes the current part: every queued batch is drained into it first, because those
        // rows were numbered for this part.
        void Flush()
        {
            Submit();
            while (queue.Count > 0) WriteFirst();
            cancel.ThrowIfCancellationRequested();
            // Calling Ready here makes sure a part exists even when it received no rows, as for an
            // input without certificates.
            Ready();
            Progress(csv ? "Сохранение CSV" : "Сохранение XLSX", true);
            if (csv)
            {
                csvStream!.Dispose();
                csvStream = null;
            }
            else
            {
                // checked turns a row count beyond int range into an OverflowException instead of
                // a wrong number.
                book!.Finish(checked((int)partRows), partCerts, cancel);
                book.Dispose();
                book = null;
            }
            // The file name stays empty until the part is published under its final name.
            parts.Add(new PartReport("", partCerts, partRows, partMonthly, partDeclared, partMismatch));
            partRows = 0;
            partCerts = 0;
            partMonthly = partDeclared = 0;
            partMismatch = 0;
            Progress("Чтение XML", true);
        }
        try
        {
            using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            using XmlReader reader = Schema.Reader(input);
            reader.MoveToContent();
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Файл") throw new InvalidDataException("Ожидался корневой элемент Файл");
            // Copies the current element's attributes into the metadata, skipping namespace
            // declarations, and moves back to the element so that IsEmptyElement and Read keep
            // working; a later element overwrites keys already taken from an earlier one.
            void CollectAttributes()
            {
                if (reader.MoveToFirstAttribute())
                {
                    do { if (reader.Prefix != "xmlns" && reader.Name != "xmlns") meta.Values[reader.LocalName] = reader.Value; }
                    while (reader.MoveToNextAttribute());
                    reader.MoveToElement();
                }
            }
            CollectAttributes();
            bool section = false, filled = false, documentOpen = false, sectionOpen = false;
            int documents = 0;
            reader.Read();
            while (!reader.EOF)
            {
                cancel.ThrowIfCancellationRequested();
                // The stream position runs ahead of the parser by up to the buffer size, so
                // progress by bytes is approximate.
                bytes = input.Position;
                // End tags are checked before the element filter so that the open flags are
                // cleared even though the node is then skipped.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (reader.Depth == 2 && reader.LocalName == "НДФЛ6.2") sectionOpen = false;
                    if (reader.Depth == 1 && reader.LocalName == "Документ") documentOpen = false;
                }
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }
                string name = reader.LocalName;
                int depth = reader.Depth;
                if (depth == 1 && name == "Документ")
                {
                    if (++documents != 1) throw new InvalidDataException("Несколько документов не поддерживаются");
                    CollectAttributes();
                    // An empty Документ element leaves documentOpen false, so no children are
                    // expected under it.
                    documentOpen = !reader.IsEmptyElement;
                    reader.Read();
                    continue;
                }
                if (depth == 2 && documentOpen && name == "НДФЛ6.2")
                {
                    if (section) throw new InvalidDataException("Несколько разделов НДФЛ6.2");
                    section = true;
                    sectionOpen = !reader.IsEmptyElement;
                    reader.Read();
                    continue;
                }
                if (depth == 2 && documentOpen && name is "СвНП" or "Подписант")
                {
                    if (filled) throw new InvalidDataException("Общие реквизиты после справок");
                    // ReadFrom leaves the reader on the node after the element, which is why these
                    // branches continue without calling Read.
                    XElement m = (XElement)XNode.ReadFrom(reader);
                    meta.Merge(Schema.Attributes(m, true));
                    if (name == "Подписант")
                    {
                        XElement? fio = Schema.Child(m, "ФИО");
                        // Only non-empty name parts are joined, so a missing middle name gives
                        // "Иванов Иван"; without an ФИО child every part is empty and the value is
                        // "".
                        meta.Values["ФИО"] = string.Join(" ", new[] { "Фамилия", "Имя", "Отчество" }.Select(k => Schema.A(fio, k)).Where(s => s.Length > 0));
                    }
                    continue;
                }
                if (depth == 3 && sectionOpen && name is "ОбязНА" or "РасчСумНал")
                {
                    if (filled) throw new InvalidDataException("Общий раздел после справок");
                    XElement m = (XElement)XNode.ReadFrom(reader);
                    List<Dictionary<string, string>> target = name == "ОбязНА" ? meta.Oblig : meta.Calc;
                    target.Add(Schema.Attributes(m, true));
                    // The count is checked after adding, so the first block beyond the limit is
                    // rejected.
                    if (target.Count > 16382) throw new InvalidDataException("Превышен лимит столбцов общего раздела");
                    continue;
                }
                // Inside the section, anything at this depth other than the common blocks and
                // СправДох is an error rather than being skipped.
                if (depth == 3 && sectionOpen && name != "СправДох") throw new InvalidDataException("Неизвестный блок НДФЛ6.2: " + name);
                if (depth == 3 && sectionOpen && name == "СправДох")
                {
                    filled = true;
                    XElement cert = (XElement)XNode.ReadFrom(reader);
                    certs++;
                    XElement? p = Schema.Child(cert, "ПолучДох"), fio = Schema.Child(p, "ФИО"), doc = Schema.Child(p, "УдЛичнФЛ");
                    string[] prefix =
                    [
                        Schema.A(cert, "НомСпр"), Schema.A(cert, "НомКорр"), Schema.A(p, "ИННФЛ"), Schema.A(fio, "Фамилия"), Schema.A(fio, "Имя"), Schema.A(fio, "Отчество"),
                        Schema.A(p, "ДатаРожд"), Schema.A(p, "Статус"), Schema.A(p, "Гражд"), Schema.A(doc, "КодУдЛичн"), Schema.A(doc, "СерНомДок")
                    ];
                    // DefaultIfEmpty(null) gives a certificate without СведДох one row with no
                    // income data, so every certificate still appears in the output.
                    IEnumerable<XElement?> details = cert.Elements().Where(e => e.Name.LocalName == "СведДох").Cast<XElement?>().DefaultIfEmpty(null);
                    bool open = true;
                    foreach (XElement? income in details)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // A certificate is counted once in each part it lands in: after a split,
                        // open is set again, so a certificate split across two parts counts in
                        // both.
                        if (open) { partCerts++; open = false; }
                        // The row index is the XLSX row of this record, starting at 4 for the
                        // first row of a part; CSV rows get 0.
                        batch.Add(new(prefix, income, csv ? 0 : checked((int)partRows + 4)));
                        partRows++;
                        if (batch.Count >= batchSize) Submit();
                        // Splitting happens only for XLSX, so a CSV conversion always produces
                        // exactly one part.
                        if (!csv && partRows == maxRows)
                        {
                            Flush();
                            open = true;
                        }
                    }
                    Progress("Чтение XML");
                    continue;
                }
                // Skip consumes the whole subtree of any element not handled above, including its
                // end tag.
                reader.Skip();
            }
            bytes = size;
            if (!section) throw new InvalidDataException("Не найден раздел НДФЛ6.2");
            // An input without any certificate still produces one empty part; a part that ended
            // exactly at maxRows is not followed by an empty one.
            if (partRows > 0 || parts.Count == 0) Flush();
            cancel.ThrowIfCancellationRequested();
            if (rows != parts.Sum(p => p.Rows)) throw new InvalidDataException("Количество записанных строк не совпадает с итогом по книгам");
            string baseName = Path.GetFileNameWithoutExtension(source);
            for (int index = 0; index < parts.Count; index++)
            {
                // A single XLSX part keeps the source name; several parts are numbered, for
                // example report_001.xlsx and report_002.xlsx.
                string file = Reserve(temporary[index], csv ? baseName + ".csv" : parts.Count == 1 ? baseName + ".xlsx" : $"{baseName}_{index + 1:D3}.xlsx");
                parts[index] = parts[index] with { File = file };
            }
            cancel.ThrowIfCancellationRequested();
            ConversionReport result = new(Path.GetFileName(source), certs, rows, monthly, declared, mismatches, sw.Elapsed.TotalSeconds, parts);
            Progress("Готово", true);
            return new(output, result);
        }
        catch
        {
            // Cancelling first makes the render tasks that are still waiting for a slot stop, so
            // draining the queue does not wait for work that is no longer needed.
            owned.Cancel();
            while (queue.Count > 0)
            {
                try
                {
                    // Each task is awaited so that its rendered data can be disposed; its
                    // exceptions are swallowed so that the original exception is the one rethrown.
                    RenderedBatch rendered = queue.Dequeue().GetAwaiter().GetResult();
                    rendered.Dispose();
                }
                catch { }
            }
            try { book?.Dispose(); } catch { }
            try { csvStream?.Dispose(); } catch { }
            // Temporary paths of parts already moved no longer exist, and deleting them is
            // harmless; the published list covers their new locations.
            foreach (string file in temporary.Concat(published))
            {
                try { File.Delete(file); } catch { }
            }
            throw;
        }
    }
}
