/*
 * Records identifying where marks belong and queuing one student's mark edit, with scope and
 * change keys built from their fields.
 */
namespace RalbeTec.Models;

public sealed record MarksScope(
    string Mode,
    string? ExamSetupId,
    string? TermRunId,
    string? ClassId,
    string? StreamName,
    string? SubjectId,
    string? PaperId,
    string? TopicId,
    string? ActivityCode)
{
    /// <summary>
    /// Any Mode other than "exam" builds an "aoi" key. Null parts become empty segments, so
    /// positions stay fixed, e.g. "exam:E1:C1::S1:". ActivityCode wins over TopicId.
    /// </summary>
    public string ScopeKey => Mode == "exam"
        ? string.Join(":", "exam", ExamSetupId ?? "", ClassId ?? "", StreamName ?? "", SubjectId ?? "", PaperId ?? "")
        : string.Join(":", "aoi", TermRunId ?? "", ClassId ?? "", StreamName ?? "", SubjectId ?? "", ActivityCode ?? TopicId ?? "");
}

public sealed record QueuedMarkChange(
    MarksScope Scope,
    string StudentId,
    string RawMark,
    double OutOf,
    long UpdatedAt)
{
    /// <summary>
    /// Edits for the same student in the same scope share this key.
    /// </summary>
    public string ChangeKey => Scope.ScopeKey + "|" + StudentId;
}
