/*
 * Holds the export screen's state and runs an export. The caller supplies the selected job ids and
 * a record count through UpdateSelectedJobs, and the user picks the format, filter preset, options
 * and columns. ExportAsync loads settings, creates the default folder if needed, asks for a target
 * path in a save dialog, builds ExportOptions and passes them to the Excel or CSV exporter chosen
 * by Format. The outcome appears through StatusMessage and IsError, and a successful path is kept
 * so OpenOutputFolderAsync can open its folder.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HaritaLead.Core.Common;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace HaritaLead.Desktop.ViewModels;

public sealed partial class ExportViewModel : ObservableObject
{
    private readonly IExcelExporter _excelExporter;
    private readonly ICsvExporter _csvExporter;
    private readonly ISettingsStore _settingsStore;

    [ObservableProperty] private ExportFormat _format = ExportFormat.Excel;
    [ObservableProperty] private int _readyRecordsCount;
    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private string? _lastGeneratedFilePath;

    /// <summary>
    /// Starts empty, so an export before any selection stops with the error message instead of
    /// calling an exporter.
    /// </summary>
    private IReadOnlyList<Guid> _selectedJobIds = Array.Empty<Guid>();

    [ObservableProperty] private ExportFilterPreset _filterPreset = ExportFilterPreset.NoWebsiteOnly;
    [ObservableProperty] private bool _includeSummarySheet = true;
    [ObservableProperty] private bool _highlightNoWebsiteAmber = true;
    [ObservableProperty] private bool _deduplicateAcrossJobs = true;

    public ObservableCollection<ExportColumnCheckItem> Columns { get; } = new();

    public ExportViewModel(IExcelExporter excelExporter, ICsvExporter csvExporter, ISettingsStore settingsStore)
    {
        _excelExporter = excelExporter;
        _csvExporter = csvExporter;
        _settingsStore = settingsStore;

        foreach (var opt in ExportColumnKeys.GetDefaultColumns())
        {
            Columns.Add(new ExportColumnCheckItem(opt));
        }
    }

    /// <summary>
    /// Keeps the list reference as given; the count is only shown and is never checked against the
    /// ids.
    /// </summary>
    public void UpdateSelectedJobs(IReadOnlyList<Guid> jobIds, int totalRecords)
    {
        _selectedJobIds = jobIds;
        ReadyRecordsCount = totalRecords;
    }

    [RelayCommand]
    private void SetFormat(ExportFormat newFormat)
    {
        Format = newFormat;
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        if (IsExporting) return;
        
        // Clears the previous outcome so an earlier error or success text does not linger into
        // this run.
        StatusMessage = null;
        IsError = false;

        if (_selectedJobIds.Count == 0)
        {
            IsError = true;
            StatusMessage = "Lütfen sol listeden dışa aktarılacak en az bir tarama işi seçin.";
            return;
        }

        // Load output path settings
        var cfg = await _settingsStore.LoadAsync();
        
        // Ensure the folder exists
        if (!Directory.Exists(cfg.DefaultExportFolder))
        {
            Directory.CreateDirectory(cfg.DefaultExportFolder);
        }

        // Pick file save dialog from WPF
        var extension = Format == ExportFormat.Excel ? "xlsx" : "csv";
        // The current local time is part of the name, so an export at 9:05 ends in _0905.xlsx for
        // Excel or _0905.csv otherwise.
        var defaultName = $"PinRadar_{DateTime.Now:yyyyMMdd_HHmm}.{extension}";

        var saveFileDialog = new SaveFileDialog
        {
            InitialDirectory = cfg.DefaultExportFolder,
            FileName = defaultName,
            Filter = Format == ExportFormat.Excel ? "Excel Dosyası (*.xlsx)|*.xlsx" : "CSV Dosyası (*.csv)|*.csv",
            Title = "Dışa Aktarım Dosyasını Kaydet"
        };

        // ShowDialog returns a nullable bool, so both false and null count as a cancel, which
        // leaves the status cleared and exports nothing.
        if (saveFileDialog.ShowDialog() != true)
        {
            return; // Cancelled by user
        }

        // Set before the try so the finally block resets it even when an exporter throws.
        IsExporting = true;

        try
        {
            // The column order follows the Columns collection, and an empty list is passed on as
            // it is when nothing is ticked.
            var selectedCols = Columns.Where(c => c.IsSelected).Select(c => c.Key).ToList();

            // The last argument is a fixed semicolon string, passed for both formats.
            var options = new ExportOptions(
                _selectedJobIds,
                saveFileDialog.FileName,
                Format,
                FilterPreset,
                selectedCols,
                IncludeSummarySheet,
                HighlightNoWebsiteAmber,
                DeduplicateAcrossJobs,
                ";"
            );

            Result<ExportResult> result;
            if (Format == ExportFormat.Excel)
            {
                result = await _excelExporter.ExportAsync(options);
            }
            else
            {
                result = await _csvExporter.ExportAsync(options);
            }

            // A success flag with a null value is also treated as a failure, and the generic
            // message is used when Error is null.
            if (!result.IsSuccess || result.Value is null)
            {
                IsError = true;
                StatusMessage = result.Error ?? "Dışa aktarım başarısız.";
                return;
            }

            // Only a success updates this path, so after a failed export the folder button still
            // points at the previous file.
            LastGeneratedFilePath = result.Value.OutputFilePath;
            IsError = false;
            StatusMessage = $"{result.Value.ExportedRowCount} benzersiz işletme başarıyla aktarıldı ({result.Value.NoWebsiteRowCount} web sitesiz).";
        }
        finally
        {
            IsExporting = false;
        }
    }

    [RelayCommand]
    private async Task OpenOutputFolderAsync()
    {
        string? folderPath;

        // Prefers the folder of the last exported file and falls back to the configured default
        // folder.
        if (!string.IsNullOrWhiteSpace(LastGeneratedFilePath))
        {
            folderPath = Path.GetDirectoryName(LastGeneratedFilePath);
        }
        else
        {
            var cfg = await _settingsStore.LoadAsync();
            folderPath = cfg.DefaultExportFolder;
        }

        if (string.IsNullOrWhiteSpace(folderPath)) return;

        // Creating the folder first means Explorer is always handed a path that exists.
        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        Process.Start(new ProcessStartInfo("explorer.exe", folderPath) { UseShellExecute = true });
    }
}
