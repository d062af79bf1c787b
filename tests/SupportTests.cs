/*
 * Checks how SupportLog scrubs addresses and exceptions, how it rolls over past 256 KiB, and the
 * byte layout of the WAVE data that SupportChime builds.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class SupportTests {
    [Fact]
    public void LogRecordsKeepNeitherSecretsNorLineBreaks() {
        Assert.Equal("https://app.talnetia-a.example/im-h5/chat", SupportLog.Where("https://app.talnetia-a.example/im-h5/chat?token=s3cret#top"));
        // The port is kept while the query goes, leaving the bare path.
        Assert.Equal("https://app.talnetia-a.example:8443/", SupportLog.Where("https://app.talnetia-a.example:8443/?a=1"));
        Exception error;
        try { throw new InvalidOperationException("first\r\nGET /a?token=s3cret failed", new IOException("inner\nline")); }
        catch (Exception ex) { error = ex; }
        var text = SupportLog.Describe(error);
        Assert.DoesNotContain("\n", text);
        Assert.DoesNotContain("\r", text);
        Assert.DoesNotContain("s3cret", text);
        // Traced: \r\n becomes two spaces, the query after ? is cut, and the inner exception
        // follows inner= on the same line, with more text after the bar.
        Assert.StartsWith("System.InvalidOperationException hr=0x80131509 msg=first  GET /a? failed inner=System.IO.IOException: inner line | ", text);
    }

    [Fact]
    public void LogRollsToDotOnePastItsLimit() {
        var profile = Path.Combine(Path.GetTempPath(), "zhipei-log-" + Guid.NewGuid().ToString("n"));
        SupportLog.Init(profile);
        File.WriteAllText(SupportLog.Path, new string('x', 256 * 1024 + 1));
        SupportLog.Write("after the limit");
        // The oversized file moves whole to .1, and the new record starts a fresh file.
        Assert.Equal(256 * 1024 + 1, new FileInfo(SupportLog.Path + ".1").Length);
        // Only the end of the record is checked; whatever comes before the message is left open.
        Assert.EndsWith(" after the limit" + Environment.NewLine, File.ReadAllText(SupportLog.Path));
    }

    [Fact]
    public void ChimeIsA16BitMonoPcmWaveWhoseSizesAgree() {
        var wave = SupportChime.Wave();
        using (var reader = new BinaryReader(new MemoryStream(wave))) {
            Assert.Equal("RIFF", Encoding.ASCII.GetString(reader.ReadBytes(4)));
            Assert.Equal(wave.Length - 8, reader.ReadInt32());
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(reader.ReadBytes(8)));
            // The fmt chunk is 16 bytes: PCM format 1, one channel, 22050 Hz, byte rate 22050 × 2
            // = 44100, block align 2, and 16 bits.
            Assert.Equal(16, reader.ReadInt32());
            Assert.Equal(1, reader.ReadInt16());
            Assert.Equal(1, reader.ReadInt16());
            Assert.Equal(22050, reader.ReadInt32());
            Assert.Equal(44100, reader.ReadInt32());
            Assert.Equal(2, reader.ReadInt16());
            Assert.Equal(16, reader.ReadInt16());
            Assert.Equal("data", Encoding.ASCII.GetString(reader.ReadBytes(4)));
            Assert.Equal(wave.Length - 44, reader.ReadInt32());
            // 0.43 s at 22050 Hz is 9481.5 samples, truncated to 9481. At 2 bytes each that gives
            // 18962 data bytes.
            Assert.Equal((int)(0.43 * 22050) * 2, wave.Length - 44);
        }
    }
}
