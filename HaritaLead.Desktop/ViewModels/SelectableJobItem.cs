/*
 * Wraps a ScrapeJob for a selectable job list, adding an export checkbox flag and values derived
 * from the job's query counts and status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;

namespace HaritaLead.Desktop.ViewModels;

public sealed partial class SelectableJobItem : ObservableObject
{
    public ScrapeJob Job { get; }

    [ObservableProperty]
    private bool _isSelectedForExport;

    public SelectableJobItem(ScrapeJob job, bool selected = false)
    {
        Job = job;
        _isSelectedForExport = selected;
    }

    /// <summary>
    /// For example, 1 of 3 queries gives 33.33, which rounds to 33; a zero total yields 0 instead
    /// of dividing by zero.
    /// </summary>
    public int ProgressPercent => Job.TotalQueries > 0 ? (int)Math.Round(Job.CompletedQueries * 100.0 / Job.TotalQueries) : 0;

    public bool CanResume => Job.Status is
        ScrapeJobStatus.Pending or
        ScrapeJobStatus.Paused or
        ScrapeJobStatus.Failed or
        ScrapeJobStatus.Cancelled;

    public bool CanEnrich => Job.Status == ScrapeJobStatus.Completed;
}
