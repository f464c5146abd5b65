/*
 * Appends timestamped, levelled log lines to one file, creating its folder when needed. The
 * constructors only settle LogFilePath. Info, Warn and Error all pass through WriteEntry, which
 * formats the line and appends it under a lock. Failures inside WriteEntry are swallowed, so a
 * failed log write never reaches the caller.
 */
using System;
using System.IO;
using System.Text;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Interfaces;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Logger local do Laboratório.
/// </summary>
public sealed class LabLogger : ILabLogger
{
    public string LogFilePath { get; private set; }
    private readonly object _syncLock = new();

    /// <summary>
    /// Logs go to the resolver's logs directory, or to "logs" under the application base when no
    /// resolver is given. If that folder cannot be created, the base directory itself is used.
    /// </summary>
    public LabLogger(ILauncherPathResolver? pathResolver = null)
    {
        string logsDir;
        if (pathResolver != null)
        {
            logsDir = pathResolver.GetLogsDirectory();
        }
        else
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            logsDir = Path.Combine(baseDir, "logs");
        }

        if (!Directory.Exists(logsDir))
        {
            try { Directory.CreateDirectory(logsDir); } catch { logsDir = AppDomain.CurrentDomain.BaseDirectory; }
        }

        LogFilePath = Path.Combine(logsDir, "launcher_lab_v011.log");
    }

    /// <summary>
    /// A non-blank path is used exactly as given; otherwise the default file under base\logs is
    /// chosen. A failed folder creation is ignored here because WriteEntry tries again on every
    /// write.
    /// </summary>
    public LabLogger(string? customLogFilePath)
    {
        if (!string.IsNullOrWhiteSpace(customLogFilePath))
        {
            LogFilePath = customLogFilePath;
        }
        else
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var logsDir = Path.Combine(baseDir, "logs");
            if (!Directory.Exists(logsDir))
            {
                try { Directory.CreateDirectory(logsDir); } catch { }
            }
            LogFilePath = Path.Combine(logsDir, "launcher_lab_v011.log");
        }
    }

    public void Info(string component, string message)
    {
        WriteEntry("INFO", component, message, null);
    }

    public void Warn(string component, string message)
    {
        WriteEntry("WARN", component, message, null);
    }

    public void Error(string component, string message, Exception? ex = null)
    {
        WriteEntry("ERROR", component, message, ex);
    }

    private void WriteEntry(string level, string component, string message, Exception? ex)
    {
        try
        {
            // Local time, to the millisecond.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var sb = new StringBuilder();
            // The level is left-aligned in a five-character field, so "INFO" becomes "INFO " and
            // lines up with "ERROR".
            sb.AppendFormat("[{0}] [{1,-5}] [{2}] {3}", timestamp, level, component, message);

            if (ex != null)
            {
                sb.AppendLine();
                sb.AppendFormat("    Exceção: {0}: {1}", ex.GetType().FullName, ex.Message);
                sb.AppendLine();
                sb.Append("    StackTrace: " + ex.StackTrace);
            }

            // Serialises appends from this instance only; another LabLogger pointing at the same
            // file does not share the lock.
            lock (_syncLock)
            {
                // Recreates the folder if it was removed after construction.
                var dir = Path.GetDirectoryName(LogFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.AppendAllText(LogFilePath, sb.ToString() + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Nunca deixar uma falha de logging interromper o fluxo de instalação
        }
    }
}
