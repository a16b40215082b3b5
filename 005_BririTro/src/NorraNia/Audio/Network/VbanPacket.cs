using System;
using System.Buffers.Binary;
using System.Text;
using SmartAssembly.Attributes;

namespace NorraNia.Audio.Network;

/// <summary>
/// VBAN — простой UDP-протокол для аудио, пакеты фиксированной разметки.
///
/// Формат: 28 байт заголовка + до 256 кадров * каналы * размер сэмпла.
///  [0..3]   "VBAN"
///  [4]      SR: индекс в SampleRates (старшие 3 бита — субпротокол, для аудио = 0)
///  [5]      NbSamples-1 — число кадров в пакете минус единица (0..255)
///  [6]      NbChannels-1 — число каналов минус единица (0..255)
///  [7]      Format: старшие 4 бита — код битрейта (0 = PCM), бит 0x08 — Play, младшие 3 — тип данных
///  [8..23]  имя стрима, ASCII до нуля (до 16 байт)
///  [24..27] FrameCounter (uint32 LE) — счётчик пакетов для детекта потерь
///  [28..]   данные, кадр за кадром, каналы чередуются
///
/// Формат передачи выбирает отправитель (Int16 или Float32):
/// по протоколу типы обязаны быть знаковыми, U8 — исключение для совместимости.
/// <para>Бит <see cref="Header.Play"/> (<see cref="PlayFlag"/> в байте Format) —
/// расширение: говорит приёмнику, что намерение отправителя — проигрывание.
/// </para>
/// </summary>
public static class VbanPacket
{
    public const int HeaderSize = 28;

    /// <summary>Стандартный порт VBAN.</summary>
    public const int DefaultPort = 6980;

    /// <summary>Размер поля имени стрима в заголовке.</summary>
    public const int StreamNameSize = 16;

    /// <summary>Бит <see cref="Header.Play"/> в байте формата: намерение отправителя — проигрывание.</summary>
    public const byte PlayFlag = 0x08;

    // ---------------- Чтение ----------------

    /// <summary>Типы данных. Знаковые — так у спека; кроме U8, это младшие 3 бита Format.</summary>
    [DoNotObfuscateType]
    public enum DataType : byte
    {
        U8 = 0,
        Int16 = 1,
        Int24 = 2,
        Int32 = 3,
        Float32 = 4,
        Float64 = 5,
        Int12 = 6, // не поддерживается: размер сэмпла 0
        Int10 = 7,
    }

    public static int BytesPerSampleOf(DataType t) => t switch
    {
        DataType.U8 => 1,
        DataType.Int16 => 2,
        DataType.Int24 => 3,
        DataType.Int32 => 4,
        DataType.Float32 => 4,
        DataType.Float64 => 8,
        _ => 0,
    };

    /// <summary>SR в пакете — индекс; реальные частоты из спека.</summary>
    public static readonly int[] SampleRates =
    {
        6000, 12000, 24000, 48000, 96000, 192000, 384000,
        8000, 16000, 32000, 64000, 128000, 256000, 512000,
        11025, 22050, 44100, 88200, 176400, 352800, 705600,
    };

    public readonly struct Header
    {
        public readonly int SampleRate;
        public readonly int Frames;   // кадров в пакете (1..256)
        public readonly int Channels; // 1..256
        public readonly DataType Type;
        public readonly string StreamName;
        public readonly uint FrameCounter;

        /// <summary>
        /// Намерение отправителя — проигрывание (бит <see cref="PlayFlag"/>).
        /// </summary>
        public readonly bool Play;

        public Header(int sampleRate, int frames, int channels, DataType type,
                      string streamName, uint frameCounter, bool play = false)
        {
            SampleRate = sampleRate;
            Frames = frames;
            Channels = channels;
            Type = type;
            StreamName = streamName;
            FrameCounter = frameCounter;
            Play = play;
        }

        public int BytesPerSample => BytesPerSampleOf(Type);
        public int DataSize => Frames * Channels * BytesPerSample;
    }

    /// <summary>
    /// Разбирает заголовок. false — не наш/битый пакет (не "VBAN", неизвестная SR/тип,
    /// длина не сходится). packet должен содержать пакет целиком.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> packet, out Header header)
    {
        header = default;
        if (packet.Length < HeaderSize) return false;
        if (packet[0] != 'V' || packet[1] != 'B' || packet[2] != 'A' || packet[3] != 'N') return false;

        byte sr = packet[4];
        // The top three bits select the subprotocol and only audio (zero) is accepted, so serial,
        // text or service packets on the same port are rejected here.
        if ((sr & 0xE0) != 0) return false; // subprotocol != audio
        int srIndex = sr & 0x1F;
        if (srIndex >= SampleRates.Length) return false;

        int frames = (packet[5] + 1);
        int channels = (packet[6] + 1);

        byte fmt = packet[7];
        // A non-zero high nibble marks a codec stream whose payload size does not follow
        // frames*channels*sample size, so it cannot be decoded here.
        if ((fmt & 0xF0) != 0) return false; // битрейт-код не PCM
        var type = (DataType)(fmt & 0x07);
        // Int12 and Int10 have no byte size here, so packets of those types are refused before
        // DataSize is used.
        if (BytesPerSampleOf(type) == 0) return false;
        bool play = (fmt & PlayFlag) != 0;

        string name = ReadName(packet.Slice(8, StreamNameSize));
        uint counter = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(24, 4));

        header = new Header(SampleRates[srIndex], frames, channels, type, name, counter, play);
        // Датаграмма может быть длиннее заявленного, но не короче.
        return packet.Length >= HeaderSize + header.DataSize;
    }

    /// <summary>
    /// Раскладывает данные пакета во float [-1..1], чередование как в пакете
    /// (кадр за кадром). dest — не меньше Frames*Channels. Возвращает число записанных сэмплов.
    /// </summary>
    public static int Decode(ReadOnlySpan<byte> packet, in Header header, Span<float> dest)
    {
        // The header must come from TryParse on this same packet, otherwise Slice can throw for a
        // short packet.
        ReadOnlySpan<byte> data = packet.Slice(HeaderSize, header.DataSize);
        int count = header.Frames * header.Channels;
        if (dest.Length < count) throw new ArgumentException("dest too small", nameof(dest));

        switch (header.Type)
        {
            case DataType.U8:
                // беззнаковый, уровень 0 = 128 (норма протокола)
                for (int i = 0; i < count; i++) dest[i] = (data[i] - 128) / 128f;
                break;
            case DataType.Int16:
                for (int i = 0; i < count; i++)
                    dest[i] = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(i * 2, 2)) / 32768f;
                break;
            case DataType.Int24:
                for (int i = 0; i < count; i++)
                {
                    int o = i * 3;
                    // Bytes are placed in the top 24 bits so the arithmetic shift right by 8
                    // sign-extends; for bytes 0x00 0x00 0x80 this gives -8388608 and a sample of
                    // -1.0.
                    int v = (data[o + 2] << 24 | data[o + 1] << 16 | data[o] << 8); // расширение знака через >>8
                    dest[i] = (v >> 8) / 8388608f;
                }
                break;
            case DataType.Int32:
                for (int i = 0; i < count; i++)
                    dest[i] = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(i * 4, 4)) / 2147483648f;
                break;
            case DataType.Float32:
                for (int i = 0; i < count; i++)
                {
                    float f = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data.Slice(i * 4, 4)));
                    // Incoming floats are clamped to [-1, 1], but NaN passes through Math.Clamp
                    // unchanged.
                    dest[i] = Math.Clamp(f, -1f, 1f);
                }
                break;
            case DataType.Float64:
                for (int i = 0; i < count; i++)
                {
                    double d = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(data.Slice(i * 8, 8)));
                    dest[i] = (float)Math.Clamp(d, -1.0, 1.0);
                }
                break;
            default:
                throw new NotSupportedException(header.Type.ToString());
        }
        return count;
    }

    // ---------------- Запись ----------------

    /// <summary>
    /// Пишет пакет в dest, возвращает его длину. Данные — Int16.
    /// interleaved — кадр за кадром, длиной уже frames*channels.
    /// </summary>
    public static int WriteInt16(Span<byte> dest, int sampleRate, ReadOnlySpan<float> interleaved,
                                 int frames, int channels, string streamName, uint frameCounter)
    {
        if (frames < 1 || frames > 256) throw new ArgumentOutOfRangeException(nameof(frames), "VBAN: 1…256 кадров на пакет");
        if (channels < 1 || channels > 256) throw new ArgumentOutOfRangeException(nameof(channels));
        // The index in the table is the value sent on the wire, so the table order must not
        // change; an unlisted rate such as 44000 throws.
        int srIndex = Array.IndexOf(SampleRates, sampleRate);
        if (srIndex < 0) throw new ArgumentOutOfRangeException(nameof(sampleRate), "VBAN: частота не из таблицы");

        int total = HeaderSize + frames * channels * 2;
        if (dest.Length < total) throw new ArgumentException("dest too small", nameof(dest));

        // "VBAN"
        dest[0] = (byte)'V'; dest[1] = (byte)'B'; dest[2] = (byte)'A'; dest[3] = (byte)'N';
        dest[4] = (byte)srIndex;
        dest[5] = (byte)(frames - 1);
        dest[6] = (byte)(channels - 1);
        // The play bit is never set here, so Int16 packets always read back with Play false.
        dest[7] = (byte)DataType.Int16; // PCM, без битрейт-кода
        WriteName(dest.Slice(8, StreamNameSize), streamName);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(24, 4), frameCounter);

        Span<byte> data = dest.Slice(HeaderSize);
        int count = frames * channels;
        for (int i = 0; i < count; i++)
        {
            // Round, а не усечение.
            short s = (short)Math.Round(Math.Clamp(interleaved[i], -1f, 1f) * 32767f);
            BinaryPrimitives.WriteInt16LittleEndian(data.Slice(i * 2, 2), s);
        }
        return total;
    }

    /// <summary>
    /// Пишет пакет в формате Float32 — без потерь точности float-сигнала и без
    /// квантования int16. <c>play</c> — бит <see cref="Header.Play"/>.
    /// </summary>
    public static int WriteFloat32(Span<byte> dest, int sampleRate, ReadOnlySpan<float> interleaved,
                                   int frames, int channels, string streamName, uint frameCounter,
                                   bool play = false)
    {
        if (frames < 1 || frames > 256) throw new ArgumentOutOfRangeException(nameof(frames), "VBAN: 1…256 кадров на пакет");
        if (channels < 1 || channels > 256) throw new ArgumentOutOfRangeException(nameof(channels));
        // Float32 needs four bytes per sample, so 256 frames fit only up to one channel: 1 channel
        // gives 1024 bytes, 2 channels give 2048, which is over the limit.
        if (frames * channels * 4 > MaxDataSize)
            throw new ArgumentOutOfRangeException(nameof(frames), "VBAN: данные пакета больше 1436 байт");
        int srIndex = Array.IndexOf(SampleRates, sampleRate);
        if (srIndex < 0) throw new ArgumentOutOfRangeException(nameof(sampleRate), "VBAN: частота не из таблицы");

        int total = HeaderSize + frames * channels * 4;
        if (dest.Length < total) throw new ArgumentException("dest too small", nameof(dest));

        // "VBAN"
        dest[0] = (byte)'V'; dest[1] = (byte)'B'; dest[2] = (byte)'A'; dest[3] = (byte)'N';
        dest[4] = (byte)srIndex;
        dest[5] = (byte)(frames - 1);
        dest[6] = (byte)(channels - 1);
        // The low three bits hold the data type and 0x08 is the play bit, so the two never
        // overlap; the high nibble stays zero, which means PCM.
        dest[7] = (byte)((int)DataType.Float32 | (play ? PlayFlag : 0));
        WriteName(dest.Slice(8, StreamNameSize), streamName);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(24, 4), frameCounter);

        Span<byte> data = dest.Slice(HeaderSize);
        int count = frames * channels;
        for (int i = 0; i < count; i++)
        {
            // float как есть, без clamp; NaN обнуляем.
            float v = interleaved[i];
            // NaN is replaced with zero, while infinities and values outside [-1, 1] are sent as
            // they are.
            if (float.IsNaN(v)) v = 0f;
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(i * 4, 4), BitConverter.SingleToInt32Bits(v));
        }
        return total;
    }

    /// <summary>Ограничение имени стрима по спеку: печатный ASCII (0x20..0x7E), до 16 байт.</summary>
    public static string NormalizeStreamName(string name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        var sb = new StringBuilder(StreamNameSize);
        foreach (char c in name)
        {
            // Characters outside printable ASCII are dropped, not replaced, so the result can be
            // shorter than the input or empty.
            if (c < 0x20 || c > 0x7E) continue;
            sb.Append(c);
            if (sb.Length == StreamNameSize) break;
        }
        return sb.ToString();
    }

    private static string ReadName(ReadOnlySpan<byte> span)
    {
        int end = span.IndexOf((byte)0);
        if (end < 0) end = span.Length;
        // A name that fills all 16 bytes has no terminating zero and is read to the end of the
        // field.
        return Encoding.ASCII.GetString(span[..end]);
    }

    private static void WriteName(Span<byte> span, string name)
    {
        // The field is zeroed first, so a name shorter than 16 bytes is zero-terminated and the
        // rest of the field holds no stale bytes.
        span.Clear();
        string n = NormalizeStreamName(name);
        Encoding.ASCII.GetBytes(n.AsSpan(), span); // хвост уже обнулён, имя не длиннее поля
    }

    /// <summary>
    /// With the 28-byte header this gives a packet of at most 1464 bytes.
    /// </summary>
    public const int MaxDataSize = 1436; // не перелезаем датаграмму
}
