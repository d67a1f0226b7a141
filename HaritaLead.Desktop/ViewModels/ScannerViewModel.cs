/*
 * Backs the scan screen: it collects keywords and a province-to-district selection, validates them
 * into a search request, and hands the request to the orchestrator to start, pause, resume or
 * cancel a job. The selected-district dictionary is the single source of truth for locations; the
 * checkbox items, chips and summary text are rebuilt from it after every change. Orchestrator
 * progress events are marshalled to the UI dispatcher, where they update counters and re-query the
 * current results page. The results grid is paged at 80 rows, and a version counter keeps
 * overlapping refreshes from overwriting newer rows with older ones.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentValidation;
using HaritaLead.Core.Domain;
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using HaritaLead.Core.Models;

namespace HaritaLead.Desktop.ViewModels;

public sealed partial class ScannerViewModel : ObservableObject
{
    private readonly TurkeyLocationCatalog _catalog;
    private readonly IJobRepository _jobRepository;
    private readonly IJobExecutionOrchestrator _orchestrator;
    private readonly ISettingsStore _settingsStore;
    private readonly IValidator<SearchRequest> _validator;
    /// <summary>
    /// Incremented by every grid refresh before its query is awaited; a refresh whose captured
    /// value no longer matches on return drops its results.
    /// </summary>
    private int _gridRefreshVersion;

    // Progressive state: ProvinceName -> Set of SelectedDistrictNames
    private readonly Dictionary<string, HashSet<string>> _selectedDistrictMap = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each [ObservableProperty] field produces a public property plus On...Changed partial hooks;
    /// some hooks near the end of the class trigger list rebuilds or grid refreshes.
    /// </summary>
    [ObservableProperty]
    private string _keywordsRaw = "Diş Kliniği";

    [ObservableProperty]
    private string _customSubregions = string.Empty;

    [ObservableProperty]
    private string _provinceSearchText = string.Empty;

    [ObservableProperty]
    private ProvinceInfo? _selectedProvince;

    [ObservableProperty]
    private bool _isLocationPickerOpen;

    public ObservableCollection<ProvinceInfo> FilteredProvinces { get; } = new();
    /// <summary>
    /// Holds one checkbox item for each district of the selected province only; the selection
    /// itself lives in the district map, so this list can be rebuilt at any time without losing
    /// state.
    /// </summary>
    public ObservableCollection<DistrictSelectItem> CurrentProvinceDistricts { get; } = new();

    [ObservableProperty]
    private string _locationSummaryText = "İl ve İlçe Seçin...";

    /// <summary>
    /// Shows at most 8 chips, while the summary text counts every selected district.
    /// </summary>
    public ObservableCollection<SelectedDistrictChip> VisibleLocationChips { get; } = new();

    [ObservableProperty]
    private ScrapeSpeedProfile _speedProfile = ScrapeSpeedProfile.Balanced;

    [ObservableProperty]
    private bool _highlightNoWebsite = true;

    [ObservableProperty]
    private bool _enrichWebsites = true;

    [ObservableProperty]
    private Guid? _activeJobId;

    [ObservableProperty]
    private ScrapeJobStatus _jobStatus;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _canPause;

    [ObservableProperty]
    private bool _canResume;

    [ObservableProperty]
    private string _activeSubQueryText = "Yeni bir tarama başlatın veya Geçmiş İşler'den önceki sonuçları açın.";

    [ObservableProperty]
    private int _completedQueries;

    [ObservableProperty]
    private int _totalQueries;

    [ObservableProperty]
    private int _progressPercent;

    [ObservableProperty]
    private int _totalFound;

    [ObservableProperty]
    private int _noWebsiteCount;

    [ObservableProperty]
    private int _mobileCount;

    [ObservableProperty]
    private int _enrichedCount;

    [ObservableProperty]
    private int _lowRatingCount;

    [ObservableProperty]
    private string _noWebsitePercentText = "%0";

    [ObservableProperty]
    private string _mobilePercentText = "%0";

    [ObservableProperty]
    private ExportFilterPreset _activeQuickFilter = ExportFilterPreset.All;

    [ObservableProperty]
    private string _tableSearchText = string.Empty;

    [ObservableProperty]
    private string _sortBy = "score_desc";

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalMatchingCount;

    [ObservableProperty]
    private string _pageInfoText = "0 kayıt";

    public ObservableCollection<ExtractedBusiness> Businesses { get; } = new();

    /// <summary>
    /// Keys are passed as the sort argument of the business query; values are the labels shown to
    /// the user.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> SortOptions { get; } = new[]
    {
        new KeyValuePair<string, string>("score_desc", "Lead Skoru: Yüksekten Düşüğe"),
        new KeyValuePair<string, string>("no_website_first", "Önce Web Sitesizler"),
        new KeyValuePair<string, string>("rating_asc", "Puan: Düşükten Yükseğe"),
        new KeyValuePair<string, string>("rating_desc", "Puan: Yüksekten Düşüğe"),
        new KeyValuePair<string, string>("name_asc", "İsim: A-Z"),
        new KeyValuePair<string, string>("newest", "En Son Çekilenler")
    };

    [ObservableProperty]
    private ExtractedBusiness? _selectedBusiness;

    [ObservableProperty]
    private string? _bannerWarning;

    public event EventHandler<Guid?>? NavigateToExportRequested;

    public ScannerViewModel(
        TurkeyLocationCatalog catalog,
        IJobRepository jobRepository,
        IJobExecutionOrchestrator orchestrator,
        ISettingsStore settingsStore,
        IValidator<SearchRequest> validator)
    {
        _catalog = catalog;
        _jobRepository = jobRepository;
        _orchestrator = orchestrator;
        _settingsStore = settingsStore;
        _validator = validator;

        // Progress events may be raised from non-UI threads; the handler dispatches its work to
        // the UI thread.
        _orchestrator.ProgressChanged += OnOrchestratorProgressChanged;
    }

    public async Task InitializeAsync()
    {
        var settings = await _settingsStore.LoadAsync();
        SpeedProfile = settings.DefaultSpeedProfile;

        // The search text is empty here, so the list is filled from whatever the catalog returns
        // for an empty search.
        RefreshFilteredProvinces();

        // Default selection example: Istanbul with Kadıköy, Beşiktaş, Üsküdar
        if (_selectedDistrictMap.Count == 0)
        {
            var istanbul = _catalog.GetByName("İstanbul");
            if (istanbul != null)
            {
                // Setting the province rebuilds the checkboxes immediately through its change
                // hook, before these districts are marked, so the rebuild below is needed for the
                // boxes to appear checked.
                SelectedProvince = istanbul;
                SetDistrictSelection(istanbul.Name, "Kadıköy", true);
                SetDistrictSelection(istanbul.Name, "Beşiktaş", true);
                SetDistrictSelection(istanbul.Name, "Üsküdar", true);

                RebuildDistrictCheckboxes();
                RefreshLocationChipsAndSummary();
            }
        }

        // Auto-load most recent job if exists
        var recentJobs = await _jobRepository.GetAllJobsAsync();
        if (recentJobs.Count > 0)
        {
            // Loads the first job in the order the repository returns them.
            await LoadJobAsync(recentJobs[0].Id);
        }
    }

    [RelayCommand]
    private void ToggleLocationPicker()
    {
        IsLocationPickerOpen = !IsLocationPickerOpen;
    }

    [RelayCommand]
    private void SelectAllInProvince()
    {
        if (SelectedProvince == null) return;

        // If an item raises a change notification, its handler performs the same map update;
        // adding a district that is already present leaves the set unchanged.
        foreach (var item in CurrentProvinceDistricts)
        {
            item.IsSelected = true;
            SetDistrictSelection(item.ProvinceName, item.DistrictName, true);
        }

        RefreshLocationChipsAndSummary();
    }

    [RelayCommand]
    private void ClearProvinceSelection()
    {
        if (SelectedProvince == null) return;

        foreach (var item in CurrentProvinceDistricts)
        {
            item.IsSelected = false;
            SetDistrictSelection(item.ProvinceName, item.DistrictName, false);
        }

        RefreshLocationChipsAndSummary();
    }

    [RelayCommand]
    private void ClearAllLocations()
    {
        // The map is emptied first, so the handlers triggered by unchecking the items find no
        // province entry and return early.
        _selectedDistrictMap.Clear();
        foreach (var item in CurrentProvinceDistricts)
        {
            item.IsSelected = false;
        }
        RefreshLocationChipsAndSummary();
    }

    [RelayCommand]
    private void RemoveChip(SelectedDistrictChip chip)
    {
        SetDistrictSelection(chip.ProvinceName, chip.DistrictName, false);
        // The checkbox only exists while its province is the one on display; chips from other
        // provinces affect the map alone.
        if (SelectedProvince != null && string.Equals(SelectedProvince.Name, chip.ProvinceName, StringComparison.OrdinalIgnoreCase))
        {
            var checkbox = CurrentProvinceDistricts.FirstOrDefault(d => d.DistrictName == chip.DistrictName);
            if (checkbox != null) checkbox.IsSelected = false;
        }
        RefreshLocationChipsAndSummary();
    }

    [RelayCommand]
    private async Task StartScrapeAsync()
    {
        BannerWarning = null;
        IsLocationPickerOpen = false;

        var locations = BuildLocationSelections();
        // Locations are built only from the map, so districts checked in other provinces are
        // included even though their checkboxes are not visible.
        var request = new SearchRequest(KeywordsRaw, locations, CustomSubregions, SpeedProfile, HighlightNoWebsite, EnrichWebsites);

        var validation = await _validator.ValidateAsync(request);
        if (!validation.IsValid)
        {
            // All validation messages are joined with spaces into a single banner line.
            BannerWarning = string.Join(" ", validation.Errors.Select(e => e.ErrorMessage));
            return;
        }

        var result = await _orchestrator.StartNewJobAsync(request);
        if (!result.IsSuccess)
        {
            BannerWarning = result.Error;
            return;
        }

        ActiveJobId = result.Value;
        // LoadJobAsync sets ActiveJobId again and pulls status, counters and the first page from
        // the repository.
        await LoadJobAsync(result.Value);
    }

    [RelayCommand]
    private void PauseScrape()
    {
        // Button state is not changed here; it follows the next progress event through
        // UpdateActionButtons.
        _orchestrator.PauseActiveJob();
    }

    [RelayCommand]
    private async Task ResumeScrapeAsync()
    {
        if (!ActiveJobId.HasValue) return;
        BannerWarning = null;

        var result = await _orchestrator.ResumeJobAsync(ActiveJobId.Value);
        if (!result.IsSuccess)
        {
            BannerWarning = result.Error;
            return;
        }

        // Buttons are switched immediately; later progress events overwrite them with the state
        // reported by the job.
        IsRunning = true;
        CanPause = true;
        CanResume = false;
    }

    [RelayCommand]
    private void CancelScrape()
    {
        _orchestrator.CancelActiveJob();
    }

    [RelayCommand]
    private void QuickExport()
    {
        NavigateToExportRequested?.Invoke(this, ActiveJobId);
    }

    [RelayCommand]
    private void SetQuickFilter(ExportFilterPreset preset)
    {
        ActiveQuickFilter = preset;
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage <= 1) return;
        CurrentPage--;
        await RefreshBusinessesGridAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (CurrentPage >= TotalPages) return;
        CurrentPage++;
        await RefreshBusinessesGridAsync();
    }

    [RelayCommand]
    private void CloseDetailDrawer()
    {
        SelectedBusiness = null;
    }

    [RelayCommand]
    private void OpenBusinessDetail(ExtractedBusiness business)
    {
        SelectedBusiness = business;
    }

    [RelayCommand]
    private void OpenExternalUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        // Only absolute http or https addresses go on; anything else returns without opening.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;

        try
        {
            // UseShellExecute hands the address to the system's default handler, normally the
            // browser; any exception from launching is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri.ToString(),
                UseShellExecute = true
            });
        }
        catch { }
    }

    [RelayCommand]
    private void OpenWhatsApp(ExtractedBusiness business)
    {
        if (business == null) return;
        // A stored number takes priority and is turned into a wa.me link; otherwise the stored
        // link is used, and both go through the same URL checks.
        var waLink = !string.IsNullOrWhiteSpace(business.WhatsAppNumber)
            ? $"https://wa.me/{business.WhatsAppNumber}"
            : business.WhatsAppLink;

        OpenExternalUrl(waLink);
    }

    [RelayCommand]
    private void CopyText(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            System.Windows.Clipboard.SetText(value);
        }
    }

    public async Task LoadJobAsync(Guid jobId)
    {
        ActiveJobId = jobId;
        // The page resets before the grid refresh at the end, so a newly opened job always shows
        // its first page.
        CurrentPage = 1;

        var job = await _jobRepository.GetJobAsync(jobId);
        // If the job is missing, the status fields keep their previous values, but the grid is
        // still refreshed for the new id.
        if (job != null)
        {
            JobStatus = job.Status;
            UpdateActionButtons(job.Status);
            TotalQueries = job.TotalQueries;
            CompletedQueries = job.CompletedQueries;
            // Example: 3 of 7 queries done gives 300/7 = 42.86, which rounds to 43.
            ProgressPercent = job.TotalQueries > 0
                ? (int)Math.Round(job.CompletedQueries * 100d / job.TotalQueries)
                : 0;
            ActiveSubQueryText = job.Status == ScrapeJobStatus.Completed
                ? $"{job.Title} · Tamamlandı ({Core.Common.TurkeyTimeHelper.FormatCount(job.TotalFound)} işletme)"
                : $"{job.Title} · {job.CompletedQueries} / {job.TotalQueries} alt sorgu";
            // A job without a last error clears any earlier banner.
            BannerWarning = job.LastError;
        }

        await RefreshBusinessesGridAsync();
    }

    public async Task LoadAndResumeJobAsync(Guid jobId)
    {
        // Loading first sets ActiveJobId, which the resume call needs; without it the resume
        // returns immediately.
        await LoadJobAsync(jobId);
        await ResumeScrapeAsync();
    }

    public async Task RefreshBusinessesGridAsync()
    {
        if (!ActiveJobId.HasValue)
        {
            Businesses.Clear();
            PageInfoText = "0 kayıt";
            return;
        }

        // Page size 80 is the last argument; the page count and record range below assume the same
        // 80.
        var criteria = new LeadFilterCriteria(
            ActiveJobId,
            ActiveQuickFilter,
            TableSearchText,
            SortBy,
            4.0m,
            15,
            CurrentPage,
            80);

        // The version is taken before the await; while the query runs, a filter change or a
        // progress event can start another refresh.
        var version = ++_gridRefreshVersion;
        var pagedResult = await _jobRepository.QueryBusinessesAsync(criteria);
        if (version != _gridRefreshVersion) return; // a newer refresh has started; its rows are shown instead

        // Update counters
        TotalFound = pagedResult.Stats.TotalFound;
        NoWebsiteCount = pagedResult.Stats.NoWebsiteCount;
        MobileCount = pagedResult.Stats.MobileCount;
        EnrichedCount = pagedResult.Stats.EnrichedCount;
        LowRatingCount = pagedResult.Stats.LowRatingOrReviewCount;
        CompletedQueries = pagedResult.Stats.CompletedQueries;
        TotalQueries = pagedResult.Stats.TotalQueries;
        // The counters are overwritten with the repository's stats, so they may replace values
        // that a progress event has just set.
        ProgressPercent = TotalQueries > 0
            ? (int)Math.Round(CompletedQueries * 100d / TotalQueries)
            : 0;

        // Example: 7 of 30 without a website gives 23.33, rounded to 23.3 and formatted with one
        // decimal in the helper's culture after a leading %.
        NoWebsitePercentText = TotalFound > 0
            ? $"%{Math.Round((double)NoWebsiteCount * 100 / TotalFound, 1).ToString("0.0", Core.Common.TurkeyTimeHelper.TrCulture)}"
            : "%0";

        MobilePercentText = TotalFound > 0
            ? $"%{Math.Round((double)MobileCount * 100 / TotalFound, 1).ToString("0.0", Core.Common.TurkeyTimeHelper.TrCulture)}"
            : "%0";

        // Paging properties
        TotalMatchingCount = pagedResult.TotalMatchingCount;
        // Example: 170 matches gives ceil(2.125) = 3 pages; zero matches still gives 1 page.
        TotalPages = Math.Max(1, (int)Math.Ceiling(TotalMatchingCount / 80.0));
        // Assigning CurrentPage does not start a new query, so this clamp only corrects the page
        // numbers shown; the rows are the ones this query returned.
        if (CurrentPage > TotalPages) CurrentPage = TotalPages;

        // For page 3 of 170 matches this gives 161 to 170; with no matches both ends are 0.
        int startRecord = TotalMatchingCount == 0 ? 0 : ((CurrentPage - 1) * 80) + 1;
        int endRecord = Math.Min(TotalMatchingCount, CurrentPage * 80);
        PageInfoText = $"{startRecord} - {endRecord} / {Core.Common.TurkeyTimeHelper.FormatCount(TotalMatchingCount)} kayıt";

        Businesses.Clear();
        foreach (var item in pagedResult.Items)
        {
            Businesses.Add(item);
        }
    }

    private void OnOrchestratorProgressChanged(object? sender, ScrapeProgressEvent e)
    {
        // When there is no current application, the null-conditional call skips the event
        // entirely.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            // Events carrying a real job id switch the view to that job; events with an empty id
            // keep the current job.
            if (e.JobId != Guid.Empty && (!ActiveJobId.HasValue || ActiveJobId.Value != e.JobId))
            {
                ActiveJobId = e.JobId;
            }

            JobStatus = e.Status;
            UpdateActionButtons(e.Status);
            CompletedQueries = e.CompletedQueries;
            TotalQueries = e.TotalQueries;
            TotalFound = e.TotalFound;
            NoWebsiteCount = e.NoWebsiteCount;
            MobileCount = e.MobileCount;
            EnrichedCount = e.EnrichedCount;
            ProgressPercent = e.TotalQueries > 0
                ? (int)Math.Round(e.CompletedQueries * 100d / e.TotalQueries)
                : 0;

            ActiveSubQueryText = string.IsNullOrWhiteSpace(e.StatusMessage)
                ? $"Aktif Alt Sorgu: \"{e.ActiveQueryText}\" · {e.CompletedQueries} / {e.TotalQueries}"
                : $"{e.StatusMessage} ({e.CompletedQueries} / {e.TotalQueries})";

            // The banner is set only for events that need user action; other status messages
            // appear only in the sub-query line and do not clear an existing banner.
            if (e.RequiresUserIntervention && !string.IsNullOrWhiteSpace(e.StatusMessage))
            {
                BannerWarning = e.StatusMessage;
            }

            // Each progress event re-queries the page; older queries still running are dropped by
            // the version check.
            await RefreshBusinessesGridAsync();
        });
    }

    private void UpdateActionButtons(ScrapeJobStatus status)
    {
        // A paused job still counts as running, so the running state stays on while the job can be
        // resumed.
        IsRunning = status == ScrapeJobStatus.Running || status == ScrapeJobStatus.Paused;
        CanPause = status == ScrapeJobStatus.Running;
        // Completed and Running both disable resume; Running is the only state in which pause is
        // enabled.
        CanResume = status == ScrapeJobStatus.Failed || status == ScrapeJobStatus.Paused || status == ScrapeJobStatus.Pending || status == ScrapeJobStatus.Cancelled;
    }

    private void RefreshFilteredProvinces()
    {
        var list = _catalog.SearchProvinces(ProvinceSearchText);
        FilteredProvinces.Clear();
        foreach (var item in list)
        {
            FilteredProvinces.Add(item);
        }
    }

    private void RebuildDistrictCheckboxes()
    {
        CurrentProvinceDistricts.Clear();
        if (SelectedProvince == null) return;

        // A province with no selected districts has no map entry, so every box starts unchecked.
        _selectedDistrictMap.TryGetValue(SelectedProvince.Name, out var selectedSet);

        foreach (var district in SelectedProvince.Districts)
        {
            bool isSelected = selectedSet?.Contains(district) ?? false;
            var item = new DistrictSelectItem(SelectedProvince.Name, district, isSelected);

            // Each checkbox writes its own changes back to the map and refreshes the chips, which
            // keeps the map and the checkboxes in step.
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(DistrictSelectItem.IsSelected))
                {
                    SetDistrictSelection(item.ProvinceName, item.DistrictName, item.IsSelected);
                    RefreshLocationChipsAndSummary();
                }
            };

            CurrentProvinceDistricts.Add(item);
        }
    }

    private void SetDistrictSelection(string province, string district, bool selected)
    {
        if (!_selectedDistrictMap.TryGetValue(province, out var set))
        {
            // Deselecting in a province that has no entry is a no-op and creates no empty set.
            if (!selected) return;
            // District names are compared case-insensitively using the helper's culture, while
            // province keys use ordinal case-insensitive comparison.
            set = new HashSet<string>(StringComparer.Create(Core.Common.TurkeyTimeHelper.TrCulture, true));
            _selectedDistrictMap[province] = set;
        }

        if (selected)
        {
            set.Add(district);
        }
        else
        {
            set.Remove(district);
            if (set.Count == 0)
            {
                // Removing emptied provinces keeps the map to provinces with at least one
                // district, which the single-province summary depends on.
                _selectedDistrictMap.Remove(province);
            }
        }
    }

    private void RefreshLocationChipsAndSummary()
    {
        VisibleLocationChips.Clear();
        int totalDistricts = 0;

        foreach (var entry in _selectedDistrictMap)
        {
            foreach (var dist in entry.Value)
            {
                totalDistricts++;
                // Counting continues past the chip cap. For example, 2 provinces with 11 districts
                // show 8 chips and "2 İl · 11 İlçe Seçili".
                if (VisibleLocationChips.Count < 8)
                {
                    VisibleLocationChips.Add(new SelectedDistrictChip(entry.Key, dist));
                }
            }
        }

        if (totalDistricts == 0)
        {
            LocationSummaryText = "İl ve İlçe Seçin...";
        }
        else if (_selectedDistrictMap.Count == 1)
        {
            var firstProvince = _selectedDistrictMap.Keys.First();
            LocationSummaryText = $"{firstProvince} — {totalDistricts} İlçe Seçili";
        }
        else
        {
            LocationSummaryText = $"{_selectedDistrictMap.Count} İl · {totalDistricts} İlçe Seçili";
        }
    }

    private List<LocationSelection> BuildLocationSelections()
    {
        // Each province becomes one selection that holds a copy of its district names.
        return _selectedDistrictMap
            .Where(kv => kv.Value.Count > 0)
            .Select(kv => new LocationSelection(kv.Key, kv.Value.ToList()))
            .ToList();
    }

    partial void OnProvinceSearchTextChanged(string value)
    {
        // Re-queries the catalog on every keystroke and replaces the whole list.
        RefreshFilteredProvinces();
    }

    partial void OnSelectedProvinceChanged(ProvinceInfo? value)
    {
        // Also runs when the province is set to null, which leaves the district list empty.
        RebuildDistrictCheckboxes();
    }

    partial void OnActiveQuickFilterChanged(ExportFilterPreset value)
    {
        // The page is reset before the refresh starts so that the query asks for page 1; the
        // refresh is not awaited.
        CurrentPage = 1;
        _ = RefreshBusinessesGridAsync();
    }

    partial void OnTableSearchTextChanged(string value)
    {
        // Every change to the search text starts a refresh; the version counter ensures only the
        // latest one fills the grid.
        CurrentPage = 1;
        _ = RefreshBusinessesGridAsync();
    }

    partial void OnSortByChanged(string value)
    {
        // A change of sort order returns to page 1, the same as a filter or search change.
        CurrentPage = 1;
        _ = RefreshBusinessesGridAsync();
    }
}
