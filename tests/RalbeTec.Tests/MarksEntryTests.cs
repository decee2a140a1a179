/*
 * Drives the marks entry view model against the test school and checks the marks saved on the
 * server and in the offline edit queue. Helpers read the server marks for a scope and list the
 * queued changes for the signed-in user. EditAsync changes rows and then waits for the queue to
 * grow, because queuing happens after the edit returns. Most tests sign in with the scope already
 * loaded, change rows, run a command through UiThread, and then compare the view model, the server
 * and the queue.
 */
using RalbeTec.Models;
using RalbeTec.Services;
using RalbeTec.Tests.Support;
using RalbeTec.ViewModels;

namespace RalbeTec.Tests;

public class MarksEntryTests
{
    /// <summary>
    /// The exam scope that SignInForMarksAsync loads by default: EX1, class C1, all streams,
    /// subject SB1, paper P1.
    /// </summary>
    private static readonly MarksScope Paper1 = new("exam", "EX1", null, "C1", "ALL", "SB1", "P1", null, null);

    /// <summary>
    /// Returns student id to mark text as the server holds it now, for Paper1 unless a scope is
    /// given.
    /// </summary>
    private static async Task<Dictionary<string, string?>> ServerMarksAsync(AppServices services, MarksScope? scope = null) =>
        (await services.MarksEntryService.LoadMarksAsync(scope ?? Paper1)).Marks.ToDictionary(m => m.Key, m => m.Value.Mark);

    private static Task<List<QueuedMarkChange>> QueueAsync(AppServices services) =>
        services.MarkQueue.GetAllAsync(services.Auth.CurrentUserKey);

    /// <summary>
    /// Expects every edit to add one new queue entry. Editing a row that is already queued, or
    /// setting it back to its baseline, would never reach the expected count, and the wait would
    /// not end.
    /// </summary>
    private static async Task EditAsync(AppServices services, params (int Row, string Mark)[] edits)
    {
        var expected = (await QueueAsync(services)).Count + edits.Length;
        foreach (var (row, mark) in edits) services.MarksEntryVm.Students[row].Mark = mark;
        await UiThread.Until(async () => (await QueueAsync(services)).Count == expected);
    }

    [Fact]
    public Task OptionsAndScopesLoadForExamAndAoi() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;

        // The default selections are the first exam setup, subject, class and paper, and the four
        // students load straight away.
        Assert.Equal(["Mid Term (Term 3, 2026)", "End of Term (Term 3, 2026)"], vm.ExamSetups.Select(o => o.Label));
        Assert.Equal(["Mathematics (MTH)", "Chemistry (CHE)"], vm.ExamSubjects.Select(o => o.Label));
        Assert.Equal(["ALL", "North", "South"], vm.ExamStreams.Select(o => o.Value));
        Assert.Equal(("EX1", "SB1", "C1", "P1"), (vm.SelectedExamSetupId, vm.SelectedExamSubjectId, vm.SelectedExamClassId, vm.SelectedExamPaperId));
        Assert.Equal(["Brian Ssali", "Grace Namutebi", "Peter Opio", "Sarah Achieng"], vm.Students.Select(s => s.Name));
        Assert.Equal(("DRAFT", true), (vm.WorkflowStatus, vm.Students.All(s => s.IsEditable)));
        // The deadline is 17:00 UTC, shown in local time.
        Assert.Equal($"Deadline: {new DateTime(2027, 7, 31, 17, 0, 0, DateTimeKind.Utc).ToLocalTime():ddd dd MMM yyyy HH:mm}", vm.DeadlineText);
        Assert.Equal("Fee rule: min 50% paid", vm.FeeRuleText);
        Assert.Equal("No audit entries yet.", vm.AuditText);

        // AOI mode loads its own subjects and assessments. The first assessment, TP1, is picked
        // and its label reads "Topic".
        vm.SelectAoiModeCommand.Execute(null);
        await UiThread.Until(() => vm.AoiAssessments.Count == 2);
        Assert.Equal(["Mathematics (MTH)"], vm.AoiSubjects.Select(o => o.Label));
        Assert.Equal(("Topic", "TP1"), (vm.AoiAssessmentLabel, vm.SelectedAoiAssessmentId));
        await UiThread.Current.ExecuteAsync(vm.LoadScopeCommand);
        Assert.Equal("Scope loaded.", vm.Message);
        Assert.Equal(4, vm.Students.Count);
    });

    [Fact]
    public Task EditedMarksAreQueuedAndReturningToTheBaselineUnqueuesThem() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();

        // The surrounding spaces in " 25 " are trimmed before queuing. Both edits take the default
        // total of 100.
        await EditAsync(app.Services, (0, "30"), (1, " 25 "));
        var queued = await QueueAsync(app.Services);
        Assert.Equal([("STU1", "30", 100d), ("STU2", "25", 100d)], queued.Select(q => (q.StudentId, q.RawMark, q.OutOf)).Order());
        Assert.All(queued, q => Assert.Equal(Paper1.ScopeKey, q.Scope.ScopeKey));

        // Setting the mark back to the loaded value, here empty, takes the row off the queue
        // rather than queuing a blank.
        app.Services.MarksEntryVm.Students[0].Mark = "";
        await UiThread.Until(async () => (await QueueAsync(app.Services)).Count == 1);
        Assert.Equal("STU2", Assert.Single(await QueueAsync(app.Services)).StudentId);
    });

    [Fact]
    public Task ChangingOutOfRewritesQueuedEdits() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        await EditAsync(app.Services, (0, "30"));

        // A new total rewrites the OutOf of edits already queued.
        app.Services.MarksEntryVm.OutOfText = "40";
        await UiThread.Until(async () => (await QueueAsync(app.Services))[0].OutOf == 40);
        // Text that does not parse is ignored. The short delay gives any rewrite time to happen
        // before the check that none did.
        app.Services.MarksEntryVm.OutOfText = "abc";
        await Task.Delay(100);

        Assert.Equal(40, Assert.Single(await QueueAsync(app.Services)).OutOf);
    });

    [Fact]
    public Task SaveDraftSendsEveryRowAndClearsTheQueue() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;
        // The total is set before editing, so both edits are queued out of 40.
        vm.OutOfText = "40";
        await EditAsync(app.Services, (0, "30"), (2, "20"));

        await UiThread.Current.ExecuteAsync(vm.SaveDraftCommand);

        // Rows left empty are not stored, so only the two edited students appear on the server.
        Assert.Equal(new Dictionary<string, string?> { ["STU1"] = "30", ["STU3"] = "20" }, await ServerMarksAsync(app.Services));
        Assert.Empty(await QueueAsync(app.Services));
        // 30 out of 40 is 75%, graded D2, and saving a draft keeps the status DRAFT.
        Assert.Equal(("DRAFT", "D2"), (vm.WorkflowStatus, vm.Students[0].Grade));
        Assert.Contains("Brian Ssali (ADM001) • North • MTH Paper 1", vm.AuditText);
        // The audit shows both the percentage and the entered mark, with "—" for no earlier value.
        Assert.Contains("Mark: — → 75%   Entered: — → 30", vm.AuditText);
    });

    [Fact]
    public Task SubmitSavesThenMakesTheScopeReadOnly() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;
        // Row 3 is STU4, Sarah Achieng.
        await EditAsync(app.Services, (3, "64"));

        // Submit saves the queued edit first, so the mark is on the server before the status
        // becomes SUBMITTED.
        await UiThread.Current.ExecuteAsync(vm.SubmitCommand);

        Assert.Equal("SUBMITTED", await app.Services.MarksEntryService.LoadWorkflowStatusAsync(Paper1));
        Assert.Equal("64", (await ServerMarksAsync(app.Services))["STU4"]);
        Assert.Equal(("SUBMITTED", false), (vm.WorkflowStatus, vm.CanEditMarks));
        Assert.All(vm.Students, s => Assert.False(s.IsEditable));
    });

    [Fact]
    public Task LockReopensSavesAndLocks() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;
        // Submitting with no edits only changes the status.
        await UiThread.Current.ExecuteAsync(vm.SubmitCommand);
        // This edit is made while the scope is submitted, yet Lock still sends it before locking.
        vm.Students[0].Mark = "51";

        await UiThread.Current.ExecuteAsync(vm.LockCommand);

        Assert.Equal("LOCKED", await app.Services.MarksEntryService.LoadWorkflowStatusAsync(Paper1));
        Assert.Equal("51", (await ServerMarksAsync(app.Services))["STU1"]);
        Assert.Equal("LOCKED", vm.WorkflowStatus);
    });

    [Fact]
    public Task RefreshShowsMarksSavedOnTheWeb() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;
        // 45 out of 50 is 90%, graded D1. Refresh also takes the web's total of 50 into OutOfText.
        await app.WebSaveExamMarksAsync(50, ("STU2", "45"));

        await UiThread.Current.ExecuteAsync(vm.RefreshCommand);

        Assert.Equal(("45", "D1"), (vm.Students[1].Mark, vm.Students[1].Grade));
        Assert.Equal("50", vm.OutOfText);
    });

    [Fact]
    public Task SyncThisScopeSendsOnlyQueuedEdits() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;
        // With an empty queue, sync sends nothing and says so.
        await UiThread.Current.ExecuteAsync(vm.SyncCurrentScopeCommand);
        Assert.Equal("No pending changes for this scope.", vm.Message);
        // STU1 is saved on the web and never queued. Sync must leave it in place while it sends
        // STU3.
        await app.WebSaveExamMarksAsync(100, ("STU1", "70"));
        await EditAsync(app.Services, (2, "33"));

        await UiThread.Current.ExecuteAsync(vm.SyncCurrentScopeCommand);

        Assert.Equal(new Dictionary<string, string?> { ["STU1"] = "70", ["STU3"] = "33" }, await ServerMarksAsync(app.Services));
        Assert.Empty(await QueueAsync(app.Services));
    });

    [Fact]
    public Task TemplateDownloadListsTheScopeStudents() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        await app.WebSaveExamMarksAsync(100, ("STU3", "61"));

        // The page opens this address in the browser.
        var url = app.Services.MarksEntryService.BuildTemplateUrl(Paper1 with { StreamName = "South" });
        using var browser = new HttpClient();
        var csv = (await browser.GetStringAsync(url)).Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // The template address carries the whole exam scope, with the stream set to South.
        Assert.Equal(app.SchoolBaseUrl + "/marks-entry/api.php?action=template_exam&exam_setup_id=EX1&class_id=C1&stream_name=South&subject_id=SB1&paper_id=P1", url);
        Assert.Equal("exam_setup_id,class_id,subject_id,paper_id,student_id,admission_no,student_name,stream_name,mark", csv[0]);
        // Only South students are listed. STU4 has no mark yet, so its last field is empty.
        Assert.Equal(["EX1,C1,SB1,P1,STU3,ADM003,Peter Opio,South,61", "EX1,C1,SB1,P1,STU4,ADM004,Sarah Achieng,South,"], csv[1..]);
    });

    [Fact]
    public Task ImportNeedsADraftThenSavesTheFileRows() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;
        var file = Path.Combine(AppPaths.BaseDirectory, "marks.csv");
        // The quoted "Ssali, Brian" keeps its comma inside one field, so the mark column still
        // lines up.
        await File.WriteAllTextAsync(file,
            "exam_setup_id,class_id,subject_id,paper_id,student_id,admission_no,student_name,stream_name,mark\n" +
            "EX1,C1,SB1,P1,STU1,ADM001,\"Ssali, Brian\",North,35\n" +
            "EX1,C1,SB1,P1,STU2,ADM002,Grace Namutebi,North,28.5\n");
        // Submitting first makes the scope read-only, so the first import attempt must be refused.
        await UiThread.Current.ExecuteAsync(vm.SubmitCommand);

        await vm.SetImportFileAsync(file);
        Assert.Equal(("marks.csv", "Loaded 2 import row(s)."), (vm.ImportFileName, vm.Message));
        await UiThread.Current.ExecuteAsync(vm.ApplyImportCommand);
        Assert.Equal("Marks are not editable. Click Save Draft to enable editing before importing.", vm.Message);

        // Saving a draft reopens editing. The rows loaded earlier are still held and can be
        // applied without choosing the file again.
        await UiThread.Current.ExecuteAsync(vm.SaveDraftCommand);
        await UiThread.Current.ExecuteAsync(vm.ApplyImportCommand);

        Assert.Equal(new Dictionary<string, string?> { ["STU1"] = "35", ["STU2"] = "28.5" }, await ServerMarksAsync(app.Services));
        // Applying the import fills the grid and clears the chosen file name.
        Assert.Equal(("35", string.Empty), (vm.Students[0].Mark, vm.ImportFileName));
    });

    [Fact]
    public Task ClearMarksEmptiesTheServerAndTheQueue() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;
        // Two web marks and one queued edit, so clearing has to empty both the server and the
        // queue.
        await app.WebSaveExamMarksAsync(100, ("STU1", "70"), ("STU2", "80"));
        await UiThread.Current.ExecuteAsync(vm.RefreshCommand);
        await EditAsync(app.Services, (2, "50"));

        await UiThread.Current.ExecuteAsync(vm.ClearMarksCommand);

        Assert.Empty(await ServerMarksAsync(app.Services));
        Assert.Empty(await QueueAsync(app.Services));
        Assert.All(vm.Students, s => Assert.Equal(string.Empty, s.Mark));
    });

    [Fact]
    public Task PullingWebChangesAppliesThemAndKeepsConflictingLocalEdits() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;
        // The baseline is 40 for STU1 to STU3. Local edits then set STU1 to 45 and STU3 to 50, and
        // the web changes all three to 50.
        await app.WebSaveExamMarksAsync(100, ("STU1", "40"), ("STU2", "40"), ("STU3", "40"));
        await UiThread.Current.ExecuteAsync(vm.RefreshCommand);
        await EditAsync(app.Services, (0, "45"), (2, "50"));
        await app.WebSaveExamMarksAsync(100, ("STU1", "50"), ("STU2", "50"), ("STU3", "50"));

        await UiThread.Current.ExecuteAsync(vm.PullWebChangesCommand);

        // STU1 changed on both sides to different values, so the local 45 is kept as a conflict.
        // STU2 changed only on the web and takes 50. STU3 already equals the web's 50, so it
        // counts as neither a conflict nor an update.
        Assert.Equal(["45", "50", "50", ""], vm.Students.Select(s => s.Mark));
        Assert.Equal("1 conflict(s) found — review in the Web Changes panel.", vm.Message);
        Assert.Contains("⚠ 1 CONFLICT(S) — both local and web changed:\n  Brian Ssali (ADM001): local=45, web=50", vm.WebChangesText.ReplaceLineEndings("\n"));
        Assert.Contains("↓ 1 WEB UPDATE(S) applied:\n  Grace Namutebi (ADM002): 40 → 50", vm.WebChangesText.ReplaceLineEndings("\n"));
        // Both local edits stay queued, STU3 included, even though it now matches the web.
        await UiThread.Until(async () => (await QueueAsync(app.Services)).Count == 2);
        Assert.Equal(["STU1", "STU3"], (await QueueAsync(app.Services)).Select(q => q.StudentId).Order());
    });

    [Fact]
    public Task SearchFiltersStudentsByNameAdmissionOrStream() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInForMarksAsync();
        var vm = app.Services.MarksEntryVm;

        // The query is trimmed and matched without case against the name.
        vm.Query = " OPIO ";
        Assert.Equal(["Peter Opio"], vm.VisibleStudents.Select(s => s.Name));
        vm.Query = "south";
        // "south" matches the stream, so both South students show.
        Assert.Equal(["Peter Opio", "Sarah Achieng"], vm.VisibleStudents.Select(s => s.Name));
        vm.Query = "adm002";
        // The summary ends with an empty field because this student has no mark.
        Assert.Equal("Grace Namutebi | ADM002 | North | ", vm.SelectedStudentSummary);
    });

    [Fact]
    public Task CsvImportFileIsParsedByHeader() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        var vm = app.Services.MarksEntryVm;
        Directory.CreateDirectory(AppPaths.BaseDirectory);
        var file = Path.Combine(AppPaths.BaseDirectory, "rows.csv");

        // The header names are trimmed. The column with an empty header is skipped, so "x" is not
        // shown, and the field past the last header is dropped. The doubled quotes decode to "b".
        // The short STU2 row gives only its id, and the blank line gives no row.
        await File.WriteAllTextAsync(file, " Student_ID , Note ,,Mark\nSTU1,\"a, \"\"b\"\"\",x,40,extra\nSTU2\n\n");
        await vm.SetImportFileAsync(file);
        Assert.Equal("Student_ID=STU1, Note=a, \"b\", Mark=40\nStudent_ID=STU2", vm.ImportPreviewText.ReplaceLineEndings("\n"));

        // An empty file yields no rows, and the view model sets both the preview text and the
        // message.
        await File.WriteAllTextAsync(file, "");
        await vm.SetImportFileAsync(file);
        Assert.Equal(("No rows found.", "No import rows were parsed from the selected file."), (vm.ImportPreviewText, vm.Message));
    });
}
