#nullable enable
using System.Buffers.Binary;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace BraviNia.Shared;

/// <summary>
/// End-to-end protection of a connected session, between the technician's program and
/// the machine being helped, with AES-GCM under a shared session key.
///
/// <para><b>Cleartext</b> is every message type on the named list below; those are
/// never sealed, and one that arrives sealed is refused.</para>
/// <para><b>Sealed</b> (type tag <c>0x07</c>): every other message, and binary frames
/// (bit 7 of the kind byte set).</para>
/// </summary>
public sealed class SessionSeal : IDisposable
{
    private const int TagBytes = 16;

    // ------------------------------------------------------------------
    // WHAT CROSSES READABLE.
    //
    // This set is the entire cleartext surface of a sealed session. Enumerating types
    // rather than adding a flag at each send site means there is one list to read.
    // ------------------------------------------------------------------
    private static readonly HashSet<Type> ClearTypes = new()
    {
        // Existence and identity of the session.
        typeof(PingMsg),
        typeof(ErrorMsg),
        typeof(SessionEndedMsg),
        typeof(ParticipantsMsg),
        typeof(EndSessionMsg),
        // Consent and refusal.
        typeof(DeclineSessionMsg),
        typeof(ConsentGrantedMsg),

        // Posture announcements from the machine being seen.
        typeof(MonitorsMsg),
        typeof(SysInfoMsg),
        typeof(PrivacyStateMsg),
        typeof(AudioStatusMsg),
        typeof(VoiceStateMsg),
        typeof(FileActivityMsg),
        typeof(RecordingStateMsg),

        // Things that start or stop machine-side activity.
        typeof(VoiceTalkMsg),
        typeof(SysActionMsg),
        typeof(SysActionResultMsg),
        typeof(VoiceMicAnswerMsg),

        // Frame requests and acknowledgements.
        typeof(KeyFrameRequestMsg),
        typeof(PictureAckMsg),

        // The seal's own bootstrap, which has to cross before any key exists.
        typeof(E2eReadyMsg),
        typeof(E2eHelloMsg),
        typeof(E2eKeyMsg),
        typeof(E2eModeMsg),

        // One-account help.
        typeof(BridgeAskMsg),
        typeof(BridgeEndMsg),
    };

    /// <summary>
    /// Session id bytes go into every frame's authenticated data, so a frame from another session
    /// fails to open.
    /// </summary>
    private readonly byte[] _sessionId;
    /// <summary>
    /// Send and receive take separate locks, so sealing never waits on replay bookkeeping.
    /// </summary>
    private readonly object _sendLock = new();
    private readonly object _recvLock = new();
    /// <summary>
    /// Highest counter seen from each sender; a frame must go above it to be accepted.
    /// </summary>
    private readonly Dictionary<uint, ulong> _last = new();
    private AesGcm? _aes;
    private uint _sender;
    private ulong _counter;

    /// <summary>
    /// Becomes true only after UseKey, and false again after Dispose.
    /// </summary>
    public bool Keyed => _aes is not null;

    /// <summary>Fires once, on the first content frame delivered in clear.</summary>
    public event Action? ClearContentArrived;

    public SessionSeal(string sessionId) => _sessionId = Encoding.UTF8.GetBytes(sessionId ?? "");

    /// <summary>
    /// Whether sealing is on for this session, read across threads without a lock.
    /// </summary>
    public volatile bool Sealing;

    public volatile bool RefuseClearContent;
    /// <summary>
    /// Under the send lock, so it never disposes the key in the middle of Seal; Open takes its own
    /// copy of the key instead.
    /// </summary>
    public void Dispose() { lock (_sendLock) { _aes?.Dispose(); _aes = null; } }

    /// <summary>Opened sealed frames delivered to a handler.</summary>
    public long Opened;

    /// <summary>Frames this seal delivered in clear — zero in a sealed session.</summary>
    public long ClearContent;

    /// <summary>Frames this seal refused: malformed, undecryptable, replayed, or of the
    /// wrong type.</summary>
    public long Refused;

    /// <summary>
    /// Adopt the shared key. <paramref name="sender"/> identifies this end to the
    /// other, and names the replay state the other end keeps for it. Resets the
    /// counter, because a new key means a new keystream.
    /// </summary>
    public void UseKey(byte[] key, uint sender)
    {
        // A key must be exactly 32 bytes for AES-256; any other length throws before the current
        // key is replaced.
        if (key.Length != 32) throw new ArgumentException("A session key is 32 bytes.");
        lock (_sendLock)
        {
            _aes?.Dispose();
            // A new key restarts the counter at 0, so sender and counter pairs repeat only under
            // different keys.
            _aes = new AesGcm(key, TagBytes);
            _sender = sender;
            // The first frame after a key change uses counter 1, since Seal increments before use.
            _counter = 0;
            // The other end's counters restart under the new key too, so what was seen under the
            // old one is forgotten.
            lock (_recvLock) _last.Clear();
        }
    }

    // ------------------------------------------------------------------
    // Sealing a message.
    // ------------------------------------------------------------------

    /// <summary>
    /// The tag of every message type — derived from the same
    /// <c>[JsonDerivedType]</c> list <c>Json.Serialize</c> uses, so switching a type
    /// between sealed and clear is one edit to <see cref="ClearTypes"/> rather than
    /// a second list to keep in step.
    /// </summary>
    static SessionSeal()
    {
        // Only attributes on Msg itself are read; a type without a string discriminator gets no
        // tag and Tag throws for it.
        foreach (var d in typeof(Msg).GetCustomAttributes<JsonDerivedTypeAttribute>())
        {
            if (d.TypeDiscriminator is not string tag) continue;
            TagOf[d.DerivedType] = tag;
            TypeOf[tag] = d.DerivedType;
        }
    }

    private static readonly Dictionary<Type, string> TagOf = new();
    private static readonly Dictionary<string, Type> TypeOf = new(StringComparer.Ordinal);

    /// <summary>
    /// Every cleartext tag, in ordinal order — for stating the classification and for
    /// checking it.
    /// </summary>
    public static IEnumerable<string> ClearTags
        => ClearTypes.Select(t => TagOf[t]).OrderBy(t => t, StringComparer.Ordinal);

    /// <summary>Whether this message is sent in the clear rather than sealed.</summary>
    public static bool StaysClear(Msg m) => ClearTypes.Contains(m.GetType());

    /// <summary>Whether a message of this type is sent in the clear rather than sealed.</summary>
    public static bool StaysClear(Type t) => ClearTypes.Contains(t);

    /// <summary>Whether this kind of binary frame carries picture content — kinds 1
    /// through 6.</summary>
    public static bool IsContentBinary(byte kind) => kind is >= 1 and <= 6;

    /// <summary>
    /// A message's type tag, as written by <c>Json.Serialize</c>; throws for a type
    /// that has none.
    /// </summary>
    public static string Tag(Msg m)
        => TagOf.TryGetValue(m.GetType(), out var tag)
            ? tag
            : throw new InvalidOperationException($"{m.GetType().Name} has no tag");

    /// <summary>
    /// The tag a sealed message frame carries in its clear header, read without
    /// opening anything, so <paramref name="frame"/> need not belong to any key this
    /// process holds. Null for a frame that is not a sealed message and for one too
    /// short to parse.
    /// </summary>
    public static string? TagOfFrame(ReadOnlySpan<byte> frame)
    {
        // BinKind.Sealed is the sealed-message mark written by SealMessage; the second byte is the
        // tag length, at most 255.
        if (frame.Length < 2 || frame[0] != BinKind.Sealed) return null;
        int n = frame[1];
        // Checks there is room for the tag, a 12-byte nonce and a 16-byte auth tag: a 5-byte tag
        // needs at least 35 bytes.
        if (frame.Length < 2 + n + 12 + TagBytes) return null;
        return Encoding.UTF8.GetString(frame.Slice(2, n));
    }

    /// <summary>
    /// Instantiate an empty message of a known tag. Only for types with a
    /// parameterless constructor; null otherwise.
    /// </summary>
    public static Msg? Probe(string tag)
        => TypeOf.TryGetValue(tag, out var t) && t.GetConstructor(Type.EmptyTypes) is not null
            ? (Msg)Activator.CreateInstance(t)! : null;

    /// <summary>
    /// Whether these bytes are a sealed message frame, or (bit 7) a sealed binary
    /// frame — the one question a raw frame answers without being opened.
    /// </summary>
    public static bool IsSealedFrame(ReadOnlySpan<byte> frame)
        => frame.Length > 0 && (frame[0] == BinKind.Sealed || (frame[0] & 0x80) != 0);
    public byte[] SealMessage(Msg m)
    {
        var tag = Encoding.UTF8.GetBytes(Tag(m));
        // The length has to fit in the one header byte that carries it.
        if (tag.Length > 255) throw new InvalidOperationException("tag too long");

        // A header in front of the seal, in the clear but authenticated: the byte
        // that marks it, and the tag that says what it carries. The service can read
        // what it carries and nothing else.
        var header = new byte[2 + tag.Length];
        // Header bytes are authenticated as well as sent, so changing the tag or its length makes
        // Open fail.
        header[0] = BinKind.Sealed;
        header[1] = (byte)tag.Length;
        tag.CopyTo(header, 2);

        return Seal(header, Encoding.UTF8.GetBytes(Json.Serialize<Msg>(m)));
    }

    /// <summary>
    /// Wrap a binary frame, marking its kind byte with bit 7. The inner frame keeps
    /// its own meaning unchanged, so nothing downstream of the seal needs to know it
    /// crossed one.
    /// </summary>
    public byte[] SealBinary(ReadOnlySpan<byte> frame)
    {
        if (frame.Length == 0) throw new ArgumentException("empty frame");
        // The kind byte with bit 7 set is the whole header: kind 3 goes out as 0x83.
        return Seal([(byte)(frame[0] | 0x80)], frame.Slice(1));
    }

    private byte[] Seal(byte[] header, ReadOnlySpan<byte> plain)
    {
        lock (_sendLock)
        {
            // Throws rather than sending in clear when no key is set.
            if (_aes is null) throw new InvalidOperationException("no session key");

            // sender ++ counter. The counter going backwards is how the receiver
            // drops a duplicate, so it must advance with every frame.
            var nonce = new byte[12];
            // Nonce is 4 bytes of sender then 8 bytes of counter; two ends with different sender
            // ids never share a nonce under one key.
            BinaryPrimitives.WriteUInt32BigEndian(nonce, _sender);
            // Incremented inside the lock, so two threads never seal with the same counter.
            var n = ++_counter;
            BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), n);

            // Frame layout: header, nonce, ciphertext, 16-byte tag; the ciphertext is as long as
            // the plaintext.
            var cipher = new byte[header.Length + nonce.Length + plain.Length + TagBytes];
            header.CopyTo(cipher, 0);
            nonce.CopyTo(cipher, header.Length);

            var ct = cipher.AsSpan(header.Length + nonce.Length, plain.Length);
            var tag = cipher.AsSpan(header.Length + nonce.Length + plain.Length, TagBytes);
            _aes.Encrypt(nonce, plain, ct, tag, Aad(header));
            return cipher;
        }
    }

    /// <summary>The authenticated data: the frame header plus the session id. Binding
    /// the session id is what stops a frame seen in one session being replayed inside
    /// another, which would otherwise decrypt.</summary>
    private byte[] Aad(ReadOnlySpan<byte> header)
    {
        var aad = new byte[header.Length + _sessionId.Length];
        header.CopyTo(aad);
        _sessionId.CopyTo(aad, header.Length);
        return aad;
    }

    // ------------------------------------------------------------------
    // Opening a frame. Null means not for us, or not this, or forged, or replayed —
    // and the distinction is NOT made to the caller: all of it is "drop", with one
    // counter.
    // ------------------------------------------------------------------

    /// <summary>Returns null for a frame that is not a sealed message, or not for this
    /// session, or that fails to open. The tag is checked against the decrypted
    /// body's own type rather than trusted on its own; a cleartext type that arrived
    /// sealed is dropped too.</summary>
    public Msg? OpenMessage(ReadOnlySpan<byte> frame)
    {
        // Rejects anything that is not a well-formed sealed message before any decryption is
        // tried.
        if (TagOfFrame(frame) is not { } claimed) { Interlocked.Increment(ref Refused); return null; }
        // Safe to read frame[1] here because TagOfFrame already checked the length.
        int headerLen = 2 + frame[1];
        // Open counts its own refusals, so a null here is not counted again.
        var plain = Open(frame, headerLen, out _);
        if (plain is null) return null;

        Msg? m = null;
        // A body that fails to parse is left as null and counted as refused below.
        try { m = Json.Deserialize<Msg>(Encoding.UTF8.GetString(plain)); }
        catch { }
        // The tag in the header must match the decrypted type, and no clear-only type is accepted
        // sealed.
        if (m is null || !TagOf.TryGetValue(m.GetType(), out var actual)
            || actual != claimed || StaysClear(m))
        {
            Interlocked.Increment(ref Refused);
            return null;
        }
        NoteOpened();
        return m;
    }

    /// <summary>Returns the inner frame (with its kind byte restored), or null. The
    /// kind is read before opening but not trusted, and it is re-checked against
    /// <see cref="IsContentBinary"/> after.</summary>
    public byte[]? OpenBinary(ReadOnlySpan<byte> frame)
    {
        // 29 is the least a sealed binary frame can be: 1 kind byte, 12 nonce bytes, 16 auth-tag
        // bytes, with an empty body.
        if (frame.Length < 29 || (frame[0] & 0x80) == 0) { Interlocked.Increment(ref Refused); return null; }
        var plain = Open(frame, 1, out _);
        if (plain is null) return null;
        // The kind comes from the authenticated header, so it is checked only once decryption has
        // succeeded.
        var kind = BinKind.Of(frame[0]);
        // Only picture kinds 1 through 6 are delivered; any other kind is refused even when it
        // decrypts.
        if (!IsContentBinary(kind)) { Interlocked.Increment(ref Refused); return null; }
        var inner = new byte[1 + plain.Length];
        inner[0] = kind;
        plain.CopyTo(inner, 1);
        NoteOpened();
        return inner;
    }

    /// <summary>Null for no key, too short, failed authentication, wrong session, or a
    /// counter already seen from this sender.</summary>
    private byte[]? Open(ReadOnlySpan<byte> frame, int headerLen, out uint sender)
    {
        sender = 0;

        // Snapshot, don't dereference: Dispose can clear it from under a receive loop
        // that is already inside Open.
        var aes = _aes;
        // Same length rule as TagOfFrame, repeated here for binary frames, which use a one-byte
        // header.
        if (aes is null || frame.Length < headerLen + 12 + TagBytes) { Interlocked.Increment(ref Refused); return null; }

        var nonce = frame.Slice(headerLen, 12);
        sender = BinaryPrimitives.ReadUInt32BigEndian(nonce);
        ulong n = BinaryPrimitives.ReadUInt64BigEndian(nonce.Slice(4));

        // Never below zero: the check above guarantees room for the nonce and the auth tag.
        int ctLen = frame.Length - headerLen - 12 - TagBytes;
        var plain = new byte[ctLen];
        try
        {
            aes.Decrypt(nonce,
                frame.Slice(headerLen + 12, ctLen),
                frame.Slice(headerLen + 12 + ctLen, TagBytes),
                plain,
                Aad(frame.Slice(0, headerLen)));
        }
        // A key disposed by Dispose or UseKey while this frame was opening refuses the frame too.
        catch (Exception e) when (e is CryptographicException or ObjectDisposedException) { Interlocked.Increment(ref Refused); return null; }

        // Only after the tag verifies, so this state can never be driven by a forger.
        //
        // Per sender rather than one number for the whole session: the two ends
        // count independently, so a single lowest-seen counter would drop whichever
        // end's number is smaller.
        lock (_recvLock)
        {
            // Counter equal to or below the last one seen is refused, so a replayed frame and an
            // old reordered frame are both dropped.
            if (_last.TryGetValue(sender, out var last) && n <= last)
            {
                Interlocked.Increment(ref Refused);
                return null;
            }
            // Recorded only after a successful decrypt, inside the lock, so two threads cannot
            // both accept one counter.
            _last[sender] = n;
        }
        return plain;
    }

    /// <summary>Count one content frame delivered sealed, and raise the event once.</summary>
    private void NoteOpened()
    {
        // The event fires on the count going to exactly 1, so only once even with several threads.
        if (Interlocked.Increment(ref Opened) == 1) FirstOpened?.Invoke();
    }

    /// <summary>Fires once, on the first sealed frame delivered.</summary>
    public event Action? FirstOpened;

    /// <summary>Count one content frame delivered in clear, and raise
    /// <see cref="ClearContentArrived"/> on the first.</summary>
    public void NoteClearContent()
    {
        // Same once-only rule as NoteOpened, on its own separate counter.
        if (Interlocked.Increment(ref ClearContent) == 1) ClearContentArrived?.Invoke();
    }
}
