/*
 * Drives a screen for browsing marks. Data loads in a cascade: LoadBootstrapAsync or RefreshAsync
 * fills the terms; a term change loads exam setups, classes and subjects; a class change loads
 * streams. LoadViewAsync then fills either student rows, with pending queue counts and the first
 * student's detail, or summary rows for classes, teachers or subjects, depending on ActiveView.
 * Each async load bumps its own request counter and copies its inputs before awaiting, and it
 * drops the results if either has changed by the time they arrive. Query filters the full row
 * lists into the Visible collections that the view shows.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RalbeTec.Helpers;
using RalbeTec.Models;
using RalbeTec.Services;

namespace RalbeTec.ViewModels;

public sealed class MarksBankViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Each load command can run only while IsBusy is false; the IsBusy setter re-queries all four.
    /// </summary>
    private readonly AsyncRelayCommand _loadBootstrapCommand;
    private readonly AsyncRelayCommand _loadOptionsCommand;
    private readonly AsyncRelayCommand _loadViewCommand;
    private readonly AsyncRelayCommand _loadDetailCommand;
    /// <summary>
    /// The select commands only set ActiveView; its setter does the clearing and notification work.
    /// </summary>
    private readonly RelayCommand _selectClassViewCommand;
    private readonly RelayCommand _selectStudentViewCommand;
    private readonly RelayCommand _selectTeacherViewCommand;
    private readonly RelayCommand _selectSubjectViewCommand;

    private string _message;
    private bool _isBusy;
    private MarksBankStudentRow _selectedStudent;
    private MarksBankSummaryRow _selectedSummaryRow;
    /// <summary>
    /// Request counters, one per kind of async load. Each load increments its counter before
    /// awaiting and keeps its results only if the counter still holds its own value afterward.
    /// </summary>
    private int _optionsRequestId;
    private int _streamsRequestId;
    private int _viewRequestId;
    private int _detailRequestId;

    private string _title = "Marks Bank";
    private string _subtitle = "Browse marks across classes, students, teachers, and subjects.";
    /// <summary>
    /// The view names "class", "student", "teacher" and "subject" are compared with exact,
    /// case-sensitive matching throughout.
    /// </summary>
    private string _activeView = "student";
    private string _termRunId = string.Empty;
    private string _examSetupId = string.Empty;
    private string _classId = string.Empty;
    private string _subjectId = string.Empty;
    /// <summary>
    /// "ALL" is also the fallback stream when a class has no streams or loading them fails.
    /// </summary>
    private string _streamName = "ALL";
    private string _query = string.Empty;

    public ObservableCollection<OptionItem> Terms { get; } = new();
    public ObservableCollection<OptionItem> ExamSetups { get; } = new();
    public ObservableCollection<OptionItem> Classes { get; } = new();
    public ObservableCollection<OptionItem> Subjects { get; } = new();
    public ObservableCollection<OptionItem> Streams { get; } = new();
    /// <summary>
    /// Students holds the full loaded list; VisibleStudents is rebuilt from it on each load and
    /// each Query change, so rows are added to Students and never directly to VisibleStudents.
    /// </summary>
    public ObservableCollection<MarksBankStudentRow> Students { get; } = new();
    public ObservableCollection<MarksBankStudentRow> VisibleStudents { get; } = new();
    /// <summary>
    /// SummaryRows and VisibleSummaryRows pair the same way for the class, teacher and subject
    /// views.
    /// </summary>
    public ObservableCollection<MarksBankSummaryRow> SummaryRows { get; } = new();
    public ObservableCollection<MarksBankSummaryRow> VisibleSummaryRows { get; } = new();
    public ObservableCollection<MarksBankDetailRow> DetailRows { get; } = new();

    public MarksBankViewModel(AppServices services)
    {
        _services = services;
        _loadBootstrapCommand = new AsyncRelayCommand(LoadBootstrapAsync, () => !IsBusy);
        _loadOptionsCommand = new AsyncRelayCommand(LoadOptionsAsync, () => !IsBusy);
        _loadViewCommand = new AsyncRelayCommand(LoadViewAsync, () => !IsBusy);
        _loadDetailCommand = new AsyncRelayCommand(LoadDetailAsync, () => !IsBusy);
        _selectClassViewCommand = new RelayCommand(() => ActiveView = "class");
        _selectStudentViewCommand = new RelayCommand(() => ActiveView = "student");
        _selectTeacherViewCommand = new RelayCommand(() => ActiveView = "teacher");
        _selectSubjectViewCommand = new RelayCommand(() => ActiveView = "subject");
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Subtitle
    {
        get => _subtitle;
        set => SetProperty(ref _subtitle, value);
    }

    public string ActiveView
    {
        get => _activeView;
        set
        {
            // Setting the same view again returns here, so the current selection and detail are
            // kept.
            if (!SetProperty(ref _activeView, value)) return;
            // Selections and detail are cleared because rows from one view do not belong to
            // another.
            SelectedStudent = null;
            SelectedSummaryRow = null;
            DetailRows.Clear();
            OnPropertyChanged(nameof(IsClassView));
            OnPropertyChanged(nameof(IsStudentView));
            OnPropertyChanged(nameof(IsTeacherView));
            OnPropertyChanged(nameof(IsSubjectView));
            OnPropertyChanged(nameof(ShowStudentList));
            OnPropertyChanged(nameof(ShowSummaryList));
            OnPropertyChanged(nameof(ListHeader));
        }
    }

    public bool IsClassView   => ActiveView == "class";
    public bool IsStudentView => ActiveView == "student";
    public bool IsTeacherView => ActiveView == "teacher";
    public bool IsSubjectView => ActiveView == "subject";
    public bool ShowStudentList => IsStudentView;
    public bool ShowSummaryList => !IsStudentView;
    /// <summary>
    /// Any value other than the three summary views, including an unknown string, shows "STUDENTS".
    /// </summary>
    public string ListHeader => ActiveView switch
    {
        "class"   => "CLASSES",
        "teacher" => "TEACHERS",
        "subject" => "SUBJECTS",
        _         => "STUDENTS",
    };

    public string TermRunId
    {
        get => _termRunId;
        // The options load is started without being awaited; it catches its own errors and
        // discards its results if the term changes again.
        set { if (SetProperty(ref _termRunId, value)) _ = LoadOptionsAsync(); }
    }

    public string ExamSetupId
    {
        get => _examSetupId;
        set => SetProperty(ref _examSetupId, value);
    }

    public string ClassId
    {
        get => _classId;
        // Also fires when LoadOptionsAsync picks the first class, so a term change cascades into a
        // streams reload.
        set { if (SetProperty(ref _classId, value)) _ = RefreshStreamsAsync(); }
    }

    public string SubjectId
    {
        get => _subjectId;
        set => SetProperty(ref _subjectId, value);
    }

    public string StreamName
    {
        get => _streamName;
        set => SetProperty(ref _streamName, value);
    }

    public string Query
    {
        get => _query;
        set
        {
            // Both lists are filtered on every change, so switching views shows results already
            // filtered by the same text.
            if (!SetProperty(ref _query, value)) return;
            RebuildVisibleStudents();
            RebuildVisibleSummaryRows();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            // Lets bound buttons enable or disable as soon as a load starts or ends.
            _loadBootstrapCommand.RaiseCanExecuteChanged();
            _loadOptionsCommand.RaiseCanExecuteChanged();
            _loadViewCommand.RaiseCanExecuteChanged();
            _loadDetailCommand.RaiseCanExecuteChanged();
        }
    }

    public string Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public MarksBankStudentRow SelectedStudent
    {
        get => _selectedStudent;
        set
        {
            if (!SetProperty(ref _selectedStudent, value)) return;
            // Not awaited; LoadDetailAsync catches its own errors and drops results for a student
            // no longer selected.
            if (value is not null) _ = LoadDetailAsync();
            else DetailRows.Clear();
        }
    }

    public MarksBankSummaryRow SelectedSummaryRow
    {
        get => _selectedSummaryRow;
        set => SetProperty(ref _selectedSummaryRow, value);
    }

    public ICommand LoadBootstrapCommand => _loadBootstrapCommand;
    public ICommand LoadOptionsCommand => _loadOptionsCommand;
    public ICommand LoadViewCommand => _loadViewCommand;
    public ICommand SelectClassViewCommand => _selectClassViewCommand;
    public ICommand SelectStudentViewCommand => _selectStudentViewCommand;
    public ICommand SelectTeacherViewCommand => _selectTeacherViewCommand;
    public ICommand SelectSubjectViewCommand => _selectSubjectViewCommand;

    /// <summary>
    /// Refresh reruns the bootstrap, keeping the current term if one is set.
    /// </summary>
    public async Task RefreshAsync() => await LoadBootstrapAsync();

    private async Task LoadBootstrapAsync()
    {
        IsBusy = true;
        Message = null;
        try
        {
            var terms = await _services.MarksBankService.LoadBootstrapTermsAsync();
            Terms.Clear();
            foreach (var t in terms) Terms.Add(t);
            // An existing term is kept on refresh, so RefreshAsync reloads the term list but not
            // the options for an unchanged term. A first term is set through the field, so its
            // options load is awaited here and IsBusy stays set until it ends.
            if (string.IsNullOrWhiteSpace(TermRunId))
            {
                _termRunId = Terms.FirstOrDefault()?.Value ?? string.Empty;
                // The field was set directly, bypassing SetProperty, so the change is raised by
                // hand for bindings.
                OnPropertyChanged(nameof(TermRunId));
                await LoadOptionsAsync();
            }
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task LoadOptionsAsync()
    {
        // With no term there is nothing to load, and IsBusy is left unchanged.
        if (string.IsNullOrWhiteSpace(TermRunId)) return;
        var requestId = Interlocked.Increment(ref _optionsRequestId);
        // The term is copied so that the check after the await can tell whether it changed during
        // the call.
        var termRunId = TermRunId;
        IsBusy = true;
        Message = null;
        try
        {
            var (setups, classes, subjects) = await _services.MarksBankService.LoadOptionsAsync(termRunId);
            // Results are dropped if a newer options load started or the term moved on; the newer
            // call fills the lists instead.
            if (requestId != _optionsRequestId || !string.Equals(termRunId, TermRunId, StringComparison.Ordinal))
                return;
            ExamSetups.Clear();
            foreach (var item in setups) ExamSetups.Add(item);
            Classes.Clear();
            foreach (var item in classes) Classes.Add(item);
            Subjects.Clear();
            // The empty-value entry means all subjects, so an empty SubjectId is always a listed
            // choice.
            Subjects.Add(new OptionItem(string.Empty, "All subjects"));
            foreach (var item in subjects) Subjects.Add(item);
            // The first setup and class are chosen on every options load, but if a list is empty
            // the current ID is kept.
            ExamSetupId = ExamSetups.FirstOrDefault()?.Value ?? ExamSetupId;
            ClassId = Classes.FirstOrDefault()?.Value ?? ClassId;
            // Unlike setup and class, the subject is kept when the new term still lists it and is
            // reset to all subjects otherwise.
            if (!Subjects.Any(s => s.Value == SubjectId)) SubjectId = string.Empty;
        }
        catch (Exception ex) { if (requestId == _optionsRequestId && string.Equals(termRunId, TermRunId, StringComparison.Ordinal)) Message = ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task RefreshStreamsAsync()
    {
        // Without both a class and a term the stream list is emptied, and StreamName keeps its
        // value.
        if (string.IsNullOrWhiteSpace(ClassId) || string.IsNullOrWhiteSpace(TermRunId))
        {
            Streams.Clear();
            return;
        }

        // This load does not touch IsBusy, so it can run alongside other loads without enabling or
        // disabling the commands.
        var requestId = Interlocked.Increment(ref _streamsRequestId);
        var classId = ClassId;
        var termRunId = TermRunId;
        try
        {
            var rows = await _services.MarksBankService.LoadStreamsAsync(classId, termRunId);
            if (requestId != _streamsRequestId
                || !string.Equals(classId, ClassId, StringComparison.Ordinal)
                || !string.Equals(termRunId, TermRunId, StringComparison.Ordinal))
                return;
            Streams.Clear();
            foreach (var item in rows) Streams.Add(item);
            // The current stream survives a reload if the new class has it. Otherwise the first
            // stream is chosen, or "ALL" if the list is empty.
            if (!Streams.Any(s => s.Value == StreamName))
                StreamName = Streams.FirstOrDefault()?.Value ?? "ALL";
        }
        catch
        {
            // A failure is ignored for stale requests. For the current one it falls back to a
            // single "All streams" entry instead of showing an error.
            if (requestId != _streamsRequestId
                || !string.Equals(classId, ClassId, StringComparison.Ordinal)
                || !string.Equals(termRunId, TermRunId, StringComparison.Ordinal))
                return;
            Streams.Clear();
            Streams.Add(new OptionItem("ALL", "All streams"));
            StreamName = "ALL";
        }
    }

    private async Task LoadViewAsync()
    {
        // The check runs before IsBusy is set, so the message is shown without starting a load.
        if (string.IsNullOrWhiteSpace(TermRunId) || string.IsNullOrWhiteSpace(ExamSetupId))
        {
            Message = "Select term and exam setup first.";
            return;
        }
        var requestId = Interlocked.Increment(ref _viewRequestId);
        // All filter inputs are copied so that results can be matched against the screen state
        // after each await.
        var viewKind = ActiveView;
        var termRunId = TermRunId;
        var examSetupId = ExamSetupId;
        var classId = ClassId;
        var subjectId = SubjectId;
        var stream = StreamName;
        IsBusy = true;
        Message = null;
        try
        {
            if (string.Equals(viewKind, "student", StringComparison.Ordinal))
            {
                // Returning inside the try still runs the finally, so IsBusy is cleared.
                if (string.IsNullOrWhiteSpace(classId)) { Message = "Select a class first."; return; }
                SelectedSummaryRow = null;
                var rows = await _services.MarksBankService.LoadStudentsAsync(termRunId, examSetupId, classId, subjectId, stream);
                // Student rows depend on every captured input, so a change to any of them makes
                // this result stale.
                if (requestId != _viewRequestId
                    || !string.Equals(viewKind, ActiveView, StringComparison.Ordinal)
                    || !string.Equals(termRunId, TermRunId, StringComparison.Ordinal)
                    || !string.Equals(examSetupId, ExamSetupId, StringComparison.Ordinal)
                    || !string.Equals(classId, ClassId, StringComparison.Ordinal)
                    || !string.Equals(subjectId, SubjectId, StringComparison.Ordinal)
                    || !string.Equals(stream, StreamName, StringComparison.Ordinal))
                    return;
                // Pending counts are looked up for the current user, keyed by student ID; the
                // second await needs its own staleness check.
                var pendingCounts = await _services.MarkQueue.GetPendingCountsByStudentAsync(_services.Auth.CurrentUserKey);
                if (requestId != _viewRequestId
                    || !string.Equals(viewKind, ActiveView, StringComparison.Ordinal)
                    || !string.Equals(termRunId, TermRunId, StringComparison.Ordinal)
                    || !string.Equals(examSetupId, ExamSetupId, StringComparison.Ordinal)
                    || !string.Equals(classId, ClassId, StringComparison.Ordinal)
                    || !string.Equals(subjectId, SubjectId, StringComparison.Ordinal)
                    || !string.Equals(stream, StreamName, StringComparison.Ordinal))
                    return;
                Students.Clear();
                foreach (var student in rows)
                {
                    // Only a count above zero replaces the row with a copy that carries it; other
                    // rows are added as loaded.
                    var updated = pendingCounts.TryGetValue(student.StudentId, out var pending) && pending > 0
                        ? student with { PendingCount = pending }
                        : student;
                    Students.Add(updated);
                }
                RebuildVisibleStudents();
                // Selecting the first visible student also starts LoadDetailAsync for that
                // student. An empty list selects null, which clears the detail. The selection is
                // cleared first, since a row equal to the old one would not count as a change.
                SelectedStudent = null;
                SelectedStudent = VisibleStudents.FirstOrDefault();
            }
            else
            {
                // Clearing here also empties the detail, through the SelectedStudent setter.
                SelectedStudent = null;
                DetailRows.Clear();
                // An unknown view kind yields an empty list, so the summary list is cleared.
                var rows = viewKind switch
                {
                    "class"   => await _services.MarksBankService.LoadSummaryClassAsync(termRunId, examSetupId),
                    "teacher" => await _services.MarksBankService.LoadSummaryTeacherAsync(termRunId, examSetupId),
                    "subject" => await _services.MarksBankService.LoadSummarySubjectAsync(termRunId, examSetupId),
                    _         => new List<MarksBankSummaryRow>(),
                };
                // Summary loads take only the term and exam setup, so class, subject and stream
                // changes do not make them stale.
                if (requestId != _viewRequestId
                    || !string.Equals(viewKind, ActiveView, StringComparison.Ordinal)
                    || !string.Equals(termRunId, TermRunId, StringComparison.Ordinal)
                    || !string.Equals(examSetupId, ExamSetupId, StringComparison.Ordinal))
                    return;
                SummaryRows.Clear();
                foreach (var row in rows) SummaryRows.Add(row);
                RebuildVisibleSummaryRows();
                // The summary selection is set without loading any detail; the SelectedSummaryRow
                // setter only stores it.
                SelectedSummaryRow = VisibleSummaryRows.FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            // An error is shown only for the latest view request; older failures are dropped
            // silently.
            if (requestId == _viewRequestId)
                Message = ex.Message;
        }
        finally { IsBusy = false; }
    }

    private async Task LoadDetailAsync()
    {
        // Detail needs a student, term, exam setup and class; if any is missing, the old rows are
        // cleared instead of left showing.
        if (SelectedStudent is null || string.IsNullOrWhiteSpace(TermRunId)
            || string.IsNullOrWhiteSpace(ExamSetupId) || string.IsNullOrWhiteSpace(ClassId))
        {
            DetailRows.Clear();
            return;
        }
        // Like the streams load, the detail load leaves IsBusy alone.
        var requestId = Interlocked.Increment(ref _detailRequestId);
        var termRunId = TermRunId;
        var examSetupId = ExamSetupId;
        var classId = ClassId;
        var subjectId = SubjectId;
        var selectedStudentId = SelectedStudent.StudentId;
        try
        {
            var rows = await _services.MarksBankService.LoadStudentDetailRowsAsync(termRunId, examSetupId, classId, selectedStudentId, subjectId);
            // The student ID is compared as well, because the selection can move to another
            // student while the call is pending.
            if (requestId != _detailRequestId || SelectedStudent is null
                || !string.Equals(selectedStudentId, SelectedStudent.StudentId, StringComparison.Ordinal)
                || !string.Equals(termRunId, TermRunId, StringComparison.Ordinal)
                || !string.Equals(examSetupId, ExamSetupId, StringComparison.Ordinal)
                || !string.Equals(classId, ClassId, StringComparison.Ordinal)
                || !string.Equals(subjectId, SubjectId, StringComparison.Ordinal))
                return;
            DetailRows.Clear();
            foreach (var row in rows) DetailRows.Add(row);
        }
        catch (Exception ex) { if (requestId == _detailRequestId) { DetailRows.Clear(); Message = ex.Message; } }
    }

    private void RebuildVisibleStudents()
    {
        VisibleStudents.Clear();
        // The query is trimmed and lowercased once. For example, " Ann " becomes "ann", which
        // matches a name "Joanne" with admission number "A12", since "joanne a12" contains it.
        var q = Query.Trim().ToLowerInvariant();
        foreach (var row in Students)
        {
            // Name and admission number are joined with a space and searched as one string, so a
            // query can span both. An empty or blank query keeps every row.
            if (string.IsNullOrWhiteSpace(q) || (row.Name + " " + row.AdmissionNo).ToLowerInvariant().Contains(q))
                VisibleStudents.Add(row);
        }
    }

    private void RebuildVisibleSummaryRows()
    {
        VisibleSummaryRows.Clear();
        var q = Query.Trim().ToLowerInvariant();
        foreach (var row in SummaryRows)
        {
            // Summary rows are matched the same way, on the label and sublabel joined by a space.
            if (string.IsNullOrWhiteSpace(q) || (row.Label + " " + row.Sublabel).ToLowerInvariant().Contains(q))
                VisibleSummaryRows.Add(row);
        }
    }
}
