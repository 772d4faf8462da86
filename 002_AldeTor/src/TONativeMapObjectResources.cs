using AssetShards;

namespace AldeTor;

/// <summary>
/// Loads the game's asset shards that native map objects are copied from. SourceShard names an
/// asset shard; it loads over a few frames, and onChanged runs once they have loaded.
/// </summary>
internal sealed class TONativeMapObjectResources : IDisposable
{
    private const string Loading = "resource-loading";

    private readonly Action _onChanged;
    /// <summary>
    /// Shard name to its state: null once loaded, Loading while loading, otherwise the failure.
    /// </summary>
    private readonly Dictionary<string, string?> _shards = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    internal TONativeMapObjectResources(Action onChanged)
    {
        _onChanged = onChanged;
    }

    /// <summary>
    /// True when the shard is loaded, or when none is named. The first call for a shard starts its
    /// load and gives "resource-loading".
    /// </summary>
    internal bool Ensure(string? shard, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrEmpty(shard))
            return true;
        if (_shards.TryGetValue(shard, out var state))
        {
            error = state ?? string.Empty;
            return state == null;
        }
        _shards[shard] = error = Loading;
        try
        {
            if (!AssetShardManager.LoadShardAsync(shard, () => Loaded(shard)))
                _shards[shard] = "unknown-shard: " + shard;
            error = _shards[shard] ?? string.Empty;
            return _shards[shard] == null;
        }
        catch (Exception exception)
        {
            _shards[shard] = error = "resource-load-failed: " + exception.Message;
        }
        return false;
    }

    private void Loaded(string shard)
    {
        if (_disposed)
            return;
        _shards[shard] = null;
        _onChanged();
    }

    /// <summary>
    /// Failed shards are forgotten, so the next Ensure loads them again. Loaded and loading ones
    /// are kept.
    /// </summary>
    internal void RetryFailures()
    {
        foreach (var shard in _shards.Where(pair => pair.Value is not null and not Loading).Select(pair => pair.Key).ToList())
            _shards.Remove(shard);
    }

    /// <summary>
    /// Loaded shards stay with the game; a load that ends after this no longer calls onChanged.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _shards.Clear();
    }
}
