/*
 * Wraps the key-value store: shared entries live in the "cache" bucket and per-user entries in a
 * bucket named from the user key, so equal keys for different users never collide.
 */
namespace RalbeTec.Services;

public sealed class CacheRepository
{
    private const string GlobalBucket = "cache";
    private readonly KeyValueRepository _kv;

    public CacheRepository(KeyValueRepository kv)
    {
        _kv = kv;
    }

    public Task<string> GetAsync(string key) => _kv.GetAsync(GlobalBucket, key);

    public Task SetAsync(string key, string value) => _kv.SetAsync(GlobalBucket, key, value);

    public Task RemoveAsync(string key) => _kv.RemoveAsync(GlobalBucket, key);

    public Task<string> GetUserAsync(string userKey, string key) =>
        _kv.GetAsync(UserBucket(userKey), key);

    public Task SetUserAsync(string userKey, string key, string value) =>
        _kv.SetAsync(UserBucket(userKey), key, value);

    public Task RemoveUserAsync(string userKey, string key) =>
        _kv.RemoveAsync(UserBucket(userKey), key);

    /// <summary>
    /// E.g. user key "alpha.edu:jdoe" gives bucket "user_cache:alpha.edu:jdoe".
    /// </summary>
    private static string UserBucket(string userKey) => $"user_cache:{userKey}";
}
