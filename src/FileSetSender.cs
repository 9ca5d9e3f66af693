// One send of several things. This module plans a selection — skipping
// symbolic links and junctions, applying one cap to the whole thing, and
// reporting what it left out — and streams each file's bytes in bounded
// chunks, never holding a file whole.

namespace BraviNia.Shared;

/// <summary>What a selection will come to, decided before anything is sent.</summary>
public sealed class FileSetPlan
{
    /// <summary>Each directory comes before what it holds.</summary>
    public List<FileSetEntry> Entries { get; } = new();
    /// <summary>Where each entry's bytes come from, by index.</summary>
    public List<string> Sources { get; } = new();
    /// <summary>
    /// Only files add to this; directories carry no size.
    /// </summary>
    public long TotalBytes { get; set; }
    public int FileCount => Entries.Count(e => !e.IsDir);
    /// <summary>A sentence about what was left out and why — shown to the sender.</summary>
    public List<string> Skipped { get; } = new();
    /// <summary>What the offer is called on the other end.</summary>
    public string Label { get; set; } = "";
}

public static class FileSetSender
{
    /// <summary>Resolve a selection into what will go on the wire. Anything that
    /// is a reparse point — a symbolic link or a junction — is skipped and
    /// reported.</summary>
    public static FileSetPlan Plan(IEnumerable<string> selection)
    {
        var plan = new FileSetPlan();
        // Blank paths are dropped and a path picked twice, in any case, is sent once.
        var top = selection.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Two things that share a name are both of them, not the first — the same
        // rule the browser's own downloads apply.
        var usedTop = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A clash becomes "name (2).ext", then "(3)" and on; the loop ends because each candidate
        // is new or already used and the counter moves on.
        string UniqueTop(string name)
        {
            if (usedTop.Add(name)) return name;
            var n = Path.GetFileNameWithoutExtension(name);
            var e = Path.GetExtension(name);
            for (var c = 2; ; c++)
            {
                var cand = $"{n} ({c}){e}";
                if (usedTop.Add(cand)) return cand;
            }
        }

        foreach (var p in top)
        {
            try
            {
                if (File.Exists(p))
                {
                    var fi = new FileInfo(p);
                    if (fi.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    { plan.Skipped.Add(fi.Name + " (a shortcut to somewhere else)"); continue; }
                    var name = UniqueTop(fi.Name);
                    plan.Entries.Add(new FileSetEntry { Path = name, IsDir = false, Size = fi.Length });
                    plan.Sources.Add(fi.FullName);
                    plan.TotalBytes += fi.Length;
                }
                else if (Directory.Exists(p))
                {
                    var di = new DirectoryInfo(p);
                    if (di.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    { plan.Skipped.Add(di.Name + " (a junction to somewhere else)"); continue; }
                    var name = UniqueTop(di.Name);
                    plan.Entries.Add(new FileSetEntry { Path = name, IsDir = true });
                    plan.Sources.Add(di.FullName);
                    Walk(di, name, plan);
                }
                else
                {
                    plan.Skipped.Add(Path.GetFileName(p) + " (not found)");
                }
            }
            catch (Exception ex) { plan.Skipped.Add(Path.GetFileName(p) + " (" + ex.GetType().Name + ")"); }
            // The cap is checked after each top-level item, so a large folder can stop the walk
            // part-way; what it leaves out is said in Skipped.
            if (plan.Entries.Count >= FileSetLimits.MaxEntries) { if (p != top[^1]) NoteCap(plan); break; }
        }
        // A single item is named after itself, with trailing separators trimmed so a folder path
        // does not give an empty name.
        plan.Label = top.Count == 1 ? Path.GetFileName(top[0].TrimEnd('\\', '/')) : $"{top.Count} items";
        return plan;
    }

    /// <summary>
    /// Entries and Sources grow together, one per entry, so index i in one always names the other;
    /// a directory is added before anything under it.
    /// </summary>
    static void Walk(DirectoryInfo dir, string rel, FileSetPlan plan)
    {
        if (plan.Entries.Count >= FileSetLimits.MaxEntries) { if (dir.EnumerateFileSystemInfos().Any()) NoteCap(plan); return; }
        FileInfo[] files;
        try { files = dir.GetFiles(); }
        catch (Exception ex) { plan.Skipped.Add(rel + " (" + ex.GetType().Name + ")"); return; }
        DirectoryInfo[] subs;
        try { subs = dir.GetDirectories(); }
        catch { subs = Array.Empty<DirectoryInfo>(); }

        foreach (var f in files)
        {
            if (plan.Entries.Count >= FileSetLimits.MaxEntries) { NoteCap(plan); return; }
            try
            {
                if (f.Attributes.HasFlag(FileAttributes.ReparsePoint))
                { plan.Skipped.Add(rel + "/" + f.Name + " (a shortcut)"); continue; }
                plan.Entries.Add(new FileSetEntry { Path = rel + "/" + f.Name, IsDir = false, Size = f.Length });
                plan.Sources.Add(f.FullName);
                plan.TotalBytes += f.Length;
            }
            catch (Exception ex) { plan.Skipped.Add($"{rel}/{f.Name} ({ex.GetType().Name})"); }
        }
        foreach (var d in subs)
        {
            if (plan.Entries.Count >= FileSetLimits.MaxEntries) { NoteCap(plan); return; }
            try
            {
                if (d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                { plan.Skipped.Add(rel + "/" + d.Name + " (a junction)"); continue; }
                plan.Entries.Add(new FileSetEntry { Path = rel + "/" + d.Name, IsDir = true });
                plan.Sources.Add(d.FullName);
                Walk(d, rel + "/" + d.Name, plan);
            }
            catch (Exception ex) { plan.Skipped.Add($"{rel}/{d.Name} ({ex.GetType().Name})"); }
        }
    }

    /// <summary>Says once that the entry cap left the rest of the selection out.</summary>
    static void NoteCap(FileSetPlan plan)
    {
        var note = $"the rest of the selection (one send takes at most {FileSetLimits.MaxEntries:N0} items)";
        if (!plan.Skipped.Contains(note)) plan.Skipped.Add(note);
    }

    /// <summary>How long one chunk may be refused before the file is given up.
    /// Long enough that a send held back for a while can find a moment of quiet;
    /// short enough that a genuinely dead link is still reported as one.</summary>
    public static readonly TimeSpan SendDeadline = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Bytes are read into one shared buffer and wrapped into a frame per chunk, keyed
    /// "setId#index" with the file's index in the plan, which the receiver uses to find the entry.
    /// </summary>
    public static async Task SendAsync(string setId, FileSetPlan plan,
        Func<byte[], bool> sendBin, Action<long, int, string>? progress, CancellationToken ct)
    {
        var buf = new byte[FileSetLimits.ChunkSize];
        long sent = 0;
        int filesDone = 0;
        for (var i = 0; i < plan.Entries.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var e = plan.Entries[i];
            if (e.IsDir) continue;
            // An empty file is counted done without sending anything; the receiver creates empty
            // files itself at Begin.
            if (e.Size == 0) { filesDone++; progress?.Invoke(sent, filesDone, e.Path); continue; }
            try
            {
                await using var fs = new FileStream(plan.Sources[i], FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite);
                long offset = 0;
                int read;
                // A short read makes a short chunk, so the offset advances by what was read, not
                // by ChunkSize. No more than the planned size is read, so a file that grew since
                // goes as it was planned.
                while (offset < e.Size && (read = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, e.Size - offset)), ct)) > 0)
                {
                    // A refused chunk for its whole deadline abandons this file only; the catch
                    // below records it and the send goes on to the next file.
                    if (!await SendChunkAsync(sendBin, Bin.FileChunk($"{setId}#{i}", offset, buf.AsSpan(0, read)), ct))
                        throw new IOException($"the link would not take the file after {SendDeadline.TotalSeconds:0} seconds");
                    offset += read; sent += read;
                    // Yield now and then.
                    if (offset / FileSetLimits.ChunkSize % 16 == 0) await Task.Delay(1, ct);
                    progress?.Invoke(sent, filesDone, e.Path);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { plan.Skipped.Add($"{e.Path} ({ex.GetType().Name}: {ex.Message})"); }
            filesDone++;
            progress?.Invoke(sent, filesDone, e.Path);
        }
    }

    /// <summary>One chunk, given until the link takes it or the deadline passes.
    /// A refusal is not always the link being full, so it is tried again with a
    /// growing pause rather than given up on the first one.</summary>
    public static async Task<bool> SendChunkAsync(Func<byte[], bool> sendBin, byte[] chunk,
        CancellationToken ct)
    {
        // The first attempt carries no delay. After a refusal the pause doubles from 5 ms up to
        // 200 ms and stays there until the 90-second deadline.
        if (sendBin(chunk)) return true;
        var until = DateTime.UtcNow + SendDeadline;
        var wait = 5;
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(wait, ct);
            if (sendBin(chunk)) return true;
            if (wait < 200) wait = Math.Min(200, wait * 2);
        }
        return false;
    }
}
