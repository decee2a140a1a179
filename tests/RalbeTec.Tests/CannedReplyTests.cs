/*
 * Checks how the marks service and the update check handle server replies that the test server
 * never sends. Each test starts the app and a canned server whose reply text the test sets
 * directly. Marks and workflow calls reach that server through the base URL override. The update
 * check reaches it through a provisioner environment variable instead. Results are read from the
 * returned snapshot, from the returned status and from the app log.
 */
using System.Globalization;
using RalbeTec.Models;
using RalbeTec.Services;
using RalbeTec.Tests.Support;

namespace RalbeTec.Tests;

/// <summary>Rules that only show with replies the server stand-in never gives.</summary>
public class CannedReplyTests
{
    /// <summary>
    /// Exam scope on paper P1. Rows from the canned reply that carry any other paper id are
    /// dropped.
    /// </summary>
    private static readonly MarksScope Paper1 = new("exam", "EX1", null, "C1", "ALL", "SB1", "P1", null, null);

    [Fact]
    public Task MarksPreferTheEnteredValueElseScaleThePercentageToOutOf() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await using var canned = await CannedServer.StartAsync();
        CaltevikUrls.SetBaseUrlOverride(canned.Url);
        // Number strings use '.' whatever the culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        // Each row checks one rule. A has raw 72% of an out_of sent as the string "37.5", so it
        // becomes 27. B is already out of 100, so it stays 64.5. C's entered_mark 7.125 wins over
        // its raw mark and is rounded to 7.13. D has only a grade, so its mark is empty. E is on
        // P2, so it is left out.
        canned.Json = """
            {"ok":true,"marks":[
              {"student_id":"A","paper_id":"P1","raw_mark":72,"out_of":"37.5"},
              {"student_id":"B","paper_id":"P1","raw_mark":64.5,"out_of":100},
              {"student_id":"C","paper_id":"P1","entered_mark":7.125,"raw_mark":10,"out_of":30},
              {"student_id":"D","paper_id":"P1","grade_code":"F9"},
              {"student_id":"E","paper_id":"P2","entered_mark":5}]}
            """;

        var snapshot = await app.Services.MarksEntryService.LoadMarksAsync(Paper1);

        // The detected total comes from the string "37.5", parsed with '.' even under German
        // culture.
        Assert.Equal(37.5, snapshot.DetectedOutOf);
        Assert.Equal(new Dictionary<string, string?> { ["A"] = "27", ["B"] = "64.5", ["C"] = "7.13", ["D"] = "" },
            snapshot.Marks.ToDictionary(m => m.Key, m => m.Value.Mark));
    });

    [Fact]
    public Task WorkflowStatusesCollapseToFour() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await using var canned = await CannedServer.StartAsync();
        CaltevikUrls.SetBaseUrlOverride(canned.Url);
        var seen = new List<string>();

        // The status is trimmed and compared without case, so " in_progress " gives DRAFT. A reply
        // with ok:false gives SUBMITTED even though it says DRAFT.
        foreach (var reply in new[] { """{"ok":true,"status":" in_progress "}""", """{"ok":true,"status":"Approved"}""", """{"ok":true,"status":"ARCHIVED"}""", """{"ok":false,"status":"DRAFT"}""" })
        {
            canned.Json = reply;
            seen.Add(await app.Services.MarksEntryService.LoadWorkflowStatusAsync(Paper1));
        }

        Assert.Equal(["DRAFT", "APPROVED", "SUBMITTED", "SUBMITTED"], seen);
    });

    [Fact]
    public Task UpdateRepliesWithABadVersionAddressOrHashAreRefused() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        await using var canned = await CannedServer.StartAsync();
        // The update check finds its server through this variable, not through the base URL
        // override.
        Environment.SetEnvironmentVariable("CALTEVIK_PROVISIONER_BASE_URL", canned.Url);
        var services = new AppServices();
        // Offline, the check stops before asking the server.
        if (!services.Connectivity.IsOnline) return;
        // Sixty-four characters: the length of a SHA-256 hex string.
        var hash = new string('a', 64);

        // Each reply breaks exactly one rule: a non-numeric version, a plain-http address, or a
        // short hash.
        foreach (var (version, url, sha) in new[] { ("2.x", "https://downloads.example/x.exe", hash), ("2.0.0", "http://downloads.example/x.exe", hash), ("2.0.0", "https://downloads.example/x.exe", "abc") })
        {
            canned.Json = $$"""{"appName":"ralbetec","version":"{{version}}","downloadUrl":"{{url}}","sha256":"{{sha}}"}""";
            await services.Updates.CheckForUpdatesAsync(userInitiated: false);
        }
        // A reply with no release at all must log its own message and no offer.
        canned.Json = """{"updateAvailable":false}""";
        await services.Updates.CheckForUpdatesAsync(userInitiated: false);

        // The assertions read the refusal reasons from the log, because the check does not return
        // them.
        var log = File.ReadAllText(Path.Combine(AppPaths.LogsDirectory, "ralbetec.log"));
        Assert.Contains("The server returned an invalid version: 2.x", log);
        Assert.Contains("The update download URL must be an absolute HTTPS URL.", log);
        Assert.Contains("The server returned an invalid SHA256 hash.", log);
        Assert.Contains("No active desktop release is currently published on the server.", log);
        Assert.DoesNotContain("Update available.", log);
    });
}
