// Stand-in for the school server's /marks-entry/api.php: the actions the RalbeTec client sends,
// answered from the seed data and the marks stored in School.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace SchoolServer;

internal static class MarksEntryApi
{
    private const int DefaultAuditLimit = 200;

    public static IResult Handle(School school, Account? account, string action, IQueryCollection query, JsonObject body)
    {
        string FromQuery(string name) => query[name].ToString().Trim();
        string FromBody(string name) => Reply.Str(body[name]).Trim();

        switch (action)
        {
            case "institution_info":
                var institution = school.Seed.Institution;
                return Reply.Ok(new
                {
                    ok = true,
                    institution_type = institution.Type,
                    aoi_entry_mode = institution.AoiEntryMode,
                    aoi_activities = institution.AoiActivities.Select(a => new { code = a.Code, title = a.Title })
                });
            case "academic_terms":
                return Reply.Ok(new { ok = true, terms = school.Seed.Terms.Select(t => new { term_run_id = t.Id, term_name = t.Term, year_name = t.Year }) });
            case "exam_setups":
                return Reply.Ok(new
                {
                    ok = true,
                    examSetups = school.Seed.ExamSetups.Select(e => new
                    {
                        id = e.Id,
                        exam_name = e.Name,
                        term_name = school.FindTerm(e.TermRunId)?.Term,
                        year_name = school.FindTerm(e.TermRunId)?.Year
                    })
                });
            case "assigned_subjects":
                return AssignedSubjects(school, account!, FromQuery("aoi_only") == "1", FromQuery("o_level_only") == "1");
            case "papers":
            case "aoi_topics":
                if (school.FindSubject(FromQuery("subject_id")) is not { } subject || school.FindClass(FromQuery("class_id")) is null)
                {
                    return Reply.Fail(404, "Unknown class or subject.");
                }

                return action == "papers"
                    ? Reply.Ok(new { ok = true, papers = subject.Papers.Select(p => new { id = p.Id, paper_name = p.Name }) })
                    : Reply.Ok(new { ok = true, topics = subject.Topics.Select(t => new { id = t.Id, title = t.Title }) });
            case "students":
                if (school.FindClass(FromQuery("class_id")) is not { } studentsClass)
                {
                    return Reply.Fail(404, "Unknown class.");
                }

                return Reply.Ok(new
                {
                    ok = true,
                    students = school.StudentsOf(studentsClass.Id, FromQuery("stream_name")).Select(s => new
                    {
                        student_id = s.Id,
                        admission_no = s.AdmissionNo,
                        name = s.Name,
                        stream_name = s.Stream,
                        feeStatus = s.FeeStatus
                    })
                });
            case "config":
                if (school.FindExamSetup(FromQuery("exam_setup_id")) is not { } setup)
                {
                    return Reply.Fail(404, "Unknown exam setup.");
                }

                return Reply.Ok(new
                {
                    ok = true,
                    config = new
                    {
                        ca_start = setup.CaStart,
                        ca_deadline = setup.CaDeadline,
                        fee_rule_mode = setup.FeeRuleMode,
                        fee_min_percent = setup.FeeMinPercent
                    }
                });
        }

        // Every other action works on one assessment of one class: an exam paper or an AOI topic or
        // activity, named in the query (reads) or the body (writes).
        var exam = action is "marks_get" or "workflow_exam_get" or "workflow_exam_set" or "marks_save" or "audit_exam" or "template_exam" or "import_exam"
            || (action == "clear_marks" && FromBody("exam_setup_id").Length > 0);
        var isWrite = action is "workflow_exam_set" or "workflow_aoi_set" or "clear_marks";
        Func<string, string> param = isWrite ? FromBody : FromQuery;

        switch (action)
        {
            case "marks_save":
            case "aoi_marks_save":
                return SaveRows(school, account!, exam, body, import: false);
            case "import_exam":
            case "import_aoi":
                return SaveRows(school, account!, exam, body, import: true);
            case "marks_get" or "aoi_marks_get" or "workflow_exam_get" or "workflow_aoi_get" or "workflow_exam_set" or "workflow_aoi_set"
                or "audit_exam" or "audit_aoi" or "clear_marks" or "template_exam" or "template_aoi":
                break;
            default:
                return Reply.Fail(400, $"Unknown action '{action}'.");
        }

        var (scope, error) = BuildScope(school, exam, param);
        if (scope is null)
        {
            return Reply.Fail(400, error!);
        }

        switch (action)
        {
            case "marks_get":
            case "aoi_marks_get":
                return Reply.Ok(new
                {
                    ok = true,
                    marks = school.StudentsOf(scope.Class.Id, scope.Stream)
                        .Select(s => (Student: s, Mark: school.MarkOf(scope.Kind, scope.Key, s.Id)))
                        .Where(x => x.Mark is not null)
                        .Select(x => new
                        {
                            student_id = x.Student.Id,
                            paper_id = scope.PaperId,
                            entered_mark = x.Mark!.Entered,
                            raw_mark = x.Mark.Percent,
                            out_of = x.Mark.OutOf,
                            grade_code = school.Grade(x.Mark.Percent)
                        })
                });
            case "workflow_exam_get":
            case "workflow_aoi_get":
                return Reply.Ok(new { ok = true, status = school.WorkflowStatus(scope, scope.Stream) });
            case "workflow_exam_set":
            case "workflow_aoi_set":
                return school.SetWorkflowStatus(scope, FromBody("status")) is { } statusError
                    ? Reply.Fail(400, statusError)
                    : Reply.Ok(new { ok = true, status = school.WorkflowStatus(scope, scope.Stream) });
            case "clear_marks":
                var (cleared, clearError) = school.ClearMarks(scope, account!.Name);
                return clearError is null ? Reply.Ok(new { ok = true, cleared }) : Reply.Fail(clearError.Status, clearError.Message);
            case "audit_exam":
            case "audit_aoi":
                var limit = int.TryParse(FromQuery("limit"), out var parsedLimit) && parsedLimit > 0 ? parsedLimit : DefaultAuditLimit;
                return Reply.Ok(new
                {
                    ok = true,
                    audit = school.AuditOf(scope, limit).Select(a => new
                    {
                        ts = a.At.ToString("o", CultureInfo.InvariantCulture),
                        by_name = a.By,
                        admission_no = a.Student.AdmissionNo,
                        student_name = a.Student.Name,
                        stream_name = a.Student.Stream,
                        paper_name = a.Title,
                        old_mark = a.Old is null ? null : Number(a.Old.Percent) + "%",
                        new_mark = a.New is null ? null : Number(a.New.Percent) + "%",
                        old_entered = a.Old is null ? null : Number(a.Old.Entered),
                        new_entered = a.New is null ? null : Number(a.New.Entered)
                    })
                });
            default:
                return Template(school, scope);
        }
    }

    /// <summary>The signed-in teacher's subjects, each with the classes the teacher takes it in.</summary>
    private static IResult AssignedSubjects(School school, Account account, bool aoiOnly, bool oLevelOnly)
    {
        var subjects = school.Seed.Assignments
            .Where(a => a.TeacherId == account.Id)
            .GroupBy(a => a.SubjectId)
            .Select(g => (Subject: school.FindSubject(g.Key), Classes: g.Select(a => school.FindClass(a.ClassId)).OfType<ClassSeed>()))
            .Where(x => x.Subject is not null && (!aoiOnly || x.Subject.Aoi) && (!oLevelOnly || x.Subject.OLevel))
            .Select(x => new
            {
                subject_id = x.Subject!.Id,
                subject_name = x.Subject.Name,
                subject_code = x.Subject.Code,
                classes = x.Classes.Select(c => new { id = c.Id, label = $"{c.Code} • {c.Name}" })
            });
        return Reply.Ok(new { ok = true, subjects });
    }

    private static (MarksScope? Scope, string? Error) BuildScope(School school, bool exam, Func<string, string> param)
    {
        if (school.FindClass(param("class_id")) is not { } cls)
        {
            return (null, "Choose a class.");
        }

        if (school.FindSubject(param("subject_id")) is not { } subject)
        {
            return (null, "Choose a subject.");
        }

        var stream = param("stream_name");
        stream = stream.Length == 0 ? School.AllStreams : stream;
        if (stream != School.AllStreams && cls.Streams.All(s => s.Name != stream))
        {
            return (null, $"{cls.Code} has no stream '{stream}'.");
        }

        if (exam)
        {
            if (school.FindExamSetup(param("exam_setup_id")) is not { } setup)
            {
                return (null, "Choose an exam.");
            }

            if (subject.Papers.FirstOrDefault(p => p.Id == param("paper_id")) is not { } paper)
            {
                return (null, $"Choose a paper of {subject.Name}.");
            }

            return (new MarksScope("exam", $"{setup.Id}|{paper.Id}", cls, stream, subject, $"{subject.Code} {paper.Name}", paper.Id), null);
        }

        if (school.FindTerm(param("term_run_id")) is not { } term)
        {
            return (null, "Choose a term.");
        }

        var topicId = param("topic_id");
        var activityCode = param("activity_code").ToUpperInvariant();
        if (topicId.Length > 0 && subject.Topics.FirstOrDefault(t => t.Id == topicId) is { } topic)
        {
            return (new MarksScope("aoi", $"{term.Id}|{subject.Id}|topic:{topic.Id}", cls, stream, subject, topic.Title, null), null);
        }

        if (activityCode.Length > 0 && school.Seed.Institution.AoiActivities.FirstOrDefault(a => a.Code == activityCode) is { } activity)
        {
            return (new MarksScope("aoi", $"{term.Id}|{subject.Id}|activity:{activity.Code}", cls, stream, subject, activity.Title, null), null);
        }

        return (null, "Choose a topic or activity.");
    }

    /// <summary>
    /// The CSV the import reads back: one line per student of the scope, with the stored mark.
    /// </summary>
    private static IResult Template(School school, MarksScope scope)
    {
        var exam = scope.Kind == "exam";
        var keyParts = scope.Key.Split('|');
        var csv = new StringBuilder(exam
            ? "exam_setup_id,class_id,subject_id,paper_id,student_id,admission_no,student_name,stream_name,mark\n"
            : "term_run_id,class_id,subject_id,topic_id,activity_code,student_id,admission_no,student_name,stream_name,mark\n");
        foreach (var student in school.StudentsOf(scope.Class.Id, scope.Stream))
        {
            var mark = school.MarkOf(scope.Kind, scope.Key, student.Id);
            var assessment = exam
                ? new[] { keyParts[0], scope.Class.Id, scope.Subject.Id, keyParts[1] }
                : [keyParts[0], scope.Class.Id, scope.Subject.Id, Assessment(keyParts[2], "topic:"), Assessment(keyParts[2], "activity:")];
            var fields = assessment.Concat([student.Id, student.AdmissionNo, student.Name, student.Stream, mark is null ? "" : Number(mark.Entered)]);
            csv.Append(string.Join(',', fields.Select(Csv))).Append('\n');
        }

        return Results.Text(csv.ToString(), "text/csv");
    }

    /// <summary>
    /// Saves the body's rows, grouped by the assessment each belongs to. A save names its scope in
    /// the body, an exam row its paper; an import row names its own assessment (the template's
    /// columns) and AOI rows take the term from the body. Every row is checked before any mark
    /// changes.
    /// </summary>
    private static IResult SaveRows(School school, Account account, bool exam, JsonObject body, bool import)
    {
        var outOf = double.TryParse(Reply.Str(body["out_of"]), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedOutOf) ? parsedOutOf : 0;
        var groups = new Dictionary<string, (MarksScope Scope, List<(string, string)> Rows)>();
        var number = 0;
        foreach (var row in body["rows"] as JsonArray ?? [])
        {
            number++;
            string Field(string name) => Reply.Str(row?[name]).Trim();
            string FromBody(string name) => Reply.Str(body[name]).Trim();
            var (scope, error) = BuildScope(school, exam, name => (import, name) switch
            {
                (true, "stream_name") => School.AllStreams,
                (true, "term_run_id") or (false, not "paper_id") => FromBody(name),
                _ => Field(name)
            });
            if (scope is null)
            {
                return Reply.Fail(400, $"Row {number}: {error}");
            }

            var studentId = Field("student_id");
            if (studentId.Length == 0 && import)
            {
                studentId = school.StudentsOf(scope.Class.Id).FirstOrDefault(s => s.AdmissionNo == Field("admission_no"))?.Id ?? string.Empty;
            }

            var key = scope.WorkflowKey(scope.Stream);
            if (!groups.TryGetValue(key, out var group))
            {
                groups[key] = group = (scope, []);
            }

            group.Rows.Add((studentId, Field(import ? "mark" : "raw_mark")));
        }

        if (import && groups.Count == 0)
        {
            return Reply.Fail(400, "The file has no rows to import.");
        }

        foreach (var (scope, rows) in groups.Values)
        {
            if (school.CheckMarks(scope, outOf, rows).Error is { } refusal)
            {
                return Reply.Fail(refusal.Status, refusal.Message);
            }
        }

        var saved = groups.Values.Sum(g => school.SaveMarks(g.Scope, outOf, g.Rows, account.Name).Changed);
        return Reply.Ok(new { ok = true, saved });
    }

    private static string Assessment(string part, string prefix) => part.StartsWith(prefix, StringComparison.Ordinal) ? part[prefix.Length..] : string.Empty;

    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static string Csv(string value) =>
        value.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
