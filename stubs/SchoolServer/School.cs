// Stand-in for a school's records on the real school server: the seed file's classes, subjects,
// teachers and students, plus the marks, workflow states and audit entries saved while the stand-in
// runs (kept in memory for its life). Percentages, grades and counts are computed from what is stored.
using System.Globalization;
using System.Text.Json;

namespace SchoolServer;

public sealed record Seed(
    List<TenantSeed> Tenants,
    List<ReleaseSeed> Releases,
    InstitutionSeed Institution,
    List<GradeBand> Grading,
    List<Account> Accounts,
    List<TermSeed> Terms,
    List<ExamSetupSeed> ExamSetups,
    List<ClassSeed> Classes,
    List<SubjectSeed> Subjects,
    List<Assignment> Assignments,
    List<StudentSeed> Students);

public sealed record TenantSeed(string Name, string Domain);
public sealed record ReleaseSeed(string AppName, string Version, string DownloadUrl, string Sha256, string ReleaseNotes, bool Mandatory);
public sealed record InstitutionSeed(string Type, string AoiEntryMode, List<ActivitySeed> AoiActivities);
public sealed record ActivitySeed(string Code, string Title);
public sealed record GradeBand(double Min, string Code);
public sealed record Account(string Id, string Username, string Email, string Password, string Name, string StaffNo, bool TwoFactor);
public sealed record TermSeed(string Id, string Term, string Year);
public sealed record ExamSetupSeed(string Id, string Name, string TermRunId, string? CaStart, string? CaDeadline, string? FeeRuleMode, double? FeeMinPercent);
public sealed record ClassSeed(string Id, string Code, string Name, List<StreamSeed> Streams);
public sealed record StreamSeed(string Name, string Code, string Status);
public sealed record SubjectSeed(string Id, string Code, string Name, bool OLevel, bool Aoi, List<PaperSeed> Papers, List<TopicSeed> Topics);
public sealed record PaperSeed(string Id, string Name);
public sealed record TopicSeed(string Id, string Title);
public sealed record Assignment(string TeacherId, string SubjectId, string ClassId);
public sealed record StudentSeed(string Id, string AdmissionNo, string Name, string ClassId, string Stream, string FeeStatus);

/// <summary>A stored mark: the mark as entered and what it is out of.</summary>
public sealed record StoredMark(double Entered, double OutOf)
{
    public double Percent => Math.Round(Entered / OutOf * 100, 2);
}

/// <summary>
/// One assessment of one class: an exam paper (Key "exam setup|paper") or an AOI topic or activity
/// (Key "term run|subject|topic:id" or "...|activity:code"). Stream "ALL" means the whole class.
/// </summary>
public sealed record MarksScope(string Kind, string Key, ClassSeed Class, string Stream, SubjectSeed Subject, string Title, string? PaperId)
{
    public string WorkflowKey(string stream) => $"{Kind}|{Key}|{Class.Id}|{stream}";
}

/// <summary>Why a change was refused; a locked assessment answers HTTP 423, other refusals 400.</summary>
public sealed record Refusal(string Message, bool Locked = false)
{
    public int Status => Locked ? 423 : 400;
}

public sealed record AuditEntry(string Kind, string Key, string ClassId, StudentSeed Student, string Title, DateTimeOffset At, string By, StoredMark? Old, StoredMark? New);

public sealed class School
{
    public const string AllStreams = "ALL";
    private static readonly HashSet<string> EditableStatuses = ["NOT_STARTED", "IN_PROGRESS", "DRAFT"];
    private static readonly HashSet<string> KnownStatuses = ["NOT_STARTED", "IN_PROGRESS", "DRAFT", "SUBMITTED", "APPROVED", "LOCKED"];
    private readonly Dictionary<string, StoredMark> _marks = [];
    private readonly Dictionary<string, string> _workflow = [];
    private readonly List<AuditEntry> _audit = [];

    public School(Seed seed) => Seed = seed;

    /// <summary>Every read and write of the stored state takes this lock.</summary>
    public object Sync { get; } = new();

    public Seed Seed { get; }

    public static School Load(string path)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), options)
            ?? throw new InvalidDataException($"Seed file {path} is empty.");
        return new School(seed);
    }

    public ClassSeed? FindClass(string id) => Seed.Classes.FirstOrDefault(c => c.Id == id);
    public SubjectSeed? FindSubject(string id) => Seed.Subjects.FirstOrDefault(s => s.Id == id);
    public ExamSetupSeed? FindExamSetup(string id) => Seed.ExamSetups.FirstOrDefault(e => e.Id == id);
    public TermSeed? FindTerm(string id) => Seed.Terms.FirstOrDefault(t => t.Id == id);

    public Account? FindAccount(string identifier) => Seed.Accounts.FirstOrDefault(a =>
        string.Equals(a.Username, identifier, StringComparison.OrdinalIgnoreCase)
        || string.Equals(a.Email, identifier, StringComparison.OrdinalIgnoreCase));

    /// <summary>Students of a class, narrowed to one stream unless the stream is blank or "ALL".</summary>
    public List<StudentSeed> StudentsOf(string classId, string? stream = null) => Seed.Students
        .Where(s => s.ClassId == classId && (string.IsNullOrEmpty(stream) || stream == AllStreams || s.Stream == stream))
        .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Subjects taught in a class by any teacher.</summary>
    public List<SubjectSeed> SubjectsOf(string classId) => Seed.Assignments
        .Where(a => a.ClassId == classId)
        .Select(a => FindSubject(a.SubjectId))
        .OfType<SubjectSeed>()
        .DistinctBy(s => s.Id)
        .ToList();

    public string Grade(double percent) =>
        Seed.Grading.OrderByDescending(g => g.Min).FirstOrDefault(g => percent >= g.Min)?.Code ?? string.Empty;

    public StoredMark? MarkOf(string kind, string key, string studentId) =>
        _marks.TryGetValue(MarkKey(kind, key, studentId), out var mark) ? mark : null;

    public StoredMark? ExamMark(string examSetupId, string paperId, string studentId) =>
        MarkOf("exam", $"{examSetupId}|{paperId}", studentId);

    public string WorkflowStatus(MarksScope scope, string stream) =>
        _workflow.TryGetValue(scope.WorkflowKey(stream), out var status) ? status : "NOT_STARTED";

    /// <summary>Returns an error for a status the server does not know.</summary>
    public string? SetWorkflowStatus(MarksScope scope, string status)
    {
        status = status.Trim().ToUpperInvariant();
        if (!KnownStatuses.Contains(status))
        {
            return $"Unknown workflow status '{status}'.";
        }

        _workflow[scope.WorkflowKey(scope.Stream)] = status;
        return null;
    }

    /// <summary>
    /// A student's mark may change only while both the student's stream and the whole class are in
    /// an editable state for that assessment.
    /// </summary>
    public Refusal? LockedReason(MarksScope scope, StudentSeed student)
    {
        foreach (var stream in new[] { AllStreams, student.Stream })
        {
            var status = WorkflowStatus(scope, stream);
            if (!EditableStatuses.Contains(status))
            {
                var where = stream == AllStreams ? scope.Class.Code : $"{scope.Class.Code} {stream}";
                return new Refusal($"{scope.Title} marks for {where} are {status} and cannot be changed.", Locked: true);
            }
        }

        return null;
    }

    /// <summary>
    /// Checks every row without changing anything. A blank mark stands for removing the stored one;
    /// others must be numbers from 0 to outOf.
    /// </summary>
    public (List<(StudentSeed Student, StoredMark? Mark)> Rows, Refusal? Error) CheckMarks(MarksScope scope, double outOf, IEnumerable<(string StudentId, string Mark)> rows)
    {
        var parsed = new List<(StudentSeed, StoredMark?)>();
        if (!(outOf > 0))
        {
            return (parsed, new Refusal("Out of must be greater than zero."));
        }

        var allowed = StudentsOf(scope.Class.Id, scope.Stream).ToDictionary(s => s.Id);
        foreach (var (studentId, raw) in rows)
        {
            if (!allowed.TryGetValue(studentId, out var student))
            {
                return (parsed, new Refusal($"Student '{studentId}' is not in {scope.Class.Code} {scope.Stream}."));
            }

            if (LockedReason(scope, student) is { } locked)
            {
                return (parsed, locked);
            }

            var text = raw.Trim();
            if (text.Length == 0)
            {
                parsed.Add((student, null));
                continue;
            }

            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var entered) || entered < 0 || entered > outOf)
            {
                return (parsed, new Refusal($"Mark '{text}' for {student.AdmissionNo} must be a number from 0 to {outOf.ToString(CultureInfo.InvariantCulture)}."));
            }

            parsed.Add((student, new StoredMark(entered, outOf)));
        }

        return (parsed, null);
    }

    /// <summary>Saves nothing unless every row passes CheckMarks. Returns how many marks changed.</summary>
    public (int Changed, Refusal? Error) SaveMarks(MarksScope scope, double outOf, IEnumerable<(string StudentId, string Mark)> rows, string by)
    {
        var (parsed, error) = CheckMarks(scope, outOf, rows);
        return error is null ? (parsed.Count(row => Store(scope, row.Student, row.Mark, by)), null) : (0, error);
    }

    public (int Cleared, Refusal? Error) ClearMarks(MarksScope scope, string by)
    {
        var students = StudentsOf(scope.Class.Id, scope.Stream);
        if (students.Select(s => LockedReason(scope, s)).FirstOrDefault(r => r is not null) is { } locked)
        {
            return (0, locked);
        }

        return (students.Count(s => Store(scope, s, null, by)), null);
    }

    /// <summary>Audit entries of a scope, newest first.</summary>
    public List<AuditEntry> AuditOf(MarksScope scope, int limit) => _audit
        .Where(a => a.Kind == scope.Kind && a.Key == scope.Key && a.ClassId == scope.Class.Id
            && (scope.Stream == AllStreams || a.Student.Stream == scope.Stream))
        .OrderByDescending(a => a.At)
        .Take(limit)
        .ToList();

    private bool Store(MarksScope scope, StudentSeed student, StoredMark? mark, string by)
    {
        var key = MarkKey(scope.Kind, scope.Key, student.Id);
        var old = _marks.TryGetValue(key, out var existing) ? existing : null;
        if (old == mark)
        {
            return false;
        }

        if (mark is null)
        {
            _marks.Remove(key);
        }
        else
        {
            _marks[key] = mark;
        }

        _audit.Add(new AuditEntry(scope.Kind, scope.Key, scope.Class.Id, student, scope.Title, DateTimeOffset.UtcNow, by, old, mark));
        return true;
    }

    private static string MarkKey(string kind, string key, string studentId) => $"{kind}|{key}|{studentId}";
}
