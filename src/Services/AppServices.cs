/*
 * Builds every service, repository and view model once, at construction, and exposes each through
 * a read-only property. The constructor only wires objects together; InitializeAsync then runs the
 * startup I/O in a fixed sequence, reporting each step as text through an optional callback. View
 * models take this whole container rather than single services, so they are built last, after all
 * the services.
 */
using RalbeTec.ViewModels;

namespace RalbeTec.Services;

public sealed class AppServices
{
    public AppConfigurationService Configuration { get; }
    public AppLogger Logger { get; }
    public AppVersionService Version { get; }
    public CaltevikDatabase Database { get; }
    public KeyValueRepository KeyValue { get; }
    public CacheRepository Cache { get; }
    public MarkQueueRepository MarkQueue { get; }
    public CookieStore CookieStore { get; }
    public CaltevikApiClient Api { get; }
    public TenantService Tenants { get; }
    public OfflineUserRepository OfflineUsers { get; }
    public AuthService Auth { get; }
    public NavigationService Navigation { get; }
    public MarksBankService MarksBankService { get; }
    public MarksEntryService MarksEntryService { get; }
    public ConnectivityService Connectivity { get; }
    public DesktopUpdateService Updates { get; }
    public LoginViewModel LoginVm { get; }
    public VerifyCodeViewModel VerifyCodeVm { get; }
    public OfflinePinSetupViewModel OfflinePinSetupVm { get; }
    public OfflineLoginViewModel OfflineLoginVm { get; }
    public ShellViewModel ShellVm { get; }
    public HomeViewModel HomeVm { get; }
    public SyncViewModel SyncVm { get; }
    public SettingsViewModel SettingsVm { get; }
    public MarksEntryViewModel MarksEntryVm { get; }
    public MarksBankViewModel MarksBankVm { get; }

    public AppServices()
    {
        // Each object is created after everything it receives, for example Database before
        // KeyValue and MarkQueue, KeyValue before Cache, and Configuration and CookieStore before
        // Api; moving one earlier would pass it a null argument.
        Configuration = new AppConfigurationService();
        Logger = new AppLogger();
        Version = new AppVersionService();
        Database = new CaltevikDatabase();
        KeyValue = new KeyValueRepository(Database);
        Cache = new CacheRepository(KeyValue);
        MarkQueue = new MarkQueueRepository(Database);
        CookieStore = new CookieStore();
        Api = new CaltevikApiClient(Configuration, CookieStore);
        Tenants = new TenantService(Api, Configuration);
        OfflineUsers = new OfflineUserRepository(Database);
        Auth = new AuthService(KeyValue, Api, Configuration, CookieStore, OfflineUsers);
        Navigation = new NavigationService();
        MarksBankService = new MarksBankService(Api, Cache);
        MarksEntryService = new MarksEntryService(Api);
        Connectivity = new ConnectivityService();
        Updates = new DesktopUpdateService(Configuration, Version, Logger, Connectivity);
        // View models get this before the constructor has finished, so a property assigned further
        // down, such as MarksBankVm for any view model above it, is still null if read inside a
        // view model's own constructor.
        LoginVm = new LoginViewModel(this);
        VerifyCodeVm = new VerifyCodeViewModel(this);
        OfflinePinSetupVm = new OfflinePinSetupViewModel(this);
        OfflineLoginVm = new OfflineLoginViewModel(this);
        HomeVm = new HomeViewModel(this);
        SyncVm = new SyncViewModel(this);
        SettingsVm = new SettingsViewModel(this);
        ShellVm = new ShellViewModel(this);
        MarksEntryVm = new MarksEntryViewModel(this);
        MarksBankVm = new MarksBankViewModel(this);
    }

    /// <summary>
    /// Performs heavy startup work. <paramref name="onStatus"/> is called with a
    /// human-readable status message at each step so the caller can update the UI.
    /// </summary>
    public async Task InitializeAsync(Action<string>? onStatus = null)
    {
        // Logging can come first because the logger creates its own folders and does not use the
        // database.
        await Logger.LogInfoAsync($"Application startup initialized. Version {Version.CurrentVersion}");

        onStatus?.Invoke("Setting up local database…");
        // Schema creation and the queue migrations finish before later steps may reach the
        // database through the repositories.
        await Database.InitializeAsync();

        onStatus?.Invoke("Checking session…");
        // Auth initializes before the SignedIn check below, which reads its CurrentState.
        await Auth.InitializeAsync();

        onStatus?.Invoke("Loading schools…");
        await LoginVm.LoadTenantsAsync();

        onStatus?.Invoke("Loading sync queue…");
        await SyncVm.RefreshAsync();

        onStatus?.Invoke("Applying settings…");
        SettingsVm.Refresh();
        HomeVm.Refresh();

        // Marks data is loaded only for a signed-in session. No step here catches exceptions, so a
        // failing step stops the remaining ones and the error reaches the caller.
        if (Auth.CurrentState == AuthState.SignedIn)
        {
            onStatus?.Invoke("Loading marks data…");
            await MarksEntryVm.InitializeAsync();
        }

        onStatus?.Invoke("Almost ready…");
        await ShellVm.RefreshAsync();
    }
}
