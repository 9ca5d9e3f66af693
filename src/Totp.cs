using System.Security.Cryptography;
using System.Text;

namespace BraviNia.Shared;

/// <summary>
/// RFC 6238 time-based one-time passwords, hand-rolled over HMAC-SHA1 so the
/// Shared project stays at zero NuGet dependencies.
///
/// SHA1, 6 digits and 30 s steps are the parameter set every authenticator
/// app implements.
///
/// Verification takes a one-step ±1 window (ninety seconds of acceptance
/// total), which absorbs clock skew between a phone and this clock. The
/// matched step is returned so the caller can refuse a step it has already
/// accepted.
/// </summary>
public static class Totp
{
    public const int Digits = 6;
    public const int StepSeconds = 30;

    /// <summary>160 bits — RFC 4226's recommendation for HMAC-SHA1's security level.</summary>
    public static string NewSecret() => Base32.Encode(RandomNumberGenerator.GetBytes(20));

    /// <summary>
    /// DateTimeOffset with a zero offset treats utc as UTC whatever its Kind is. Times before 1970
    /// give negative steps, because division truncates toward zero.
    /// </summary>
    public static long StepAt(DateTime utc) =>
        new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeSeconds() / StepSeconds;

    public static string Code(string secretBase32, long step)
    {
        var key = Base32.Decode(secretBase32);
        Span<byte> counter = stackalloc byte[8];
        // The step is written as an 8-byte big-endian counter, which is the layout RFC 4226 uses.
        for (int i = 7; i >= 0; i--) { counter[i] = (byte)(step & 0xff); step >>= 8; }
        var mac = HMACSHA1.HashData(key, counter);
        // Dynamic truncation takes the low 4 bits of the last byte as an offset from 0 to 15.
        // Reading mac[o+3] stays inside the 20-byte HMAC.
        int o = mac[^1] & 0x0f;
        // Masking with 0x7f clears the top bit, so the 31-bit value is never negative before the
        // modulo.
        int code = ((mac[o] & 0x7f) << 24) | (mac[o + 1] << 16) | (mac[o + 2] << 8) | mac[o + 3];
        return (code % 1_000_000).ToString("D6");
    }

    public static string Now(string secretBase32) => Code(secretBase32, StepAt(DateTime.UtcNow));

    /// <summary>
    /// The step a code belongs to, or null. Checked in constant time at each
    /// of three steps — previous, current, next — so the window is wide
    /// enough to absorb clock skew, and the comparison leaks nothing about
    /// how many digits matched.
    ///
    /// A code keeps verifying for 90 seconds; returning the step lets the
    /// caller stop a step it has already seen from verifying again.
    /// </summary>
    public static long? Match(string secretBase32, string? code, DateTime utcNow)
    {
        // Non-digits are dropped first, so "123 456" and "123-456" are both accepted.
        var digits = new string((code ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length != Digits || string.IsNullOrEmpty(secretBase32)) return null;
        var now = StepAt(utcNow);
        // This loop checks three steps, from now−1 to now+1. The loop goes on after a mismatch,
        // but it returns as soon as one step matches.
        for (long s = now - 1; s <= now + 1; s++)
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(secretBase32, s)),
                                                        Encoding.ASCII.GetBytes(digits)))
                return s;
        return null;
    }

    /// <summary>
    /// The otpauth:// URI an authenticator app imports by scanning a QR code,
    /// with the RFC default parameters (SHA1/6/30) stated explicitly.
    /// </summary>
    public static string Uri(string issuer, string account, string secretBase32)
    {
        string e(string s) => System.Uri.EscapeDataString(s);
        return $"otpauth://totp/{e(issuer)}:{e(account)}?secret={secretBase32}" +
               $"&issuer={e(issuer)}&algorithm=SHA1&digits={Digits}&period={StepSeconds}";
    }

    /// <summary>4-character groups, spaces inside, like a bank card number —
    /// easier to copy or type by hand than a 32-character unbroken string.</summary>
    public static string Grouped(string secretBase32) =>
        string.Join(" ", Enumerable.Range(0, (secretBase32.Length + 3) / 4)
            .Select(i => secretBase32.Substring(i * 4, Math.Min(4, secretBase32.Length - i * 4))));
}

/// <summary>
/// RFC 4648 Base32 without padding. Decoding ignores spaces, dashes and
/// padding and accepts lowercase.
/// </summary>
public static class Base32
{
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        // The capacity is ceil(bits/5), so 20 bytes give 32 characters.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b; bits += 8;
            for (; bits >= 5; bits -= 5) sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
        }
        // Leftover bits are padded on the right with zeros to fill one last 5-bit character. No
        // '=' padding is written.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static byte[] Decode(string text)
    {
        // Uppercase, then strip the padding and separator noise people add by
        // eye; treat anything else as a hard error rather than guessing.
        var clean = new string(text.ToUpperInvariant()
            .Where(c => c is not (' ' or '-' or '='))
            .ToArray());
        var output = new List<byte>(clean.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var c in clean)
        {
            int v = Alphabet.IndexOf(c);
            if (v < 0) throw new FormatException($"'{c}' is not a Base32 character.");
            buffer = (buffer << 5) | v; bits += 5;
            // Each byte is emitted once 8 bits have built up. Trailing bits fewer than 8 are the
            // encoder's padding and are dropped.
            if (bits >= 8) { output.Add((byte)((buffer >> (bits - 8)) & 0xff)); bits -= 8; }
        }
        return output.ToArray();
    }
}
