/*
 * Tests the file-set transfer as both ends see it, with no network between them. The sender plans
 * a selection and turns it into file-chunk frames. The frames are decoded by hand and fed to a
 * FileSetReceiver built from the offer after a JSON round trip. The other tests cover receiver
 * refusals and the checks Done makes once chunks stop arriving: placeholder folders, paths that
 * climb out, gaps, name clashes and failed writes.
 */
using System.Buffers.Binary;
using System.Text;
using BraviNia.Shared;

namespace BraviNia.Shared.Tests;

public class FileSetTests
{
    [Fact]
    public async Task SentSetIsWrittenByTheReceiverAndReportedDone()
    {
        var from = TempDir.New();
        var folder = Path.Combine(from, "docs");
        Directory.CreateDirectory(folder);
        // Two ChunkSize lengths plus 17 bytes, so the file does not fill a whole number of chunks
        // and ends in a short piece.
        var big = new byte[FileSetLimits.ChunkSize * 2 + 17];
        Random.Shared.NextBytes(big);
        File.WriteAllBytes(Path.Combine(folder, "big.bin"), big);
        File.WriteAllText(Path.Combine(from, "note.txt"), "hello");

        // A folder and a loose file are planned together; the receiver is later expected to
        // rebuild the folder as "docs" and put note.txt at the target's root.
        var plan = FileSetSender.Plan(new[] { folder, Path.Combine(from, "note.txt") });
        var offer = new FileSetOfferMsg { SetId = "set1", TotalBytes = plan.TotalBytes, Entries = plan.Entries };
        var frames = new List<byte[]>();
        await FileSetSender.SendAsync("set1", plan, f => { frames.Add(f); return true; }, null, CancellationToken.None);
        // Exactly BinKind.File, so the sender's frames carry no seal bit.
        Assert.All(frames, f => Assert.Equal(BinKind.File, f[0]));

        var to = TempDir.New();
        // The offer passes through the wire format as a Msg first, so the receiver works from what
        // would arrive, not from the sender's object.
        using var receiver = new FileSetReceiver(Json.Deserialize<Msg>(Json.Serialize<Msg>(offer)) as FileSetOfferMsg ?? throw new Exception());
        Assert.True(receiver.Begin(to, out var error), error);
        var finished = false;
        foreach (var f in frames)
        {
            // The chunk frame: kind, id length, "setId#index", offset, data.
            var id = Encoding.UTF8.GetString(f, 2, f[1]);
            var offset = BinaryPrimitives.ReadInt64BigEndian(f.AsSpan(2 + f[1]));
            // Only the last frame's result is kept, and it must be true: the set counts as
            // finished once all its bytes are in.
            finished = receiver.Chunk(int.Parse(id.Split('#')[1]), offset, f.AsMemory(10 + f[1]));
        }
        Assert.True(finished);
        var done = receiver.Done();
        Assert.True(done.Ok);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(to, "docs", "big.bin")));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(to, "note.txt")));

        var log = Path.Combine(from, "grows.log");
        File.WriteAllBytes(log, new byte[FileSetLimits.ChunkSize]);
        var grows = FileSetSender.Plan(new[] { log });
        var sizes = new List<int>();
        // The log holds exactly one chunk when planned and grows after the first frame is handed
        // over; one frame and no skipped note show the sender keeps to the planned size.
        await FileSetSender.SendAsync("set2", grows, f => { sizes.Add(f.Length); if (sizes.Count == 1) File.AppendAllText(log, "more"); return true; }, null, CancellationToken.None);
        Assert.Single(sizes);
        Assert.Empty(grows.Skipped);

        var many = Directory.CreateDirectory(Path.Combine(from, "many")).FullName;
        for (var i = 0; i < FileSetLimits.MaxEntries; i++) File.WriteAllBytes(Path.Combine(many, $"{i}.txt"), []);
        var capped = FileSetSender.Plan(new[] { many });
        Assert.Equal(FileSetLimits.MaxEntries, capped.Entries.Count);
        // The folder holds exactly MaxEntries files, yet the plan is expected to reach the cap and
        // leave one note about the rest of the selection.
        Assert.Contains("rest of the selection", Assert.Single(capped.Skipped));
    }

    [Fact]
    public void ReceiverRefusesPlaceholderFoldersUnsafePathsAndGaps()
    {
        var to = TempDir.New();
        FileSetOfferMsg Offer(string dir, string path) => new()
        { SetId = "s", TotalBytes = 4, TargetDir = dir, Entries = { new FileSetEntry { Path = path, Size = 4 } } };

        // Matches RemotePaths.IsSentinel: "<Desktop>" is a placeholder, and the receiver refuses
        // it.
        Assert.False(new FileSetReceiver(Offer("<Desktop>", "a.txt")).Begin(to, out var why));
        Assert.Contains("older client", why);
        Assert.False(new FileSetReceiver(Offer("", "../evil.txt")).Begin(to, out why));
        Assert.Contains("unsafe path", why);
        Assert.False(RemotePaths.IsSentinel(""));
        Assert.False(RemotePaths.IsSentinel(to));

        using var r = new FileSetReceiver(Offer("", "a.txt"));
        Assert.True(r.Begin(to, out _));
        // Only bytes 2 and 3 of the 4 arrive, yet Chunk reports the set finished; Done must find
        // the gap, fail, and leave no file behind.
        Assert.True(r.Chunk(0, 2, new byte[] { 1, 2 }));
        var done = r.Done();
        Assert.False(done.Ok);
        Assert.Contains("lost part", Assert.Single(done.Skipped));
        Assert.False(File.Exists(Path.Combine(to, "a.txt")));

        File.WriteAllText(Path.Combine(to, "a.txt"), "kept");
        using var both = new FileSetReceiver(new FileSetOfferMsg
        { SetId = "t", TotalBytes = 2, Entries = { new FileSetEntry { Path = "a.txt", Size = 1 }, new FileSetEntry { Path = "a (2).txt", Size = 1 } } });
        Assert.True(both.Begin(to, out _));
        both.Chunk(0, 0, new byte[] { (byte)'1' });
        Assert.True(both.Chunk(1, 0, new byte[] { (byte)'2' }));
        Assert.True(both.Done().Ok);
        // The original a.txt still reads "kept", so the receiver saved the two offered files under
        // other names instead of overwriting it.
        Assert.Equal(["kept", "1", "2"], both.SavedPaths.Prepend(Path.Combine(to, "a.txt")).Select(File.ReadAllText));
    }

    [Fact]
    public void ReceiverSkipsFilesWhoseWriteFailedOrThatNeverArrivedWhole()
    {
        var to = TempDir.New();
        FileSetOfferMsg Offer(params string[] paths)
        {
            var offer = new FileSetOfferMsg { SetId = "s", TotalBytes = 8 * paths.Length };
            foreach (var p in paths) offer.Entries.Add(new FileSetEntry { Path = p, Size = 8 });
            return offer;
        }

        using var r = new FileSetReceiver(Offer("a.bin", "b.bin"));
        Assert.True(r.Begin(to, out _));
        // A folder named a.bin makes writing that entry fail.
        Directory.CreateDirectory(Path.Combine(to, "a.bin"));
        Assert.False(r.Chunk(0, 0, new byte[4]));
        Assert.False(r.Chunk(0, 4, new byte[4]));
        // The failed file still counts as done, so the set can finish when b.bin arrives whole.
        Assert.Equal(1, r.FilesDone);
        Assert.True(r.Chunk(1, 0, new byte[8]));
        Assert.Contains("a.bin", Assert.Single(r.Done().Skipped));

        var partTo = TempDir.New();
        using var part = new FileSetReceiver(Offer("half.bin", "none.bin"));
        Assert.True(part.Begin(partTo, out _));
        Assert.False(part.Chunk(0, 0, new byte[4]));
        var done = part.Done();
        Assert.False(done.Ok);
        // Notes come in entry order: half.bin got 4 of 8 bytes and none.bin nothing, and the
        // partial file is removed.
        Assert.Equal(2, done.Skipped.Count);
        Assert.Contains("half.bin", done.Skipped[0]);
        Assert.Contains("none.bin", done.Skipped[1]);
        Assert.False(File.Exists(Path.Combine(partTo, "half.bin")));
    }
}
