using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace WelroVex.Broadcast;

/// <summary>What the stand-in reads from media files, and the blank preview image it draws.</summary>
internal static class MediaFiles
{
    /// <summary>Duration from the MP4 movie header (moov/mvhd); null when the file has none.</summary>
    public static long? Mp4DurationMs(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            return FindMvhd(file, 0, file.Length, inMoov: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private static long? FindMvhd(Stream file, long start, long end, bool inMoov)
    {
        Span<byte> head = stackalloc byte[16];
        for (var at = start; at + 8 <= end;)
        {
            file.Position = at;
            file.ReadExactly(head[..8]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var type = Encoding.ASCII.GetString(head[4..8]);
            long header = 8;
            if (size == 1)
            {
                file.ReadExactly(head[8..16]);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(head[8..]);
                header = 16;
            }
            else if (size == 0)
            {
                size = end - at;
            }
            if (size < header || at + size > end) return null;
            if (type == "moov") return FindMvhd(file, at + header, at + size, inMoov: true);
            if (type == "mvhd" && inMoov)
            {
                var version = file.ReadByte();
                Span<byte> body = stackalloc byte[version == 1 ? 31 : 19];
                file.ReadExactly(body);
                // After the 3 flag bytes: creation and modification times, then timescale and duration.
                var (scale, duration) = version == 1
                    ? (BinaryPrimitives.ReadUInt32BigEndian(body[19..]), (long)BinaryPrimitives.ReadUInt64BigEndian(body[23..]))
                    : (BinaryPrimitives.ReadUInt32BigEndian(body[11..]), BinaryPrimitives.ReadUInt32BigEndian(body[15..]));
                return scale == 0 ? null : duration * 1000 / scale;
            }
            at += size;
        }
        return null;
    }

    /// <summary>Duration of a RIFF/WAVE file: data chunk size over the fmt chunk's byte rate; null for other files.</summary>
    public static long? WavDurationMs(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            Span<byte> head = stackalloc byte[12];
            file.ReadExactly(head);
            if (Encoding.ASCII.GetString(head[..4]) != "RIFF" || Encoding.ASCII.GetString(head[8..]) != "WAVE") return null;
            long byteRate = 0;
            while (file.Position + 8 <= file.Length)
            {
                file.ReadExactly(head[..8]);
                var type = Encoding.ASCII.GetString(head[..4]);
                long size = BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);
                if (type == "data") return byteRate > 0 ? size * 1000 / byteRate : null;
                if (type == "fmt " && size >= 12)
                {
                    // fmt: format tag, channels, sample rate, then byte rate.
                    file.ReadExactly(head[..12]);
                    byteRate = BinaryPrimitives.ReadUInt32LittleEndian(head[8..]);
                    size -= 12;
                }
                // Chunks are padded to an even size.
                file.Position += size + (size & 1);
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Pixel size from a PNG header; null for other files.</summary>
    public static (int, int)? ImageSize(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            Span<byte> head = stackalloc byte[24];
            if (file.Read(head) < 24 || BinaryPrimitives.ReadUInt64BigEndian(head) != 0x89504E470D0A1A0A) return null;
            return ((int)BinaryPrimitives.ReadUInt32BigEndian(head[16..]), (int)BinaryPrimitives.ReadUInt32BigEndian(head[20..]));
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>An opaque black RGB PNG.</summary>
    public static byte[] BlankPng(int width, int height)
    {
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
        {
            // Each row: filter byte 0, then 3 zero bytes per pixel.
            var row = new byte[1 + 3 * width];
            for (var y = 0; y < height; y++) z.Write(row);
        }
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 2; // colour type RGB
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        png.Write(word);
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc32(typed));
        png.Write(word);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
