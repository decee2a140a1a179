/*
 * Appends one line per call, made of a UTC ISO-8601 timestamp, a level tag and the message, to a
 * single log file in the Logs directory. A semaphore lets only one append run at a time within an
 * instance, and any failure, including creating the folders, is swallowed, so callers never see a
 * logging error.
 */
namespace RalbeTec.Services;

public sealed class AppLogger
{
    private readonly string _logFilePath = Path.Combine(AppPaths.LogsDirectory, "ralbetec.log");
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public Task LogInfoAsync(string message)
        => WriteAsync("INFO", message);

    public Task LogErrorAsync(string message, Exception? exception = null)
    {
        var detail = exception is null ? message : $"{message}{Environment.NewLine}{exception}";
        return WriteAsync("ERROR", detail);
    }

    private async Task WriteAsync(string level, string message)
    {
        try
        {
            AppPaths.EnsureCreated();
            var line = $"[{DateTimeOffset.UtcNow:O}] [{level}] {message}{Environment.NewLine}";
            await _writeLock.WaitAsync();
            try
            {
                await File.AppendAllTextAsync(_logFilePath, line);
            }
            finally
            {
                _writeLock.Release();
            }
        }
        catch
        {
            // Swallow logging errors.
        }
    }
}
