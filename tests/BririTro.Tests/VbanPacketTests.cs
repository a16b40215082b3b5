/*
 * Tests VbanPacket, whose packets start with the four bytes VBAN: the writers fill the header and
 * interleaved samples and return the packet length, TryParse checks a packet and reads its header,
 * and Decode turns the payload into floats by that header. Header and With build packets by hand
 * to reach codecs and malformed cases that the writers never produce.
 */
using System.Buffers.Binary;
using NorraNia.Audio.Network;

namespace BririTro.Tests;

public class VbanPacketTests
{
    /// <summary>
    /// Three stereo frames whose values are exact in float, so the Float32 round trip can compare
    /// with Equal; -1 and 1 also test full scale for Int16.
    /// </summary>
    private static readonly float[] Stereo = [0.5f, -0.25f, -1f, 1f, 0f, 0.125f];

    [Fact]
    public void Float32_round_trips_with_header_and_play_bit()
    {
        var packet = new byte[VbanPacket.HeaderSize + VbanPacket.MaxDataSize];
        // Three frames of two Float32 channels are 3 × 2 × 4 = 24 data bytes after the header; 7
        // goes in as the frame counter.
        int length = VbanPacket.WriteFloat32(packet, 44100, Stereo, 3, 2, "Zone A", 7, play: true);

        Assert.Equal(VbanPacket.HeaderSize + 24, length);
        Assert.True(VbanPacket.TryParse(packet.AsSpan(0, length), out var header));
        Assert.Equal((44100, 3, 2, VbanPacket.DataType.Float32, "Zone A", 7u, true),
            (header.SampleRate, header.Frames, header.Channels, header.Type, header.StreamName, header.FrameCounter, header.Play));
        var decoded = new float[6];
        Assert.Equal(6, VbanPacket.Decode(packet, header, decoded));
        Assert.Equal(Stereo, decoded);
    }

    [Fact]
    public void Int16_round_trips_within_one_step_and_never_plays()
    {
        var packet = new byte[VbanPacket.HeaderSize + 12];
        // The buffer holds exactly 3 × 2 × 2 = 12 data bytes, so the Int16 writer gets no spare
        // room.
        int length = VbanPacket.WriteInt16(packet, 48000, Stereo, 3, 2, "Ünï-Zone name longer than 16", 1);

        Assert.True(VbanPacket.TryParse(packet.AsSpan(0, length), out var header));
        Assert.Equal(VbanPacket.DataType.Int16, header.Type);
        Assert.False(header.Play);
        // Non-ASCII is dropped and the name cut to the 16-byte field.
        Assert.Equal("n-Zone name long", header.StreamName);
        var decoded = new float[6];
        VbanPacket.Decode(packet, header, decoded);
        // Int16 quantises samples, so each may be off by up to one step of 1/32767.
        for (int i = 0; i < Stereo.Length; i++) Assert.Equal(Stereo[i], decoded[i], 1f / 32767);
    }

    /// <summary>
    /// Each payload is two mono samples, -1 then 0.5, little-endian in that type's layout; for
    /// Int24, 0x800000 is the most negative value and 0x400000 half scale.
    /// </summary>
    [Theory]
    [InlineData(VbanPacket.DataType.U8, new byte[] { 0x00, 0xC0 })]                        // -1, 0.5
    [InlineData(VbanPacket.DataType.Int24, new byte[] { 0x00, 0x00, 0x80, 0x00, 0x00, 0x40 })]
    [InlineData(VbanPacket.DataType.Int32, new byte[] { 0, 0, 0, 0x80, 0, 0, 0, 0x40 })]
    [InlineData(VbanPacket.DataType.Float64, new byte[] { 0, 0, 0, 0, 0, 0, 0xF0, 0xBF, 0, 0, 0, 0, 0, 0, 0xE0, 0x3F })]
    public void Other_codecs_decode_to_minus_one_and_a_half(VbanPacket.DataType type, byte[] data)
    {
        // A 48000 Hz mono header for two frames, followed by the payload, makes a complete packet.
        var packet = Header(type, frames: 2, channels: 1).Concat(data).ToArray();

        Assert.True(VbanPacket.TryParse(packet, out var header));
        var decoded = new float[2];
        VbanPacket.Decode(packet, header, decoded);
        Assert.Equal([-1f, 0.5f], decoded);
    }

    [Fact]
    public void TryParse_refuses_foreign_or_short_packets()
    {
        // One mono Int16 frame needs exactly two data bytes, so the packet is valid as built.
        var good = Header(VbanPacket.DataType.Int16, frames: 1, channels: 1).Concat(new byte[2]).ToArray();
        Assert.True(VbanPacket.TryParse(good, out _));

        Assert.False(VbanPacket.TryParse(good.AsSpan(0, good.Length - 1), out _));        // data cut short
        Assert.False(VbanPacket.TryParse(With(good, 0, (byte)'X'), out _));               // not "VBAN"
        Assert.False(VbanPacket.TryParse(With(good, 4, 0x20 | 3), out _));                // serial subprotocol
        Assert.False(VbanPacket.TryParse(With(good, 4, 21), out _));                      // no such rate
        Assert.False(VbanPacket.TryParse(With(good, 7, 0x10 | 1), out _));                // codec, not PCM
        // Int12 is a data type that TryParse does not accept.
        Assert.False(VbanPacket.TryParse(With(good, 7, (byte)VbanPacket.DataType.Int12), out _));
    }

    [Fact]
    public void Writers_keep_to_the_packet_limits()
    {
        // Large enough for every packet below, so only the writers' own limits make the first
        // calls fail.
        var dest = new byte[4096];
        var samples = new float[1024];

        // 179 stereo Float32 frames are 1432 bytes; 180 are 1440, over the 1436-byte limit.
        Assert.Equal(VbanPacket.HeaderSize + 1432, VbanPacket.WriteFloat32(dest, 48000, samples, 179, 2, "", 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => VbanPacket.WriteFloat32(dest, 48000, samples, 180, 2, "", 0));
        // Int16 has no data-size limit of its own: 256 frames of 4 channels (2048 bytes) are written whole;
        // only the destination's length bounds them.
        Assert.Equal(VbanPacket.HeaderSize + 2048, VbanPacket.WriteInt16(dest, 48000, samples, 256, 4, "", 0));
        Assert.Throws<ArgumentException>(() => VbanPacket.WriteInt16(new byte[VbanPacket.HeaderSize + 2047], 48000, samples, 256, 4, "", 0));
        // The header stores frames minus one in a single byte, so 257 frames cannot be written
        // even with one channel.
        Assert.Throws<ArgumentOutOfRangeException>(() => VbanPacket.WriteInt16(dest, 48000, samples, 257, 1, "", 0));
        // 44000 is not one of the rates the header can name, so the writer refuses it.
        Assert.Throws<ArgumentOutOfRangeException>(() => VbanPacket.WriteInt16(dest, 44000, samples, 1, 1, "", 0));
    }

    /// <summary>
    /// Writes the magic, rate index 3, frames and channels each minus one, the data type, and frame
    /// counter 1 little-endian at offset 24.
    /// </summary>
    private static byte[] Header(VbanPacket.DataType type, int frames, int channels)
    {
        var header = new byte[VbanPacket.HeaderSize];
        "VBAN"u8.CopyTo(header);
        header[4] = 3; // 48000
        header[5] = (byte)(frames - 1);
        header[6] = (byte)(channels - 1);
        header[7] = (byte)type;
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), 1);
        return header;
    }

    /// <summary>
    /// Works on a copy, so each refused case differs from the good packet in one byte only.
    /// </summary>
    private static byte[] With(byte[] packet, int index, byte value)
    {
        var copy = (byte[])packet.Clone();
        copy[index] = value;
        return copy;
    }
}
