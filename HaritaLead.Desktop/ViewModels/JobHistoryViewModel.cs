/*
 * Backs a job history list by loading jobs from the repository, filtered by the search text, and
 * wrapping each one as a selectable item. A running summary of the items selected for export is
 * kept and pushed into the export panel. Changing the search text triggers a reload, and a version
 * counter lets only the latest load fill the list. Open, resume and post-enrichment navigation are
 * raised as events carrying the job id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HaritaLead.Core.Interfaces;

namespace HaritaLead.Desktop.ViewModels;

public sealed partial class JobHistoryViewModel : ObservableObject
{
    private readonly IJobRepository _jobRepository;
    private readonly IJobExecutionOrchestrator _orchestrator;
    /// <summary>
    /// Incremented on every load; a load whose captured value no longer matches throws its results
    /// away.
    /// </summary>
    private int _loadVersion;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _selectedJobsCount;

    [ObservableProperty]
    private int _selectedTotalRecords;

    [ObservableProperty]
    private bool _showMultiSelectBanner;

    [ObservableProperty]
    private string? _actionError;

    public ObservableCollection<SelectableJobItem> Jobs { get; } = new();

    public ExportViewModel ExportPanel { get; }

    public event EventHandler<Guid>? OpenJobRequested;
    public event EventHandler<Guid>? ResumeJobRequested;

    public JobHistoryViewModel(
        IJobRepository jobRepository,
        IJobExecutionOrchestrator orchestrator,
        ExportViewModel exportPanel)
    {
        _jobRepository = jobRepository;
        _orchestrator = orchestrator;
        ExportPanel = exportPanel;
    }

    public async Task LoadAsync(Guid? preselectJobId = null)
    {
        ActionError = null;
        var version = ++_loadVersion;
        var jobs = await _jobRepository.GetAllJobsAsync(SearchText);
        if (version != _loadVersion) return; // a newer search has started; its list is shown instead
        Jobs.Clear();

        for (int i = 0; i < jobs.Count; i++)
        {
            var job = jobs[i];
            // With a preselect id, only the matching job starts selected (none if the id is
            // absent); otherwise the job at index 0 is selected.
            bool isSelected = preselectJobId.HasValue
                ? job.Id == preselectJobId.Value
                : i == 0;

            var item = new SelectableJobItem(job, isSelected);
            // Each item's handler refreshes the summary whenever its export selection toggles.
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(SelectableJobItem.IsSelectedForExport))
                    RefreshSelectionSummary();
            };
            Jobs.Add(item);
        }

        // The initial selections are passed to the constructor before any handler is attached, so
        // the summary must be computed once here.
        RefreshSelectionSummary();
    }

    [RelayCommand]
    private void OpenJob(SelectableJobItem item) => OpenJobRequested?.Invoke(this, item.Job.Id);

    [RelayCommand]
    private void ResumeJob(SelectableJobItem item) => ResumeJobRequested?.Invoke(this, item.Job.Id);

    [RelayCommand]
    private async Task EnrichJobAsync(SelectableJobItem item)
    {
        ActionError = null;
        // On failure the error is shown and no navigation happens; on success the job is opened.
        var result = await _orchestrator.RunEnrichmentOnlyAsync(item.Job.Id);
        if (!result.IsSuccess)
        {
            ActionError = result.Error;
            return;
        }

        OpenJobRequested?.Invoke(this, item.Job.Id);
    }

    [RelayCommand]
    private async Task DeleteJobAsync(SelectableJobItem item)
    {
        await _jobRepository.DeleteJobAsync(item.Job.Id);
        // Reloads without a preselect id, so the first remaining job becomes selected.
        await LoadAsync();
    }

    [RelayCommand]
    private Task MergeAndExportAsync() => ExportPanel.ExportCommand.ExecuteAsync(null);

    private void RefreshSelectionSummary()
    {
        var selected = Jobs.Where(j => j.IsSelectedForExport).ToList();
        SelectedJobsCount = selected.Count;
        SelectedTotalRecords = selected.Sum(j => j.Job.TotalFound);
        ShowMultiSelectBanner = selected.Count >= 2;
        ExportPanel.UpdateSelectedJobs(selected.Select(s => s.Job.Id).ToList(), SelectedTotalRecords);
    }

    partial void OnSearchTextChanged(string value)
    {
        // Not awaited; overlapping searches are settled by the version check in LoadAsync.
        _ = LoadAsync();
    }
}
