using RalbeTec.Models;
using RalbeTec.Services;

namespace RalbeTec.Tests;

public class OfflinePinTests
{
    [Fact]
    public async Task PinSetForAProfileVerifiesAndAnotherDoesNot()
    {
        var services = TestEnvironment.NewServices();
        await services.Database.InitializeAsync();
        var key = AuthService.BuildUserKey("127.0.0.1:5180", "ana");
        await services.OfflineUsers.UpsertProfileAsync(key, new TenantInfo("Demo", "127.0.0.1:5180"), "ana", "ana");

        await services.OfflineUsers.SetPinAsync(key, "2468");

        Assert.True(await services.OfflineUsers.VerifyPinAsync(key, "2468"));
        Assert.False(await services.OfflineUsers.VerifyPinAsync(key, "1357"));
    }
}
