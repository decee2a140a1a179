// Stand-in for the school server's /marks-bank/api.php: terms, filter options, and student, class,
// teacher and subject summaries of one exam, computed from the exam marks stored in School.
namespace SchoolServer;

internal static class MarksBankApi
{
    public static IResult Handle(School school, string action, IQueryCollection query)
    {
        string Param(string name) => query[name].ToString().Trim();

        if (action == "bootstrap")
        {
            return Reply.Ok(new { ok = true, terms = school.Seed.Terms.Select(t => new { term_run_id = t.Id, term_name = t.Term, year_name = t.Year }) });
        }

        if (school.FindTerm(Param("term_run_id")) is not { } term)
        {
            return Reply.Fail(400, "Choose a term.");
        }

        switch (action)
        {
            case "options":
                return Reply.Ok(new
                {
                    ok = true,
                    exam_setups = school.Seed.ExamSetups.Where(e => e.TermRunId == term.Id).Select(e => new { id = e.Id, name = e.Name }),
                    classes = school.Seed.Classes.Select(c => new { id = c.Id, code = c.Code, name = c.Name }),
                    subjects = school.Seed.Subjects.Select(s => new { id = s.Id, code = s.Code, name = s.Name })
                });
            case "streams":
                return school.FindClass(Param("class_id")) is { } streamsClass
                    ? Reply.Ok(new { ok = true, streams = streamsClass.Streams.Select(s => new { name = s.Name, code = s.Code }) })
                    : Reply.Fail(400, "Choose a class.");
        }

        if (school.FindExamSetup(Param("exam_setup_id")) is not { } setup || setup.TermRunId != term.Id)
        {
            return Reply.Fail(400, "Choose an exam of this term.");
        }

        var subjectId = Param("subject_id");
        switch (action)
        {
            case "students":
                if (school.FindClass(Param("class_id")) is not { } cls)
                {
                    return Reply.Fail(400, "Choose a class.");
                }

                var papers = PapersOf(school, cls.Id, subjectId);
                return Reply.Ok(new
                {
                    ok = true,
                    rows = school.StudentsOf(cls.Id, Param("stream_name")).Select(student =>
                    {
                        var percents = papers.Select(p => school.ExamMark(setup.Id, p.Paper.Id, student.Id)?.Percent).OfType<double>().ToList();
                        double? average = percents.Count > 0 ? Math.Round(percents.Average(), 2) : null;
                        return new
                        {
                            student_id = student.Id,
                            admission_no = student.AdmissionNo,
                            student_name = student.Name,
                            stream_name = student.Stream,
                            expected_count = papers.Count,
                            entered_count = percents.Count,
                            missing_count = papers.Count - percents.Count,
                            completion_pct = Percent(percents.Count, papers.Count),
                            avg_pct = average,
                            grade_code = average is { } avg ? school.Grade(avg) : string.Empty
                        };
                    })
                });
            case "summary_class":
                var classId = Param("class_id");
                return Reply.Ok(new
                {
                    ok = true,
                    mode = "classes",
                    rows = school.Seed.Classes.Where(c => classId.Length == 0 || c.Id == classId).Select(c =>
                    {
                        var students = school.StudentsOf(c.Id);
                        var classPapers = PapersOf(school, c.Id, string.Empty).Select(p => p.Paper).ToList();
                        var (expected, entered) = Count(school, setup.Id, [(students, classPapers)]);
                        return Summary(new() { ["class_id"] = c.Id, ["class_code"] = c.Code, ["class_name"] = c.Name }, students.Count, classPapers.Count, expected, entered);
                    })
                });
            case "summary_teacher":
                return Reply.Ok(new
                {
                    ok = true,
                    mode = "teachers",
                    rows = school.Seed.Accounts
                        .Select(t => (Teacher: t, Taught: school.Seed.Assignments.Where(a => a.TeacherId == t.Id).Select(a => Taught(school, a)).ToList()))
                        .Where(x => x.Taught.Count > 0)
                        .Select(x =>
                        {
                            var (expected, entered) = Count(school, setup.Id, x.Taught);
                            var label = new Dictionary<string, object?> { ["teacher_id"] = x.Teacher.Id, ["teacher_name"] = x.Teacher.Name, ["teacher_email"] = x.Teacher.Email, ["teacher_staff_no"] = x.Teacher.StaffNo };
                            return Summary(label, x.Taught.SelectMany(t => t.Students).DistinctBy(s => s.Id).Count(), x.Taught.Sum(t => t.Papers.Count), expected, entered);
                        })
                });
            case "summary_subject":
                return Reply.Ok(new
                {
                    ok = true,
                    mode = "subjects",
                    rows = school.Seed.Subjects
                        .Where(s => subjectId.Length == 0 || s.Id == subjectId)
                        .Select(s => (Subject: s, Taught: school.Seed.Assignments.Where(a => a.SubjectId == s.Id).DistinctBy(a => a.ClassId).Select(a => Taught(school, a)).ToList()))
                        .Where(x => x.Taught.Count > 0)
                        .Select(x =>
                        {
                            var (expected, entered) = Count(school, setup.Id, x.Taught);
                            var label = new Dictionary<string, object?> { ["subject_id"] = x.Subject.Id, ["subject_name"] = x.Subject.Name, ["subject_code"] = x.Subject.Code };
                            return Summary(label, x.Taught.Sum(t => t.Students.Count), x.Subject.Papers.Count, expected, entered);
                        })
                });
            case "student_detail":
                var student = school.StudentsOf(Param("class_id")).FirstOrDefault(s => s.Id == Param("student_id"));
                if (student is null)
                {
                    return Reply.Fail(400, "The student is not in this class.");
                }

                return Reply.Ok(new { ok = true, rows = DetailRows(school, setup, term, student, subjectId) });
            default:
                return Reply.Fail(400, $"Unknown action '{action}'.");
        }
    }

    /// <summary>
    /// One row per paper of the student's subjects in this exam (missing when no mark is stored),
    /// then the AOI marks stored for the term.
    /// </summary>
    private static IEnumerable<object> DetailRows(School school, ExamSetupSeed setup, TermSeed term, StudentSeed student, string subjectId)
    {
        foreach (var (subject, paper) in PapersOf(school, student.ClassId, subjectId))
        {
            var mark = school.ExamMark(setup.Id, paper.Id, student.Id);
            yield return new
            {
                subject_name = subject.Name,
                paper_name = $"{subject.Code} {paper.Name}",
                entered_mark = mark?.Entered,
                raw_mark = mark?.Percent,
                out_of = mark?.OutOf,
                grade_code = mark is null ? string.Empty : school.Grade(mark.Percent),
                is_missing = mark is null
            };
        }

        foreach (var subject in school.SubjectsOf(student.ClassId).Where(s => s.Aoi && (subjectId.Length == 0 || s.Id == subjectId)))
        {
            var assessments = subject.Topics.Select(t => (Key: "topic:" + t.Id, Topic: t.Title, Activity: (string?)null))
                .Concat(school.Seed.Institution.AoiActivities.Select(a => (Key: "activity:" + a.Code, Topic: (string?)null, Activity: a.Title)));
            foreach (var (key, topic, activity) in assessments)
            {
                if (school.MarkOf("aoi", $"{term.Id}|{subject.Id}|{key}", student.Id) is not { } mark)
                {
                    continue;
                }

                yield return new
                {
                    subject_name = subject.Name,
                    topic_title = topic,
                    activity_title = activity,
                    entered_mark = mark.Entered,
                    raw_mark = mark.Percent,
                    out_of = mark.OutOf,
                    grade_code = school.Grade(mark.Percent),
                    is_missing = false
                };
            }
        }
    }

    /// <summary>The papers of the subjects taught in a class, or of one subject when an id is given.</summary>
    private static List<(SubjectSeed Subject, PaperSeed Paper)> PapersOf(School school, string classId, string subjectId) => school.SubjectsOf(classId)
        .Where(s => subjectId.Length == 0 || s.Id == subjectId)
        .SelectMany(s => s.Papers.Select(p => (s, p)))
        .ToList();

    private static (List<StudentSeed> Students, List<PaperSeed> Papers) Taught(School school, Assignment assignment) =>
        (school.StudentsOf(assignment.ClassId), school.FindSubject(assignment.SubjectId)?.Papers ?? []);

    /// <summary>Expected marks are students times papers; entered are those stored for the exam.</summary>
    private static (int Expected, int Entered) Count(School school, string examSetupId, IEnumerable<(List<StudentSeed> Students, List<PaperSeed> Papers)> groups)
    {
        int expected = 0, entered = 0;
        foreach (var (students, papers) in groups)
        {
            expected += students.Count * papers.Count;
            entered += students.Sum(s => papers.Count(p => school.ExamMark(examSetupId, p.Id, s.Id) is not null));
        }

        return (expected, entered);
    }

    /// <summary>The row's labels followed by the counts every summary row carries.</summary>
    private static Dictionary<string, object?> Summary(Dictionary<string, object?> row, int students, int papers, int expected, int entered)
    {
        row["students_count"] = students;
        row["papers_count"] = papers;
        row["expected_count"] = expected;
        row["entered_count"] = entered;
        row["missing_count"] = expected - entered;
        row["completion_pct"] = Percent(entered, expected);
        return row;
    }

    private static double? Percent(int part, int whole) => whole > 0 ? Math.Round(part * 100.0 / whole, 2) : null;
}
