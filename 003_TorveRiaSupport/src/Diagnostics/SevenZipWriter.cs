using System.IO.Compression;
using System.IO.Hashing;
using System.Text;

namespace TorveRia.Support.Diagnostics;

/// <summary>
/// Пишет архив 7z: каждый файл — отдельная папка (folder) с кодером Deflate (метод 04 01 08),
/// пустые файлы — без потока. Заголовок не сжимается. Такой архив открывает любой 7-Zip.
/// Поток вывода должен уметь перематываться: стартовый заголовок пишется в конце.
/// </summary>
public static class SevenZipWriter
{
    public enum Level
    {
        /// <summary>Deflate с самым быстрым уровнем: дамп в сотни МБ сжимается за секунды, а не минуты.</summary>
        Fast
    }

    /// <summary>Файл архива: имя внутри архива и путь на диске.</summary>
    public sealed record Entry(string Name, string Path);

    private static readonly byte[] Signature = [(byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C];
    private static readonly byte[] DeflateMethod = [0x04, 0x01, 0x08];
    private const int SignatureHeaderSize = 32;

    // Property ids of the 7z header.
    private const byte KEnd = 0x00, KHeader = 0x01, KMainStreamsInfo = 0x04, KFilesInfo = 0x05, KPackInfo = 0x06,
        KUnPackInfo = 0x07, KSubStreamsInfo = 0x08, KSize = 0x09, KCrc = 0x0A, KFolder = 0x0B,
        KCodersUnPackSize = 0x0C, KEmptyStream = 0x0E, KEmptyFile = 0x0F, KName = 0x11, KMTime = 0x14;

    /// <summary>Пишет архив из <paramref name="entries"/>; <paramref name="progress"/> получает число прочитанных байт исходников.</summary>
    public static void Write(Stream output, Entry[] entries, Level level, Action<long>? progress)
    {
        var start = output.Position;
        output.Write(new byte[SignatureHeaderSize]);

        var packSizes = new List<long>();
        var unpackSizes = new List<long>();
        var crcs = new List<uint>();
        var empty = new bool[entries.Length];
        var times = new long[entries.Length];
        long done = 0;
        var buffer = new byte[1 << 20];

        for (var i = 0; i < entries.Length; i++)
        {
            var info = new FileInfo(entries[i].Path);
            times[i] = info.LastWriteTimeUtc.ToFileTimeUtc();
            using var source = new FileStream(entries[i].Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            if (source.Length == 0) { empty[i] = true; continue; }

            var crc = new Crc32();
            long size = 0;
            var before = output.Position;
            using (var deflate = new DeflateStream(output, level == Level.Fast ? CompressionLevel.Fastest : CompressionLevel.Optimal, leaveOpen: true))
            {
                int n;
                while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    crc.Append(buffer.AsSpan(0, n));
                    deflate.Write(buffer, 0, n);
                    size += n;
                    done += n;
                    progress?.Invoke(done);
                }
            }
            packSizes.Add(output.Position - before);
            unpackSizes.Add(size);
            crcs.Add(crc.GetCurrentHashAsUInt32());
        }

        var header = Header(entries, packSizes, unpackSizes, crcs, empty, times);
        var headerOffset = output.Position - start - SignatureHeaderSize;
        output.Write(header);
        var end = output.Position;

        // Start header: version 0.4, then CRC of (next header offset, size, CRC).
        var next = new byte[20];
        BitConverter.TryWriteBytes(next.AsSpan(0, 8), headerOffset);
        BitConverter.TryWriteBytes(next.AsSpan(8, 8), (long)header.Length);
        BitConverter.TryWriteBytes(next.AsSpan(16, 4), Crc32.HashToUInt32(header));
        var signatureHeader = new byte[SignatureHeaderSize];
        Signature.CopyTo(signatureHeader, 0);
        signatureHeader[6] = 0;
        signatureHeader[7] = 4;
        BitConverter.TryWriteBytes(signatureHeader.AsSpan(8, 4), Crc32.HashToUInt32(next));
        next.CopyTo(signatureHeader, 12);

        output.Position = start;
        output.Write(signatureHeader);
        output.Position = end;
        output.Flush();
    }

    private static byte[] Header(Entry[] entries, List<long> packSizes, List<long> unpackSizes, List<uint> crcs, bool[] empty, long[] times)
    {
        var h = new MemoryStream();
        h.WriteByte(KHeader);

        if (packSizes.Count > 0)
        {
            h.WriteByte(KMainStreamsInfo);

            h.WriteByte(KPackInfo);
            WriteNumber(h, 0);                                   // pack position
            WriteNumber(h, (ulong)packSizes.Count);
            h.WriteByte(KSize);
            foreach (var size in packSizes) WriteNumber(h, (ulong)size);
            h.WriteByte(KEnd);

            h.WriteByte(KUnPackInfo);
            h.WriteByte(KFolder);
            WriteNumber(h, (ulong)packSizes.Count);
            h.WriteByte(0);                                      // not external
            foreach (var _ in packSizes)
            {
                WriteNumber(h, 1);                               // one coder
                h.WriteByte((byte)DeflateMethod.Length);         // simple coder, no properties
                h.Write(DeflateMethod);
            }
            h.WriteByte(KCodersUnPackSize);
            foreach (var size in unpackSizes) WriteNumber(h, (ulong)size);
            h.WriteByte(KEnd);

            h.WriteByte(KSubStreamsInfo);                        // one stream per folder: only the CRCs
            h.WriteByte(KCrc);
            h.WriteByte(1);                                      // all defined
            foreach (var crc in crcs) h.Write(BitConverter.GetBytes(crc));
            h.WriteByte(KEnd);

            h.WriteByte(KEnd);
        }

        h.WriteByte(KFilesInfo);
        WriteNumber(h, (ulong)entries.Length);

        if (empty.Any(e => e))
        {
            var bits = Bits(empty);
            h.WriteByte(KEmptyStream);
            WriteNumber(h, (ulong)bits.Length);
            h.Write(bits);
            // Every empty stream is an empty file, not a folder.
            var files = Bits(Enumerable.Repeat(true, empty.Count(e => e)).ToArray());
            h.WriteByte(KEmptyFile);
            WriteNumber(h, (ulong)files.Length);
            h.Write(files);
        }

        var names = new MemoryStream();
        names.WriteByte(0);                                      // not external
        foreach (var e in entries)
        {
            names.Write(Encoding.Unicode.GetBytes(e.Name.Replace('\\', '/')));
            names.Write([0, 0]);
        }
        h.WriteByte(KName);
        WriteNumber(h, (ulong)names.Length);
        names.WriteTo(h);

        h.WriteByte(KMTime);
        WriteNumber(h, (ulong)(2 + 8 * times.Length));
        h.WriteByte(1);                                          // all defined
        h.WriteByte(0);                                          // not external
        foreach (var t in times) h.Write(BitConverter.GetBytes(t));

        h.WriteByte(KEnd);                                       // files info
        h.WriteByte(KEnd);                                       // header
        return h.ToArray();
    }

    /// <summary>Бит-вектор 7z: старший бит первого байта — первый элемент.</summary>
    private static byte[] Bits(bool[] values)
    {
        var bytes = new byte[(values.Length + 7) / 8];
        for (var i = 0; i < values.Length; i++)
            if (values[i]) bytes[i / 8] |= (byte)(0x80 >> (i % 8));
        return bytes;
    }

    /// <summary>Число 7z: единичные старшие биты первого байта говорят, сколько байт следом (младшие первыми).</summary>
    private static void WriteNumber(Stream s, ulong value)
    {
        byte first = 0;
        byte mask = 0x80;
        int i;
        for (i = 0; i < 8; i++)
        {
            if (value < 1UL << (7 * (i + 1)))
            {
                first |= (byte)(value >> (8 * i));
                break;
            }
            first |= mask;
            mask >>= 1;
        }
        s.WriteByte(first);
        for (; i > 0; i--)
        {
            s.WriteByte((byte)value);
            value >>= 8;
        }
    }
}
