/*
 * Checks the app's pure rules. These cover school address building, choosing the server base URL,
 * comparing version strings, scope and change keys, and PIN storage. Most tests call static
 * helpers directly. The PIN test uses a started app, so its offline user store has somewhere to
 * keep profiles.
 */
using RalbeTec.Models;
using RalbeTec.Services;
using RalbeTec.Tests.Support;

namespace RalbeTec.Tests;

public class RulesTests
{
    [Fact]
    public void TenantDomainsMapToSchoolBaseUrls()
    {
        // IP addresses and localhost get http and the /caltevik path. The input is trimmed and any
        // port is kept.
        Assert.Equal("http://127.0.0.1:5180/caltevik", CaltevikUrls.GetBaseUrlForTenant(" 127.0.0.1:5180 "));
        Assert.Equal("http://localhost/caltevik", CaltevikUrls.GetBaseUrlForTenant("localhost"));
        Assert.Equal("http://localhost:5180/caltevik", CaltevikUrls.GetBaseUrlForTenant("localhost:5180"));
        Assert.Equal("http://203.0.113.5:8080/caltevik", CaltevikUrls.GetBaseUrlForTenant("203.0.113.5:8080"));
        // Other domains are lowercased and use https at the root. An explicit https address keeps
        // its path with trailing slashes removed.
        Assert.Equal("https://school.example", CaltevikUrls.GetBaseUrlForTenant("School.Example"));
        Assert.Equal("https://school.example/base", CaltevikUrls.GetBaseUrlForTenant("https://school.example/base//"));
        // Schemes other than http(s), and blank input, give an empty string.
        Assert.Equal(string.Empty, CaltevikUrls.GetBaseUrlForTenant("ftp://school.example"));
        Assert.Equal(string.Empty, CaltevikUrls.GetBaseUrlForTenant("  "));
    }

    [Fact]
    public void ChosenServerWinsOverTheEnvironmentAndNoneIsAnError()
    {
        try
        {
            CaltevikUrls.SetBaseUrlOverride(null);
            Environment.SetEnvironmentVariable("CALTEVIK_BASE_URL", "http://env.example/");
            // With no override, the environment value is used with its trailing slash removed.
            Assert.Equal("http://env.example", CaltevikUrls.CurrentBaseUrl);

            CaltevikUrls.SetBaseUrlOverride("https://chosen.example/caltevik/");
            // The override wins over the environment, and BuildUrl joins the path after a single
            // slash.
            Assert.Equal("https://chosen.example/caltevik/api/x", CaltevikUrls.BuildUrl("api/x"));

            CaltevikUrls.SetBaseUrlOverride(null);
            Environment.SetEnvironmentVariable("CALTEVIK_BASE_URL", "not a url");
            Environment.SetEnvironmentVariable("EXPO_PUBLIC_CALTEVIK_BASE_URL", "http://expo.example");
            // An invalid CALTEVIK_BASE_URL is not replaced by the valid
            // EXPO_PUBLIC_CALTEVIK_BASE_URL, so no base URL is found.
            var error = Assert.Throws<InvalidOperationException>(CaltevikUrls.RequireBaseUrl);
            Assert.Equal("Server not configured. Select a school first.", error.Message);
        }
        finally
        {
            // The variables are cleared even when an assertion fails, so later tests do not see
            // them.
            Environment.SetEnvironmentVariable("CALTEVIK_BASE_URL", null);
            Environment.SetEnvironmentVariable("EXPO_PUBLIC_CALTEVIK_BASE_URL", null);
        }
    }

    [Fact]
    public void VersionsCompareBySegmentNumbers()
    {
        // Segments compare as numbers, so 10 beats 9. A missing segment counts as 0, so 1.2 equals
        // 1.2.0.
        Assert.True(SemanticVersionComparer.Compare("1.10", "1.9") > 0);
        Assert.True(SemanticVersionComparer.Compare("1.0.1", "1.0.2") < 0);
        Assert.Equal(0, SemanticVersionComparer.Compare("1.2", "1.2.0"));
        Assert.True(SemanticVersionComparer.IsValid("1..2"));
        // A version needs at least two segments made only of digits, but an empty middle segment
        // as in "1..2" passes.
        Assert.All(new[] { "1", "1.2-beta", "-1.2", "", null }, v => Assert.False(SemanticVersionComparer.IsValid(v)));
        Assert.Throws<FormatException>(() => SemanticVersionComparer.Compare("1.x", "1.0"));
    }

    [Fact]
    public void ScopeKeysNameModeAndEveryPart()
    {
        // Exam keys use the exam setup, class, stream, subject and paper. Term and topic are
        // ignored, and missing parts become empty.
        Assert.Equal("exam:E1:C2:::", new MarksScope("exam", "E1", "T1", "C2", null, null, null, "TP1", null).ScopeKey);
        var aoi = new MarksScope("aoi", "E1", "T1", "C1", "North", "S1", "P1", "TP1", "ACT1");
        Assert.Equal("aoi:T1:C1:North:S1:ACT1", aoi.ScopeKey);
        // The mode is lowercased. An AOI key uses the activity code, or the topic when there is
        // none.
        Assert.Equal("aoi:T1:C1:North:S1:TP1", (aoi with { Mode = "AOI", ActivityCode = null }).ScopeKey);
        // A change key is the scope key and the student id joined by '|'.
        Assert.Equal("aoi:T1:C1:North:S1:ACT1|STU9", new QueuedMarkChange(aoi, "STU9", "5", 10, 0).ChangeKey);
    }

    [Fact]
    public Task PinsAreStoredSaltedAndHashed() => UiThread.Run(async () =>
    {
        await using var app = await TestApp.StartAsync();
        var users = app.Services.OfflineUsers;
        var tenant = new TenantInfo("Demo", app.Domain);
        foreach (var name in new[] { "ana", "ben", "cleo" }) await users.UpsertProfileAsync("demo:" + name, tenant, name, name);

        await users.SetPinAsync("demo:ana", "2468");
        await users.SetPinAsync("demo:ben", "2468");
        // Setting a PIN for a key with no profile does not create one.
        await users.SetPinAsync("demo:nobody", "2468");

        var ana = (await users.GetByKeyAsync("demo:ana"))!;
        var ben = (await users.GetByKeyAsync("demo:ben"))!;
        // The lengths match Base64 of a 32-byte hash and a 16-byte salt.
        Assert.Equal((44, 24), (ana.PinHash!.Length, ana.PinSalt!.Length));
        // The same PIN under different salts gives different hashes.
        Assert.NotEqual(ana.PinHash, ben.PinHash);
        Assert.NotEqual(ana.PinSalt, ben.PinSalt);
        Assert.True(await users.VerifyPinAsync("demo:ana", "2468"));
        Assert.False(await users.VerifyPinAsync("demo:ana", "2469"));
        // An empty PIN never verifies for a user who has none set.
        Assert.False(await users.VerifyPinAsync("demo:cleo", ""));
        Assert.False(await users.ExistsAsync("demo:nobody"));
    });
}
