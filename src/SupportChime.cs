/*
 * Plays a two-note chime built in memory as a WAV file, falling back to the system Asterisk sound.
 * Wave synthesises 16-bit mono PCM and wraps it in a RIFF header, and Play caches those bytes and
 * throttles repeats. All playback runs under one lock, so the 2.5-second window holds across
 * threads.
 */
using System;
using System.IO;
using System.Media;

/// Distinctive two-note support chime with a system-sound fallback.
internal static class SupportChime {
    static readonly object Gate = new object();
    static DateTime last = DateTime.MinValue;
    static SoundPlayer player;
    static byte[] wave;

    internal static byte[] Wave() {
        var notes = new[] { 880d, 1318.5 };
        var lengths = new[] { 0.13, 0.30 };
        const int rate = 22050;
        // 0.43 s at 22050 Hz gives 9481 samples, matching the 2866 and 6615 samples produced by
        // the two notes.
        var total = (int)((lengths[0] + lengths[1]) * rate);
        var pcm = new byte[total * 2];
        var index = 0;
        for (var note = 0; note < notes.Length; note++) {
            var count = (int)(lengths[note] * rate);
            for (var i = 0; i < count; i++) {
                // A linear attack over 0.008 s (about 176 samples) times an exponential decay that
                // falls to e^-5, about 0.7 percent, by each note's end.
                var envelope = Math.Min(1d, i / (rate * 0.008))
                    * Math.Exp(-5d * i / count);
                var sample = (short)(Math.Sin(2 * Math.PI * notes[note] * i / rate)
                    * envelope * 0.55 * short.MaxValue);
                // Samples are stored little-endian, as PCM WAV requires.
                pcm[index * 2] = (byte)(sample & 0xff);
                pcm[index * 2 + 1] = (byte)((sample >> 8) & 0xff);
                index++;
            }
        }
        using (var stream = new MemoryStream())
        using (var writer = new BinaryWriter(stream)) {
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + pcm.Length);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            // Format 1 (PCM) and one channel, then byte rate and block align for 2-byte samples.
            writer.Write((short)1); writer.Write((short)1);
            writer.Write(rate); writer.Write(rate * 2);
            writer.Write((short)2); writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(pcm.Length); writer.Write(pcm);
            writer.Flush();
            return stream.ToArray();
        }
    }

    internal static bool Play() {
        lock (Gate) {
            var now = DateTime.UtcNow;
            if ((now - last).TotalMilliseconds < 2500) {
                SupportLog.Write("sound skipped duplicate within 2.5s");
                // A throttled call still reports success.
                return true;
            }
            try {
                if (wave == null) { wave = Wave(); }
                // The previous player is disposed before it is replaced.
                if (player != null) { player.Dispose(); }
                player = new SoundPlayer(new MemoryStream(wave));
                // last is updated only after playback starts, so a failed attempt does not start
                // the throttle window.
                player.Load(); player.Play(); last = now;
                SupportLog.Write("sound played via SoundPlayer bytes=" + wave.Length); return true;
            } catch (Exception error) {
                SupportLog.Write("SoundPlayer failed " + error.GetType().Name + ": " + error.Message);
            }
            try {
                SystemSounds.Asterisk.Play(); last = now;
                SupportLog.Write("sound played via SystemSounds.Asterisk"); return true;
            } catch (Exception error) {
                SupportLog.Write("SystemSounds failed " + error.GetType().Name + ": " + error.Message);
                return false;
            }
        }
    }
}
