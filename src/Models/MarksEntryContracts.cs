/*
 * Immutable positional records holding marks-entry data: classes with streams, subjects with
 * classes, institution settings, entry-window and fee settings, student rows and a mark snapshot,
 * all compared by value.
 */
using System;
using System.Collections.Generic;

namespace RalbeTec.Models;

public sealed record ClassWithStreams(
    string Id,
    string Label,
    IReadOnlyList<StreamInfo> Streams);

public sealed record AssignedSubjectInfo(
    string SubjectId,
    string SubjectName,
    string SubjectCode,
    IReadOnlyList<OptionItem> Classes);

public sealed record InstitutionInfo(
    string InstitutionType,
    string AoiEntryMode,
    IReadOnlyList<OptionItem> AoiActivities);

/// <summary>
/// Every member is nullable, so callers must handle a missing window or fee rule.
/// </summary>
public sealed record MarksEntryConfigInfo(
    DateTime? CaStart,
    DateTime? CaDeadline,
    string? FeeRuleMode,
    double? FeeMinPercent);

public sealed record MarksEntryStudentRow(
    string StudentId,
    string? AdmissionNo,
    string? Name,
    string? StreamName,
    string? FeeStatus);

public sealed record MarksEntryMarkState(
    string? Mark,
    string? Grade);

/// <summary>
/// Marks is exposed only through a read-only dictionary interface; DetectedOutOf may be null.
/// </summary>
public sealed record MarksEntryMarksSnapshot(
    IReadOnlyDictionary<string, MarksEntryMarkState> Marks,
    double? DetectedOutOf);
