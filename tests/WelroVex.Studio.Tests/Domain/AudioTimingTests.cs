/*
 * Builds WAV and MP4 files byte by byte and tests WavFile.Concat and ReplyTiming. WAV durations
 * come from the header fields, and joining writes a single fmt and data layout with whole-frame
 * silence between inputs. MP4 durations come from the mvhd movie header in either version, with
 * ClipSeconds falling back to a default. MaxChars, Fit and Shorter set how much reply text fits a
 * clip.
 */
using System.Buffers.Binary;
using System.Text;
using WelroVex.Studio.Domain.Host;
using Xunit;

namespace WelroVex.Studio.Tests.Domain;

public sealed class AudioTimingTests
{
    /// <summary>A PCM WAV, 16-bit mono at <paramref name="sampleRate"/>, optionally with a LIST chunk of odd size before fmt.</summary>
    private static byte[] Wav(int sampleRate, int dataBytes, bool listChunk = false, bool dataFirst = false)
    {
        // PCM fmt body per the WAV layout: format 1, one channel, the sample rate, a byte rate of
        // rate × 2, a block align of 2 and 16 bits per sample. At 11025 Hz that is 22050 bytes per
        // second.
        var fmt = new byte[16];
        BinaryPrimitives.WriteInt16LittleEndian(fmt, 1);
        BinaryPrimitives.WriteInt16LittleEndian(fmt.AsSpan(2), 1);
        BinaryPrimitives.WriteInt32LittleEndian(fmt.AsSpan(4), sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(fmt.AsSpan(8), sampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(fmt.AsSpan(12), 2);
        BinaryPrimitives.WriteInt16LittleEndian(fmt.AsSpan(14), 16);
        // Audio bytes cycle from 1 to 7 and are never zero, so the zeroed gap can be told from
        // real audio.
        var data = Enumerable.Range(0, dataBytes).Select(i => (byte)(i % 7 + 1)).ToArray();
        var chunks = new List<byte[]>();
        // A three-byte LIST chunk forces a pad byte, so a reader has to honour RIFF padding to
        // find fmt.
        if (listChunk) chunks.Add(Chunk("LIST", [1, 2, 3]));
        // Putting data before fmt gives the layout that ReplyTiming.WavSeconds reads as null.
        if (dataFirst) chunks.Add(Chunk("data", data));
        chunks.Add(Chunk("fmt ", fmt));
        if (!dataFirst) chunks.Add(Chunk("data", data));
        var body = chunks.SelectMany(c => c).ToArray();
        // The RIFF size counts "WAVE" plus every chunk, i.e. the file length minus 8.
        return [.. "RIFF"u8, .. Le(4 + body.Length), .. "WAVE"u8, .. body];
    }

    /// <summary>
    /// RIFF chunk: ASCII id, little-endian size of the unpadded body, the body, then a zero byte
    /// when the body length is odd.
    /// </summary>
    private static byte[] Chunk(string id, byte[] body) =>
        [.. Encoding.ASCII.GetBytes(id), .. Le(body.Length), .. body, .. (body.Length % 2 == 1 ? new byte[] { 0 } : [])];

    private static byte[] Le(int value) { var b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); return b; }

    /// <summary>
    /// MP4 box: big-endian 32-bit size that includes the 8-byte header, then the four-letter type.
    /// </summary>
    private static byte[] Box(string type, byte[] body)
    {
        var size = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(size, (uint)(8 + body.Length));
        return [.. size, .. Encoding.ASCII.GetBytes(type), .. body];
    }

    /// <summary>
    /// Version 0 has 32-bit creation and modification times, putting timescale at offset 12 and a
    /// 32-bit duration at 16. Version 1 has 64-bit times, putting timescale at 20 and a 64-bit
    /// duration at 24.
    /// </summary>
    private static byte[] Mvhd(byte version, uint timescale, ulong duration)
    {
        var body = new byte[100];
        body[0] = version;
        if (version == 1)
        {
            BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(20), timescale);
            BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(24), duration);
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(12), timescale);
            BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(16), (uint)duration);
        }
        return Box("mvhd", body);
    }

    [Fact]
    public void Reply_wavs_are_joined_with_whole_frame_silence_and_timed()
    {
        using var dir = new TempFolder();
        // 22050 bytes at 22050 bytes per second is exactly one second, with a LIST chunk ahead of
        // fmt.
        var greeting = dir.File("greeting.wav", Wav(11025, 22050, listChunk: true));
        var pitch = dir.File("pitch.wav", Wav(11025, 11026));
        var output = Path.Combine(dir.Path, "reply.wav");

        WavFile.Concat([greeting, pitch], 30, output);

        var bytes = File.ReadAllBytes(output);
        // 22050 bytes/s over 30 ms is 661.5 bytes, cut to 660: whole 2-byte frames only.
        Assert.Equal(22050 + 660 + 11026, BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(40)));
        // Offset 40 above is the data size and offset 4 the RIFF size, so the output is a plain
        // 44-byte header followed by audio.
        Assert.Equal(bytes.Length - 8, BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4)));
        Assert.All(bytes.Skip(44 + 22050).Take(660), b => Assert.Equal(0, b));
        // (22050 + 660 + 11026) = 33736 bytes at 22050 bytes per second is about 1.53 s.
        Assert.Equal(33736 / 22050.0, ReplyTiming.WavSeconds(output));
        // One second, read through the padded LIST chunk.
        Assert.Equal(1.0, ReplyTiming.WavSeconds(greeting));
    }

    [Fact]
    public void Unreadable_wavs_time_as_null_and_refuse_to_join()
    {
        using var dir = new TempFolder();
        // Same layout at 8000 Hz and 16000 Hz, so joining them fails on format.
        var mono = dir.File("mono.wav", Wav(8000, 100));
        var other = dir.File("other.wav", Wav(16000, 100));
        var text = dir.File("notes.wav", "hello world!"u8.ToArray());

        Assert.Null(ReplyTiming.WavSeconds(Path.Combine(dir.Path, "missing.wav")));
        Assert.Null(ReplyTiming.WavSeconds(text));
        Assert.Null(ReplyTiming.WavSeconds(dir.File("late-fmt.wav", Wav(8000, 100, dataFirst: true))));
        // Joining no files is an argument error.
        Assert.Throws<ArgumentException>(() => WavFile.Concat([], 0, Path.Combine(dir.Path, "x.wav")));
        Assert.Equal("WAV formats differ.",
            Assert.Throws<InvalidOperationException>(() => WavFile.Concat([mono, other], 0, Path.Combine(dir.Path, "x.wav"))).Message);
        Assert.Equal("Not a WAV file.",
            Assert.Throws<InvalidOperationException>(() => WavFile.Concat([mono, text], 0, Path.Combine(dir.Path, "x.wav"))).Message);
        // None of the failed joins left an output file.
        Assert.False(File.Exists(Path.Combine(dir.Path, "x.wav")));
    }

    [Fact]
    public void Mp4_duration_comes_from_the_movie_header_in_either_version()
    {
        using var dir = new TempFolder();
        var ftyp = Box("ftyp", "isom\0\0\0\0"u8.ToArray());
        // The free box lies between ftyp and moov, so the reader has to skip boxes it does not
        // use.
        var v0 = dir.File("v0.mp4", [.. ftyp, .. Box("free", new byte[5]), .. Box("moov", Mvhd(0, 1000, 90_000))]);
        var v1 = dir.File("v1.mp4", [.. ftyp, .. Box("moov", Mvhd(1, 600, 3_000))]);
        var noMovie = dir.File("broken.mp4", ftyp);

        // 90000 / 1000 = 90 s here, and 3000 / 600 = 5 s for the version 1 file.
        Assert.Equal(90, ReplyTiming.ReadMp4Seconds(v0));
        Assert.Equal(5, ReplyTiming.ClipSeconds(v1, 12));
        Assert.Null(ReplyTiming.ReadMp4Seconds(noMovie));
        // With no movie header, a missing file or a blank path, ClipSeconds returns the default it
        // was given.
        Assert.Equal(12, ReplyTiming.ClipSeconds(noMovie, 12));
        Assert.Equal(12, ReplyTiming.ClipSeconds(Path.Combine(dir.Path, "missing.mp4"), 12));
        Assert.Equal(12, ReplyTiming.ClipSeconds(" ", 12));
    }

    [Theory]
    [InlineData(10, 104)]
    [InlineData(4, 40)]
    public void The_character_budget_leaves_lead_in_and_tail_out(double seconds, int chars)
    {
        Assert.Equal(chars, ReplyTiming.MaxChars(seconds));
    }

    [Theory]
    [InlineData("  Ngắn thôi.  ", 20, "Ngắn thôi.")]
    [InlineData("Câu một. Câu hai dài hơn nhiều.", 12, "Câu một.")]
    [InlineData("aaaa bbbb cccc, dddd eeee ffff", 20, "aaaa bbbb cccc.")]
    [InlineData("aaaa bbbb cccc dddd eeee. Sau", 20, "aaaa bbbb cccc dddd eeee.")]
    [InlineData("aaaa bbbb cccc dddd eeee ffff gggg", 20, "aaaa bbbb cccc dddd.")]
    public void Text_is_fitted_to_the_budget(string text, int max, string fitted)
    {
        // Rows show leading and trailing spaces trimmed, a cut at a sentence end, then at a comma,
        // then at a word boundary, with a period closing a cut. The fourth row keeps a
        // 25-character first sentence although the limit is 20.
        Assert.Equal(fitted, ReplyTiming.Fit(text, max));
    }

    [Theory]
    [InlineData("Một. Hai! Ba?", "Một. Hai!")]
    [InlineData("a, b, c.", "a, b.")]
    [InlineData("a, b.", null)]
    public void A_shorter_line_drops_the_last_sentence_or_clause(string text, string? shorter)
    {
        // Rows show the last sentence or comma clause dropped, and null for text with only two
        // clauses.
        Assert.Equal(shorter, ReplyTiming.Shorter(text));
    }
}
