using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SpEngine.Pack;

/// <summary>
/// Swaps RESIDENT.rpf + WEAPONS_PLAYER.rpf into GTA's x64\audio\sfx, keeping a one-time backup so
/// Restore can put the originals back.
///
/// Files are written to .sptmp siblings and then moved into place, so a crash can never leave the
/// game with a truncated .rpf.
///
/// Every method (including Restore) first calls <see cref="EnsureGameClosed"/>: the game reads
/// its RPFs at startup, so a file swap under a running game is not picked up.
/// <see cref="RepairIfInterrupted"/> puts the game's original RPFs back when a prior install was
/// killed mid-way. A marker is dropped before the swap and removed at the end, so only a genuinely
/// interrupted run gets auto-repaired; runs that report an error still clean up their own
/// in-flight .sptmp and keep any source backup.
/// </summary>
public sealed class Installer
{
    static readonly string[] Files = { "RESIDENT.rpf", "WEAPONS_PLAYER.rpf" };

    const string BackupSuffix = ".spbak";
    const string StageSuffix = ".sptmp";
    const string MarkerName = ".sp-install-in-progress";

    readonly Func<IEnumerable<string>> _runningProcessNames;

    /// <summary>
    /// <paramref name="runningProcessNames"/> is injectable purely so tests can simulate the
    /// game running without actually launching one. Null means "ask the OS".
    /// </summary>
    public Installer(Func<IEnumerable<string>> runningProcessNames = null)
    {
        _runningProcessNames = runningProcessNames ?? DefaultProcessNames;
    }

    /// <summary>
    /// Names of the running processes, skipping any that exit while being read.
    /// </summary>
    static IEnumerable<string> DefaultProcessNames()
    {
        foreach (var p in Process.GetProcesses())
        {
            string name;
            // The finally disposes every Process object, including ones skipped by continue.
            try { name = p.ProcessName; } catch { continue; } // process exited between list and read
            finally { p.Dispose(); }
            yield return name;
        }
    }

    static bool IsGameProcess(string name)
    {
        var n = name.ToLowerInvariant();
        // Compared lower-case, so name casing from the OS does not matter.
        return n == "gta5" || n.StartsWith("gta5_enhanced") || n.Contains("gtaprocess");
    }

    /// <summary>
    /// True if the file exists AND cannot be opened for write right now.
    ///
    /// The exclusive open catches a running game even when its process name is not recognised,
    /// since the game holds its archives open.
    /// </summary>
    static bool IsFileLocked(string path)
    {
        if (!File.Exists(path)) return false;      // a missing file is not a lock
        try
        {
            // FileShare.None fails if any other handle is open, even a read-only one.
            using var _ = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }       // sharing violation — somebody owns it
        catch (UnauthorizedAccessException)        // no write access — treated as in use
        {
            return true;
        }
    }

    /// <summary>
    /// Refuses to proceed while the game has the sound archives mapped.
    ///
    /// Checked twice on purpose: once by process name (a clear message before anything is
    /// touched) and once by trying to actually open the archives exclusively. The file check
    /// needs to know WHERE the files live; the name check does not.
    /// </summary>
    public void EnsureGameClosed(string? sfxDir = null)
    {
        var running = _runningProcessNames()
            .Where(IsGameProcess)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (running.Count > 0)
            throw new GameRunningException(
                "Close GTA V / FiveM before continuing — the game is still running (" +
                string.Join(", ", running) + "). It locks the sound files while open, and only " +
                "loads changes on startup.");

        if (sfxDir != null)
        {
            var locked = Files
                .Select(f => Path.Combine(sfxDir, f))
                .Where(IsFileLocked)
                .Select(Path.GetFileName)
                .ToList();
            if (locked.Count > 0)
                throw new GameRunningException(
                    "The sound files are in use (" + string.Join(", ", locked!) + "). Close GTA V / " +
                    "FiveM completely and try again.");
        }
    }

    static string SfxDir(string gtaPath)
    {
        var sfxDir = Path.Combine(gtaPath, "x64", "audio", "sfx");
        if (!Directory.Exists(sfxDir))
            throw new DirectoryNotFoundException($"GTA sfx folder not found: {sfxDir}");
        return sfxDir;
    }

    /// <summary>
    /// If a previous install was interrupted (its marker is still present), restores
    /// RESIDENT.rpf + WEAPONS_PLAYER.rpf from their backups. No-op when no marker is present.
    /// </summary>
    public void RepairIfInterrupted(string gtaPath)
    {
        var sfxDir = SfxDir(gtaPath);
        var marker = Path.Combine(sfxDir, MarkerName);
        // No marker means the last install either completed or never started swapping.
        if (!File.Exists(marker)) return;

        // Never restore an RPF the game has mapped — that would throw on the copies below and
        // strand both the sfx folder and the marker.
        EnsureGameClosed(sfxDir);

        foreach (var f in Files)
        {
            var dest = Path.Combine(sfxDir, f);
            var backup = dest + BackupSuffix;
            var stage = dest + StageSuffix;
            // Leftover staged files from the killed run are removed first; a failed delete is
            // ignored because it does not affect the restore.
            try { if (File.Exists(stage)) File.Delete(stage); } catch { }
            if (File.Exists(backup))
                File.Copy(backup, dest, overwrite: true);
        }

        // Backups are deleted only after every file has been restored, so a failed copy above
        // leaves all backups in place and the marker set for another attempt.
        foreach (var f in Files)
        {
            var backup = Path.Combine(sfxDir, f + BackupSuffix);
            try { if (File.Exists(backup)) File.Delete(backup); } catch { }
        }

        // Removed last, so an error anywhere above leaves the repair to be retried next time.
        File.Delete(marker);
    }

    public void Install(string packFolder, string gtaPath)
    {
        var sfxDir = SfxDir(gtaPath);

        // First, because a swap under a running game is not picked up — see EnsureGameClosed.
        EnsureGameClosed(sfxDir);

        // Put the game's own RPFs back (from our backup) if a prior install was interrupted.
        // No-op when the previous run completed or left sfxDir untouched.
        RepairIfInterrupted(gtaPath);

        // All pack files are checked before anything in sfxDir is touched, so a missing file
        // changes nothing.
        foreach (var f in Files)
        {
            var src = Path.Combine(packFolder, f);
            if (!File.Exists(src))
                throw new FileNotFoundException($"pack missing {f}", src);
        }

        // 1. Backup — only where a backup doesn't already exist, so the originals survive repeat installs.
        foreach (var f in Files)
        {
            var dest = Path.Combine(sfxDir, f);
            var backup = dest + BackupSuffix;
            if (File.Exists(dest) && !File.Exists(backup))
                File.Copy(dest, backup);
        }

        // 2. Stage next to the targets so the final step is a same-volume move, never a partial write.
        var staged = new Dictionary<string, string>();
        foreach (var f in Files)
        {
            var stage = Path.Combine(sfxDir, f + StageSuffix);
            File.Copy(Path.Combine(packFolder, f), stage, overwrite: true);
            staged[f] = stage;
        }

        // 3. Swap for real, rolling back on any error so a failed run can't leave a half-replaced set.
        var marker = Path.Combine(sfxDir, MarkerName);
        // The marker is written only now, after backup and staging, so failures in those earlier
        // steps never trigger auto-repair.
        File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
        try
        {
            foreach (var f in Files)
                File.Move(staged[f], Path.Combine(sfxDir, f), overwrite: true);
        }
        catch
        {
            // Files with no backup are left as they are, since there is no original to put back.
            foreach (var f in Files)
            {
                var dest = Path.Combine(sfxDir, f);
                var backup = dest + BackupSuffix;
                if (!File.Exists(backup)) continue;
                try { File.Copy(backup, dest, overwrite: true); } catch { }
            }
            throw;
        }
        finally
        {
            // Staged copies are always removed, whether the swap succeeded or failed.
            foreach (var s in staged.Values)
                try { if (File.Exists(s)) File.Delete(s); } catch { }
        }

        // Reached only when every move succeeded; if the delete fails, the next run will repair
        // the install back to the originals.
        try { File.Delete(marker); } catch { }
    }

    public void Restore(string gtaPath)
    {
        var sfxDir = SfxDir(gtaPath);

        // Same reason as Install: copying over a mapped .rpf throws cryptically and strands the
        // marker, so the user would be stuck on retries with no explanation.
        EnsureGameClosed(sfxDir);

        RepairIfInterrupted(gtaPath); // may be nothing to do; then normal per-file restore continues
        foreach (var f in Files)
        {
            var dest = Path.Combine(sfxDir, f);
            var backup = dest + BackupSuffix;
            if (File.Exists(backup))
            {
                File.Copy(backup, dest, overwrite: true);
                // Deleting the backup means the next install takes a fresh backup of the restored
                // files.
                File.Delete(backup);
            }
        }
    }
}
