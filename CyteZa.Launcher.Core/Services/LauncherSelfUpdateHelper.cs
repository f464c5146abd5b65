using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Windows-focused helpers for applying a pending launcher binary after the launcher process exits,
/// with rollback using a backup copy when the swap fails on the user's machine.
/// </summary>
public static class LauncherSelfUpdateHelper
{
    /// <summary>
    /// Builds a no-BOM UTF-8 swap script that waits for <paramref name="currentProcessId"/> to exit,
    /// moves the staged executable over the current executable, and relaunches it.
    /// </summary>
    /// <param name="targetExePath">Absolute path of the currently running launcher executable.</param>
    /// <param name="stagedNewExePath">Absolute path of the staged replacement executable.</param>
    /// <param name="backupExePath">Optional absolute path to a backup copy for rollback and diagnostics.</param>
    /// <param name="currentProcessId">Process id of the currently running launcher instance.</param>
    /// <param name="extraLaunchArgs">Optional trailing arguments appended after the launcher path.</param>
    /// <returns>Batch contents using CRLF line endings.</returns>
    public static string BuildSwapBatchScript(
        string targetExePath,
        string stagedNewExePath,
        string? backupExePath,
        int currentProcessId,
        string? extraLaunchArgs = null)
    {
        // Only the target and staged paths are required. A null backup becomes an empty value, and
        // rollback then skips the restore.
        if (string.IsNullOrWhiteSpace(targetExePath))
            throw new ArgumentException("Target EXE path required.", nameof(targetExePath));
        if (string.IsNullOrWhiteSpace(stagedNewExePath))
            throw new ArgumentException("Staged EXE path required.", nameof(stagedNewExePath));

        // Extra arguments are appended verbatim after the quoted executable path, so they must
        // already be valid cmd text.
        string tail = string.IsNullOrWhiteSpace(extraLaunchArgs) ? string.Empty : " " + extraLaunchArgs.Trim();

        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        // cmd reads the following lines as UTF-8 only after this, so non-ASCII paths survive.
        sb.AppendLine("chcp 65001 >NUL");
        sb.AppendLine("setlocal EnableExtensions");
        sb.AppendLine($"set \"PID_WAIT={currentProcessId}\"");
        sb.AppendLine($"set \"TARGET_EXE={targetExePath}\"");
        sb.AppendLine($"set \"STAGED_EXE={stagedNewExePath}\"");
        sb.AppendLine($"set \"BACKUP_EXE={backupExePath ?? string.Empty}\"");
        sb.AppendLine("set /a TRIES=0");
        sb.AppendLine(":wait_exit");
        sb.AppendLine("set /a TRIES+=1");
        // find returns errorlevel 0 while the PID is still listed.
        sb.AppendLine("tasklist /FI \"PID eq %PID_WAIT%\" 2>NUL | find /I \"%PID_WAIT%\" >NUL");
        sb.AppendLine("if not errorlevel 1 (");
        // At most 40 polls spaced by ping -n 2 (about one second each), roughly 40 s in total.
        // After that the swap proceeds even if the process is still alive, and a locked target
        // sends it to rollback.
        sb.AppendLine("  if %TRIES% LSS 40 (");
        sb.AppendLine("    ping -n 2 127.0.0.1 >NUL");
        sb.AppendLine("    goto wait_exit");
        sb.AppendLine("  )");
        sb.AppendLine(")");
        sb.AppendLine("if not exist \"%STAGED_EXE%\" goto rollback");
        // Copy staged binary to a temp name first, then replace in a single move
        sb.AppendLine("copy /Y \"%STAGED_EXE%\" \"%TARGET_EXE%.swap.tmp\" >NUL 2>&1");
        sb.AppendLine("if errorlevel 1 goto rollback");
        sb.AppendLine("move /Y \"%TARGET_EXE%.swap.tmp\" \"%TARGET_EXE%\" >NUL 2>&1");
        sb.AppendLine("if errorlevel 1 goto rollback");
        // The staged file is deleted only after a successful move, so a failed swap leaves it in
        // place.
        sb.AppendLine("del /F /Q \"%STAGED_EXE%\" >NUL 2>&1");
        sb.AppendLine($"start \"\" \"%TARGET_EXE%\"{tail}");
        // %~f0 is the script's own full path; the script removes itself after relaunching.
        sb.AppendLine("del /F /Q \"%~f0\" >NUL 2>&1");
        sb.AppendLine("exit /b 0");
        sb.AppendLine(":rollback");
        sb.AppendLine("if exist \"%TARGET_EXE%.swap.tmp\" del /F /Q \"%TARGET_EXE%.swap.tmp\" >NUL 2>&1");
        // Restore happens only when a backup path was given and the file exists. Either way the
        // target is relaunched and the script exits with code 1.
        sb.AppendLine("if not \"%BACKUP_EXE%\"==\"\" if exist \"%BACKUP_EXE%\" copy /Y \"%BACKUP_EXE%\" \"%TARGET_EXE%\" >NUL 2>&1");
        sb.AppendLine($"start \"\" \"%TARGET_EXE%\"{tail}");
        sb.AppendLine("del /F /Q \"%~f0\" >NUL 2>&1");
        sb.AppendLine("exit /b 1");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the swap batch under <c>.selfupdate</c> and optionally starts it with <c>cmd.exe /c</c>,
    /// returning the batch path for diagnostics.
    /// </summary>
    public static string WriteAndStartPostExitSwap(
        string clientRootDir,
        string targetExePath,
        int currentProcessId,
        string? extraLaunchArgs = null,
        bool startProcess = true)
    {
        var selfUpdateDirectory = Path.Combine(clientRootDir, ".selfupdate");
        if (!Directory.Exists(selfUpdateDirectory))
            Directory.CreateDirectory(selfUpdateDirectory);

        var stagedPath = TransactionalStagingManager.GetPendingSelfUpdateFilePath(clientRootDir);
        var backupPath = TransactionalStagingManager.GetPendingSelfUpdateBackupPath(clientRootDir);
        // Throws before any script is written, so no swap starts without a staged binary.
        if (!File.Exists(stagedPath))
            throw new FileNotFoundException("Pending self-update binary not found.", stagedPath);

        var batchPath = Path.Combine(selfUpdateDirectory, "swap_launcher.cmd");
        var script = BuildSwapBatchScript(targetExePath, stagedPath, backupPath, currentProcessId, extraLaunchArgs);
        // Written without a BOM because cmd would read BOM bytes as part of "@echo off".
        File.WriteAllText(batchPath, script, new UTF8Encoding(false));

        if (startProcess)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{batchPath}\"",
                WorkingDirectory = clientRootDir,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            };
            // Not awaited. The caller is expected to exit so the script's PID wait can end and the
            // executable can be replaced.
            Process.Start(psi);
        }

        // The path is returned even when startProcess is false, which lets tests inspect the
        // script without running it.
        return batchPath;
    }
}
