/*
 * Stores AppGuardConfig as JSON text, by default at the fixed ProgramData path. Save and Load
 * write and read the file through Serialize and Deserialize, which can also be called alone to
 * send a config as a string.
 */
using System.IO;
using System.Text.Json;

namespace AppGuard.Core.Config;

public static class ConfigStore
{
    /// <summary>
    /// Serialize and Deserialize share these options, so camelCase names that are written map back
    /// onto the same properties when read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static void EnsureConfigDirectory()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppGuardConfig.DefaultConfigPath)!);
    }

    /// <summary>
    /// A null path means <see cref="AppGuardConfig.DefaultConfigPath"/>.
    /// </summary>
    public static void Save(AppGuardConfig config, string? path)
    {
        File.WriteAllText(path ?? AppGuardConfig.DefaultConfigPath, Serialize(config));
    }

    public static AppGuardConfig Load(string? path)
    {
        return Deserialize(File.ReadAllText(path ?? AppGuardConfig.DefaultConfigPath));
    }

    public static string Serialize(AppGuardConfig config)
    {
        return JsonSerializer.Serialize(config, JsonOptions);
    }

    public static AppGuardConfig Deserialize(string json)
    {
        // A JSON null literal is no config at all; malformed text throws as well.
        return JsonSerializer.Deserialize<AppGuardConfig>(json, JsonOptions)
            ?? throw new JsonException("The config is empty.");
    }
}
