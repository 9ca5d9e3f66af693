using System.Text.Json;

namespace BraviNia.Shared;

/// <summary>
/// Puts a downloaded release in place and takes it out again, both of them recorded one file at a time.
///
/// Every file is moved aside before its replacement is copied in, and the record of it is written first, so a
/// copy that stops half-way can always be put back.
/// </summary>
public static class UpdateSwap
{
    public const string UpdateFolder = "update";
    public const string AppliedFile = "applied.json";

    public const string OldSuffix = ".old";
    public const string BadSuffix = ".bad";

    /// <summary>The files a release may put down at the top of the program's folder.</summary>
    public static readonly string[] TopFiles =
    {
        "BraviNia.Client.exe", "BraviNia.Host.exe", "BraviNia.Agent.exe",
        "Install-Client.ps1", "Uninstall-Client.ps1",
    };

    /// <summary>The release's executables; everything else it carries is checked for its signature only.</summary>
    public static bool IsProgram(string rel) => rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>The files a release puts down: the known top-level files it carries, and its healthcheck scripts.</summary>
    public static List<string> ReleaseFiles(string unpacked)
    {
        // Only the known top-level names are taken, so no other file the release carries reaches
        // the program folder.
        var files = TopFiles.Where(f => File.Exists(Path.Combine(unpacked, f))).ToList();
        var healthcheck = Path.Combine(unpacked, "healthcheck");
        if (Directory.Exists(healthcheck))
            files.AddRange(Directory.EnumerateFiles(healthcheck, "*.ps1", SearchOption.TopDirectoryOnly)
                .Select(f => Path.Combine("healthcheck", Path.GetFileName(f)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
        return files;
    }

    public static string AppliedPath(string installDir) => Path.Combine(installDir, UpdateFolder, AppliedFile);

    /// <summary>Puts the release's files into place, recording each one before it is touched.</summary>
    public static void Apply(string installDir, string staged, IReadOnlyList<string> files, string version)
    {
        var record = new Applied { Version = version };
        Directory.CreateDirectory(Path.Combine(installDir, UpdateFolder));
        foreach (var rel in files)
        {
            // Throws before anything is recorded or moved for a path that would leave the install
            // folder, such as "..\x".
            Inside(installDir, rel);
            var target = Path.Combine(installDir, rel);
            var source = Path.Combine(staged, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var existed = File.Exists(target);
            var old = target + OldSuffix;
            // A .old left by an earlier attempt is cleared, or renamed aside if locked, before the
            // record names this file, so rollback never takes it for the copy moved aside below.
            if (existed && File.Exists(old)) TryDelete(old, rename: true);
            // The record is saved before the move, so a crash between them leaves an entry that
            // rollback can tell apart by the missing .old file.
            record.Files.Add(rel);
            if (existed) record.Replaced.Add(rel);
            Save(installDir, record);
            if (existed) File.Move(target, old);
            File.Copy(source, target, true);
            // Drops the downloaded-from-the-internet mark Windows may keep in this alternate
            // stream.
            TryDelete(target + ":Zone.Identifier", rename: false);
        }
        Save(installDir, record);
    }

    /// <summary>Puts back what the record says was changed, last first. Returns what could not be put back.</summary>
    public static List<string> RollBack(string installDir)
    {
        var failed = new List<string>();
        var record = Load(installDir);
        if (record is null) return failed;
        // Reversed, so the last file touched, the one a crash may have left half-copied, is
        // handled first.
        foreach (var rel in Enumerable.Reverse(record.Files))
        {
            var target = Path.Combine(installDir, rel);
            var old = target + OldSuffix;
            try
            {
                var replaced = record.Replaced.Contains(rel);
                // Recorded but never moved aside: the original is still where it was.
                if (replaced && !File.Exists(old)) continue;
                // Renamed aside if it cannot be deleted, so the original can still move back.
                if (File.Exists(target)) TryDelete(target, rename: true);
                // Files the release added with nothing to replace are only removed.
                if (replaced) File.Move(old, target);
            }
            catch (Exception e) { failed.Add(rel + ": " + e.Message); }
        }
        // The record stays while anything failed, so a later rollback can try again.
        if (failed.Count == 0) TryDelete(AppliedPath(installDir), rename: false);
        return failed;
    }

    /// <summary>Keeps the release: the old copies and the record go.</summary>
    public static void Commit(string installDir)
    {
        var record = Load(installDir);
        if (record is not null)
            foreach (var rel in record.Replaced)
                TryDelete(Path.Combine(installDir, rel) + OldSuffix, rename: false);
        TryDelete(AppliedPath(installDir), rename: false);
        ClearLeftovers(installDir);
    }

    /// <summary>Removes old and bad copies of the release's files left by earlier attempts.</summary>
    public static void ClearLeftovers(string installDir)
    {
        foreach (var name in TopFiles.Concat(new[] { "healthcheck" }))
        {
            var folder = Path.Combine(installDir, name);
            // For healthcheck the folder is searched whole; for the top files, names starting with
            // the file name in the install folder.
            var dir = Directory.Exists(folder) ? folder : installDir;
            var pattern = Directory.Exists(folder) ? "*" : name + "*";
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, pattern))
                    if (f.EndsWith(OldSuffix, StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(BadSuffix, StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(f).Contains(".bad.", StringComparison.OrdinalIgnoreCase))
                        TryDelete(f, rename: false);
            }
            catch { }
        }
    }

    public static Applied? Load(string installDir)
    {
        try
        {
            return File.Exists(AppliedPath(installDir))
                ? JsonSerializer.Deserialize<Applied>(File.ReadAllText(AppliedPath(installDir)))
                : null;
        }
        catch { return null; }
    }

    private static void Save(string installDir, Applied record)
    {
        var path = AppliedPath(installDir);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record));
        // Written to .tmp and moved over, so a crash never leaves a half-written record.
        File.Move(path + ".tmp", path, true);
    }

    private static void Inside(string installDir, string rel)
    {
        var full = Path.GetFullPath(Path.Combine(installDir, rel));
        var root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (Path.IsPathRooted(rel) || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(rel + " is not inside the install folder");
    }

    /// <summary>Deletes a file; where that fails and <paramref name="rename"/> is set, moves it out of the way.</summary>
    private static void TryDelete(string path, bool rename)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception) when (rename)
        {
            // The tick count in hex keeps repeated renames of the same file from colliding.
            File.Move(path, path + ".bad." + DateTime.UtcNow.Ticks.ToString("x"));
        }
        catch { }
    }

    public sealed class Applied
    {
        public string Version { get; set; } = "";
        public DateTime AtUtc { get; set; } = DateTime.UtcNow;
        public List<string> Files { get; set; } = new();
        public List<string> Replaced { get; set; } = new();
    }
}
