using System.IO;

namespace BraviNia.Shared;

/// <summary>The receiving end of a send: where its bytes go, and whether what
/// lands there is what was offered.</summary>
public sealed class FileSetReceiver : IDisposable
{
    readonly FileSetOfferMsg _offer;
    /// <summary>
    /// _open and _written are keyed by entry index; a file has a stream only between its first
    /// chunk and its last.
    /// </summary>
    readonly Dictionary<int, FileStream> _open = new();
    readonly Dictionary<int, long> _written = new();
    readonly HashSet<int> _failed = new();
    /// <summary>One chunk at a time.</summary>
    readonly object _lock = new();
    string[] _absolute = Array.Empty<string>();
    int _filesTotal, _filesDone;

    public string SetId => _offer.SetId;
    public long TotalBytes => _offer.TotalBytes;
    public long BytesWritten { get; private set; }
    public int FilesTotal => _filesTotal;
    public int FilesDone => _filesDone;
    /// <summary>Where it actually landed — chosen at <see cref="Begin"/>.</summary>
    public string TargetDir { get; private set; } = "";
    /// <summary>The full path each top-level item landed at — what the operator
    /// copies, drags, and pastes.</summary>
    public List<string> SavedPaths { get; } = new();
    /// <summary>What was given up as it arrived — no disk, a gap in a file. Each
    /// one an explanation, because a send that silently left things out is one
    /// the sender believes succeeded.</summary>
    public List<string> Skipped { get; } = new();

    public FileSetReceiver(FileSetOfferMsg offer) { _offer = offer; }

    /// <summary>A path as the sender wrote it. An empty string, <c>/</c>, drive
    /// letters, <c>C:\</c>, <c>\\server\share</c>, double separators, <c>.</c>
    /// and <c>..</c> and names with invalid characters are never a place for a
    /// file.</summary>
    static bool IsSafeRelative(string relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) return false;
        if (relative.Contains('\0')) return false;
        var norm = relative.Replace('\\', '/');
        // Rooted, drive-lettered and UNC forms are all refused, with backslashes read as slashes,
        // so "C:x" and "\\server\share" cannot pass as relative.
        if (norm.StartsWith('/') || norm.StartsWith("//")) return false;
        if (Path.IsPathRooted(norm) || Path.IsPathRooted(relative)) return false;
        if (norm.Length >= 2 && norm[1] == ':') return false;
        foreach (var seg in norm.Split('/'))
        {
            // An empty segment is a doubled, leading or trailing separator.
            if (seg.Length == 0) return false;
            if (seg == "." || seg == "..") return false;
            if (seg.Trim() != seg && seg.Trim().Length == 0) return false; // all spaces
            // A name Windows will not accept is not a place for a file either.
            if (seg.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Even after the textual check, the combined full path must sit under the target's full path
    /// with a separator ending it, so "target2" does not pass as inside "target".
    /// </summary>
    static string? SafeCombine(string targetDir, string relative)
    {
        if (!IsSafeRelative(relative)) return null;
        var p = relative.Replace('/', Path.DirectorySeparatorChar);
        string combined;
        try { combined = Path.GetFullPath(Path.Combine(targetDir, p)); }
        catch { return null; }
        var root = Path.GetFullPath(targetDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        return combined.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? combined : null;
    }

    /// <summary>Create the folders and open nothing. Returns false with a reason
    /// the user can read — a transfer is never accepted and then quietly disposed of.</summary>
    public bool Begin(string defaultDir, out string error)
    {
        error = "";
        // Limits are checked against what the offer claims, before any folder is made.
        if (_offer.Entries.Count == 0) { error = "there was nothing in the transfer"; return false; }
        if (_offer.Entries.Count > FileSetLimits.MaxEntries)
        { error = $"too many items ({_offer.Entries.Count:N0}); the limit is {FileSetLimits.MaxEntries:N0}"; return false; }
        if (_offer.TotalBytes > FileSetLimits.MaxBytes)
        { error = "too big (" + FileSetLimits.Human(_offer.TotalBytes) + "); the limit is " + FileSetLimits.Human(FileSetLimits.MaxBytes); return false; }
        // A folder named only as a placeholder is refused rather than created literally as a
        // folder of that name.
        if (RemotePaths.IsSentinel(_offer.TargetDir))
        {
            error = "this machine does not know where " + _offer.TargetDir + " is — it is running an older client and needs updating";
            return false;
        }
        // The offer's own folder, or the default where it names none.
        var target = string.IsNullOrWhiteSpace(_offer.TargetDir) ? defaultDir : _offer.TargetDir;
        try { Directory.CreateDirectory(target); }
        catch (Exception ex) { error = "could not use " + target + ": " + ex.Message; return false; }
        TargetDir = target;
        // Every path is judged on its own, before any is combined, so one bad
        // item is not a way in for the others around it.
        foreach (var e in _offer.Entries)
            if (!IsSafeRelative(e.Path)) { error = "the transfer contained an unsafe path: " + e.Path; return false; }
        // A top-level item whose name is already taken in the target gets the
        // name a copy would — `name (2).ext`, `folder (2)` — rather than landing
        // on top of what is there.
        var rename = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var landed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in _offer.Entries)
        {
            // Only the first segment is renamed, and once per distinct head, so every entry under
            // one top-level folder follows it to the same new name.
            var head = f.Path.Replace('\\', '/').Split('/')[0];
            if (rename.ContainsKey(head)) continue;
            var cand = head;
            var stem = Path.GetFileNameWithoutExtension(head);
            var ext = Path.GetExtension(head);
            // "report.pdf" taken becomes "report (2).pdf"; a folder with no extension becomes
            // "folder (2)". A name another head of this offer already landed on is taken too.
            for (var c = 2; File.Exists(Path.Combine(target, cand)) || Directory.Exists(Path.Combine(target, cand))
                 || landed.Contains(cand); c++)
                cand = $"{stem} ({c}){ext}";
            rename[head] = cand;
            landed.Add(cand);
        }
        _absolute = new string[_offer.Entries.Count];
        for (var i = 0; i < _offer.Entries.Count; i++)
        {
            var f = _offer.Entries[i];
            var parts = f.Path.Replace('\\', '/').Split('/');
            if (parts.Length > 0 && rename.TryGetValue(parts[0], out var alt)) parts[0] = alt;
            // The renamed path is checked again, since the new head is a new name.
            var p = SafeCombine(target, string.Join('/', parts));
            if (p is null) { error = "the transfer contained an unsafe path: " + f.Path; return false; }
            _absolute[i] = p;
            if (!f.IsDir) _filesTotal++;
        }
        try
        {
            // Every folder is created now, empty ones included.
            for (var i = 0; i < _offer.Entries.Count; i++)
            {
                var f = _offer.Entries[i];
                if (f.IsDir) Directory.CreateDirectory(_absolute[i]);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_absolute[i])!);
                    // A zero-byte file produces no chunks, so it is completed here
                    // rather than waiting on one that is never going to come.
                    if (f.Size == 0) { File.WriteAllBytes(_absolute[i], Array.Empty<byte>()); _filesDone++; }
                }
            }
        }
        catch (Exception ex) { error = "could not create the folders: " + ex.Message; return false; }
        // Where each top-level item came to rest.
        foreach (var final in rename.Values.Distinct(StringComparer.OrdinalIgnoreCase))
            SavedPaths.Add(Path.Combine(target, final));
        return true;
    }

    /// <summary>
    /// Returns true once every file is finished, by success, gap or error; a chunk for a directory
    /// or an unknown index is ignored and returns false.
    /// </summary>
    public bool Chunk(int index, long offset, ReadOnlyMemory<byte> data)
    {
        lock (_lock)
        {
        if (index < 0 || index >= _offer.Entries.Count) return false;
        var e = _offer.Entries[index];
        if (e.IsDir) return false;
        // Chunks still arriving for a file given up on are dropped without counting that file done
        // again.
        if (_failed.Contains(index)) return _filesDone >= _filesTotal;
        try
        {
            if (!_open.TryGetValue(index, out var fs))
            {
                // FileMode.Create truncates anything at the path, so a file is only ever built
                // from its first chunk onward.
                fs = new FileStream(_absolute[index], FileMode.Create, FileAccess.Write, FileShare.None);
                _open[index] = fs; _written[index] = 0;
            }
            // A file arrives whole and in order or it is not a file. A gap ends
            // the item; the bytes already there are deleted rather than handed
            // over as though they finished it.
            if (offset != _written[index])
            {
                Skipped.Add($"{e.Path} (the link lost part of this file — expected the next piece at {_written[index]:N0} bytes and it arrived at {offset:N0})");
                _failed.Add(index);
                try { fs.Dispose(); } catch { }
                _open.Remove(index);
                try { File.Delete(_absolute[index]); } catch { }
                _filesDone++;
                return _filesDone >= _filesTotal;
            }
            fs.Position = offset;                 // chunks are ordered, but be explicit
            fs.Write(data.Span);
            _written[index] += data.Length;
            BytesWritten += data.Length;
            // Completion is decided by bytes reaching the offered size; a file whose chunks stop
            // early never counts as done here.
            if (_written[index] >= e.Size)        // sender never sends a short final chunk
            {
                fs.Flush(); fs.Dispose(); _open.Remove(index);
                _filesDone++;
            }
        }
        catch (Exception ex)
        {
            // No disk is not a reason to kill the connection — the transfer
            // simply skips this file and says what happened.
            Skipped.Add($"{e.Path} ({ex.GetType().Name}: {ex.Message})");
            try { if (_open.TryGetValue(index, out var stream)) { stream.Dispose(); _open.Remove(index); } } catch { }
            // A failed file counts as done so the transfer can still finish, and enters _failed, so a
            // later chunk for it is dropped rather than counting it again.
            _failed.Add(index);
            _filesDone++;
        }
        return _filesDone >= _filesTotal;
        }
    }

    public FileSetDoneMsg Done()
    {
        // Streams still open here belong to files that never finished. Such a file, and one that got
        // no chunk at all, did not arrive whole: it is skipped and its partial bytes deleted, as a gap is.
        Dispose();
        for (var i = 0; i < _absolute.Length; i++)
        {
            var e = _offer.Entries[i];
            var written = _written.GetValueOrDefault(i);
            if (e.IsDir || _failed.Contains(i) || written >= e.Size) continue;
            Skipped.Add($"{e.Path} (only {written:N0} of {e.Size:N0} bytes arrived)");
            _failed.Add(i);
            try { File.Delete(_absolute[i]); } catch { }
        }
        var done = new FileSetDoneMsg
        {
            SetId = SetId,
            Ok = Skipped.Count == 0,
            SavedDir = TargetDir,
        };
        done.Error = Skipped.Count == 0 ? null : $"{Skipped.Count} item(s) could not be copied";
        done.SavedPaths.AddRange(SavedPaths);
        done.Skipped.AddRange(Skipped);
        return done;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            foreach (var fs in _open.Values) { try { fs.Dispose(); } catch { } }
            _open.Clear();
        }
    }
}
