using System.Collections.Concurrent;
using FensaTra.SDK.Services;
using FensaTra.SDK.Setup;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Common.Base.FileCache;

/// <summary>
/// The SDK's settings, held in memory over their files in the work folder.
/// </summary>
internal static class FileCacheManager
{
    private static readonly ConcurrentDictionary<(string, Type), object?> _cache = new();
    private static readonly SettingsFileService _fileService = new();

    /// <param name="readFromFile">read the settings file again instead of what is held in memory</param>
    public static Result<Exception, T> Get<T>(bool readFromFile = false)
    {
        // Keyed by work folder as well, so settings read under one folder are never returned under
        // another.
        var key = (AgentSDK.Configuration.WorkFolder, typeof(T));
        if (!readFromFile && _cache.TryGetValue(key, out var cached))
        {
            return (T)cached!;
        }

        var result = _fileService.ReadFromFile<T>();
        // A failed read is not cached and leaves any earlier cached value in place, so the next
        // Get reads the file again.
        if (result.IsSuccess)
        {
            _cache[key] = result.Success;
        }

        return result;
    }

    /// <param name="writeToFile">also write the settings file, so that it survives the process</param>
    public static Result<Exception, Unit> Set<T>(T value, bool writeToFile = true)
    {
        // Memory is updated first and stays updated even if writing the file fails.
        _cache[(AgentSDK.Configuration.WorkFolder, typeof(T))] = value;
        return writeToFile ? _fileService.CreateOrUpdateFile(value) : Unit.Successful;
    }
}
