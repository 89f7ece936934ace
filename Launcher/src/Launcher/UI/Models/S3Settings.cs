/*
 * Reads optional S3 access settings from a JSON configuration file and falls back to a shared
 * disabled instance when the file or section is missing or reading fails. LoadFrom builds the
 * object; IsValid then decides whether the settings are usable.
 */
namespace Launcher.UI.Models;

using System.IO;
using System.Text.Json;

/// <summary>
/// AWS S3 credentials read from the "S3Configuration" section of the configuration file.
/// </summary>
public sealed class S3Settings
{
    /// <summary>
    /// Shared fallback; several failure paths return this same instance.
    /// </summary>
    public static readonly S3Settings Disabled = new() { Enabled = false };

    public bool Enabled { get; init; }
    public string Region { get; init; } = string.Empty;
    public string AccessKey { get; init; } = string.Empty;
    public string SecretKey { get; init; } = string.Empty;

    /// <summary>True when the section is present and enabled with non-empty credentials.</summary>
    public bool IsValid =>
        Enabled &&
        !string.IsNullOrWhiteSpace(Region) &&
        !string.IsNullOrWhiteSpace(AccessKey) &&
        !string.IsNullOrWhiteSpace(SecretKey);

    public static S3Settings LoadFrom(string configurationFilePath)
    {
        try
        {
            if (!File.Exists(configurationFilePath))
            {
                return Disabled;
            }

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(configurationFilePath));
            if (!document.RootElement.TryGetProperty("S3Configuration", out JsonElement section))
            {
                return Disabled;
            }

            // Only a JSON literal true enables; a string "true" or a missing key leaves it
            // disabled. Missing or non-string fields become empty, which makes IsValid false.
            return new S3Settings
            {
                Enabled = section.TryGetProperty("Enabled", out JsonElement enabled) && enabled.ValueKind == JsonValueKind.True,
                Region = GetString(section, "Region"),
                AccessKey = GetString(section, "AccessKey"),
                SecretKey = GetString(section, "SecretKey")
            };
        }
        catch
        {
            // Unreadable files and malformed JSON end up here, so loading never throws to the
            // caller.
            return Disabled;
        }
    }

    private static string GetString(JsonElement parent, string name)
    {
        // Missing keys, non-string values and a JSON null all yield an empty string.
        return parent.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
    }
}
