/*
 * Wraps the marks-entry HTTP API behind typed async calls: each call picks an "action" query
 * value, sends it through the injected client's GetAsync or PostJsonAsync, and reads the returned
 * JSON document into model records. Reads turn a missing or false "ok" flag into an empty or
 * default result, while the workflow, save, clear and import writes throw
 * InvalidOperationException carrying the server's "error" text. A MarksScope drives every scoped
 * call: its Mode is compared with "exam", and any other value takes the AOI branch with term run,
 * topic and activity fields. Private helpers build the query dictionaries, trim string fields,
 * accept numbers sent as JSON numbers or strings, and format marks to at most two decimals.
 * ImportMarksAsync finishes by reloading marks, so callers receive the saved state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RalbeTec.Models;

namespace RalbeTec.Services;

/// <summary>
/// Holds no state besides the API client; every method builds its own query and parses its own
/// response.
/// </summary>
public sealed class MarksEntryService {
    private readonly CaltevikApiClient _api;

    public MarksEntryService(CaltevikApiClient api) => _api = api;

    /// <summary>
    /// A failed response yields an empty institution type, "TOPIC" mode and no activities, the same
    /// mode NormalizeAoiMode gives for unknown input. Activity codes are trimmed and upper-cased
    /// invariantly, and blank codes are skipped. A blank title falls back to the code, so {"code":"
    /// ab1 ","title":""} becomes OptionItem("AB1","AB1").
    /// </summary>
    public async Task<InstitutionInfo> LoadInstitutionAsync() {
        var doc = await _api.GetAsync("/marks-entry/api.php", new Dictionary<string, string> { ["action"] = "institution_info" }).ConfigureAwait(false);
        var root = doc.RootElement;
        // "ok" must be a JSON boolean; a string or number there makes GetBoolean throw instead of
        // taking the fallback. The same holds for every "ok" check below.
        if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
            return new InstitutionInfo(string.Empty, "TOPIC", Array.Empty<OptionItem>());
        var aois = new List<OptionItem>();
        if (root.TryGetProperty("aoi_activities", out var aoiEl) && aoiEl.ValueKind == JsonValueKind.Array) {
            foreach (var it in aoiEl.EnumerateArray()) {
                var code = GetString(it, "code").ToUpperInvariant();
                if (code.Length == 0) continue;
                var title = GetString(it, "title");
                aois.Add(new OptionItem(code, string.IsNullOrWhiteSpace(title) ? code : title));
            }
        }
        return new InstitutionInfo(
            GetString(root, "institution_type"),
            NormalizeAoiMode(GetString(root, "aoi_entry_mode")),
            aois);
    }

    /// <summary>
    /// Reads a separate endpoint and checks no "ok" flag; a missing or non-array "classes" gives an
    /// empty list. Rows without an id are skipped. The label falls back from "label" to "name" to
    /// the id. Streams without a name are dropped, while their code and status may stay empty.
    /// </summary>
    public async Task<List<ClassWithStreams>> LoadClassesWithStreamsAsync() {
        var doc = await _api.GetAsync("/classes-streams/api.php", new Dictionary<string, string> { ["action"] = "list" }).ConfigureAwait(false);
        var classes = new List<ClassWithStreams>();
        var root = doc.RootElement;
        if (!root.TryGetProperty("classes", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return classes;
        foreach (var row in arr.EnumerateArray()) {
            var classId = GetString(row, "id");
            if (classId.Length == 0) continue;
            var label = GetString(row, "label");
            if (string.IsNullOrWhiteSpace(label)) label = GetString(row, "name");
            if (string.IsNullOrWhiteSpace(label)) label = classId;
            var streams = new List<StreamInfo>();
            if (row.TryGetProperty("streams", out var sArr) && sArr.ValueKind == JsonValueKind.Array) {
                foreach (var st in sArr.EnumerateArray()) {
                    var name = GetString(st, "name");
                    if (name.Length == 0) continue;
                    streams.Add(new StreamInfo(name, GetString(st, "code"), GetString(st, "status")));
                }
            }
            classes.Add(new ClassWithStreams(classId, label, streams));
        }
        return classes;
    }

    /// <summary>
    /// Parsing is shared with ParseTerms, which also handles the failed-response case.
    /// </summary>
    public async Task<List<OptionItem>> LoadAcademicTermsAsync() {
        var doc = await _api.GetAsync("/marks-entry/api.php", new Dictionary<string, string> { ["action"] = "academic_terms" }).ConfigureAwait(false);
        return ParseTerms(doc.RootElement);
    }

    /// <summary>
    /// Rows without an id are skipped. With name "Midterm", term "T1" and year "Y1" the label is
    /// "Midterm (T1, Y1)". Without a term the year is dropped as well, giving "Midterm". A blank
    /// name gives the id alone, with no term or year suffix.
    /// </summary>
    public async Task<List<OptionItem>> LoadExamSetupsAsync() {
        var doc = await _api.GetAsync("/marks-entry/api.php", new Dictionary<string, string> { ["action"] = "exam_setups" }).ConfigureAwait(false);
        var items = new List<OptionItem>();
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return items;
        if (root.TryGetProperty("examSetups", out var arr) && arr.ValueKind == JsonValueKind.Array) {
            foreach (var it in arr.EnumerateArray()) {
                var id = GetString(it, "id");
                if (id.Length == 0) continue;
                var name = GetString(it, "exam_name");
                var term = GetString(it, "term_name");
                var year = GetString(it, "year_name");
                var meta = string.IsNullOrWhiteSpace(term) ? string.Empty : $" ({term}{(string.IsNullOrWhiteSpace(year) ? "" : ", " + year)})";
                var label = string.IsNullOrWhiteSpace(name) ? id : name + meta;
                items.Add(new OptionItem(id, label));
            }
        }
        return items;
    }

    /// <summary>
    /// When aoiOnly is true, both the aoi_only and o_level_only flags are sent as "1". The flags
    /// are copied into a fresh dictionary that also carries the action.
    /// </summary>
    public async Task<List<AssignedSubjectInfo>> LoadAssignedSubjectsAsync(bool aoiOnly) {
        var extra = new Dictionary<string, string>();
        if (aoiOnly) {
            extra["aoi_only"] = "1";
            extra["o_level_only"] = "1";
        }
        var doc = await _api.GetAsync("/marks-entry/api.php", new Dictionary<string, string>(extra) { ["action"] = "assigned_subjects" }).ConfigureAwait(false);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return new List<AssignedSubjectInfo>();
        var list = new List<AssignedSubjectInfo>();
        if (root.TryGetProperty("subjects", out var arr) && arr.ValueKind == JsonValueKind.Array) {
            foreach (var it in arr.EnumerateArray()) {
                // Subjects without subject_id are skipped. Name and code are kept even when empty.
                var subjectId = GetString(it, "subject_id");
                if (subjectId.Length == 0) continue;
                var name = GetString(it, "subject_name");
                var code = GetString(it, "subject_code");
                var classes = new List<OptionItem>();
                if (it.TryGetProperty("classes", out var cArr) && cArr.ValueKind == JsonValueKind.Array) {
                    // Class entries without an id are dropped, and a blank label falls back to the
                    // id.
                    foreach (var c in cArr.EnumerateArray()) {
                        var id = GetString(c, "id");
                        if (id.Length == 0) continue;
                        var label = GetString(c, "label");
                        classes.Add(new OptionItem(id, string.IsNullOrWhiteSpace(label) ? id : label));
                    }
                }
                list.Add(new AssignedSubjectInfo(subjectId, name, code, classes));
            }
        }
        return list;
    }

    /// <summary>
    /// Papers without an id are skipped, and a blank paper_name is shown as the id.
    /// </summary>
    public async Task<List<OptionItem>> LoadPapersAsync(string classId, string subjectId) {
        var doc = await _api.GetAsync("/marks-entry/api.php", new Dictionary<string, string> {
            ["action"] = "papers",
            ["class_id"] = classId,
            ["subject_id"] = subjectId,
        }).ConfigureAwait(false);
        var root = doc.RootElement;
        var items = new List<OptionItem>();
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return items;
        if (root.TryGetProperty("papers", out var arr) && arr.ValueKind == JsonValueKind.Array) {
            foreach (var it in arr.EnumerateArray()) {
                var id = GetString(it, "id");
                if (id.Length == 0) continue;
                var name = GetString(it, "paper_name");
                if (string.IsNullOrWhiteSpace(name)) name = id;
                items.Add(new OptionItem(id, name));
            }
        }
        return items;
    }

    /// <summary>
    /// Topics for a class and subject follow the same rule: a blank id is skipped and a blank title
    /// falls back to the id.
    /// </summary>
    public async Task<List<OptionItem>> LoadAoiTopicsAsync(string classId, string subjectId) {
        var doc = await _api.GetAsync("/marks-entry/api.php", new Dictionary<string, string> {
            ["action"] = "aoi_topics",
            ["class_id"] = classId,
            ["subject_id"] = subjectId,
        }).ConfigureAwait(false);
        var root = doc.RootElement;
        var items = new List<OptionItem>();
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return items;
        if (root.TryGetProperty("topics", out var arr) && arr.ValueKind == JsonValueKind.Array) {
            foreach (var it in arr.EnumerateArray()) {
                var id = GetString(it, "id");
                if (id.Length == 0) continue;
                var title = GetString(it, "title");
                if (string.IsNullOrWhiteSpace(title)) title = id;
                items.Add(new OptionItem(id, title));
            }
        }
        return items;
    }

    /// <summary>
    /// The query comes from BuildStudentsQuery, so students are requested per class, stream and
    /// subject, never per paper or topic. Rows without student_id are skipped, and the other fields
    /// may be empty.
    /// </summary>
    public async Task<List<MarksEntryStudentRow>> LoadStudentsAsync(MarksScope scope) {
        var doc = await _api.GetAsync("/marks-entry/api.php", BuildStudentsQuery(scope)).ConfigureAwait(false);
        var root = doc.RootElement;
        var rows = new List<MarksEntryStudentRow>();
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return rows;
        if (root.TryGetProperty("students", out var arr) && arr.ValueKind == JsonValueKind.Array) {
            foreach (var it in arr.EnumerateArray()) {
                var studentId = GetString(it, "student_id");
                if (studentId.Length == 0) continue;
                rows.Add(new MarksEntryStudentRow(
                    studentId,
                    GetString(it, "admission_no"),
                    GetString(it, "name"),
                    GetString(it, "stream_name"),
                    GetString(it, "feeStatus")));
            }
        }
        return rows;
    }

    /// <summary>
    /// The exam mode reads "marks_get"; every other mode reads "aoi_marks_get". The returned out-of
    /// value is the first positive out_of seen in any row, even a row that is then skipped. If a
    /// student appears twice, the later row wins. On failure the snapshot is empty with a null
    /// out-of.
    /// </summary>
    public async Task<MarksEntryMarksSnapshot> LoadMarksAsync(MarksScope scope) {
        var action = scope.Mode == "exam" ? "marks_get" : "aoi_marks_get";
        var doc = await _api.GetAsync("/marks-entry/api.php", BuildMarksQuery(scope, action)).ConfigureAwait(false);
        var root = doc.RootElement;
        var byStudent = new Dictionary<string, MarksEntryMarkState>(StringComparer.Ordinal);
        double? outOf = null;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return new MarksEntryMarksSnapshot(byStudent, outOf);
        if (root.TryGetProperty("marks", out var arr) && arr.ValueKind == JsonValueKind.Array) {
            foreach (var it in arr.EnumerateArray()) {
                if (outOf is null) {
                    var candidateOutOf = GetNullableDouble(it, "out_of");
                    // The pattern match fails for null, so a missing value and a value of 0 or
                    // less both leave outOf unset for the next row.
                    if (candidateOutOf is > 0) outOf = candidateOutOf;
                }
                var studentId = GetString(it, "student_id");
                if (studentId.Length == 0) continue;
                // Exam rows are kept only when their paper_id equals the scope's PaperId exactly.
                // GetString never returns null, so a null PaperId matches no row.
                if (scope.Mode == "exam" && GetString(it, "paper_id") != scope.PaperId) continue;
                byStudent[studentId] = new MarksEntryMarkState(
                    FormatMarkValue(it),
                    GetString(it, "grade_code"));
            }
        }
        return new MarksEntryMarksSnapshot(byStudent, outOf);
    }

    /// <summary>
    /// A failed response returns "SUBMITTED", the same value NormalizeWorkflowStatus gives for an
    /// unknown status. Callers therefore cannot tell a failed read from a submitted one.
    /// </summary>
    public async Task<string> LoadWorkflowStatusAsync(MarksScope scope) {
        var action = scope.Mode == "exam" ? "workflow_exam_get" : "workflow_aoi_get";
        var doc = await _api.GetAsync("/marks-entry/api.php", BuildWorkflowQuery(scope, action)).ConfigureAwait(false);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return "SUBMITTED";
        return NormalizeWorkflowStatus(GetString(root, "status"));
    }

    /// <summary>
    /// The action travels in the query string and the scope fields in the JSON body. Exam bodies
    /// carry exam_setup_id and paper_id, while AOI bodies carry term_run_id, topic_id and
    /// activity_code. The status is sent exactly as given, without normalising.
    /// </summary>
    public async Task SetWorkflowStatusAsync(MarksScope scope, string status) {
        var action = scope.Mode == "exam" ? "workflow_exam_set" : "workflow_aoi_set";
        object payload = scope.Mode == "exam"
            ? new {
                exam_setup_id = scope.ExamSetupId,
                class_id = scope.ClassId,
                stream_name = scope.StreamName,
                subject_id = scope.SubjectId,
                paper_id = scope.PaperId,
                status,
            }
            : new {
                term_run_id = scope.TermRunId,
                class_id = scope.ClassId,
                stream_name = scope.StreamName,
                subject_id = scope.SubjectId,
                topic_id = scope.TopicId,
                activity_code = scope.ActivityCode,
                status,
            };

        var doc = await _api.PostJsonAsync("/marks-entry/api.php", payload, new Dictionary<string, string> { ["action"] = action }).ConfigureAwait(false);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            throw new InvalidOperationException(GetString(root, "error") is { Length: > 0 } err ? err : "Failed to update workflow");
    }

    /// <summary>
    /// The rows sequence is enumerated once, by ToArray while the payload is built. Each exam row
    /// repeats the scope's PaperId. RawInput is passed through unparsed, so any validation of the
    /// typed mark happens elsewhere. Failure throws with the server's error text.
    /// </summary>
    public async Task SaveMarksAsync(MarksScope scope, double outOf, IEnumerable<(string StudentId, string RawInput)> rows) {
        var action = scope.Mode == "exam" ? "marks_save" : "aoi_marks_save";
        object payload;
        if (scope.Mode == "exam") {
            payload = new {
                exam_setup_id = scope.ExamSetupId,
                class_id = scope.ClassId,
                stream_name = scope.StreamName,
                subject_id = scope.SubjectId,
                out_of = outOf,
                rows = rows.Select(row => new {
                    paper_id = scope.PaperId,
                    student_id = row.StudentId,
                    raw_mark = row.RawInput,
                }).ToArray(),
            };
        } else {
            payload = new {
                term_run_id = scope.TermRunId,
                class_id = scope.ClassId,
                stream_name = scope.StreamName,
                subject_id = scope.SubjectId,
                topic_id = scope.TopicId,
                activity_code = scope.ActivityCode,
                out_of = outOf,
                rows = rows.Select(row => new {
                    student_id = row.StudentId,
                    raw_mark = row.RawInput,
                }).ToArray(),
            };
        }
        var doc = await _api.PostJsonAsync("/marks-entry/api.php", payload, new Dictionary<string, string> { ["action"] = action }).ConfigureAwait(false);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            throw new InvalidOperationException(GetString(root, "error") is { Length: > 0 } err ? err : "Save failed");
    }

    /// <summary>
    /// Audit queries start from the workflow query and add a limit of 200. Exam queries also set
    /// paper_id, as an empty string if needed. The indexer form overwrites any paper_id that
    /// BuildQuery already added, where Add would throw on the duplicate key.
    /// </summary>
    public async Task<string> LoadAuditTextAsync(MarksScope scope) {
        var action = scope.Mode == "exam" ? "audit_exam" : "audit_aoi";
        var query = scope.Mode == "exam"
            ? new Dictionary<string, string>(BuildWorkflowQuery(scope, action)) {
                ["paper_id"] = scope.PaperId ?? string.Empty,
                ["limit"] = "200",
            }
            : new Dictionary<string, string>(BuildWorkflowQuery(scope, action)) {
                ["limit"] = "200",
            };
        var doc = await _api.GetAsync("/marks-entry/api.php", query).ConfigureAwait(false);
        return FormatAuditText(doc.RootElement);
    }

    /// <summary>
    /// Three outcomes are told apart: a failed response, a missing "audit" array, and an empty
    /// array. Otherwise each entry becomes three lines plus a blank separator: when and by whom,
    /// the student with optional stream and paper, then the old and new mark and entered values.
    /// </summary>
    private static string FormatAuditText(JsonElement root) {
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return "No audit data.";
        if (!root.TryGetProperty("audit", out var audit) || audit.ValueKind != JsonValueKind.Array)
            return "No audit entries.";
        var items = audit.EnumerateArray().ToList();
        if (items.Count == 0)
            return "No audit entries yet.";

        var sb = new StringBuilder();
        foreach (var it in items) {
            var changedAt = GetString(it, "ts");
            var changedBy = GetString(it, "by_name");
            var admission = GetString(it, "admission_no");
            var studentName = GetString(it, "student_name");
            var stream = GetString(it, "stream_name");
            var paper = GetString(it, "paper_name");
            var oldMark = GetString(it, "old_mark");
            var newMark = GetString(it, "new_mark");
            var oldEntered = GetString(it, "old_entered");
            var newEntered = GetString(it, "new_entered");

            // The timestamp is parsed with the current culture. A value without an offset parses
            // as Unspecified, and ToLocalTime treats that as UTC. Text that does not parse is
            // shown as received.
            if (DateTime.TryParse(changedAt, out var parsedAt))
                changedAt = parsedAt.ToLocalTime().ToString("dd MMM yyyy HH:mm");

            // A blank by_name shows as "Unknown".
            sb.AppendLine($"{changedAt}  —  {(string.IsNullOrWhiteSpace(changedBy) ? "Unknown" : changedBy)}");
            // With no student name the label is just the admission number; otherwise it reads
            // "name (admission)".
            var studentLabel = string.IsNullOrWhiteSpace(studentName) ? admission : studentName + " (" + admission + ")";
            var streamSuffix = string.IsNullOrWhiteSpace(stream) ? string.Empty : " • " + stream;
            var paperSuffix = string.IsNullOrWhiteSpace(paper) ? string.Empty : " • " + paper;
            sb.AppendLine($"  {studentLabel}{streamSuffix}{paperSuffix}");
            // Blank values show as a dash, so a first entry reads "Mark: — → 45".
            var oldDisplay = string.IsNullOrWhiteSpace(oldMark) ? "—" : oldMark;
            var newDisplay = string.IsNullOrWhiteSpace(newMark) ? "—" : newMark;
            var oldEnteredDisplay = string.IsNullOrWhiteSpace(oldEntered) ? "—" : oldEntered;
            var newEnteredDisplay = string.IsNullOrWhiteSpace(newEntered) ? "—" : newEntered;
            sb.AppendLine($"  Mark: {oldDisplay} → {newDisplay}   Entered: {oldEnteredDisplay} → {newEnteredDisplay}");
            sb.AppendLine();
        }

        // TrimEnd drops the separator line left after the last entry.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds a download link without sending any request. Keys and values are escaped with
    /// Uri.EscapeDataString, which throws on null. StreamName, which is not coalesced, must
    /// therefore be non-null.
    /// </summary>
    public string BuildTemplateUrl(MarksScope scope) {
        var query = scope.Mode == "exam"
            ? new Dictionary<string, string> {
                ["action"] = "template_exam",
                ["exam_setup_id"] = scope.ExamSetupId ?? string.Empty,
                ["class_id"] = scope.ClassId ?? string.Empty,
                ["stream_name"] = scope.StreamName,
                ["subject_id"] = scope.SubjectId ?? string.Empty,
                ["paper_id"] = scope.PaperId ?? string.Empty,
            }
            : new Dictionary<string, string> {
                ["action"] = "template_aoi",
                ["term_run_id"] = scope.TermRunId ?? string.Empty,
                ["class_id"] = scope.ClassId ?? string.Empty,
                ["stream_name"] = scope.StreamName,
                ["subject_id"] = scope.SubjectId ?? string.Empty,
                ["topic_id"] = scope.TopicId ?? string.Empty,
            };
        // activity_code is added only when Mode is exactly "aoi". Other non-exam modes get the AOI
        // template without an activity code.
        if (scope.Mode == "aoi" && !string.IsNullOrWhiteSpace(scope.ActivityCode))
            query["activity_code"] = scope.ActivityCode!;
        var baseUrl = CaltevikUrls.CombineUrl(CaltevikUrls.RequireBaseUrl(), "/marks-entry/api.php");
        return baseUrl + "?" + string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
    }

    /// <summary>
    /// A blank setup id returns null without a request, as do a failed response and a missing or
    /// JSON-null "config". Dates and the fee percentage that do not parse become null rather than
    /// failing the whole call.
    /// </summary>
    public async Task<MarksEntryConfigInfo?> LoadConfigAsync(string examSetupId) {
        if (string.IsNullOrWhiteSpace(examSetupId)) return null;
        var doc = await _api.GetAsync("/marks-entry/api.php", new Dictionary<string, string> {
            ["action"] = "config",
            ["exam_setup_id"] = examSetupId,
        }).ConfigureAwait(false);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean()) return null;
        if (!root.TryGetProperty("config", out var cfg) || cfg.ValueKind == JsonValueKind.Null) return null;
        var caStart = ParseNullableDateTime(GetString(cfg, "ca_start"));
        var caDeadline = ParseNullableDateTime(GetString(cfg, "ca_deadline"));
        var feeMode = GetString(cfg, "fee_rule_mode");
        double? feePercent = GetNullableDouble(cfg, "fee_min_percent");
        return new MarksEntryConfigInfo(caStart, caDeadline, feeMode, feePercent);
    }

    /// <summary>
    /// Both modes share the "clear_marks" action and differ only in the body fields: exam bodies
    /// identify the paper, AOI bodies the term run, topic and activity.
    /// </summary>
    public async Task ClearMarksAsync(MarksScope scope) {
        object payload;
        if (scope.Mode == "exam") {
            payload = new {
                exam_setup_id = scope.ExamSetupId,
                class_id = scope.ClassId,
                stream_name = scope.StreamName,
                subject_id = scope.SubjectId,
                paper_id = scope.PaperId,
            };
        } else {
            payload = new {
                term_run_id = scope.TermRunId,
                class_id = scope.ClassId,
                stream_name = scope.StreamName,
                subject_id = scope.SubjectId,
                topic_id = scope.TopicId,
                activity_code = scope.ActivityCode,
            };
        }
        var doc = await _api.PostJsonAsync("/marks-entry/api.php", payload,
            new Dictionary<string, string> { ["action"] = "clear_marks" }).ConfigureAwait(false);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            throw new InvalidOperationException(GetString(root, "error") is { Length: > 0 } err ? err : "Clear marks failed");
    }

    /// <summary>
    /// The exam body carries only out_of and the rows, and the AOI body adds term_run_id. Each row
    /// dictionary is sent as given. After a successful import, the marks for the same scope are
    /// fetched again, so the returned snapshot reflects the server. Failure of that second request
    /// propagates to the caller.
    /// </summary>
    public async Task<MarksEntryMarksSnapshot> ImportMarksAsync(MarksScope scope, double outOf, IEnumerable<Dictionary<string, string>> rows) {
        var action = scope.Mode == "exam" ? "import_exam" : "import_aoi";
        object payload;
        if (scope.Mode == "exam") {
            payload = new { out_of = outOf, rows = rows.ToArray() };
        } else {
            payload = new { term_run_id = scope.TermRunId, out_of = outOf, rows = rows.ToArray() };
        }
        var doc = await _api.PostJsonAsync("/marks-entry/api.php", payload, new Dictionary<string, string> { ["action"] = action }).ConfigureAwait(false);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            throw new InvalidOperationException(GetString(root, "error") is { Length: > 0 } err ? err : "Import failed");
        return await LoadMarksAsync(scope).ConfigureAwait(false);
    }

    /// <summary>
    /// The query matches BuildQuery's required keys but never adds paper, topic or activity
    /// filters.
    /// </summary>
    private static Dictionary<string, string> BuildStudentsQuery(MarksScope scope) {
        var query = new Dictionary<string, string> { ["action"] = "students" };
        if (scope.Mode == "exam") {
            query["exam_setup_id"] = scope.ExamSetupId ?? string.Empty;
            query["class_id"] = scope.ClassId ?? string.Empty;
            query["stream_name"] = scope.StreamName;
            query["subject_id"] = scope.SubjectId ?? string.Empty;
            return query;
        }
        query["term_run_id"] = scope.TermRunId ?? string.Empty;
        query["class_id"] = scope.ClassId ?? string.Empty;
        query["stream_name"] = scope.StreamName;
        query["subject_id"] = scope.SubjectId ?? string.Empty;
        return query;
    }

    private static Dictionary<string, string> BuildWorkflowQuery(MarksScope scope, string action) {
        return BuildQuery(scope, action);
    }

    /// <summary>
    /// BuildQuery adds paper_id only when it is non-blank. This step makes the key always present
    /// in exam mode, as an empty string if needed. Re-setting exam_setup_id and activity_code
    /// writes the same values again.
    /// </summary>
    private static Dictionary<string, string> BuildMarksQuery(MarksScope scope, string action) {
        var query = BuildQuery(scope, action);
        if (scope.Mode == "exam") {
            query["exam_setup_id"] = scope.ExamSetupId ?? string.Empty;
            query["paper_id"] = scope.PaperId ?? string.Empty;
        } else if (!string.IsNullOrWhiteSpace(scope.ActivityCode)) {
            query["activity_code"] = scope.ActivityCode!;
        }
        return query;
    }

    /// <summary>
    /// Null ids become empty strings, while StreamName is copied as is. Optional keys (paper,
    /// topic, activity) appear only when non-blank, so a blank filter is omitted rather than sent
    /// empty.
    /// </summary>
    private static Dictionary<string, string> BuildQuery(MarksScope scope, string action) {
        var query = new Dictionary<string, string> { ["action"] = action };
        if (scope.Mode == "exam") {
            query["exam_setup_id"] = scope.ExamSetupId ?? string.Empty;
            query["class_id"] = scope.ClassId ?? string.Empty;
            query["stream_name"] = scope.StreamName;
            query["subject_id"] = scope.SubjectId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(scope.PaperId))
                query["paper_id"] = scope.PaperId!;
        }
        else {
            query["term_run_id"] = scope.TermRunId ?? string.Empty;
            query["class_id"] = scope.ClassId ?? string.Empty;
            query["stream_name"] = scope.StreamName;
            query["subject_id"] = scope.SubjectId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(scope.TopicId))
                query["topic_id"] = scope.TopicId!;
            if (!string.IsNullOrWhiteSpace(scope.ActivityCode))
                query["activity_code"] = scope.ActivityCode!;
        }
        return query;
    }

    /// <summary>
    /// Terms without term_run_id are skipped. Term "T1" with year "Y1" gives "T1 • Y1". Only one of
    /// them gives that one alone, and neither gives the id. GetString already trims, so the Length
    /// check here matches the blank checks.
    /// </summary>
    private static List<OptionItem> ParseTerms(JsonElement root) {
        var items = new List<OptionItem>();
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return items;
        if (root.TryGetProperty("terms", out var arr) && arr.ValueKind == JsonValueKind.Array) {
            foreach (var it in arr.EnumerateArray()) {
                var id = GetString(it, "term_run_id");
                if (id.Length == 0) continue;
                var term = GetString(it, "term_name");
                var year = GetString(it, "year_name");
                var label = !string.IsNullOrWhiteSpace(term) && !string.IsNullOrWhiteSpace(year)
                    ? $"{term} • {year}"
                    : term.Length > 0 ? term : year;
                items.Add(new OptionItem(id, string.IsNullOrWhiteSpace(label) ? id : label));
            }
        }
        return items;
    }

    /// <summary>
    /// The comparison ignores case, and both singular and plural forms become "ACTIVITY". Anything
    /// else, including an empty string, becomes "TOPIC".
    /// </summary>
    private static string NormalizeAoiMode(string value) =>
        string.Equals(value, "ACTIVITY", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value, "ACTIVITIES", StringComparison.OrdinalIgnoreCase)
            ? "ACTIVITY"
            : "TOPIC";

    /// <summary>
    /// The status is trimmed and upper-cased first, so " draft " maps to "DRAFT". NOT_STARTED and
    /// IN_PROGRESS collapse into "DRAFT", and anything unrecognised becomes "SUBMITTED". The result
    /// is therefore always one of four values.
    /// </summary>
    private static string NormalizeWorkflowStatus(string value) =>
        value.Trim().ToUpperInvariant() switch {
            "NOT_STARTED" or "IN_PROGRESS" or "DRAFT" => "DRAFT",
            "SUBMITTED" => "SUBMITTED",
            "APPROVED" => "APPROVED",
            "LOCKED" => "LOCKED",
            _ => "SUBMITTED",
        };

    /// <summary>
    /// entered_mark wins when present. Otherwise raw_mark is treated as a percentage and scaled
    /// when out_of is positive and not 100. Raw 80 with out_of 50 gives 40, shown as "40", and raw
    /// 75 with out_of 30 gives "22.5". With out_of 100 or missing, the raw value is shown
    /// unchanged. With neither mark the result is an empty string.
    /// </summary>
    private static string FormatMarkValue(JsonElement item) {
        var entered = GetNullableDouble(item, "entered_mark");
        if (entered.HasValue) return FormatNumber(entered.Value);
        var raw = GetNullableDouble(item, "raw_mark");
        if (!raw.HasValue) return string.Empty;
        var outOf = GetNullableDouble(item, "out_of");
        if (outOf is > 0 and not 100)
            return FormatNumber((raw.Value / 100.0) * outOf.Value);
        return FormatNumber(raw.Value);
    }

    /// <summary>
    /// The value is rounded to two places, with halves going away from zero. Whole results print
    /// without decimals, so 2.999 becomes "3". Other results drop trailing zeros, so 3.14159
    /// becomes "3.14". The invariant culture keeps '.' as the separator.
    /// </summary>
    private static string FormatNumber(double value) {
        var rounded = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        if (Math.Abs(rounded % 1) < 0.0000001)
            return ((int) Math.Round(rounded)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return rounded.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing property gives an empty string, and present values are trimmed.
    /// JsonElement.GetString throws unless the value is a JSON string or null, so a numeric id
    /// would throw here.
    /// </summary>
    private static string GetString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? (value.GetString() ?? string.Empty).Trim() : string.Empty;

    /// <summary>
    /// Accepts JSON numbers or numeric strings, read with '.' as the decimal separator whatever
    /// the culture. A missing value, JSON null or text that does not parse gives null.
    /// </summary>
    private static double? GetNullableDouble(JsonElement element, string name) {
        if (!element.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d)) return d;
        // AllowThousands lets "1,250.5" read as 1250.5.
        return double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// A blank value gives null. Parsing uses the current culture. RoundtripKind keeps a trailing
    /// "Z" as UTC, converts an explicit offset to local time, and leaves a value with neither as
    /// Unspecified.
    /// </summary>
    private static DateTime? ParseNullableDateTime(string value) {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }
}
