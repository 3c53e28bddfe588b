/*
 * Stores and reloads one object of any type as indented JSON, returning a caller-supplied fallback
 * when the file is missing, holds the JSON literal null, or is not valid JSON. Load and save come
 * in synchronous and asynchronous pairs that share one options instance, so files written by
 * either save method read back through either load method.
 */
using System.Text.Json;

namespace GaldeRix.Infrastructure.Settings;

/// <summary>
/// Persists the last known settings snapshot without affecting behavior when the file is missing.
/// </summary>
public sealed class JsonSettingsStore
{
    /// <summary>
    /// Shared by all four methods so reads and writes use the same format.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    public async Task<T> LoadAsync<T>(string filePath, T fallback, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            return fallback;
        }

        // Only JsonException is caught; a file that exists but cannot be opened or read still
        // throws to the caller.
        try
        {
            await using var stream = File.OpenRead(filePath);
            var parsed = await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken);
            // A file holding only the JSON literal null deserializes to null, which is replaced by
            // the fallback.
            return parsed ?? fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    public T LoadSync<T>(string filePath, T fallback)
    {
        if (!File.Exists(filePath))
        {
            return fallback;
        }

        try
        {
            var json = File.ReadAllText(filePath);
            // An empty file throws JsonException here and so also yields the fallback.
            return JsonSerializer.Deserialize<T>(json, JsonOptions) ?? fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    public void SaveSync<T>(string filePath, T settings)
    {
        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created and the path is resolved
        // against the current working directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(filePath, json);
    }

    public async Task SaveAsync<T>(string filePath, T settings, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create replaces any existing content, and disposing the stream when the method
        // returns flushes the written JSON.
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
    }
}
