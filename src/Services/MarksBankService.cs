/*
 * Fetches marks-bank data from one remote endpoint and turns the JSON replies into option lists,
 * per-student rows, summary rows and per-paper detail rows. Each request builds a query whose
 * "action" value picks the server operation and awaits CaltevikApiClient.GetAsync. A reply without
 * a true "ok" flag gives empty results, or null from LoadDetailAsync. The usual order is: terms
 * from LoadBootstrapTermsAsync, then the setups, classes, subjects and streams for a chosen term,
 * then students, summaries or one student's detail, keyed by those ids. Only LoadStudentsAsync
 * writes to the cache, and the small Get helpers read loose JSON that may lack fields or hold
 * numbers as strings.
 */
using System.Text.Json;
using RalbeTec.Models;

namespace RalbeTec.Services;

public sealed class MarksBankService
{
    /// <summary>
    /// Client that every request goes through. Each call here targets the same path and varies only
    /// the query.
    /// </summary>
    private readonly CaltevikApiClient _api;
    /// <summary>
    /// Written only by LoadStudentsAsync, and only when the caller supplies a cache key.
    /// </summary>
    private readonly CacheRepository _cache;

    public MarksBankService(CaltevikApiClient api, CacheRepository cache)
    {
        _api = api;
        _cache = cache;
    }

    /// <summary>
    /// Returns one option per term run, with term_run_id as the value. A failed reply or a missing
    /// "terms" array gives an empty list, not an error.
    /// </summary>
    public async Task<List<OptionItem>> LoadBootstrapTermsAsync()
    {
        var root = (await _api.GetAsync("/marks-bank/api.php", new Dictionary<string, string>
        {
            ["action"] = "bootstrap"
        })).RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            return new List<OptionItem>();
        }

        var terms = new List<OptionItem>();
        if (root.TryGetProperty("terms", out var termsEl) && termsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in termsEl.EnumerateArray())
            {
                // Rows with no usable id are dropped, since the id is what later calls send as
                // term_run_id.
                var id = row.TryGetProperty("term_run_id", out var v) ? v.GetString()?.Trim() : null;
                if (string.IsNullOrWhiteSpace(id)) continue;
                var termName = row.TryGetProperty("term_name", out var t) ? t.GetString()?.Trim() : string.Empty;
                var yearName = row.TryGetProperty("year_name", out var y) ? y.GetString()?.Trim() : string.Empty;
                // The label joins both names when both exist, e.g. "T1" and "Y2" give "T1 • Y2".
                // With one name it is that name alone, and with neither the id is shown.
                var display = !string.IsNullOrWhiteSpace(termName) && !string.IsNullOrWhiteSpace(yearName)
                    ? $"{termName} • {yearName}"
                    : (!string.IsNullOrWhiteSpace(termName) ? termName : yearName);
                terms.Add(new OptionItem(id, string.IsNullOrWhiteSpace(display) ? id : display));
            }
        }

        return terms;
    }

    /// <summary>
    /// Loads the three pick-lists for one term run in a single request. The tuple elements are
    /// nullable, but each path returns three non-null lists, which are empty on a failed reply.
    /// </summary>
    public async Task<(List<OptionItem>? ExamSetups, List<OptionItem>? Classes, List<OptionItem>? Subjects)> LoadOptionsAsync(string termRunId)
    {
        var root = (await _api.GetAsync("/marks-bank/api.php", new Dictionary<string, string>
        {
            ["action"] = "options",
            ["term_run_id"] = termRunId
        })).RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            return (new List<OptionItem>(), new List<OptionItem>(), new List<OptionItem>());
        }

        var setups = new List<OptionItem>();
        // Each array is read on its own, so a missing section yields an empty list while the
        // others still fill.
        if (root.TryGetProperty("exam_setups", out var setupsEl) && setupsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in setupsEl.EnumerateArray())
            {
                var id = row.TryGetProperty("id", out var v) ? v.GetString()?.Trim() : null;
                if (string.IsNullOrWhiteSpace(id)) continue;
                var name = row.TryGetProperty("name", out var n) ? n.GetString()?.Trim() : string.Empty;
                setups.Add(new OptionItem(id, string.IsNullOrWhiteSpace(name) ? id : name));
            }
        }

        var classes = new List<OptionItem>();
        if (root.TryGetProperty("classes", out var classesEl) && classesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in classesEl.EnumerateArray())
            {
                var id = row.TryGetProperty("id", out var v) ? v.GetString()?.Trim() : null;
                if (string.IsNullOrWhiteSpace(id)) continue;
                var code = row.TryGetProperty("code", out var c) ? c.GetString()?.Trim() : string.Empty;
                var name = row.TryGetProperty("name", out var n) ? n.GetString()?.Trim() : string.Empty;
                // Code and name are joined only when they differ, e.g. "4A" and "Form 4A" give "4A
                // • Form 4A", while "4A" and "4A" give just "4A". With only one part present, the
                // code wins.
                var display = !string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name) && code != name
                    ? $"{code} • {name}"
                    : (!string.IsNullOrWhiteSpace(code) ? code : name);
                classes.Add(new OptionItem(id, string.IsNullOrWhiteSpace(display) ? id : display));
            }
        }

        var subjects = new List<OptionItem>();
        if (root.TryGetProperty("subjects", out var subjectsEl) && subjectsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in subjectsEl.EnumerateArray())
            {
                var id = row.TryGetProperty("id", out var v) ? v.GetString()?.Trim() : null;
                if (string.IsNullOrWhiteSpace(id)) continue;
                var code = row.TryGetProperty("code", out var c) ? c.GetString()?.Trim() : string.Empty;
                var name = row.TryGetProperty("name", out var n) ? n.GetString()?.Trim() : string.Empty;
                // Subjects put the name first and the code in brackets, e.g. "Biology (BIO)".
                // Unlike classes, a name equal to its code is still shown twice.
                var display = !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(code)
                    ? $"{name} ({code})"
                    : (!string.IsNullOrWhiteSpace(name) ? name : code);
                subjects.Add(new OptionItem(id, string.IsNullOrWhiteSpace(display) ? id : display));
            }
        }

        return (setups, classes, subjects);
    }

    /// <summary>
    /// Fetches per-student completion rows for one term, setup, class and subject, optionally
    /// narrowed to one stream. When cacheKey is given and the reply is ok, the whole raw reply is
    /// stored under that key after parsing.
    /// </summary>
    public async Task<List<MarksBankStudentRow>> LoadStudentsAsync(string termRunId, string examSetupId, string classId, string subjectId, string streamName = "ALL", string? cacheKey = null)
    {
        var query = new Dictionary<string, string>
        {
            ["action"] = "students",
            ["term_run_id"] = termRunId,
            ["exam_setup_id"] = examSetupId,
            ["class_id"] = classId,
            ["subject_id"] = subjectId
        };
        // "ALL" is the value LoadStreamsAsync puts first, so choosing it, or passing a blank,
        // sends no stream filter at all.
        if (!string.IsNullOrWhiteSpace(streamName) && streamName != "ALL")
        {
            query["stream_name"] = streamName;
        }

        var root = (await _api.GetAsync("/marks-bank/api.php", query)).RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            return new List<MarksBankStudentRow>();
        }

        var rows = new List<MarksBankStudentRow>();
        if (root.TryGetProperty("rows", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rowsEl.EnumerateArray())
            {
                // Rows without a student id are skipped. Counts that are absent or unreadable
                // become 0, and absent percentages stay null rather than 0.
                var studentId = GetString(row, "student_id");
                if (string.IsNullOrWhiteSpace(studentId)) continue;
                rows.Add(new MarksBankStudentRow(
                    studentId,
                    GetString(row, "admission_no"),
                    GetString(row, "student_name"),
                    GetString(row, "stream_name"),
                    GetInt(row, "expected_count"),
                    GetInt(row, "entered_count"),
                    GetInt(row, "missing_count"),
                    GetNullableDouble(row, "completion_pct"),
                    GetNullableDouble(row, "avg_pct"),
                    GetString(row, "grade_code"),
                    0));
            }
        }
        // The cache write happens only after an ok reply, so a failed request never replaces
        // earlier cached data. It stores the JSON text of the full root, not the parsed rows.
        if (!string.IsNullOrWhiteSpace(cacheKey))
        {
            await _cache.SetAsync(cacheKey, root.ToString());
        }

        return rows;
    }

    /// <summary>
    /// A blank class id returns an empty list without making a request. On success the list starts
    /// with the "ALL" entry, but a failed reply gives a fully empty list with no "ALL" entry.
    /// </summary>
    public async Task<List<OptionItem>> LoadStreamsAsync(string classId, string termRunId)
    {
        if (string.IsNullOrWhiteSpace(classId)) return new List<OptionItem>();
        var root = (await _api.GetAsync("/marks-bank/api.php", new Dictionary<string, string>
        {
            ["action"] = "streams",
            ["class_id"] = classId,
            ["term_run_id"] = termRunId
        })).RootElement;
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            return new List<OptionItem>();
        }

        var items = new List<OptionItem>
        {
            new("ALL", "All streams")
        };
        if (root.TryGetProperty("streams", out var streamsEl) && streamsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in streamsEl.EnumerateArray())
            {
                // The stream's name, not its code, is the option value, because LoadStudentsAsync
                // sends it as stream_name. Nameless rows are dropped.
                var name = GetString(row, "name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                var code = GetString(row, "code");
                // For example, name "East" with code "E" shows "East (E)". A blank code, or one
                // equal to the name, shows just the name.
                var display = !string.IsNullOrWhiteSpace(code) && code != name ? $"{name} ({code})" : name;
                items.Add(new OptionItem(name, display));
            }
        }

        return items;
    }

    /// <summary>
    /// Class-level completion summary for one setup. A blank classId leaves the filter out, so the
    /// server decides the scope.
    /// </summary>
    public async Task<List<MarksBankSummaryRow>> LoadSummaryClassAsync(string termRunId, string examSetupId, string? classId = null)
    {
        var query = new Dictionary<string, string>
        {
            ["action"] = "summary_class",
            ["term_run_id"] = termRunId,
            ["exam_setup_id"] = examSetupId
        };
        if (!string.IsNullOrWhiteSpace(classId))
        {
            query["class_id"] = classId;
        }

        var root = (await _api.GetAsync("/marks-bank/api.php", query)).RootElement;
        // The "class" argument only fills the row kind; which columns are read depends on the mode
        // the server reports.
        return ParseSummaryRows(root, "class");
    }

    public async Task<List<MarksBankSummaryRow>> LoadSummaryTeacherAsync(string termRunId, string examSetupId)
    {
        var root = (await _api.GetAsync("/marks-bank/api.php", new Dictionary<string, string>
        {
            ["action"] = "summary_teacher",
            ["term_run_id"] = termRunId,
            ["exam_setup_id"] = examSetupId
        })).RootElement;
        return ParseSummaryRows(root, "teacher");
    }

    public async Task<List<MarksBankSummaryRow>> LoadSummarySubjectAsync(string termRunId, string examSetupId, string? subjectId = null)
    {
        var query = new Dictionary<string, string>
        {
            ["action"] = "summary_subject",
            ["term_run_id"] = termRunId,
            ["exam_setup_id"] = examSetupId
        };
        if (!string.IsNullOrWhiteSpace(subjectId))
        {
            query["subject_id"] = subjectId;
        }

        var root = (await _api.GetAsync("/marks-bank/api.php", query)).RootElement;
        return ParseSummaryRows(root, "subject");
    }

    /// <summary>
    /// Shared parser for the three summary calls. defaultKind is copied unchanged into each row,
    /// while the reply's "mode" string picks which id and label columns apply: "teachers",
    /// "subjects" or "assignments". Any other mode, including an absent one, is read as class rows.
    /// Count fields are read the same way in every mode.
    /// </summary>
    private static List<MarksBankSummaryRow> ParseSummaryRows(JsonElement root, string defaultKind)
    {
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            return new List<MarksBankSummaryRow>();
        }

        var result = new List<MarksBankSummaryRow>();
        if (!root.TryGetProperty("rows", out var rowsEl) || rowsEl.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        var mode = root.TryGetProperty("mode", out var modeEl) ? modeEl.GetString() ?? string.Empty : string.Empty;
        foreach (var row in rowsEl.EnumerateArray())
        {
            string key;
            string primary;
            string secondary;

            // The teacher label falls back to the staff number when the name is blank, and the
            // email is the secondary text.
            if (mode == "teachers")
            {
                key = GetString(row, "teacher_id");
                primary = GetString(row, "teacher_name");
                secondary = GetString(row, "teacher_email");
                if (string.IsNullOrWhiteSpace(primary))
                {
                    primary = GetString(row, "teacher_staff_no");
                }
            }
            else if (mode == "subjects")
            {
                key = GetString(row, "subject_id");
                var subjectName = GetString(row, "subject_name");
                var subjectCode = GetString(row, "subject_code");
                primary = !string.IsNullOrWhiteSpace(subjectName) ? subjectName : subjectCode;
                secondary = !string.IsNullOrWhiteSpace(subjectCode) ? subjectCode : string.Empty;
            }
            else if (mode == "assignments")
            {
                // Assignment rows key on subject id, or on class id when that is blank. Two rows
                // of one subject in different classes therefore share the same key.
                key = GetString(row, "subject_id");
                if (string.IsNullOrWhiteSpace(key)) key = GetString(row, "class_id");
                var subjectName = GetString(row, "subject_name");
                var className = GetString(row, "class_code");
                primary = string.IsNullOrWhiteSpace(subjectName) ? className : subjectName;
                secondary = className;
            }
            else
            {
                key = GetString(row, "class_id");
                var code = GetString(row, "class_code");
                var name = GetString(row, "class_name");
                // Class rows prefer the code as primary and keep the name as secondary only if it
                // differs. For example, "4A" with "Form 4A" gives primary "4A" and secondary "Form
                // 4A".
                primary = !string.IsNullOrWhiteSpace(code) ? code : name;
                secondary = !string.IsNullOrWhiteSpace(name) && name != code ? name : string.Empty;
            }

            // The key check comes after mode selection, so a row missing the id column for its
            // mode is dropped whatever else it holds.
            if (string.IsNullOrWhiteSpace(key)) continue;
            result.Add(new MarksBankSummaryRow(
                key,
                primary,
                secondary,
                defaultKind,
                GetInt(row, "students_count"),
                GetInt(row, "papers_count"),
                GetInt(row, "expected_count"),
                GetInt(row, "entered_count"),
                GetInt(row, "missing_count"),
                GetNullableDouble(row, "completion_pct")));
        }

        return result;
    }

    /// <summary>
    /// Turns one student's detail reply into display rows. It reuses LoadDetailAsync, so a failed
    /// reply gives an empty list here.
    /// </summary>
    public async Task<List<MarksBankDetailRow>> LoadStudentDetailRowsAsync(string termRunId, string examSetupId, string classId, string studentId, string subjectId)
    {
        var detail = await LoadDetailAsync(termRunId, examSetupId, classId, studentId, subjectId);
        if (detail is null) return new List<MarksBankDetailRow>();

        var root = detail.Value;
        if (!root.TryGetProperty("rows", out var rowsEl) || rowsEl.ValueKind != JsonValueKind.Array)
        {
            return new List<MarksBankDetailRow>();
        }

        var rows = new List<MarksBankDetailRow>();
        foreach (var row in rowsEl.EnumerateArray())
        {
            // The label falls back from paper name to topic title, then activity title, then
            // subject name, taking the first non-blank one. It can still end up empty.
            var paperName = GetString(row, "paper_name");
            if (string.IsNullOrWhiteSpace(paperName))
            {
                paperName = GetString(row, "topic_title");
            }
            if (string.IsNullOrWhiteSpace(paperName))
            {
                paperName = GetString(row, "activity_title");
            }
            if (string.IsNullOrWhiteSpace(paperName))
            {
                paperName = GetString(row, "subject_name");
            }

            var enteredText = string.Empty;
            var outOfText = string.Empty;

            var markValue = GetNullableDouble(row, "entered_mark");
            var rawValue = GetNullableDouble(row, "raw_mark");
            var outOfValue = GetNullableDouble(row, "out_of");
            if (markValue.HasValue)
            {
                enteredText = FormatNum(markValue.Value);
            }
            // An out-of value of 0 or less is left blank rather than shown.
            if (outOfValue.HasValue && outOfValue.Value > 0)
            {
                outOfText = FormatNum(outOfValue.Value);
            }

            var gradeCode = GetString(row, "grade_code");
            // Missing is true for JSON true, the string "1", or any non-zero number. False, "0",
            // "true" as text, or an absent field all count as not missing.
            var isMissing = row.TryGetProperty("is_missing", out var missingEl) &&
                (missingEl.ValueKind == JsonValueKind.True || (missingEl.ValueKind == JsonValueKind.String && missingEl.GetString() == "1") || (missingEl.ValueKind == JsonValueKind.Number && missingEl.GetDouble() != 0d));

            // raw_mark is shown with one decimal and a percent sign, e.g. 72.46 gives "72.5%". No
            // culture is passed, so the current culture formats it.
            var rawPct = rawValue.HasValue ? $"{rawValue.Value:F1}%" : string.Empty;

            rows.Add(new MarksBankDetailRow(
                paperName,
                enteredText,
                outOfText,
                rawPct,
                gradeCode,
                isMissing));
        }

        return rows;
    }

    /// <summary>
    /// Shows a mark with at most two decimals and no trailing zeros, in invariant culture: 7.0
    /// gives "7", 7.456 gives "7.46", and 7.50 gives "7.5".
    /// </summary>
    private static string FormatNum(double v)
    {
        var rounded = Math.Round(v, 2);
        // The remainder test treats a value within a tiny tolerance of a whole number as whole and
        // prints it without a decimal point.
        return Math.Abs(rounded % 1) < 0.0000001
            ? ((int)Math.Round(rounded)).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : rounded.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the whole reply root for one student detail, or null when "ok" is missing or false.
    /// Clone gives an element that can be kept and read independently of the parsed document it
    /// came from.
    /// </summary>
    public async Task<JsonElement?> LoadDetailAsync(string termRunId, string examSetupId, string classId, string studentId, string subjectId)
    {
        var root = (await _api.GetAsync("/marks-bank/api.php", new Dictionary<string, string>
        {
            ["action"] = "student_detail",
            ["term_run_id"] = termRunId,
            ["exam_setup_id"] = examSetupId,
            ["class_id"] = classId,
            ["student_id"] = studentId,
            ["subject_id"] = subjectId
        })).RootElement;
        return root.TryGetProperty("ok", out var ok) && ok.GetBoolean() ? root.Clone() : null;
    }


    /// <summary>
    /// Absent properties and JSON null give an empty string. Present strings are trimmed, so
    /// all-space values also end up empty.
    /// </summary>
    private static string GetString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value) ? value.GetString()?.Trim() ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// A number that fits an int is returned directly, and a string such as "12" is parsed. Absent,
    /// null or unparsable values give 0.
    /// </summary>
    private static int GetInt(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var intVal)) return intVal;
        return int.TryParse(value.GetString(), out var parsed) ? parsed : 0;
    }

    private static double? GetNullableDouble(JsonElement element, string propertyName)
    {
        // Absent and JSON null both give null, so callers can tell "no value" apart from a real 0.
        if (!element.TryGetProperty(propertyName, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d)) return d;
        // String numbers are accepted, with '.' as the decimal separator whatever the culture. An
        // unparsable string gives null.
        return double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }
}
