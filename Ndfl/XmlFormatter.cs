/*
 * Rewrites a report XML as an indented copy. FormatAsync runs Run on the thread pool. Run streams
 * nodes from Schema.Reader into an XmlWriter that targets a hidden temporary file in the output
 * folder, counts СправДох elements along the way, and reports throttled progress.
 * Converter.Publish then gives the finished file its final name. On any failure or cancellation
 * the temporary file is deleted and the exception is rethrown.
 */
using System.Diagnostics;
using System.Text;
using System.Xml;

namespace Ndfl;

public static class XmlFormatter
{
    /// <summary>
    /// Passing the token to Task.Run as well means an already-cancelled token cancels the task
    /// before Run starts.
    /// </summary>
    public static Task<FormatResult> FormatAsync(string source, string output, IProgress<ConversionProgress>? progress = null, CancellationToken cancel = default)
        => Task.Run(() => Run(source, output, progress, cancel), cancel);

    // Streams the source node by node into an indented copy in the encoding it declares, then publishes it under the source's name.
    private static FormatResult Run(string source, string output, IProgress<ConversionProgress>? progress, CancellationToken cancel)
    {
        source = Path.GetFullPath(source);
        output = Path.GetFullPath(output);
        Directory.CreateDirectory(output);
        long size = new FileInfo(source).Length, bytes = 0, certs = 0;
        Stopwatch sw = Stopwatch.StartNew();
        // Starting at -1 makes the first Progress call report at once, since s - (-1) is at least
        // 1.
        double last = -1;
        // CreateNew below fails rather than overwrite if this random name already exists.
        string temporary = Path.Combine(output, $".ndfl_work_{Guid.NewGuid().ToString("N")[..10]}_xml.tmp");
        void Progress(int files, bool force = false)
        {
            double s = sw.Elapsed.TotalSeconds;
            // Reports at most every 0.2 s unless forced. A call 0.15 s after the last report is
            // skipped.
            if (force || s - last >= .2) { progress?.Report(new("Форматирование XML", bytes, size, certs, 0, files, s)); last = s; }
        }
        try
        {
            using (FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan))
            using (XmlReader reader = Schema.Reader(input))
            {
                // The first Read lands on the declaration if there is one. Without it, the copy is
                // written as UTF-8 without a BOM.
                reader.Read();
                string? encoding = reader.NodeType == XmlNodeType.XmlDeclaration ? reader.GetAttribute("encoding") : null;
                using FileStream target = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20);
                using XmlWriter writer = XmlWriter.Create(target, new() { Indent = true, Encoding = encoding is null ? new UTF8Encoding(false) : Encoding.GetEncoding(encoding) });
                // The node from the first Read is processed too. Declarations, comments and
                // whitespace have no case here, so they are not copied; the writer emits its own
                // declaration and indentation.
                for (; !reader.EOF; reader.Read())
                {
                    cancel.ThrowIfCancellationRequested();
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.LocalName == "СправДох") certs++;
                            writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                            writer.WriteAttributes(reader, true);
                            // The reader yields no EndElement for an empty element, so it is
                            // closed here, while other elements get a full end tag when their
                            // EndElement arrives.
                            if (reader.IsEmptyElement) writer.WriteEndElement();
                            break;
                        case XmlNodeType.EndElement: writer.WriteFullEndElement(); break;
                        case XmlNodeType.Text: writer.WriteString(reader.Value); break;
                        case XmlNodeType.CDATA: writer.WriteCData(reader.Value); break;
                        case XmlNodeType.SignificantWhitespace: writer.WriteWhitespace(reader.Value); break;
                        case XmlNodeType.ProcessingInstruction: writer.WriteProcessingInstruction(reader.Name, reader.Value); break;
                    }
                    // The stream position runs ahead of parsing by whatever the reader has
                    // buffered, so progress is approximate.
                    bytes = input.Position;
                    Progress(0);
                }
            }
            // Publishing happens after the using block has closed the writer and the stream, so
            // the temporary file is complete.
            string file = Converter.Publish(temporary, output, Path.GetFileName(source), cancel);
            bytes = size;
            Progress(1, true);
            return new(output, file, certs, sw.Elapsed.TotalSeconds);
        }
        catch
        {
            // Delete errors are swallowed so the original exception surfaces. File.Delete does not
            // throw if the file was already moved away.
            try { File.Delete(temporary); } catch { }
            throw;
        }
    }
}
