namespace RalbeTec.Models;

/// <summary>
/// One row on the Marks Bank summary table, including the completion-progress inputs.
/// </summary>
public sealed record MarksBankSummaryRow(
    string Id,
    string Label,
    string Sublabel,
    string Kind,
    int StudentsCount,
    int PapersCount,
    int ExpectedCount,
    int EnteredCount,
    int MissingCount,
    double? CompletionPct)
{
    /// <summary>Completion as a 1-decimal percentage, or an em-dash when it is unknown.</summary>
    public string CompletionDisplay =>
        CompletionPct is { } pct ? $"{pct:F1}%" : "—";

    /// <summary>
    /// Entered over expected as raw counts: 42 entered of 60 expected shows "42/60". Unlike
    /// CompletionDisplay there is no em-dash placeholder, so a row with nothing expected shows
    /// "0/0". MissingCount is left out of this text and is not checked against the gap between the
    /// two counts.
    /// </summary>
    public string CountsDisplay => $"{EnteredCount}/{ExpectedCount}";
}

/// <summary>
/// One subject's entered/raw mark inside an expanded student row.
/// </summary>
public sealed record MarksBankDetailRow(
    string ItemName,
    string EnteredMark,
    string OutOf,
    string RawMark,
    string GradeCode,
    bool IsMissing);

/// <summary>
/// One student row as rendered by the Marks Bank drill-down table.
/// </summary>
public sealed record MarksBankStudentRow(
    string StudentId,
    string AdmissionNo,
    string Name,
    string StreamName,
    int ExpectedCount,
    int EnteredCount,
    int MissingCount,
    double? CompletionPct,
    double? AvgPct,
    string GradeCode,
    int PendingCount = 0)
{
    /// <summary>Completion as a 1-decimal percentage, or an em-dash placeholder.</summary>
    public string CompletionDisplay =>
        CompletionPct is { } c ? $"{c:F1}%" : "—";

    /// <summary>"Avg n%" with one decimal, or an em-dash when the student has no average.</summary>
    public string AvgPctDisplay =>
        AvgPct is { } a ? $"Avg {a:F1}%" : "—";

    /// <summary>True when the pending count is positive.</summary>
    public bool HasPending => PendingCount > 0;

    /// <summary>Display string for an inline summary chip such as a flat-row badge.</summary>
    public string PendingDisplay =>
        PendingCount > 0 ? $"{PendingCount} pending" : string.Empty;
}

/// <summary>
/// One stream available for the Marks Bank academics filter.
/// </summary>
public sealed record StreamInfo(
    string Name,
    string Code,
    string Status);
