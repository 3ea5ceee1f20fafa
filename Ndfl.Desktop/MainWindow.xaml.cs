/*
 * Runs one export at a time from the window. It checks the chosen paths, then starts either
 * XmlFormatter.FormatAsync or Converter.ConvertAsync with a progress reporter and a cancellation
 * token, and writes live progress and final totals into the text blocks. The shared state is the
 * active token source: it marks a run in progress, gates progress updates, and is what Cancel and
 * window closing signal. resultFolder is cleared at each start and set only after success, and it
 * decides whether the open-folder button is enabled.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Ndfl.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Non-null exactly while a run is in progress; RunExport always resets it in its finally
    /// block.
    /// </summary>
    CancellationTokenSource? active;
    string? resultFolder;

    public MainWindow()
    {
        InitializeComponent();
        // Caps the window at the screen work area so SizeToContent cannot grow it past the visible
        // screen.
        MaxHeight = SystemParameters.WorkArea.Height;
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes so the height is fixed only on the first load.
        Loaded -= OnLoaded;

        // Freezes the measured content height as an explicit Height and then turns SizeToContent
        // off, so later text changes such as a long wrapped DetailText do not resize the window.
        Height = ActualHeight;
        SizeToContent = SizeToContent.Manual;
    }

    void SelectSource(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = "XML (*.xml)|*.xml|Все файлы (*.*)|*.*", CheckFileExists = true };
        if (d.ShowDialog(this) != true) return;
        SourceBox.Text = d.FileName;
        // Fills the output folder only when it is empty, so a folder picked earlier is kept.
        if (string.IsNullOrWhiteSpace(OutputBox.Text)) OutputBox.Text = Path.GetDirectoryName(d.FileName) ?? "";
    }

    void SelectOutput(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = "Папка выгрузки" };
        if (Directory.Exists(OutputBox.Text)) d.InitialDirectory = OutputBox.Text;
        if (d.ShowDialog(this) == true) OutputBox.Text = d.FolderName;
    }

    void Busy(bool busy)
    {
        SourceBox.IsEnabled = OutputBox.IsEnabled = SourceButton.IsEnabled = OutputButton.IsEnabled =
            RunButton.IsEnabled = CsvButton.IsEnabled = XmlButton.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
        // Open stays disabled until a run has produced a result folder.
        OpenButton.IsEnabled = !busy && resultFolder is not null;
    }

    void ShowProgress(ConversionProgress p, bool xml = false)
    {
        // Progress<T> posts reports to the UI thread asynchronously, so late reports after cancel
        // or after the run ended are dropped here rather than overwriting the final status.
        if (active is null || active.IsCancellationRequested) return;
        StatusText.Text = p.Phase;
        // Percent comes from bytes read, for example 50 MiB of 200 MiB gives 25.0; a zero Size
        // shows 0 instead of dividing by zero.
        var percent = p.Size == 0 ? 0 : Math.Clamp(100.0 * p.Bytes / p.Size, 0, 100);
        ProgressBar.Value = percent;
        PercentText.Text = $"{percent:F1}%";
        CertCount.Text = p.Certificates.ToString("N0");
        RowCount.Text = xml ? "—" : p.Rows.ToString("N0");
        FileCount.Text = p.Files.ToString("N0");
        // The 0.01 s floor keeps the speed finite at the start: 500 rows at 0 s shows 50 000.
        SpeedText.Text = xml ? "—" : (p.Rows / Math.Max(0.01, p.Seconds)).ToString("N0");
        DetailText.Text = $"Прочитано {p.Bytes / 1048576.0:N1} из {p.Size / 1048576.0:N1} МиБ • {p.Seconds:N1} с";
    }

    async void Start(object sender, RoutedEventArgs e) =>
        await RunExport(false);

    async void StartCsv(object sender, RoutedEventArgs e) =>
        await RunExport(true);

    async void StartXml(object sender, RoutedEventArgs e) =>
        await RunExport(false, true);

    async Task RunExport(bool csv, bool xml = false)
    {
        // Ignores a second start while a run is active.
        if (active is not null) return;
        // Strips surrounding quotes so a pasted quoted path still passes the File.Exists check.
        var source = SourceBox.Text.Trim().Trim('"');
        var output = OutputBox.Text.Trim().Trim('"');
        if (!File.Exists(source) || string.IsNullOrWhiteSpace(output))
        {
            MessageBox.Show(this, "Выберите существующий XML и папку выгрузки.", "Проверка данных", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var cts = new CancellationTokenSource();
        active = cts;
        resultFolder = null;
        Busy(true);
        StatusText.Text = "Запуск"; ProgressBar.Value = 0; PercentText.Text = "0%"; CertCount.Text = RowCount.Text = FileCount.Text = SpeedText.Text = "0"; DetailText.Text = xml ? "Подготовка форматирования XML" : "Подготовка конвертации";
        if (xml) { RowCount.Text = SpeedText.Text = "—"; }
        try
        {
            // Compares against this run's own token source, so delayed reports from an earlier run
            // cannot touch the display.
            var progress = new Progress<ConversionProgress>(p => { if (ReferenceEquals(active, cts)) ShowProgress(p, xml); });
            if (xml)
            {
                var formatted = await XmlFormatter.FormatAsync(source, output, progress, cts.Token);
                resultFolder = formatted.Folder;
                ProgressBar.Value = 100; PercentText.Text = "100%"; StatusText.Text = "Готово";
                CertCount.Text = formatted.Certificates.ToString("N0");
                RowCount.Text = SpeedText.Text = "—";
                FileCount.Text = "1";
                DetailText.Text = $"Время: {formatted.Seconds:N2} с • XML отформатирован\n{formatted.File}";
                // The return still goes through finally, which releases the token and re-enables
                // the controls.
                return;
            }
            var result = await Converter.ConvertAsync(source, output, progress, cts.Token, csv);
            resultFolder = result.Folder;
            var r = result.Report;
            ProgressBar.Value = 100; PercentText.Text = "100%"; StatusText.Text = "Готово";
            CertCount.Text = r.Certificates.ToString("N0");
            RowCount.Text = r.Rows.ToString("N0");
            FileCount.Text = r.Parts.Count.ToString("N0");
            SpeedText.Text = (r.Rows / Math.Max(0.01, r.Seconds)).ToString("N0");
            DetailText.Text = $"Время: {r.Seconds:N2} с • Расхождений: {r.Mismatches:N0}\n{result.Folder}";
        }
        catch (OperationCanceledException) { StatusText.Text = "Отменено"; DetailText.Text = "Обработка остановлена. Незавершённая выгрузка не опубликована."; }
        catch (Exception ex) { StatusText.Text = "Ошибка"; DetailText.Text = ex.Message; MessageBox.Show(this, ex.Message, "Ошибка конвертации", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { active = null; cts.Dispose(); Busy(false); }
    }

    void Cancel(object sender, RoutedEventArgs e)
    {
        // Only signals cancellation; the controls are reset when RunExport's finally runs after
        // the operation stops.
        active?.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = "Отмена…";
    }

    void OpenFolder(object sender, RoutedEventArgs e)
    {
        if (resultFolder is null) return;
        // UseShellExecute lets the shell open the folder path with its default handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(resultFolder) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }

    void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (active is null) return;
        // Closing is refused while a run is active; cancellation is requested, and the user must
        // close again after finally has cleared active.
        e.Cancel = true;
        active.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = "Отмена…";
        DetailText.Text = "Дождитесь окончания отмены перед закрытием окна.";
    }
}
