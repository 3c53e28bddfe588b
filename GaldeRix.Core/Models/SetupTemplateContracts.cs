/*
 * Containers mapping template names to entries, each holding two flags and named group
 * configurations.
 */
using System.Text.Json.Serialization;

namespace GaldeRix.Core.Models;

public sealed class SetupTemplatesDocument
{
    /// <summary>
    /// The initialized dictionary ignores key case, but a dictionary assigned through the setter
    /// keeps its own comparer.
    /// </summary>
    public Dictionary<string, SetupTemplateEntry> Templates { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class SetupTemplateEntry
{
    public bool BrightnessOnly { get; set; }
    public bool UseLocalTime { get; set; }
    public Dictionary<string, GroupConfig> Groups { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
