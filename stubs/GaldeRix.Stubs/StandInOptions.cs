/*
 * Keys match case-insensitively; a valueless or empty option makes Get return its fallback.
 */
namespace GaldeRix.Stubs;

/// <summary>"--name value" pairs from the command line.</summary>
public sealed class StandInOptions
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public static StandInOptions Parse(IEnumerable<string> args)
    {
        var options = new StandInOptions();
        string? key = null;
        foreach (var arg in args)
        {
            if (arg.StartsWith("--", StringComparison.Ordinal))
            {
                key = arg[2..];
                options._values[key] = string.Empty;
            }
            else if (key is not null)
            {
                options._values[key] = arg;
                key = null;
            }
        }

        return options;
    }

    public string Get(string key, string fallback) =>
        _values.TryGetValue(key, out var value) && value.Length > 0 ? value : fallback;
}
