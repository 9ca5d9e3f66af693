namespace BraviNia.Shared;

/// Two call cues shipped as WAV bytes rather than file paths, so the same bytes ring on
/// every machine — no sound files to lose, and the client and supporter cannot drift.
public static class Chimes
{
    /// <summary>
    /// 22050 samples per second of mono audio; every second-based offset below is multiplied by
    /// this, so 1.15 s comes to 25357 samples.
    /// </summary>
    private const int Rate = 22050;

    /// <summary>
    /// Public so callers can pace the repeat of the ring clip; nothing in this class uses it.
    /// </summary>
    public const int RingEverySeconds = 4;

    /// <summary>
    /// Built lazily and cached for the process; two threads racing the first call just build the
    /// same bytes twice.
    /// </summary>
    private static byte[]? _ding;
    private static byte[]? _ring;

    /// A two-note major chime ("Ta-da!", C6 then E6) — played the instant a supporter joins.
    public static byte[] Ding() => _ding ??= Wav(MakeDing());

    /// A ring instead — played while a call is still unanswered.
    public static byte[] Ring() => _ring ??= Wav(MakeRing());

    private static float[] MakeDing()
    {
        const double len = 1.15;                               // seconds of output
        // Sized to the length of the clip; each note then runs to the end of the buffer instead of
        // ending at a set time.
        var s = new float[(int)(len * Rate)];
        Bell(s, 0.00, 1046.50);   // C6 — struck first
        Bell(s, 0.17, 1318.51);   // E6 — and the second on top, so it rings "Ta-da!"
        return Finish(s, peak: 0.40);
    }

    /// A bell: the struck note, an octave above for brightness, a twelfth for the metal's
    /// ring, each decaying at its own rate so the colour moves as it dies.
    private static void Bell(float[] s, double at, double f)
    {
        // Notes are added into the buffer, so overlapping notes mix, and Finish scales the sum
        // back down afterwards.
        var start = (int)(at * Rate);
        for (var i = start; i < s.Length; i++)
        {
            var t = (i - start) / (double)Rate;
            // A 4 ms ramp: at 22050 Hz that is about 88 samples rising from 0 to 1.
            var attack = Math.Min(1.0, t / 0.004);                 // near-instant, not a click
            var wave = Math.Sin(2 * Math.PI * f * t) * Math.Exp(-t / 0.30)          // the strike
                     + 0.30 * Math.Sin(2 * Math.PI * f * 2 * t) * Math.Exp(-t / 0.12) // brightness
                     + 0.10 * Math.Sin(2 * Math.PI * f * 3 * t) * Math.Exp(-t / 0.06);// metal
            s[i] += (float)(attack * wave);
        }
    }

    private static float[] MakeRing()
    {
        // Two 0.42 s bursts of 783.99+987.77 Hz with a 12 Hz flutter and a 0.2 s silence
        // between them, padded to 1.15 s so the clip matches the ding's length.
        var s = new float[(int)(1.15 * Rate)];
        // The second burst starts at 0.62 s, which is 0.42 s of sound plus a 0.20 s gap.
        Burst(s, 0.00, 0.42);
        Burst(s, 0.62, 0.42);
        return Finish(s, peak: 0.26);
    }

    private static void Burst(float[] s, double at, double length)
    {
        var start = (int)(at * Rate);
        // Clamped to the buffer, so a burst that would run past 1.15 s is cut short without an
        // index error.
        var end = Math.Min(s.Length, (int)((at + length) * Rate));
        for (var i = start; i < end; i++)
        {
            var t = (i - start) / (double)Rate;
            // Rises over 25 ms and falls over the last 60 ms; near the end (length - t) can dip
            // below zero, and Max(0, env) below stops that from flipping the sign.
            var env = Math.Min(1.0, Math.Min(t / 0.025, (length - t) / 0.06));  // short fades — no clicks
            var square = 0.78 + 0.22 * Math.Sin(2 * Math.PI * 12 * t);          // 12 Hz flutter
            var tone = 0.50 * Math.Sin(2 * Math.PI * 783.99 * t)
                     + 0.50 * Math.Sin(2 * Math.PI * 987.77 * t);               // G5 and B5
            s[i] += (float)(Math.Max(0, env) * square * tone);
        }
    }

    private static float[] Finish(float[] s, double peak)
    {
        // One fade at the end and one normalisation for both clips — the decays themselves
        // are the shape, so no fade-ins get applied here.
        float mx = 0; foreach (var v in s) mx = Math.Max(mx, Math.Abs(v));
        // Scales the loudest sample to the given peak; an all-silent buffer gets gain 0 instead of
        // a divide by zero.
        var gain = mx > 0 ? (float)(peak / mx) : 0f;
        var fade = (int)(0.030 * Rate);
        // Over the last 30 ms (661 samples) the gain falls linearly to 0, so the very last sample
        // is exactly silent.
        for (var i = 0; i < s.Length; i++) { s[i] *= gain; if (s.Length - 1 - i < fade) s[i] *= (float)(s.Length - 1 - i) / fade; }
        return s;
    }

    private static byte[] Wav(float[] s)
    {
        // A 44-byte RIFF header followed by 16-bit mono PCM, which is 2 bytes per sample.
        using var mem = new MemoryStream(44 + s.Length * 2);
        using (var w = new BinaryWriter(mem))
        {
            w.Write("RIFF"u8); w.Write(36 + s.Length * 2); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            // Byte rate is Rate*2 and block align is 2, because there is one channel at 16 bits.
            w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(s.Length * 2);
            // Clamped because rounding v*32767 could land just outside the range of a short.
            foreach (var v in s) w.Write((short)Math.Clamp(Math.Round(v * 32767), short.MinValue, short.MaxValue));
            w.Flush();
            return mem.ToArray();
        }
    }
}
