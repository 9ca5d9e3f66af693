using System.Security.Cryptography;

namespace BraviNia.Shared;

/// <summary>
/// One viewer-host key exchange per session. The viewer offers its ephemeral
/// P-256 key; the host answers with the session key wrapped under a key
/// derived from both ephemeral keys, signed by the host's identity key when
/// it has one. Public values travel as 65-byte uncompressed SEC1 points in
/// base64.
/// </summary>
public static class E2eHandshake
{
    /// <summary>
    /// Both labels are bound into every derived key or signature, so changing either text breaks
    /// agreement with any peer still using the old one.
    /// </summary>
    const string WrapInfo = "rsp-e2e wrap v1";
    const string SignLabel = "rsp-e2e key v1";

    public static ECDiffieHellman NewEphemeral() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    public static string PubOf(ECDiffieHellman k) => Raw(k.ExportParameters(false).Q);
    public static string PubOf(ECDsa k)           => Raw(k.ExportParameters(false).Q);

    static string Raw(ECPoint q)
    {
        // A SEC1 uncompressed point is one 0x04 tag byte, then X and Y at 32 bytes each for P-256,
        // which gives 65 bytes.
        var b = new byte[65];
        b[0] = 4;
        q.X!.CopyTo(b, 1);
        q.Y!.CopyTo(b, 33);
        return Convert.ToBase64String(b);
    }

    static ECParameters? Params(string b64)
    {
        byte[] b;
        try { b = Convert.FromBase64String(b64 ?? ""); }
        catch (FormatException) { return null; }
        // Only the uncompressed form of a P-256 point is accepted, so anything else, empty input
        // included, returns null and is never passed to an import.
        if (b.Length != 65 || b[0] != 4) return null;
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q     = new ECPoint { X = b[1..33], Y = b[33..] },
        };
    }

    static ECDiffieHellman? ImportDh(string b64)
    {
        var p = Params(b64);
        if (p is not { } q) return null;
        try
        {
            // The curve comes from the parameters built by Params, so the default curve picked by
            // Create() plays no part.
            var k = ECDiffieHellman.Create();
            k.ImportParameters(q);
            return k;
        }
        catch (CryptographicException) { return null; }
    }

    public static ECDsa? ImportIdentity(string b64)
    {
        var p = Params(b64);
        if (p is not { } q) return null;
        try
        {
            var k = ECDsa.Create();
            k.ImportParameters(q);
            return k;
        }
        catch (CryptographicException) { return null; }
    }

    // -- deriving -------------------------------------------------------

    /// <summary>The one key that wraps or unwraps. The session id is the
    /// HKDF salt and the two public points the context, so the key cannot
    /// be lifted from one session, one end of it or the other.</summary>
    static byte[]? WrapKey(ECDiffieHellman mine, string theirs, string sessionId,
                           string viewerPub, string hostPub)
    {
        using var them = ImportDh(theirs);
        if (them is null) return null;
        byte[] shared;
        // A raw secret agreement is the bare shared X coordinate, which is why it is passed
        // through HKDF before use.
        try { shared = mine.DeriveRawSecretAgreement(them.PublicKey); }
        catch (CryptographicException) { return null; }
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32,
            System.Text.Encoding.UTF8.GetBytes(sessionId),
            System.Text.Encoding.UTF8.GetBytes($"{WrapInfo}|{viewerPub}|{hostPub}"));
    }

    /// <summary>What the machine's identity key signs. Naming the session,
    /// both points and the sender means a recorded reply from another
    /// session does not verify here.</summary>
    public static byte[] Signed(string sessionId, string viewerPub, string hostPub, uint senderId) =>
        System.Text.Encoding.UTF8.GetBytes($"{SignLabel}|{sessionId}|{viewerPub}|{hostPub}|{senderId}");

    // -- the two ends ---------------------------------------------------

    /// <summary>Answer a viewer's request with a session key wrapped for
    /// them — signed by the identity key when there is one.</summary>
    public static E2eKeyMsg? Answer(string sessionId, ECDiffieHellman hostEph,
        byte[] sessionKey, string viewerPub, uint senderId, ECDsa? identity)
    {
        var hostPub = PubOf(hostEph);
        // The viewer and host points go into the context in that fixed order at both ends, so
        // Accept builds the same key only if it passes the same two points.
        var wrap = WrapKey(hostEph, viewerPub, sessionId, viewerPub, hostPub);
        if (wrap is null) return null;

        // Every wrap uses a new random 96-bit nonce. Repeating a nonce under the same wrap key
        // would break GCM.
        var nonce = RandomNumberGenerator.GetBytes(12);
        // The output holds the ciphertext followed by the 16-byte tag, so a 32-byte session key
        // becomes 48 bytes. Accept expects exactly that layout.
        var wrapped = new byte[sessionKey.Length + 16];
        using (var aes = new AesGcm(wrap, 16))
            aes.Encrypt(nonce, sessionKey, wrapped.AsSpan(0, sessionKey.Length),
                                           wrapped.AsSpan(sessionKey.Length),
                                           System.Text.Encoding.UTF8.GetBytes(sessionId));

        var m = new E2eKeyMsg
        {
            For = viewerPub, HostPub = hostPub, SenderId = senderId,
            Nonce = Convert.ToBase64String(nonce),
            Wrapped = Convert.ToBase64String(wrapped),
        };
        if (identity is not null)
        {
            m.IdentityPub = PubOf(identity);
            m.Signature = Convert.ToBase64String(
                identity.SignData(Signed(sessionId, viewerPub, hostPub, senderId), HashAlgorithmName.SHA256));
        }
        return m;
    }

    public sealed record Accepted(byte[] Key, uint SenderId, string IdentityPub, bool Signed);

    /// <summary>Take the session key out of a host's reply. A reply that
    /// carries a signature or an identity key is believed only if the
    /// signature verifies against that key; an unsigned reply is accepted
    /// and reported as unsigned.</summary>
    public static Accepted? Accept(string sessionId, ECDiffieHellman viewerEph, E2eKeyMsg m, out string why)
    {
        why = "";
        var ourPub = PubOf(viewerEph);
        // This checks that the reply was made for our own ephemeral point before any key work is
        // done.
        if (m.For != ourPub) { why = "not for this viewer"; return null; }

        // Having either field present counts as a claim to be signed, so a reply cannot remove
        // only the signature and pass as unsigned while still naming an identity.
        var signed = m.Signature.Length > 0 || m.IdentityPub.Length > 0;
        if (signed)
        {
            using var identity = ImportIdentity(m.IdentityPub);
            byte[] sig;
            try { sig = Convert.FromBase64String(m.Signature); }
            catch (FormatException) { why = "the signature is not readable"; return null; }
            // What gets verified is rebuilt from our own point and session id, so a signature made
            // in another session or for another viewer fails here.
            if (identity is null ||
                !identity.VerifyData(Signed(sessionId, ourPub, m.HostPub, m.SenderId), sig, HashAlgorithmName.SHA256))
            { why = "the machine's signature does not verify"; return null; }
        }

        var wrap = WrapKey(viewerEph, m.HostPub, sessionId, ourPub, m.HostPub);
        if (wrap is null) { why = "the host's key is not a key"; return null; }
        try
        {
            var nonce = Convert.FromBase64String(m.Nonce);
            var w = Convert.FromBase64String(m.Wrapped);
            // Accept takes only a 32-byte session key, even though Answer will wrap a key of any
            // length.
            if (nonce.Length != 12 || w.Length != 32 + 16) { why = "the wrapped key is the wrong size"; return null; }
            var key = new byte[32];
            using var aes = new AesGcm(wrap, 16);
            aes.Decrypt(nonce, w.AsSpan(0, 32), w.AsSpan(32), key,
                        System.Text.Encoding.UTF8.GetBytes(sessionId));
            // IdentityPub is passed on only for a verified reply, so the caller never sees an
            // identity that was not checked.
            return new Accepted(key, m.SenderId, signed ? m.IdentityPub : "", signed);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        { why = "the wrapped key does not open"; return null; }
    }

    /// <summary>How a person reads back a machine's key: 32 hex digits in
    /// groups of four.</summary>
    public static string Fingerprint(string pubB64)
    {
        try
        {
            // The key is hashed with SHA-256 and the first 16 bytes are kept as 32 hex digits,
            // shown as 8 groups of 4.
            var h = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(pubB64)))[..32];
            return string.Join(" ", Enumerable.Range(0, 8).Select(i => h.Substring(i * 4, 4)));
        }
        catch (FormatException) { return "(not a key)"; }
    }
}
