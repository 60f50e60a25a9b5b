/*
 * Writes log entries at Information level and above to one text file, each line holding a
 * timestamp, level, category and message, with the exception text added after it when there is
 * one. The provider creates the file's folder once, when it is constructed. It then gives every
 * category logger the same path and lock object, so appends from all loggers of one provider run
 * one at a time. If an append fails with an IO or access error, that entry is dropped.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace XtremLight.Services;

internal sealed class AppFileLogProvider : ILoggerProvider
{
    private readonly string _path;
    /// <summary>
    /// One lock shared by every logger this provider creates, so their appends never interleave in
    /// the file.
    /// </summary>
    private readonly object _gate = new();

    public AppFileLogProvider(string path)
    {
        _path = path;
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public ILogger CreateLogger(string categoryName) => new AppFileLog(categoryName, _path, _gate);
    public void Dispose()
    {
    }

    private sealed class AppFileLog(string category, string path, object gate) : ILogger
    {
        private readonly string _category = category;
        private readonly string _path = path;
        private readonly object _gate = gate;

        /// <summary>
        /// Scopes are not supported, so BeginScope returns null instead of a disposable.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, System.Exception exception, Func<TState, System.Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Local time with second precision, e.g. "2024-… 14:03:09 Warning Category message".
            var text = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {logLevel} {_category} {formatter(state, exception)}";
            if (exception is not null) text += Environment.NewLine + exception;
            lock (_gate)
            {
                // An IOException or UnauthorizedAccessException here is ignored, so the entry is
                // lost without any signal.
                try { File.AppendAllText(_path, text + Environment.NewLine); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
