/*
 * Queues three mark changes across two papers of one exam scope, then runs SyncAllCommand. The
 * marks are then read back through MarksEntryService to check what reached the server and that the
 * queue and shell badge are empty afterwards.
 */
using RalbeTec.Models;
using RalbeTec.Tests.Support;

namespace RalbeTec.Tests;

public class SyncTests
{
    [Fact]
    public Task SyncAllSendsEachScopeWithItsLatestOutOf() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await app.SignInSkippingPinAsync();
        var userKey = app.Services.Auth.CurrentUserKey;
        var paper1 = new MarksScope("exam", "EX1", null, "C1", "ALL", "SB1", "P1", null, null);
        var paper2 = paper1 with { PaperId = "P2" };
        // Paper1 gets two changes with out-of 20 and 25; the later one, 2000 against 1000, is
        // expected to win, so 25 is detected after sync.
        await app.Services.MarkQueue.UpsertAsync(new QueuedMarkChange(paper1, "STU1", "18", 20, 1000), userKey);
        await app.Services.MarkQueue.UpsertAsync(new QueuedMarkChange(paper1, "STU2", "22", 25, 2000), userKey);
        await app.Services.MarkQueue.UpsertAsync(new QueuedMarkChange(paper2, "STU3", "9", 10, 1500), userKey);
        var sync = app.Services.SyncVm;
        await sync.RefreshAsync();
        Assert.Equal(3, sync.MarksCount);

        await UiThread.Current.ExecuteAsync(sync.SyncAllCommand);

        // After a full sync the queue count is zero and the shell badge is empty.
        Assert.Equal(("All pending marks synced.", 0, ""), (sync.Message, sync.MarksCount, app.Services.ShellVm.SyncBadge));
        var saved1 = await app.Services.MarksEntryService.LoadMarksAsync(paper1);
        var saved2 = await app.Services.MarksEntryService.LoadMarksAsync(paper2);
        Assert.Equal((25d, "18", "22"), (saved1.DetectedOutOf, saved1.Marks["STU1"].Mark, saved1.Marks["STU2"].Mark));
        Assert.Equal((10d, "9"), (saved2.DetectedOutOf, saved2.Marks["STU3"].Mark));
        // Sync is expected to leave the paper's workflow status at DRAFT.
        Assert.Equal("DRAFT", await app.Services.MarksEntryService.LoadWorkflowStatusAsync(paper2));
    });
}
