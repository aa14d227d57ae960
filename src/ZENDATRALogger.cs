/*
 * Appends lines stamped with the UTC time to a plug-in log file and can also clear that file or
 * read it back as bytes. The file path is mapped once in the constructor. One static semaphore,
 * shared by every instance in the process, keeps appending, clearing and reading from overlapping.
 * Appending creates the log folder first if it is missing.
 */
using System.IO;
using System.Text;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// Debug log file of the plugin (written only when showDebugInfo is on)
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _logFilePath;

    public ZENDATRALogger(INopFileProvider fileProvider)
    {
        _logFilePath = fileProvider.MapPath(PluginLog.Folder + "/Logs/PayNLPayment.log");
    }

    public string GetLogFilePath()
    {
        return _logFilePath;
    }

    public async Task LogMessageAsync(string message)
    {
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
            await File.AppendAllTextAsync(_logFilePath, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
        }
        finally
        {
            _lock.Release();
        }
    }

    public void ClearLogFile()
    {
        _lock.Wait();
        try
        {
            // A missing file stays missing and is not created empty, so a later read still gives
            // null.
            if (File.Exists(_logFilePath))
                File.WriteAllText(_logFilePath, "");
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<byte[]> ReadAllBytesAsync()
    {
        // The check runs before the lock, so callers get null when no log exists yet, not an empty
        // array.
        if (!File.Exists(_logFilePath))
            return null;

        await _lock.WaitAsync();
        try
        {
            return await File.ReadAllBytesAsync(_logFilePath);
        }
        finally
        {
            _lock.Release();
        }
    }
}
