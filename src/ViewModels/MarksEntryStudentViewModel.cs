/*
 * Holds one student's row for marks entry: fixed identity and fee fields, plus a mark, grade and
 * edit flag that raise change notifications through the base class. Mark edits are trimmed and
 * then reported to a callback supplied by the owner.
 */
using System;
using RalbeTec.Helpers;

namespace RalbeTec.ViewModels;

public sealed class MarksEntryStudentViewModel : ObservableObject
{
    /// <summary>
    /// Called with this row after each Mark change that SetProperty accepts; Grade and IsEditable
    /// changes never call it.
    /// </summary>
    private readonly Action<MarksEntryStudentViewModel> _changed;
    private string _mark = string.Empty;
    private string _grade = string.Empty;
    private bool _isEditable = true;

    public MarksEntryStudentViewModel(string studentId, string admissionNo, string name, string streamName, string feeStatus, string baselineMark, string mark, string grade, bool isEditable, Action<MarksEntryStudentViewModel> changed)
    {
        StudentId = studentId;
        AdmissionNo = admissionNo;
        Name = name;
        StreamName = streamName;
        FeeStatus = feeStatus;
        BaselineMark = baselineMark;
        // Assigned to the field directly, so construction neither raises a notification nor calls
        // the callback.
        _mark = Normalize(mark);
        _grade = grade;
        _isEditable = isEditable;
        _changed = changed;
    }

    public string StudentId { get; }
    public string AdmissionNo { get; }
    public string Name { get; }
    public string StreamName { get; }
    public string FeeStatus { get; }
    public string BaselineMark { get; }
    public string Mark
    {
        get => _mark;
        set
        {
            // The comparison uses the normalized value, so setting " 78 " when the mark is already
            // "78" is not reported and skips the callback.
            if (SetProperty(ref _mark, Normalize(value)))
            {
                _changed(this);
            }
        }
    }

    public string Grade
    {
        get => _grade;
        set => SetProperty(ref _grade, value);
    }

    public bool IsEditable
    {
        get => _isEditable;
        set => SetProperty(ref _isEditable, value);
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes an empty string; any other input loses its
    /// surrounding whitespace, so " 78 " becomes "78".
    /// </summary>
    private static string Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
}
