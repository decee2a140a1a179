/*
 * Checks the marks bank view model against the test school's demo data. A private helper signs in,
 * refreshes, and waits until the options have loaded. Each test then saves marks as the web would,
 * queues local edits, or switches the list view, runs LoadViewCommand, and reads the visible rows.
 * The expected counts and percentages come from that seeded data plus the marks each test saves.
 */
using RalbeTec.Models;
using RalbeTec.Tests.Support;
using RalbeTec.ViewModels;

namespace RalbeTec.Tests;

public class MarksBankTests
{
    /// <summary>
    /// Waits on the loaded collections and IsBusy because RefreshAsync can return before the option
    /// lists fill.
    /// </summary>
    private static async Task<MarksBankViewModel> OpenAsync(TestApp app)
    {
        await app.SignInSkippingPinAsync();
        var bank = app.Services.MarksBankVm;
        await bank.RefreshAsync();
        await UiThread.Until(() => bank.ExamSetups.Count > 0 && bank.Streams.Count > 0 && !bank.IsBusy);
        return bank;
    }

    [Fact]
    public Task TermsOptionsAndStreamsLoad() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();

        var bank = await OpenAsync(app);

        // The defaults picked after refresh are the first term, exam setup and class, with the
        // "ALL" stream.
        Assert.Equal(["Term 3 • 2026"], bank.Terms.Select(t => t.Label));
        Assert.Equal(["Mid Term", "End of Term"], bank.ExamSetups.Select(o => o.Label));
        Assert.Equal(["S1 • Senior One", "S2 • Senior Two"], bank.Classes.Select(o => o.Label));
        Assert.Equal(["All subjects", "Mathematics (MTH)", "English (ENG)", "Chemistry (CHE)"], bank.Subjects.Select(o => o.Label));
        Assert.Equal(["All streams", "North (N)", "South (S)"], bank.Streams.Select(o => o.Label));
        Assert.Equal(("TR1", "EX1", "C1", "ALL"), (bank.TermRunId, bank.ExamSetupId, bank.ClassId, bank.StreamName));
    });

    [Fact]
    public Task StudentListShowsProgressPendingEditsAndDetail() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        var bank = await OpenAsync(app);
        // STU1 gets 30 out of 40, which is 75%.
        await app.WebSaveExamMarksAsync(40, ("STU1", "30"));
        var scope = new MarksScope("exam", "EX1", null, "C1", "ALL", "SB1", "P2", null, null);
        // A pending edit on paper P2 for STU2 is queued under the signed-in user's key, so it
        // shows as pending rather than as a saved mark.
        await app.Services.MarkQueue.UpsertAsync(new QueuedMarkChange(scope, "STU2", "12", 100, 1), app.Services.Auth.CurrentUserKey);

        await UiThread.Current.ExecuteAsync(bank.LoadViewCommand);
        // Waits for three detail rows, one per paper in the scope.
        await UiThread.Until(() => bank.DetailRows.Count == 3);

        Assert.Equal("STUDENTS", bank.ListHeader);
        var first = bank.VisibleStudents[0];
        // One of three papers marked gives 33.3%. The only mark, 30/40, gives the 75.0% average
        // and grade D2.
        Assert.Equal(("Brian Ssali", "33.3%", "Avg 75.0%", "D2", ""), (first.Name, first.CompletionDisplay, first.AvgPctDisplay, first.GradeCode, first.PendingDisplay));
        // A queued edit counts as pending, not as done, so completion stays 0.0% and the average
        // shows "—".
        Assert.Equal(("1 pending", "0.0%", "—"), (bank.VisibleStudents[1].PendingDisplay, bank.VisibleStudents[1].CompletionDisplay, bank.VisibleStudents[1].AvgPctDisplay));
        Assert.Same(first, bank.SelectedStudent);
        Assert.Equal(
            [new MarksBankDetailRow("MTH Paper 1", "30", "40", 75.0.ToString("F1") + "%", "D2", false),
             new MarksBankDetailRow("MTH Paper 2", "", "", "", "", true),
             new MarksBankDetailRow("ENG Paper 1", "", "", "", "", true)],
            bank.DetailRows);

        // The same percentage out of another total leaves the row as it was, but not the detail.
        await app.WebSaveExamMarksAsync(20, ("STU1", "15"));
        await UiThread.Current.ExecuteAsync(bank.LoadViewCommand);
        // 15 out of 20 is still 75%, so only the entered mark in the detail row shows the change.
        await UiThread.Until(() => bank.DetailRows.Count == 3 && bank.DetailRows[0].EnteredMark == "15");
    });

    [Fact]
    public Task ClassTeacherAndSubjectSummariesCountEnteredMarks() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        var bank = await OpenAsync(app);
        // Only STU1's mark on the default paper is saved, so each summary counts at most one
        // entered mark.
        await app.WebSaveExamMarksAsync(100, ("STU1", "80"));
        var summaries = new Dictionary<string, string[]>();

        // Each command switches the list to summaries, and LoadViewCommand has to run again to
        // fill them.
        foreach (var (view, command) in new[] { ("CLASSES", bank.SelectClassViewCommand), ("TEACHERS", bank.SelectTeacherViewCommand), ("SUBJECTS", bank.SelectSubjectViewCommand) })
        {
            command.Execute(null);
            await UiThread.Current.ExecuteAsync(bank.LoadViewCommand);
            Assert.Equal((view, false, true), (bank.ListHeader, bank.ShowStudentList, bank.ShowSummaryList));
            summaries[view] = bank.VisibleSummaryRows.Select(r => $"{r.Label}|{r.Sublabel}|{r.CountsDisplay}|{r.CompletionDisplay}").ToArray();
        }

        // 1 of 12 expected marks is 8.3%. For the teacher row, 1 of 14 is 7.1%.
        Assert.Equal(["S1|Senior One|1/12|8.3%", "S2|Senior Two|0/6|0.0%"], summaries["CLASSES"]);
        Assert.Equal(["Amina Okello|amina.okello@demo.school|1/14|7.1%", "John Mukasa|john.mukasa@demo.school|0/4|0.0%"], summaries["TEACHERS"]);
        Assert.Equal(["Mathematics|MTH|1/12|8.3%", "English|ENG|0/4|0.0%", "Chemistry|CHE|0/2|0.0%"], summaries["SUBJECTS"]);
    });

    [Fact]
    public Task SearchFiltersTheShownList() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        var bank = await OpenAsync(app);
        await UiThread.Current.ExecuteAsync(bank.LoadViewCommand);

        // Both words must match, one in the name and one in the admission number.
        bank.Query = "Namutebi ADM002";
        Assert.Equal(["Grace Namutebi"], bank.VisibleStudents.Select(s => s.Name));

        bank.SelectTeacherViewCommand.Execute(null);
        await UiThread.Current.ExecuteAsync(bank.LoadViewCommand);
        // Matching ignores case: "JOHN" finds John Mukasa.
        bank.Query = "JOHN";
        Assert.Equal(["John Mukasa"], bank.VisibleSummaryRows.Select(r => r.Label));
    });
}
