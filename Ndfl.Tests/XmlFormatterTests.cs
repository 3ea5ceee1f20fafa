/*
 * Tests for XmlFormatter.FormatAsync. The first test checks the indented copy written beside the
 * source: the windows-1251 declaration is kept and the content is unchanged. The second checks
 * that cancellation during formatting leaves the output folder empty.
 */
using System.Xml.Linq;

namespace Ndfl.Tests;

public sealed class XmlFormatterTests : IDisposable
{
    readonly string dir = Sample.Folder();

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Cancels on the first progress report, so cancellation strikes inside the formatting loop
    /// rather than before it starts.
    /// </summary>
    sealed class CancelOnReport(CancellationTokenSource cts) : IProgress<ConversionProgress>
    {
        public void Report(ConversionProgress value) => cts.Cancel();
    }

    [Fact]
    public async Task FormatsBesideTheSourceInItsEncoding()
    {
        string source = Sample.Write(dir);

        FormatResult result = await XmlFormatter.FormatAsync(source, dir);

        // The output folder is the source folder itself, so the copy is expected under a " (2)"
        // name.
        Assert.Equal(("report (2).xml", 2L), (result.File, result.Certificates));
        string copy = Path.Combine(dir, result.File), text = File.ReadAllText(copy, Sample.Win1251);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"windows-1251\"?>", text);
        Assert.Contains("\n  <Документ ", text);
        Assert.Contains("Фамилия=\"Иванов\"", text);
        // XDocument.Load drops whitespace-only text by default, so this comparison ignores the new
        // indentation and checks the content only.
        Assert.True(XNode.DeepEquals(XDocument.Load(source), XDocument.Load(copy)));
    }

    [Fact]
    public async Task CancelLeavesNoFile()
    {
        string source = Sample.Write(dir), output = Path.Combine(dir, "out");
        using CancellationTokenSource cts = new();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => XmlFormatter.FormatAsync(source, output, new CancelOnReport(cts), cts.Token));

        Assert.Empty(Directory.GetFileSystemEntries(output));
    }
}
