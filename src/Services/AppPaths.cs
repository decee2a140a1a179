/*
 * Names every per-user storage location, all under a RalbeTec folder in local application data.
 * BaseDirectory is computed once; the other paths are recombined on each access. EnsureCreated
 * builds the whole tree and can run any number of times, because creating a directory that already
 * exists does nothing.
 */
namespace RalbeTec.Services;

public static class AppPaths
{
    public static string BaseDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalbeTec");

    public static string DatabasePath => Path.Combine(BaseDirectory, "ralbetec.db");
    public static string CookieDirectory => Path.Combine(BaseDirectory, "cookies");
    public static string SecureDirectory => Path.Combine(BaseDirectory, "secure");
    public static string UpdatesDirectory => Path.Combine(BaseDirectory, "Updates");
    public static string LogsDirectory => Path.Combine(BaseDirectory, "Logs");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(BaseDirectory);
        Directory.CreateDirectory(CookieDirectory);
        Directory.CreateDirectory(SecureDirectory);
        Directory.CreateDirectory(UpdatesDirectory);
        Directory.CreateDirectory(LogsDirectory);
    }
}
