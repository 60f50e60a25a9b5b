/*
 * Appends one timestamped, thread-tagged line per call to a trace file under the local application
 * data folder. The file is opened and closed on every call. A shared lock keeps calls within the
 * process from interleaving.
 */
namespace XtremLight;

/// <summary>Always-flush trace so a native crash (access violation) still leaves breadcrumbs on disk.</summary>
internal static class AppTrace
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XtremLight", "logs", "trace.log");

    public static void Step(string message)
    {
        // The line is formatted before the lock is taken, so its time reflects when Step was
        // called, not when the write got the lock.
        var line = $"{DateTime.Now:HH:mm:ss.fff} t{Environment.CurrentManagedThreadId} {message}";
        lock (Gate)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // FileShare.ReadWrite allows other open handles to read or write the file at the
                // same time.
                using var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(fs);
                writer.WriteLine(line);
                writer.Flush();
                // This pushes operating system buffers to the device, beyond the stream buffer
                // that writer.Flush empties.
                fs.Flush(flushToDisk: true);
            }
            catch (IOException)
            {
                /* ignore */
            }
            catch (UnauthorizedAccessException)
            {
                /* ignore */
            }
        }
    }
}
