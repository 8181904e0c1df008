/*
 * Sends each message to the BepInEx log at error or info level, then appends it with a millisecond
 * timestamp to a file that stays open between calls; any error while opening or writing drops the
 * writer so the next message reopens the file.
 */
using System;
using System.IO;
using BepInEx.Logging;
using StorageHub.Core;

namespace StorageHub.Adapters;

// Writes each message to the BepInEx log and appends it to a log file.
internal sealed class HubLog
{
    private readonly ManualLogSource _bepinex;
    private readonly string _path;
    /// <summary>
    /// Serializes all use of _file, so concurrent callers never interleave lines or open two
    /// writers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first append and after any failure.
    /// </summary>
    private StreamWriter _file;

    public HubLog(ManualLogSource bepinex, string path)
    {
        _bepinex = bepinex;
        _path = path;
    }

    public void Write(string message)
    {
        try
        {
            // Hook failures are logged as errors.
            if (HookFailure.Is(message)) _bepinex.LogError(message);
            else _bepinex.LogInfo(message);
        }
        catch (Exception) { /* output must never break the mod */ }

        // Only the file append is locked; the BepInEx call above runs unlocked.
        lock (_gate) AppendToFile($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
    }

    // Writes the line to the log file only, never to the BepInEx log.
    public void WriteFileOnly(string message)
    {
        lock (_gate) AppendToFile($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
    }

    private void AppendToFile(string line)
    {
        try
        {
            _file ??= OpenFile();
            _file.WriteLine(line);
        }
        catch (Exception)
        {
            CloseFile();  // retry the open on the next message
        }
    }

    private StreamWriter OpenFile()
    {
        // FileShare.ReadWrite lets others read the file while it is open, and AutoFlush writes
        // each line out without a separate Flush call.
        return new StreamWriter(new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
        {
            AutoFlush = true
        };
    }

    private void CloseFile()
    {
        // Dispose errors are swallowed so that _file is always reset.
        try { _file?.Dispose(); } catch (Exception) { }
        _file = null;
    }
}
