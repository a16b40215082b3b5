// Stand-in for WPF's System.Windows.Media.Imaging (WPF runs on Windows only and has no package for this machine):
// a bitmap that holds its BGRA32 pixels, and the PNG encoder the web preview calls (true-colour with alpha,
// unfiltered rows, zlib from the BCL).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace System.Windows.Media.Imaging
{
    public sealed class WriteableBitmap
    {
        /// <summary>
        /// Takes only the size and always keeps BGRA32 pixels in a managed array; WPF's
        /// WriteableBitmap constructor also takes DPI, a pixel format and a palette, and exposes
        /// its pixels through BackBuffer and WritePixels rather than a Pixels array.
        /// </summary>
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new byte[pixelWidth * pixelHeight * 4];
        }

        public int PixelWidth { get; }
        public int PixelHeight { get; }

        /// <summary>BGRA32, top row first, 4 × PixelWidth bytes a row.</summary>
        public byte[] Pixels { get; }
    }

    public sealed class BitmapFrame
    {
        private BitmapFrame(WriteableBitmap source) => Source = source;

        internal WriteableBitmap Source { get; }

        public static BitmapFrame Create(WriteableBitmap source) => new(source);
    }

    public sealed class PngBitmapEncoder
    {
        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

        /// <summary>Writes the first frame as a PNG.</summary>
        public void Save(Stream stream)
        {
            if (Frames.Count == 0) throw new InvalidOperationException("There is no frame to encode.");
            WriteableBitmap bmp = Frames[0].Source;
            int w = bmp.PixelWidth, h = bmp.PixelHeight;

            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            {
                var row = new byte[1 + w * 4];
                for (int y = 0; y < h; y++)
                {
                    row[0] = 0; // filter: none
                    for (int x = 0; x < w; x++)
                    {
                        int s = (y * w + x) * 4, d = 1 + x * 4;
                        row[d] = bmp.Pixels[s + 2];
                        row[d + 1] = bmp.Pixels[s + 1];
                        row[d + 2] = bmp.Pixels[s];
                        row[d + 3] = bmp.Pixels[s + 3];
                    }
                    z.Write(row);
                }
            }

            stream.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, w);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 8; // bits per channel
            header[9] = 6; // RGBA
            WriteChunk(stream, "IHDR", header);
            WriteChunk(stream, "IDAT", raw.ToArray());
            WriteChunk(stream, "IEND", []);
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            Span<byte> word = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
            stream.Write(word);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            stream.Write(typeBytes);
            stream.Write(data);
            uint crc = Crc32(Crc32(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
            BinaryPrimitives.WriteUInt32BigEndian(word, crc);
            stream.Write(word);
        }

        private static uint Crc32(uint crc, byte[] data)
        {
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }
    }
}
