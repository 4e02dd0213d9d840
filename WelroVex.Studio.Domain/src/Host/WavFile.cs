using System.Buffers.Binary;
using System.Text;

namespace WelroVex.Studio.Domain.Host;

/// Concatenate WAV clips with a pause between them.
///
/// A reply can be two clips — the greeting, then the product's pitch — and
/// they are joined into one file with a gap of silence between them.
///
/// Parsed structurally rather than by offsets: a WAV header is not always 44
/// bytes, so the chunks are walked instead and unknown chunks are skipped.
public static class WavFile
{
    public static void Concat(IReadOnlyList<string> inputs, int gapMs, string output)
    {
        if (inputs.Count == 0)
        {
            throw new ArgumentException("No input.", nameof(inputs));
        }

        // All inputs are read before the output is created, so an input path may also be the
        // output path.
        var parts = inputs.Select(Read).ToList();
        var fmt = parts[0].Fmt;
        // Clips are joined as raw data under one header, so their fmt chunks must match byte for
        // byte.
        if (parts.Any(p => !p.Fmt.AsSpan().SequenceEqual(fmt)))
        {
            throw new InvalidOperationException("WAV formats differ.");
        }

        // Silence is whole frames: a partial frame is heard as a click.
        var rate = BinaryPrimitives.ReadInt32LittleEndian(fmt.AsSpan(8));
        var blockAlign = BinaryPrimitives.ReadInt16LittleEndian(fmt.AsSpan(12));
        // Offset 8 of fmt holds bytes per second, so this is already a byte count. Example: 44100
        // bytes/s over 250 ms gives 11025 bytes, which rounds down to 11024 with a block align of
        // 4.
        var silence = new byte[Math.Max(0, rate * gapMs / 1000 / blockAlign * blockAlign)];

        // The silence goes only between clips, once per gap.
        var dataLength = parts.Sum(p => p.Data.Length) + silence.Length * (parts.Count - 1);

        using var stream = File.Create(output);
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        // The RIFF size is the file size minus 8: "WAVE", then each chunk's 8-byte header and
        // body.
        writer.Write(4 + (8 + fmt.Length) + (8 + dataLength));
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(fmt.Length);
        writer.Write(fmt);
        writer.Write("data"u8);
        writer.Write(dataLength);

        for (var i = 0; i < parts.Count; i++)
        {
            if (i > 0)
            {
                writer.Write(silence);
            }

            writer.Write(parts[i].Data);
        }
    }

    private static (byte[] Fmt, byte[] Data) Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F')
        {
            throw new InvalidOperationException("Not a WAV file.");
        }

        byte[]? fmt = null;
        byte[]? data = null;
        var at = 12;
        // Only a whole 8-byte chunk header is read.
        while (at + 8 <= bytes.Length)
        {
            var id = Encoding.ASCII.GetString(bytes, at, 4);
            var length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at + 4));
            var start = at + 8;
            // A declared length that runs past the end is clamped, so a truncated file yields
            // whatever data it has.
            length = Math.Min(length, bytes.Length - start);
            if (id == "fmt ")
            {
                fmt = bytes[start..(start + length)];
            }
            else if (id == "data")
            {
                data = bytes[start..(start + length)];
            }

            // Chunks with an odd length carry one pad byte, and it is skipped here.
            at = start + length + (length & 1);
        }

        // A file without a data chunk adds no audio, but it still gets the gaps around it.
        return (fmt ?? throw new InvalidOperationException("WAV has no fmt chunk."),
            data ?? Array.Empty<byte>());
    }
}
