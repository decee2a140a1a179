/*
 * Runs a marks-entry screen in two modes, exam and AOI, each with cascading pick lists: subject
 * leads to classes, class leads to streams and to papers or assessments. LoadBootstrapAsync fills
 * these lists from MarksEntryService. The current picks build a MarksScope, and LoadScopeAsync
 * fetches that scope's workflow status, students, web marks, locally queued edits, audit text and
 * config. Row edits are compared with a baseline of web marks and written to MarkQueue. Save,
 * submit, lock, sync, import and clear push changes and then reload. Changing the mode or any
 * scope pick clears the loaded scope, and actions run only while the picks still match it.
 * Per-operation request counters drop results from async loads that a newer call has overtaken.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using RalbeTec.Helpers;
using RalbeTec.Models;
using RalbeTec.Services;
using Microsoft.VisualBasic.FileIO;

namespace RalbeTec.ViewModels;

public sealed class MarksEntryViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly AsyncRelayCommand _loadBootstrapCommand;
    private readonly AsyncRelayCommand _loadScopeCommand;
    private readonly AsyncRelayCommand _saveDraftCommand;
    private readonly AsyncRelayCommand _submitCommand;
    private readonly AsyncRelayCommand _lockCommand;
    private readonly AsyncRelayCommand _refreshCommand;
    private readonly AsyncRelayCommand _downloadTemplateCommand;
    private readonly AsyncRelayCommand _syncCurrentScopeCommand;
    private readonly AsyncRelayCommand _applyImportCommand;
    private readonly AsyncRelayCommand _clearMarksCommand;
    private readonly AsyncRelayCommand _pullWebChangesCommand;
    private readonly RelayCommand _selectExamModeCommand;
    private readonly RelayCommand _selectAoiModeCommand;
    private readonly RelayCommand _selectBulkTabCommand;
    private readonly RelayCommand _selectSingleTabCommand;
    private readonly RelayCommand _selectImportTabCommand;
    /// <summary>
    /// Rows parsed from the chosen CSV file, each keyed by header name (case-insensitive). They are
    /// cleared when the scope is invalidated and after a successful import, but not when an import
    /// fails.
    /// </summary>
    private readonly List<Dictionary<string, string>> _importRows = [];
    /// <summary>
    /// Web mark for each student id as last loaded or pulled. OnStudentChanged compares edits with
    /// it to decide between queueing and removing, and PullWebChangesAsync uses it as the common
    /// ancestor in its three-way compare.
    /// </summary>
    private readonly Dictionary<string, string> _baselineMarks = [];

    /// <summary>
    /// Scope whose rows are on screen. It stays null until every stage of LoadScopeAsync passes,
    /// and InvalidateLoadedScope resets it. Actions reach it only through GetLoadedScopeOrNull.
    /// </summary>
    private MarksScope? _currentScope;
    private bool _isBusy;
    private bool _isPrimarySchool;
    private MarksEntryStudentViewModel? _selectedStudent;
    private List<ClassWithStreams> _classesWithStreams = [];
    private List<AssignedSubjectInfo> _examSubjects = [];
    private List<AssignedSubjectInfo> _aoiSubjects = [];
    /// <summary>
    /// Each counter is incremented at the start of its operation and rechecked after each await.
    /// For example, picking class A and then class B starts paper requests 1 and 2. When request 1
    /// returns, the counter is already 2, so its papers are thrown away.
    /// </summary>
    private int _loadScopeRequestId;
    private int _examPapersRequestId;
    private int _aoiAssessmentsRequestId;
    /// <summary>
    /// Holds "bulk", "single" or "import", as set by the three tab commands.
    /// </summary>
    private string _entryTab = "bulk";

    public ObservableCollection<OptionItem> AcademicTerms { get; } = [];
    public ObservableCollection<OptionItem> ExamSetups { get; } = [];
    public ObservableCollection<OptionItem> ExamSubjects { get; } = [];
    public ObservableCollection<OptionItem> ExamClasses { get; } = [];
    public ObservableCollection<OptionItem> ExamStreams { get; } = [];
    public ObservableCollection<OptionItem> ExamPapers { get; } = [];
    public ObservableCollection<OptionItem> AoiSubjects { get; } = [];
    public ObservableCollection<OptionItem> AoiClasses { get; } = [];
    public ObservableCollection<OptionItem> AoiStreams { get; } = [];
    public ObservableCollection<OptionItem> AoiAssessments { get; } = [];
    public ObservableCollection<MarksEntryStudentViewModel> Students { get; } = [];
    public ObservableCollection<MarksEntryStudentViewModel> VisibleStudents { get; } = [];

    private string _title = "Marks Entry";
    public string Title { get => _title; set => SetProperty(ref _title, value); }

    private string _subtitle = "Enter and manage marks from the desktop client.";
    public string Subtitle { get => _subtitle; set => SetProperty(ref _subtitle, value); }

    private string _mode = "exam";
    public string Mode
    {
        get => _mode;
        set
        {
            // A mode switch only clears the loaded scope; no load starts until LoadScopeCommand
            // runs.
            if (!SetProperty(ref _mode, value)) return;
            OnPropertyChanged(nameof(IsExamMode));
            OnPropertyChanged(nameof(IsAoiMode));
            InvalidateLoadedScope();
        }
    }

    public bool IsExamMode => string.Equals(Mode, "exam", StringComparison.OrdinalIgnoreCase);
    public bool IsAoiMode => string.Equals(Mode, "aoi", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The AOI mode command's CanExecute reads IsAoiAvailable, so it has to be re-queried whenever
    /// this flag flips.
    /// </summary>
    public bool IsPrimarySchool { get => _isPrimarySchool; set { if (!SetProperty(ref _isPrimarySchool, value)) return; _selectAoiModeCommand.RaiseCanExecuteChanged(); OnPropertyChanged(nameof(IsAoiAvailable)); } }
    public bool IsAoiAvailable => !IsPrimarySchool;

    public string EntryTab
    {
        get => _entryTab;
        set
        {
            if (!SetProperty(ref _entryTab, value)) return;
            OnPropertyChanged(nameof(IsBulkTab));
            OnPropertyChanged(nameof(IsSingleTab));
            OnPropertyChanged(nameof(IsImportTab));
            OnPropertyChanged(nameof(ShowStudentList));
        }
    }

    public bool IsBulkTab => EntryTab == "bulk";
    public bool IsSingleTab => EntryTab == "single";
    public bool IsImportTab => EntryTab == "import";
    public bool ShowStudentList => !IsImportTab;
    /// <summary>
    /// Holds "TOPIC" or "ACTIVITY"; any value other than "ACTIVITY" is treated as topic mode by the
    /// scope builder and the assessment loader.
    /// </summary>
    private string _aoiEntryMode = "TOPIC";
    public string AoiEntryMode
    {
        get => _aoiEntryMode;
        set
        {
            if (!SetProperty(ref _aoiEntryMode, value)) return;
            InvalidateLoadedScope();
            OnPropertyChanged(nameof(AoiAssessmentLabel));
            // The assessment list comes from a different source in each entry mode, so it is
            // refetched. While busy, such as during bootstrap, this is skipped, and the later
            // RefreshAoiScopeOptionsAsync call reloads the list instead.
            if (!IsBusy) _ = RefreshAoiAssessmentsAsync();
        }
    }
    public string AoiAssessmentLabel => AoiEntryMode.Equals("ACTIVITY", StringComparison.OrdinalIgnoreCase) ? "Activity" : "Topic";

    private string _selectedExamSetupId = string.Empty;
    public string SelectedExamSetupId
    {
        get => _selectedExamSetupId;
        set
        {
            if (!SetProperty(ref _selectedExamSetupId, value)) return;
            InvalidateLoadedScope();
            // Unlike the subject and class setters, this one refreshes even while busy. During
            // bootstrap that overlaps with the explicit refresh that follows, and the paper
            // request counter keeps only the later result.
            _ = RefreshExamScopeOptionsAsync();
        }
    }

    private string _selectedExamSubjectId = string.Empty;
    public string SelectedExamSubjectId
    {
        get => _selectedExamSubjectId;
        set
        {
            if (!SetProperty(ref _selectedExamSubjectId, value)) return;
            InvalidateLoadedScope();
            // Skipped while busy because LoadBootstrapAsync awaits RefreshExamScopeOptionsAsync
            // itself after setting its picks.
            if (!IsBusy) _ = RefreshExamScopeOptionsAsync();
        }
    }

    private string _selectedExamClassId = string.Empty;
    public string SelectedExamClassId
    {
        get => _selectedExamClassId;
        set
        {
            if (!SetProperty(ref _selectedExamClassId, value)) return;
            InvalidateLoadedScope();
            // Streams come from data already in memory, so they are rebuilt at once; papers need a
            // service call.
            RefreshExamStreams();
            if (!IsBusy) _ = RefreshExamPapersAsync();
        }
    }

    /// <summary>
    /// "ALL" matches the "All streams" entry that RefreshExamStreams always puts first.
    /// </summary>
    private string _selectedExamStreamName = "ALL";
    public string SelectedExamStreamName
    {
        get => _selectedExamStreamName;
        set
        {
            if (!SetProperty(ref _selectedExamStreamName, value)) return;
            InvalidateLoadedScope();
        }
    }

    private string _selectedExamPaperId = string.Empty;
    public string SelectedExamPaperId
    {
        get => _selectedExamPaperId;
        set
        {
            if (!SetProperty(ref _selectedExamPaperId, value)) return;
            InvalidateLoadedScope();
        }
    }

    private string _selectedAoiTermRunId = string.Empty;
    public string SelectedAoiTermRunId
    {
        get => _selectedAoiTermRunId;
        set
        {
            if (!SetProperty(ref _selectedAoiTermRunId, value)) return;
            InvalidateLoadedScope();
        }
    }

    private string _selectedAoiSubjectId = string.Empty;
    public string SelectedAoiSubjectId
    {
        get => _selectedAoiSubjectId;
        set
        {
            if (!SetProperty(ref _selectedAoiSubjectId, value)) return;
            InvalidateLoadedScope();
            if (!IsBusy) _ = RefreshAoiScopeOptionsAsync();
        }
    }

    private string _selectedAoiClassId = string.Empty;
    public string SelectedAoiClassId
    {
        get => _selectedAoiClassId;
        set
        {
            if (!SetProperty(ref _selectedAoiClassId, value)) return;
            InvalidateLoadedScope();
            RefreshAoiStreams();
            if (!IsBusy) _ = RefreshAoiAssessmentsAsync();
        }
    }

    private string _selectedAoiStreamName = "ALL";
    public string SelectedAoiStreamName
    {
        get => _selectedAoiStreamName;
        set
        {
            if (!SetProperty(ref _selectedAoiStreamName, value)) return;
            InvalidateLoadedScope();
        }
    }

    private string _selectedAoiAssessmentId = string.Empty;
    public string SelectedAoiAssessmentId
    {
        get => _selectedAoiAssessmentId;
        set
        {
            if (!SetProperty(ref _selectedAoiAssessmentId, value)) return;
            InvalidateLoadedScope();
        }
    }

    private string _outOfText = "100";
    public string OutOfText
    {
        get => _outOfText;
        set
        {
            if (!SetProperty(ref _outOfText, value)) return;
            // Only when the loaded scope still matches the picks is the new maximum pushed into
            // that scope's queued changes. Values that do not parse, or are zero or below, are
            // ignored there.
            if (GetLoadedScopeOrNull() is { } scope) _ = UpdateQueuedOutOfAsync(scope, value);
        }
    }

    private string _query = string.Empty;
    public string Query
    {
        get => _query;
        // Each change refilters VisibleStudents from the full Students list.
        set { if (SetProperty(ref _query, value)) RebuildVisibleStudents(); }
    }

    private string _workflowStatus = "DRAFT";
    public string WorkflowStatus
    {
        get => _workflowStatus;
        set
        {
            // The value is normalised before comparing, so "in_progress" is stored as "DRAFT".
            // Each real change updates the editable flag on every row.
            if (!SetProperty(ref _workflowStatus, NormalizeWorkflowStatus(value))) return;
            OnPropertyChanged(nameof(CanEditMarks));
            UpdateRowsEditableState();
        }
    }

    /// <summary>
    /// Rows are editable only in DRAFT; SUBMITTED, APPROVED and LOCKED are all read-only.
    /// </summary>
    public bool CanEditMarks => string.Equals(WorkflowStatus, "DRAFT", StringComparison.OrdinalIgnoreCase);

    private string _message = string.Empty;
    public string Message { get => _message; set => SetProperty(ref _message, value); }

    private string _auditText = string.Empty;
    public string AuditText { get => _auditText; set => SetProperty(ref _auditText, value); }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // Every async command shares the !IsBusy predicate, so all of them must re-query
            // CanExecute on each change.
            if (!SetProperty(ref _isBusy, value)) return;
            _loadBootstrapCommand.RaiseCanExecuteChanged();
            _loadScopeCommand.RaiseCanExecuteChanged();
            _saveDraftCommand.RaiseCanExecuteChanged();
            _submitCommand.RaiseCanExecuteChanged();
            _lockCommand.RaiseCanExecuteChanged();
            _refreshCommand.RaiseCanExecuteChanged();
            _downloadTemplateCommand.RaiseCanExecuteChanged();
            _syncCurrentScopeCommand.RaiseCanExecuteChanged();
            _applyImportCommand.RaiseCanExecuteChanged();
            _clearMarksCommand.RaiseCanExecuteChanged();
            _pullWebChangesCommand.RaiseCanExecuteChanged();
        }
    }

    private string _importFileName = string.Empty;
    public string ImportFileName { get => _importFileName; set => SetProperty(ref _importFileName, value); }

    private string _importPreviewText = string.Empty;
    public string ImportPreviewText { get => _importPreviewText; set => SetProperty(ref _importPreviewText, value); }

    private string _deadlineText = string.Empty;
    public string DeadlineText { get => _deadlineText; set => SetProperty(ref _deadlineText, value); }

    private string _feeRuleText = string.Empty;
    public string FeeRuleText { get => _feeRuleText; set => SetProperty(ref _feeRuleText, value); }

    private string _webChangesText = string.Empty;
    public string WebChangesText { get => _webChangesText; set => SetProperty(ref _webChangesText, value); }

    public MarksEntryStudentViewModel? SelectedStudent
    {
        get => _selectedStudent;
        set
        {
            if (!SetProperty(ref _selectedStudent, value)) return;
            OnPropertyChanged(nameof(SelectedStudentSummary));
        }
    }

    /// <summary>
    /// Rebuilt on demand; OnStudentChanged and the SelectedStudent setter raise its change notice
    /// so a mark edit refreshes the text.
    /// </summary>
    public string SelectedStudentSummary => SelectedStudent is null
        ? "No student selected."
        : $"{SelectedStudent.Name} | {SelectedStudent.AdmissionNo} | {SelectedStudent.StreamName} | {SelectedStudent.Mark}";

    public System.Windows.Input.ICommand LoadBootstrapCommand => _loadBootstrapCommand;
    public System.Windows.Input.ICommand LoadScopeCommand => _loadScopeCommand;
    public System.Windows.Input.ICommand SaveDraftCommand => _saveDraftCommand;
    public System.Windows.Input.ICommand SubmitCommand => _submitCommand;
    public System.Windows.Input.ICommand LockCommand => _lockCommand;
    public System.Windows.Input.ICommand RefreshCommand => _refreshCommand;
    public System.Windows.Input.ICommand DownloadTemplateCommand => _downloadTemplateCommand;
    public System.Windows.Input.ICommand SyncCurrentScopeCommand => _syncCurrentScopeCommand;
    public System.Windows.Input.ICommand ApplyImportCommand => _applyImportCommand;
    public System.Windows.Input.ICommand ClearMarksCommand => _clearMarksCommand;
    public System.Windows.Input.ICommand PullWebChangesCommand => _pullWebChangesCommand;
    public System.Windows.Input.ICommand SelectExamModeCommand => _selectExamModeCommand;
    public System.Windows.Input.ICommand SelectAoiModeCommand => _selectAoiModeCommand;
    public System.Windows.Input.ICommand SelectBulkTabCommand => _selectBulkTabCommand;
    public System.Windows.Input.ICommand SelectSingleTabCommand => _selectSingleTabCommand;
    public System.Windows.Input.ICommand SelectImportTabCommand => _selectImportTabCommand;

    public MarksEntryViewModel(AppServices services)
    {
        _services = services;
        // All async commands are disabled while busy. The AOI mode command is enabled only when
        // the institution is not a primary school.
        _loadBootstrapCommand = new AsyncRelayCommand(LoadBootstrapAsync, () => !IsBusy);
        _loadScopeCommand = new AsyncRelayCommand(LoadScopeAsync, () => !IsBusy);
        _saveDraftCommand = new AsyncRelayCommand(SaveDraftAsync, () => !IsBusy);
        _submitCommand = new AsyncRelayCommand(SubmitAsync, () => !IsBusy);
        _lockCommand = new AsyncRelayCommand(LockAsync, () => !IsBusy);
        _refreshCommand = new AsyncRelayCommand(RefreshCurrentScopeAsync, () => !IsBusy);
        _downloadTemplateCommand = new AsyncRelayCommand(DownloadTemplateAsync, () => !IsBusy);
        _syncCurrentScopeCommand = new AsyncRelayCommand(SyncCurrentScopeAsync, () => !IsBusy);
        _applyImportCommand = new AsyncRelayCommand(ApplyImportAsync, () => !IsBusy);
        _clearMarksCommand = new AsyncRelayCommand(ClearMarksAsync, () => !IsBusy);
        _pullWebChangesCommand = new AsyncRelayCommand(PullWebChangesAsync, () => !IsBusy);
        _selectExamModeCommand = new RelayCommand(() => Mode = "exam");
        _selectAoiModeCommand = new RelayCommand(() => Mode = "aoi", () => IsAoiAvailable);
        _selectBulkTabCommand = new RelayCommand(() => EntryTab = "bulk");
        _selectSingleTabCommand = new RelayCommand(() => EntryTab = "single");
        _selectImportTabCommand = new RelayCommand(() => EntryTab = "import");
    }

    public async Task InitializeAsync() => await LoadBootstrapAsync();

    /// <summary>
    /// A blank path clears the pending import. Otherwise the whole file is parsed before any state
    /// changes, and a parse error propagates to the caller with the old rows left in place. The
    /// preview shows up to five rows as key=value pairs. For example, the header "adm,mark" with
    /// the row "A1,45" previews as "adm=A1, mark=45".
    /// </summary>
    public async Task SetImportFileAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            ImportFileName = string.Empty;
            ImportPreviewText = string.Empty;
            _importRows.Clear();
            return;
        }

        var rows = ParseCsvFile(path);
        _importRows.Clear();
        _importRows.AddRange(rows);
        ImportFileName = Path.GetFileName(path);
        ImportPreviewText = rows.Count == 0
            ? "No rows found."
            : string.Join(Environment.NewLine, rows.Take(5).Select(row => string.Join(", ", row.Select(kv => $"{kv.Key}={kv.Value}"))));
        Message = rows.Count == 0 ? "No import rows were parsed from the selected file." : $"Loaded {rows.Count} import row(s).";
    }

    /// <summary>
    /// The order matters. The institution is read first because IsPrimarySchool decides whether AOI
    /// subjects are fetched, and classes with streams must be in memory before any stream list is
    /// rebuilt. The setters run while IsBusy is true, so their own refreshes are skipped. The
    /// explicit refresh calls then fill the class, stream, paper and assessment lists before the
    /// exam scope is loaded. Any failure is shown in Message.
    /// </summary>
    private async Task LoadBootstrapAsync()
    {
        IsBusy = true;
        Message = string.Empty;
        try
        {
            var institution = await _services.MarksEntryService.LoadInstitutionAsync();
            IsPrimarySchool = string.Equals(institution.InstitutionType, "PRIMARY_SCHOOL", StringComparison.OrdinalIgnoreCase);
            AoiEntryMode = institution.AoiEntryMode;

            _classesWithStreams = await _services.MarksEntryService.LoadClassesWithStreamsAsync();

            var terms = await _services.MarksEntryService.LoadAcademicTermsAsync();
            AcademicTerms.Clear();
            foreach (var term in terms)
                AcademicTerms.Add(term);

            var examSetups = await _services.MarksEntryService.LoadExamSetupsAsync();
            ExamSetups.Clear();
            foreach (var setup in examSetups)
                ExamSetups.Add(setup);

            _examSubjects = await _services.MarksEntryService.LoadAssignedSubjectsAsync(false);
            // Primary schools get an empty AOI subject list, which leaves every AOI pick list
            // empty.
            _aoiSubjects = IsAoiAvailable
                ? await _services.MarksEntryService.LoadAssignedSubjectsAsync(true)
                : [];
            ExamSubjects.Clear();
            foreach (var subject in _examSubjects)
                ExamSubjects.Add(new OptionItem(subject.SubjectId, FormatSubjectLabel(subject)));

            AoiSubjects.Clear();
            foreach (var subject in _aoiSubjects)
                AoiSubjects.Add(new OptionItem(subject.SubjectId, FormatSubjectLabel(subject)));

            // With no setups or terms the pick becomes empty, so BuildCurrentScope returns null
            // and LoadScopeAsync only asks for a selection.
            SelectedExamSetupId = ExamSetups.FirstOrDefault()?.Value ?? string.Empty;
            SelectedAoiTermRunId = AcademicTerms.FirstOrDefault()?.Value ?? string.Empty;
            // Subjects are overwritten only when at least one exists, so an empty list keeps
            // whatever id was picked before.
            if (ExamSubjects.Count > 0)
                SelectedExamSubjectId = ExamSubjects[0].Value;
            if (AoiSubjects.Count > 0)
                SelectedAoiSubjectId = AoiSubjects[0].Value;

            await RefreshExamScopeOptionsAsync();
            await RefreshAoiScopeOptionsAsync();

            // If the mode is already "exam", the setter returns early and nothing is invalidated.
            Mode = "exam";
            await LoadScopeAsync();
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The class list comes from the picked subject's assigned classes; an unknown subject gives an
    /// empty list. The previous class is kept if it is still offered, otherwise the first one is
    /// taken. Setting a new class runs its setter too, so papers may be requested twice, and the
    /// request counter keeps only the latest answer.
    /// </summary>
    private async Task RefreshExamScopeOptionsAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedExamSubjectId))
        {
            ExamClasses.Clear();
            ExamStreams.Clear();
            ExamPapers.Clear();
            return;
        }

        var subject = _examSubjects.FirstOrDefault(s => s.SubjectId == SelectedExamSubjectId);
        ExamClasses.Clear();
        foreach (var cls in subject?.Classes ?? [])
            ExamClasses.Add(cls);

        if (string.IsNullOrWhiteSpace(SelectedExamClassId) || !ExamClasses.Any(c => c.Value == SelectedExamClassId))
            SelectedExamClassId = ExamClasses.FirstOrDefault()?.Value ?? string.Empty;

        RefreshExamStreams();
        await RefreshExamPapersAsync();
    }

    /// <summary>
    /// Mirrors the exam refresh for AOI: classes come from the picked AOI subject, the previous
    /// class is kept if still offered, and then streams and assessments are rebuilt.
    /// </summary>
    private async Task RefreshAoiScopeOptionsAsync()
    {
        if (string.IsNullOrWhiteSpace(SelectedAoiSubjectId))
        {
            AoiClasses.Clear();
            AoiStreams.Clear();
            AoiAssessments.Clear();
            return;
        }

        var subject = _aoiSubjects.FirstOrDefault(s => s.SubjectId == SelectedAoiSubjectId);
        AoiClasses.Clear();
        foreach (var cls in subject?.Classes ?? [])
            AoiClasses.Add(cls);

        if (string.IsNullOrWhiteSpace(SelectedAoiClassId) || !AoiClasses.Any(c => c.Value == SelectedAoiClassId))
            SelectedAoiClassId = AoiClasses.FirstOrDefault()?.Value ?? string.Empty;

        RefreshAoiStreams();
        await RefreshAoiAssessmentsAsync();
    }

    /// <summary>
    /// The list always starts with "ALL", so a stream that the new class lacks falls back to "ALL".
    /// A class missing from _classesWithStreams gets only that entry.
    /// </summary>
    private void RefreshExamStreams()
    {
        ExamStreams.Clear();
        var classWithStreams = _classesWithStreams.FirstOrDefault(c => c.Id == SelectedExamClassId);
        ExamStreams.Add(new OptionItem("ALL", "All streams"));
        foreach (var stream in classWithStreams?.Streams ?? Array.Empty<StreamInfo>())
            ExamStreams.Add(new OptionItem(stream.Name, BuildStreamLabel(stream)));

        if (string.IsNullOrWhiteSpace(SelectedExamStreamName) || !ExamStreams.Any(s => s.Value == SelectedExamStreamName))
            SelectedExamStreamName = ExamStreams.FirstOrDefault()?.Value ?? "ALL";
    }

    /// <summary>
    /// Same as RefreshExamStreams, but for the AOI class and stream picks.
    /// </summary>
    private void RefreshAoiStreams()
    {
        AoiStreams.Clear();
        var classWithStreams = _classesWithStreams.FirstOrDefault(c => c.Id == SelectedAoiClassId);
        AoiStreams.Add(new OptionItem("ALL", "All streams"));
        foreach (var stream in classWithStreams?.Streams ?? Array.Empty<StreamInfo>())
            AoiStreams.Add(new OptionItem(stream.Name, BuildStreamLabel(stream)));

        if (string.IsNullOrWhiteSpace(SelectedAoiStreamName) || !AoiStreams.Any(s => s.Value == SelectedAoiStreamName))
            SelectedAoiStreamName = AoiStreams.FirstOrDefault()?.Value ?? "ALL";
    }

    private async Task RefreshExamPapersAsync()
    {
        // The counter is bumped before the blank check, so a call that only empties the list still
        // makes any in-flight fetch stale.
        var requestId = Interlocked.Increment(ref _examPapersRequestId);
        var classId = SelectedExamClassId;
        var subjectId = SelectedExamSubjectId;

        if (string.IsNullOrWhiteSpace(classId) || string.IsNullOrWhiteSpace(subjectId))
        {
            ExamPapers.Clear();
            return;
        }

        var papers = await _services.MarksEntryService.LoadPapersAsync(classId, subjectId);
        // The result is dropped if a newer request started or the class or subject changed during
        // the await, so an old answer never replaces the list for the current picks.
        if (requestId != _examPapersRequestId ||
            !string.Equals(classId, SelectedExamClassId, StringComparison.Ordinal) ||
            !string.Equals(subjectId, SelectedExamSubjectId, StringComparison.Ordinal))
        {
            return;
        }

        ExamPapers.Clear();
        foreach (var paper in papers)
            ExamPapers.Add(paper);

        // Keeps the chosen paper if it is still offered, otherwise takes the first one or none.
        if (string.IsNullOrWhiteSpace(SelectedExamPaperId) || !ExamPapers.Any(p => p.Value == SelectedExamPaperId))
            SelectedExamPaperId = ExamPapers.FirstOrDefault()?.Value ?? string.Empty;
    }

    /// <summary>
    /// In ACTIVITY mode the choices are the institution's AoiActivities, read again from the
    /// service; otherwise they are the topics for the picked class and subject. Both paths drop
    /// their result if the request, class, subject or entry mode changed during the await.
    /// </summary>
    private async Task RefreshAoiAssessmentsAsync()
    {
        var requestId = Interlocked.Increment(ref _aoiAssessmentsRequestId);
        var classId = SelectedAoiClassId;
        var subjectId = SelectedAoiSubjectId;
        var entryMode = AoiEntryMode;

        if (string.IsNullOrWhiteSpace(classId) || string.IsNullOrWhiteSpace(subjectId))
        {
            AoiAssessments.Clear();
            return;
        }

        if (string.Equals(entryMode, "ACTIVITY", StringComparison.OrdinalIgnoreCase))
        {
            var institution = await _services.MarksEntryService.LoadInstitutionAsync();
            if (requestId != _aoiAssessmentsRequestId ||
                !string.Equals(classId, SelectedAoiClassId, StringComparison.Ordinal) ||
                !string.Equals(subjectId, SelectedAoiSubjectId, StringComparison.Ordinal) ||
                !string.Equals(entryMode, AoiEntryMode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            AoiAssessments.Clear();
            foreach (var item in institution.AoiActivities)
                AoiAssessments.Add(item);
        }
        else
        {
            var topics = await _services.MarksEntryService.LoadAoiTopicsAsync(classId, subjectId);
            if (requestId != _aoiAssessmentsRequestId ||
                !string.Equals(classId, SelectedAoiClassId, StringComparison.Ordinal) ||
                !string.Equals(subjectId, SelectedAoiSubjectId, StringComparison.Ordinal) ||
                !string.Equals(entryMode, AoiEntryMode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            AoiAssessments.Clear();
            foreach (var topic in topics)
                AoiAssessments.Add(topic);
        }

        // Keeps the chosen assessment if it is still offered, otherwise takes the first one or
        // none.
        if (string.IsNullOrWhiteSpace(SelectedAoiAssessmentId) || !AoiAssessments.Any(a => a.Value == SelectedAoiAssessmentId))
            SelectedAoiAssessmentId = AoiAssessments.FirstOrDefault()?.Value ?? string.Empty;
    }

    /// <summary>
    /// After every await the method checks that this request is still the newest and that the picks
    /// still build the same scope; if not, it stops silently. _currentScope is set only after all
    /// stages pass, so actions refuse a half-loaded scope. A failure clears the screen only if it
    /// belongs to the current request.
    /// </summary>
    private async Task LoadScopeAsync()
    {
        var scope = BuildCurrentScope();
        if (scope is null)
        {
            Message = "Select the required marks scope first.";
            return;
        }

        var requestId = Interlocked.Increment(ref _loadScopeRequestId);
        IsBusy = true;
        Message = string.Empty;
        try
        {
            // Set before the rows are built, because each row takes CanEditMarks at construction.
            WorkflowStatus = await _services.MarksEntryService.LoadWorkflowStatusAsync(scope);
            if (!IsCurrentLoadScopeRequest(requestId, scope))
                return;

            await LoadRowsForScopeAsync(scope, requestId);
            if (!IsCurrentLoadScopeRequest(requestId, scope))
                return;

            AuditText = await _services.MarksEntryService.LoadAuditTextAsync(scope);
            if (!IsCurrentLoadScopeRequest(requestId, scope))
                return;

            // Load deadline/fee config for exam scopes
            if (scope.Mode == "exam" && !string.IsNullOrWhiteSpace(scope.ExamSetupId))
            {
                var cfg = await _services.MarksEntryService.LoadConfigAsync(scope.ExamSetupId);
                if (!IsCurrentLoadScopeRequest(requestId, scope))
                    return;
                // ApplyConfig also handles a null config by clearing both texts.
                ApplyConfig(cfg);
            }
            else
            {
                DeadlineText = string.Empty;
                FeeRuleText = string.Empty;
            }

            if (!IsCurrentLoadScopeRequest(requestId, scope))
                return;

            _currentScope = scope;
            Message = "Scope loaded.";
        }
        catch (Exception ex)
        {
            // A failure from an overtaken request is ignored, so it cannot wipe rows that a newer
            // load has already shown.
            if (IsCurrentLoadScopeRequest(requestId, scope))
            {
                InvalidateLoadedScope();
                Message = ex.Message;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshCurrentScopeAsync()
    {
        // Both branches reload the scope built from the current picks, whether or not one was
        // loaded.
        if (_currentScope is null)
        {
            await LoadScopeAsync();
            return;
        }
        await LoadScopeAsync();
    }

    /// <summary>
    /// Students, web marks and this user's queued edits are fetched in turn. Nothing on screen
    /// changes until the staleness check passes. A duplicate student id among the queued rows would
    /// make ToDictionary throw, which LoadScopeAsync reports in Message.
    /// </summary>
    private async Task LoadRowsForScopeAsync(MarksScope scope, int requestId)
    {
        var students = await _services.MarksEntryService.LoadStudentsAsync(scope);
        var marks = await _services.MarksEntryService.LoadMarksAsync(scope);
        var queued = await _services.MarkQueue.GetScopeAsync(scope, _services.Auth.CurrentUserKey);
        if (!IsCurrentLoadScopeRequest(requestId, scope))
            return;
        var queuedByStudent = queued.ToDictionary(row => row.StudentId, row => row);

        Students.Clear();
        _baselineMarks.Clear();
        foreach (var student in students)
        {
            marks.Marks.TryGetValue(student.StudentId, out var webMark);
            var webRaw = webMark?.Mark ?? string.Empty;
            // The queued local mark wins for display, but the baseline is always the web mark, so
            // a queued row still counts as changed. For example, with web "45" and queued "50" the
            // row shows 50; editing it back to 45 removes the queued entry.
            var localRaw = queuedByStudent.TryGetValue(student.StudentId, out var localMark) ? localMark.RawMark : webRaw;
            _baselineMarks[student.StudentId] = webRaw;
            Students.Add(new MarksEntryStudentViewModel(
                student.StudentId,
                student.AdmissionNo,
                student.Name,
                student.StreamName,
                student.FeeStatus,
                webRaw,
                localRaw,
                webMark?.Grade ?? string.Empty,
                CanEditMarks,
                OnStudentChanged));
        }

        // The server's detected maximum is adopted only while OutOfText is blank or still "100",
        // and a null DetectedOutOf fails the pattern. For example, detected 50 turns "100" into
        // "50", but a typed "80" stays.
        if (marks.DetectedOutOf is > 0 && IsDefaultOutOf)
            OutOfText = marks.DetectedOutOf.Value.ToString(CultureInfo.InvariantCulture);

        UpdateRowsEditableState();
        RebuildVisibleStudents();
        SelectedStudent = VisibleStudents.FirstOrDefault();
    }

    /// <summary>
    /// Passed to every row as its change callback, and ignored when no scope is loaded. A mark
    /// equal to the baseline, ignoring case, removes the queued entry; any other value is upserted
    /// with the current maximum and a Unix-millisecond timestamp. The queue calls are not awaited,
    /// so their errors do not reach Message.
    /// </summary>
    private void OnStudentChanged(MarksEntryStudentViewModel row)
    {
        if (_currentScope is null) return;
        var baseline = _baselineMarks.TryGetValue(row.StudentId, out var baselineMark) ? baselineMark : string.Empty;
        var outOf = ParseOutOf();
        if (string.Equals(row.Mark, baseline, StringComparison.OrdinalIgnoreCase))
        {
            _ = _services.MarkQueue.RemoveAsync(_currentScope, row.StudentId, _services.Auth.CurrentUserKey);
        }
        else
        {
            _ = _services.MarkQueue.UpsertAsync(
                new QueuedMarkChange(_currentScope, row.StudentId, row.Mark, outOf, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                _services.Auth.CurrentUserKey);
        }
        OnPropertyChanged(nameof(SelectedStudentSummary));
    }

    /// <summary>
    /// The scope is set to DRAFT on the server before all rows are saved. Saving clears the local
    /// queue, and then the scope is reloaded to show server state.
    /// </summary>
    private async Task SaveDraftAsync()
    {
        var scope = GetLoadedScopeOrNull();
        if (scope is null) { Message = "Load the selected scope first."; return; }
        IsBusy = true;
        try
        {
            await _services.MarksEntryService.SetWorkflowStatusAsync(scope, "DRAFT");
            await SaveCurrentRowsAsync(scope);
            WorkflowStatus = "DRAFT";
            // The reload sets its own message, so the confirmation follows it unless the reload
            // failed and left its error.
            await LoadScopeAsync();
            // _currentScope is non-null here only if the reload succeeded.
            if (_currentScope is not null) Message = "Draft saved.";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Rows are saved while the scope is in DRAFT, moving it back to DRAFT first if needed, and
    /// only then is it set to SUBMITTED.
    /// </summary>
    private async Task SubmitAsync()
    {
        var scope = GetLoadedScopeOrNull();
        if (scope is null) { Message = "Load the selected scope first."; return; }
        IsBusy = true;
        try
        {
            if (!string.Equals(WorkflowStatus, "DRAFT", StringComparison.OrdinalIgnoreCase))
                await _services.MarksEntryService.SetWorkflowStatusAsync(scope, "DRAFT");
            await SaveCurrentRowsAsync(scope);
            await _services.MarksEntryService.SetWorkflowStatusAsync(scope, "SUBMITTED");
            WorkflowStatus = "SUBMITTED";
            await LoadScopeAsync();
            if (_currentScope is not null) Message = "Marks submitted.";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Same sequence as SubmitAsync, ending in LOCKED instead of SUBMITTED.
    /// </summary>
    private async Task LockAsync()
    {
        var scope = GetLoadedScopeOrNull();
        if (scope is null) { Message = "Load the selected scope first."; return; }
        IsBusy = true;
        try
        {
            if (!string.Equals(WorkflowStatus, "DRAFT", StringComparison.OrdinalIgnoreCase))
                await _services.MarksEntryService.SetWorkflowStatusAsync(scope, "DRAFT");
            await SaveCurrentRowsAsync(scope);
            await _services.MarksEntryService.SetWorkflowStatusAsync(scope, "LOCKED");
            WorkflowStatus = "LOCKED";
            await LoadScopeAsync();
            if (_currentScope is not null) Message = "Marks locked.";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Opens the server's template URL for the loaded scope in the system handler. There is no busy
    /// state or catch here.
    /// </summary>
    private async Task DownloadTemplateAsync()
    {
        var scope = GetLoadedScopeOrNull();
        if (scope is null) { Message = "Load the selected scope first."; return; }
        var url = _services.MarksEntryService.BuildTemplateUrl(scope);
        await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
    }

    /// <summary>
    /// Only queued rows are sent, unlike SaveCurrentRowsAsync, which sends every row. The queue is
    /// cleared only after the save succeeds, so a failed sync keeps the pending changes.
    /// </summary>
    private async Task SyncCurrentScopeAsync()
    {
        var scope = GetLoadedScopeOrNull();
        if (scope is null) { Message = "Load the selected scope first."; return; }
        var queued = await _services.MarkQueue.GetScopeAsync(scope, _services.Auth.CurrentUserKey);
        if (queued.Count == 0) { Message = "No pending changes for this scope."; return; }
        IsBusy = true;
        try
        {
            await _services.MarksEntryService.SetWorkflowStatusAsync(scope, "DRAFT");
            await _services.MarksEntryService.SaveMarksAsync(scope, ParseOutOf(), queued.Select(q => (q.StudentId, q.RawMark)));
            await _services.MarkQueue.ClearScopeAsync(scope, _services.Auth.CurrentUserKey);
            await LoadScopeAsync();
            if (_currentScope is not null) Message = "Queued changes synced.";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task ApplyImportAsync()
    {
        var scope = GetLoadedScopeOrNull();
        if (scope is null) { Message = "Load the selected scope first."; return; }
        if (_importRows.Count == 0) { Message = "Choose a CSV file first."; return; }
        // Unlike save, submit and lock, import does not switch the scope to DRAFT itself; it
        // requires the scope to be editable already.
        if (!CanEditMarks) { Message = "Marks are not editable. Click Save Draft to enable editing before importing."; return; }
        IsBusy = true;
        try
        {
            await _services.MarksEntryService.ImportMarksAsync(scope, ParseOutOf(), _importRows);
            // Parsed rows and the preview are cleared only on success, so a failed import can be
            // retried.
            _importRows.Clear();
            ImportFileName = string.Empty;
            ImportPreviewText = string.Empty;
            await LoadScopeAsync();
            if (_currentScope is not null) Message = "Import completed.";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Each row is compared three ways: the baseline, the local mark and the fresh web mark.
    /// Examples: baseline 40, local 45, web 50 is a conflict and nothing changes. Baseline 40,
    /// local 40, web 50 is applied and the baseline moves to 50. Baseline 40, local 45, web 45 is
    /// counted as unchanged with the baseline kept. Neither the workflow status nor _currentScope
    /// is touched.
    /// </summary>
    private async Task PullWebChangesAsync()
    {
        var scope = GetLoadedScopeOrNull();
        if (scope is null) { Message = "Load the selected scope first."; return; }
        IsBusy = true;
        try
        {
            var webMarks = await _services.MarksEntryService.LoadMarksAsync(scope);
            var conflicts = new List<string>();
            var applied = new List<string>();
            int unchanged = 0;

            foreach (var row in Students)
            {
                var baseline = _baselineMarks.TryGetValue(row.StudentId, out var b) ? b : string.Empty;
                var localMark = row.Mark;
                webMarks.Marks.TryGetValue(row.StudentId, out var webState);
                var webMark = webState?.Mark ?? string.Empty;

                var localChanged = !string.Equals(localMark, baseline, StringComparison.OrdinalIgnoreCase);
                var webChanged = !string.Equals(webMark, baseline, StringComparison.OrdinalIgnoreCase);

                if (localChanged && webChanged && !string.Equals(localMark, webMark, StringComparison.OrdinalIgnoreCase))
                {
                    conflicts.Add($"  {row.Name} ({row.AdmissionNo}): local={localMark}, web={webMark}");
                }
                else if (!localChanged && webChanged)
                {
                    applied.Add($"  {row.Name} ({row.AdmissionNo}): {baseline} → {webMark}");
                    // The baseline is updated before the row. If the row's change reaches
                    // OnStudentChanged, the mark then equals the baseline, and no queued change is
                    // written.
                    _baselineMarks[row.StudentId] = webMark;
                    row.Mark = webMark;
                }
                else
                {
                    unchanged++;
                }
            }

            // The report lists conflicts first, then applied updates, then the unchanged count,
            // and is trimmed for the Web Changes panel.
            var sb = new System.Text.StringBuilder();
            if (conflicts.Count > 0)
            {
                sb.AppendLine($"⚠ {conflicts.Count} CONFLICT(S) — both local and web changed:");
                foreach (var c in conflicts) sb.AppendLine(c);
                sb.AppendLine();
            }
            if (applied.Count > 0)
            {
                sb.AppendLine($"↓ {applied.Count} WEB UPDATE(S) applied:");
                foreach (var a in applied) sb.AppendLine(a);
                sb.AppendLine();
            }
            if (unchanged > 0)
                sb.AppendLine($"✓ {unchanged} student(s) unchanged.");
            if (conflicts.Count == 0 && applied.Count == 0)
                sb.AppendLine("No changes detected from web.");

            WebChangesText = sb.ToString().Trim();
            Message = conflicts.Count > 0
                ? $"{conflicts.Count} conflict(s) found — review in the Web Changes panel."
                : applied.Count > 0 ? $"{applied.Count} web update(s) applied." : "No changes from web.";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Sets DRAFT, clears the marks on the server, drops this user's queued edits for the scope,
    /// and then reloads.
    /// </summary>
    private async Task ClearMarksAsync()
    {
        var scope = GetLoadedScopeOrNull();
        if (scope is null) { Message = "Load the selected scope first."; return; }
        IsBusy = true;
        try
        {
            await _services.MarksEntryService.SetWorkflowStatusAsync(scope, "DRAFT");
            await _services.MarksEntryService.ClearMarksAsync(scope);
            await _services.MarkQueue.ClearScopeAsync(scope, _services.Auth.CurrentUserKey);
            await LoadScopeAsync();
            if (_currentScope is not null) Message = "Marks cleared.";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task SaveCurrentRowsAsync(MarksScope scope)
    {
        // Every row is sent, and a blank or whitespace mark becomes an empty string. Afterwards
        // the queue is cleared, because everything it held is now saved.
        var rows = Students.Select(s => (s.StudentId, string.IsNullOrWhiteSpace(s.Mark) ? string.Empty : s.Mark)).ToList();
        await _services.MarksEntryService.SaveMarksAsync(scope, ParseOutOf(), rows);
        await _services.MarkQueue.ClearScopeAsync(scope, _services.Auth.CurrentUserKey);
    }

    /// <summary>
    /// Returns the loaded scope only while the current picks still build an equal scope. This stops
    /// an action from writing to a scope other than the one whose rows are on screen.
    /// </summary>
    private MarksScope? GetLoadedScopeOrNull()
    {
        var loaded = _currentScope;
        var current = BuildCurrentScope();
        if (loaded is null || current is null) return null;
        return AreSameScope(loaded, current) ? loaded : null;
    }

    /// <summary>
    /// _currentScope is nulled first, so resetting OutOfText below does not reach the queue. The
    /// status "SUBMITTED" makes CanEditMarks false until the next load. Queued edits in MarkQueue
    /// are kept for when the scope is loaded again.
    /// </summary>
    private void InvalidateLoadedScope()
    {
        _currentScope = null;
        _baselineMarks.Clear();
        _importRows.Clear();
        Students.Clear();
        VisibleStudents.Clear();
        SelectedStudent = null;
        WorkflowStatus = "SUBMITTED";
        AuditText = string.Empty;
        WebChangesText = string.Empty;
        DeadlineText = string.Empty;
        FeeRuleText = string.Empty;
        OutOfText = "100";
        ImportFileName = string.Empty;
        ImportPreviewText = string.Empty;
    }

    private async Task UpdateQueuedOutOfAsync(MarksScope scope, string value)
    {
        // Values that do not parse, or are zero or below, are ignored. Errors from the queue or
        // the shell refresh are swallowed.
        if (!double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var outOf) || outOf <= 0) return;
        try
        {
            await _services.MarkQueue.UpdateScopeOutOfAsync(scope, outOf, _services.Auth.CurrentUserKey);
            await _services.ShellVm.RefreshAsync();
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Both the newest-request counter and the current picks must agree for a load to keep going.
    /// </summary>
    private bool IsCurrentLoadScopeRequest(int requestId, MarksScope scope)
    {
        if (requestId != _loadScopeRequestId) return false;
        var current = BuildCurrentScope();
        return current is not null && AreSameScope(scope, current);
    }
    /// <summary>
    /// A deadline takes precedence over an opening time. Less than 24 hours remaining, including a
    /// past deadline where the difference is negative, shows URGENT; less than 3 days shows "soon".
    /// For example, 10 hours left gives URGENT and 2 days gives "soon".
    /// </summary>
    private void ApplyConfig(MarksEntryConfigInfo? cfg)
    {
        if (cfg is null)
        {
            DeadlineText = string.Empty;
            FeeRuleText = string.Empty;
            return;
        }
        if (cfg.CaDeadline is { } deadline)
        {
            var localDeadline = deadline.ToLocalTime();
            var remaining = localDeadline - DateTime.Now;
            var urgency = remaining.TotalHours < 24 ? " ⚠ URGENT" : remaining.TotalDays < 3 ? " — soon" : string.Empty;
            DeadlineText = $"Deadline: {localDeadline:ddd dd MMM yyyy HH:mm}{urgency}";
        }
        else if (cfg.CaStart is { } caStart)
        {
            DeadlineText = $"Opens: {caStart.ToLocalTime():ddd dd MMM yyyy HH:mm}";
        }
        else
        {
            DeadlineText = string.Empty;
        }

        // Fee text is shown only for the two known rule modes; the minimum percent is printed with
        // no decimals.
        FeeRuleText = cfg.FeeRuleMode switch
        {
            "MIN_PERCENT" => $"Fee rule: min {cfg.FeeMinPercent:F0}% paid",
            "FULL" => "Fee rule: full payment required",
            _ => string.Empty
        };
    }

    /// <summary>
    /// An exam scope needs a setup, subject, class and paper. An AOI scope needs a term, subject,
    /// class and assessment. The stream is never required because it defaults to "ALL". Any mode
    /// other than exam builds an AOI scope. The assessment id becomes ActivityCode in ACTIVITY mode
    /// and TopicId otherwise.
    /// </summary>
    private MarksScope? BuildCurrentScope()
    {
        if (IsExamMode)
        {
            if (string.IsNullOrWhiteSpace(SelectedExamSetupId) || string.IsNullOrWhiteSpace(SelectedExamSubjectId) || string.IsNullOrWhiteSpace(SelectedExamClassId) || string.IsNullOrWhiteSpace(SelectedExamPaperId))
                return null;
            return new MarksScope(
                Mode: "exam",
                ExamSetupId: SelectedExamSetupId,
                TermRunId: null,
                ClassId: SelectedExamClassId,
                StreamName: SelectedExamStreamName,
                SubjectId: SelectedExamSubjectId,
                PaperId: SelectedExamPaperId,
                TopicId: null,
                ActivityCode: null);
        }

        if (string.IsNullOrWhiteSpace(SelectedAoiTermRunId) || string.IsNullOrWhiteSpace(SelectedAoiSubjectId) || string.IsNullOrWhiteSpace(SelectedAoiClassId) || string.IsNullOrWhiteSpace(SelectedAoiAssessmentId))
            return null;
        return new MarksScope(
            Mode: "aoi",
            ExamSetupId: null,
            TermRunId: SelectedAoiTermRunId,
            ClassId: SelectedAoiClassId,
            StreamName: SelectedAoiStreamName,
            SubjectId: SelectedAoiSubjectId,
            PaperId: null,
            TopicId: string.Equals(AoiEntryMode, "ACTIVITY", StringComparison.OrdinalIgnoreCase) ? null : SelectedAoiAssessmentId,
            ActivityCode: string.Equals(AoiEntryMode, "ACTIVITY", StringComparison.OrdinalIgnoreCase) ? SelectedAoiAssessmentId : null);
    }

    /// <summary>
    /// This is a case-insensitive substring test on name, admission number and stream joined by
    /// spaces, so a query can span adjacent fields. For example, "doe a1" matches Name "Jane Doe"
    /// with admission "A12". The selection moves to the first visible row.
    /// </summary>
    private void RebuildVisibleStudents()
    {
        VisibleStudents.Clear();
        var query = Query.Trim().ToLowerInvariant();
        foreach (var student in Students)
        {
            if (!string.IsNullOrWhiteSpace(query))
            {
                var haystack = $"{student.Name} {student.AdmissionNo} {student.StreamName}".ToLowerInvariant();
                if (!haystack.Contains(query)) continue;
            }
            VisibleStudents.Add(student);
        }
        SelectedStudent = VisibleStudents.FirstOrDefault();
    }

    /// <summary>
    /// Called after status changes and row loads, so every row follows CanEditMarks.
    /// </summary>
    private void UpdateRowsEditableState()
    {
        foreach (var student in Students)
            student.IsEditable = CanEditMarks;
    }

    /// <summary>
    /// NOT_STARTED and IN_PROGRESS count as DRAFT so they stay editable, and any unknown status
    /// becomes SUBMITTED, which is read-only.
    /// </summary>
    private static string NormalizeWorkflowStatus(string value) => value.Trim().ToUpperInvariant() switch
    {
        "NOT_STARTED" or "IN_PROGRESS" or "DRAFT" => "DRAFT",
        "SUBMITTED" => "SUBMITTED",
        "APPROVED" => "APPROVED",
        "LOCKED" => "LOCKED",
        _ => "SUBMITTED"
    };

    /// <summary>
    /// Falls back to 100 for text that does not parse, or for zero or below. For example, "abc" and
    /// "0" both give 100, and "50" gives 50.
    /// </summary>
    private double ParseOutOf()
    {
        return double.TryParse(OutOfText, NumberStyles.Any, CultureInfo.InvariantCulture, out var val) && val > 0 ? val : 100;
    }

    /// <summary>
    /// Decides whether LoadRowsForScopeAsync may replace the maximum with the server's detected
    /// one.
    /// </summary>
    private bool IsDefaultOutOf => string.IsNullOrWhiteSpace(OutOfText) || OutOfText.Trim() == "100";

    /// <summary>
    /// With both parts present the label is "Name (Code)", for example "Mathematics (MTC)". With
    /// one part blank, the other part is used alone.
    /// </summary>
    private static string FormatSubjectLabel(AssignedSubjectInfo subject)
    {
        var name = subject.SubjectName.Trim();
        var code = subject.SubjectCode.Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(code)) return name.Length <= 0 ? code : name;
        return $"{name} ({code})";
    }

    /// <summary>
    /// The code is shown only when it differs from the name, for example "East (E)". A blank name
    /// shows "Stream".
    /// </summary>
    private static string BuildStreamLabel(StreamInfo stream)
    {
        if (!string.IsNullOrWhiteSpace(stream.Code) && !string.IsNullOrWhiteSpace(stream.Name) && stream.Code != stream.Name)
            return $"{stream.Name} ({stream.Code})";
        return string.IsNullOrWhiteSpace(stream.Name) ? "Stream" : stream.Name;
    }

    /// <summary>
    /// The first record is the header. Each later record maps header to field, ignoring case.
    /// Fields beyond the headers are dropped, missing fields leave their key absent, and blank
    /// headers are skipped. For example, headers "adm,,mark" with the row "A1,x,45" give {adm=A1,
    /// mark=45}. Records that map no key are dropped.
    /// </summary>
    private static List<Dictionary<string, string>> ParseCsvFile(string path)
    {
        var rows = new List<Dictionary<string, string>>();
        using var parser = new TextFieldParser(path);
        parser.HasFieldsEnclosedInQuotes = true;
        parser.TrimWhiteSpace = true;
        parser.TextFieldType = FieldType.Delimited;
        parser.SetDelimiters(",");

        if (parser.EndOfData) return rows;
        var headers = parser.ReadFields() ?? Array.Empty<string>();
        if (headers.Length == 0) return rows;

        while (!parser.EndOfData)
        {
            var fields = parser.ReadFields() ?? Array.Empty<string>();
            if (fields.Length == 0) continue;
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Length && i < fields.Length; i++)
            {
                var key = headers[i].Trim();
                if (string.IsNullOrWhiteSpace(key)) continue;
                row[key] = fields[i]?.Trim() ?? string.Empty;
            }
            if (row.Count > 0) rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Mode is compared ignoring case. Every other field is compared ordinally, with null treated
    /// as an empty string, so a null TopicId matches an empty one.
    /// </summary>
    private static bool AreSameScope(MarksScope left, MarksScope right)
    {
        return string.Equals(left.Mode, right.Mode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.ExamSetupId ?? string.Empty, right.ExamSetupId ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(left.TermRunId ?? string.Empty, right.TermRunId ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(left.ClassId ?? string.Empty, right.ClassId ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(left.StreamName ?? string.Empty, right.StreamName ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(left.SubjectId ?? string.Empty, right.SubjectId ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(left.PaperId ?? string.Empty, right.PaperId ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(left.TopicId ?? string.Empty, right.TopicId ?? string.Empty, StringComparison.Ordinal)
            && string.Equals(left.ActivityCode ?? string.Empty, right.ActivityCode ?? string.Empty, StringComparison.Ordinal);
    }
}
