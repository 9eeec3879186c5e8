/*
 * Writes log lines to files under one base directory, routing each logger category to a file name.
 * CreateLogger caches one FileLogger per category and hands it ResolveSink, which maps a category
 * to a file name (exact key, then longest prefix, then the default) and then to one FileSink per
 * file name. Categories that resolve to the same file therefore share a sink and its lock. On its
 * first append a sink moves any existing file aside to "<name>.prev<ext>", then appends each line
 * by opening, writing and closing the file. Dispose flags every sink so later appends are dropped,
 * then empties both caches.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Soltenor.Core.Platform.Logging;

public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly FileLoggerOptions _options;
    private readonly ConcurrentDictionary<string, FileSink> _sinks =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, FileLogger> _loggers =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Once set, CreateLogger throws ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    public FileLoggerProvider(FileLoggerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrEmpty(options.BaseDirectory))
        {
            throw new ArgumentException("BaseDirectory must be set.", nameof(options));
        }
        _options = options;
        // A failure here is ignored; each sink creates its file's directory again on its first
        // append.
        try { Directory.CreateDirectory(_options.BaseDirectory); } catch { }
    }

    public ILogger CreateLogger(string categoryName)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(FileLoggerProvider));
        // The same category name always gets back the cached logger instance.
        return _loggers.GetOrAdd(categoryName, name =>
            new FileLogger(name, _options, ResolveSink));
    }

    private FileSink ResolveSink(string categoryName)
    {
        string fileName = ResolveFileName(categoryName);
        // Sinks are keyed by file name, not category, so "DnsFirewall.Service" and
        // "LordaNia.Service" under the default map share one sink.
        return _sinks.GetOrAdd(fileName, fn =>
            new FileSink(Path.Combine(_options.BaseDirectory, fn),
                         disableRotation: _options.DisableRotation));
    }

    private string ResolveFileName(string categoryName)
    {
        if (_options.CategoryToFile.TryGetValue(categoryName, out string? exact))
        {
            return exact;
        }
        // Longest-prefix match — so "DnsFirewall.Storage.Db.Sqlite" resolves
        // to the "DnsFirewall.Storage" mapping if that's the only candidate.
        string? best = null;
        // Plain string prefix, no dot boundary: with keys "DnsFirewall" and "DnsFirewall.Storage",
        // category "DnsFirewall.Storage.Db" matches both and the 19-character key wins; keys are
        // unique, so two matches never tie.
        foreach (string key in _options.CategoryToFile.Keys)
        {
            if (categoryName.StartsWith(key, StringComparison.Ordinal))
            {
                if (best is null || key.Length > best.Length)
                {
                    best = key;
                }
            }
        }
        // With no exact or prefix match the category writes to DefaultFileName.
        return best is not null ? _options.CategoryToFile[best]
                                : _options.DefaultFileName;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Flagged sinks return from Append at once, so loggers still holding them drop lines
        // instead of writing.
        foreach (FileSink s in _sinks.Values) s.Dispose();
        _sinks.Clear();
        _loggers.Clear();
    }

    // Shared per-file sink: one lock, shared by every logger category that
    // resolves to this file.
    internal sealed class FileSink : IDisposable
    {
        private readonly string _path;
        private readonly object _lock = new();
        private bool _rotated;
        private bool _disposed;

        public FileSink(string path, bool disableRotation = false)
        {
            _path = path;
            _rotated = disableRotation; // skip rotation on first write when disabled
        }

        public void Append(string line)
        {
            if (_disposed) return;
            // Serialises the one-time rotation and every write from all categories sharing this
            // file.
            lock (_lock)
            {
                if (!_rotated)
                {
                    try
                    {
                        string? dir = Path.GetDirectoryName(_path);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // For "logs/app.log" the old file becomes "logs/app.prev.log"; an older
                        // .prev is deleted first because File.Move fails when the destination
                        // exists.
                        if (File.Exists(_path))
                        {
                            string prevPath =
                                Path.Combine(
                                    Path.GetDirectoryName(_path)!,
                                    Path.GetFileNameWithoutExtension(_path) +
                                        ".prev" + Path.GetExtension(_path));
                            if (File.Exists(prevPath)) File.Delete(prevPath);
                            File.Move(_path, prevPath);
                        }
                    }
                    catch
                    {
                        // best-effort rotation
                    }
                    // Set even when rotation failed, so rotation is tried at most once per sink.
                    _rotated = true;
                }

                try
                {
                    // The file is opened and closed for each line, so no handle stays open between
                    // writes; if the write fails, the line is lost.
                    using var writer = new StreamWriter(_path, append: true, System.Text.Encoding.UTF8);
                    writer.WriteLine(line);
                }
                catch
                {
                    // Never let logging crash the host.
                }
            }
        }

        /// <summary>
        /// Only sets the flag; there is nothing to close because each Append opens its own writer.
        /// </summary>
        public void Dispose() => _disposed = true;
    }
}
