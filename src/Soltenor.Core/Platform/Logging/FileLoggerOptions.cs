using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Platform.Logging;

/// <summary>
/// With CategoryToFile left empty, every category is written to DefaultFileName. Keys use ordinal
/// comparison, so category matching is case-sensitive.
/// </summary>
public sealed class FileLoggerOptions
{
    // When set, an existing log file is appended to instead of being moved
    // aside to "<name>.prev<ext>" on the first write.
    public bool DisableRotation { get; set; }

    // Directory that holds every log file.
    public string BaseDirectory { get; set; } = string.Empty;

    // File used for categories that match no entry in CategoryToFile.
    public string DefaultFileName { get; set; } = "app.log";

    public LogLevel MinLevel { get; set; } = LogLevel.Information;

    // Category -> file name. Exact match first, then the longest prefix.
    public Dictionary<string, string> CategoryToFile { get; set; } =
        new(StringComparer.Ordinal);
}
