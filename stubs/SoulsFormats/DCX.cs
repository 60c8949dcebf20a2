// Stands in for SoulsFormats: the DCX wrapper (big-endian), DFLT through zlib, KRAK through the Oodle stand-in.
using System.Buffers.Binary;
using System.IO.Compression;

namespace SoulsFormats;

public static class DCX
{
    /// <summary>
    /// Three kinds here; SoulsFormats' DCX.Type has more.
    /// </summary>
    public enum Type
    {
        None,
        DCX_DFLT_11000_44_9,
        DCX_KRAK
    }

    internal static byte[] Decompress(byte[] bytes, out Type type)
    {
        if (bytes.Length < 4 || !bytes.AsSpan(0, 4).SequenceEqual("DCX\0"u8))
        {
            type = Type.None;
            return bytes;
        }

        var br = new BinaryReader(new MemoryStream(bytes));
        br.BaseStream.Position = 0x20;
        var packedSize = BinaryPrimitives.ReverseEndianness(br.ReadInt32());
        br.BaseStream.Position = 0x28;
        // Any tag but KRAK is unpacked as zlib here, whereas SoulsFormats tells many DCX kinds
        // apart by their header.
        type = br.ReadBytes(4).AsSpan().SequenceEqual("KRAK"u8) ? Type.DCX_KRAK : Type.DCX_DFLT_11000_44_9;
        var packed = Binder.ReadBytes(br, 0x4C, packedSize);
        if (type == Type.DCX_KRAK)
        {
            return Oodle.Decompress(packed);
        }

        using var zlib = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
        using var unpacked = new MemoryStream();
        zlib.CopyTo(unpacked);
        return unpacked.ToArray();
    }

    internal static byte[] Compress(byte[] bytes, Type type)
    {
        if (type == Type.None)
        {
            return bytes;
        }

        var zipped = new MemoryStream();
        if (type == Type.DCX_DFLT_11000_44_9)
        {
            using var zlib = new ZLibStream(zipped, CompressionLevel.SmallestSize);
            zlib.Write(bytes);
        }

        var packed = type == Type.DCX_KRAK ? Oodle.Compress(bytes) : zipped.ToArray();

        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        void Int(int value) => bw.Write(BinaryPrimitives.ReverseEndianness(value));
        bw.Write("DCX\0"u8);
        Int(0x11000);
        Int(0x18);
        Int(0x24);
        Int(0x44);
        Int(0x4C);
        bw.Write("DCS\0"u8);
        Int(bytes.Length);
        Int(packed.Length);
        bw.Write("DCP\0"u8);
        bw.Write(type == Type.DCX_KRAK ? "KRAK"u8 : "DFLT"u8);
        Int(0x20);
        bw.Write(new byte[] { type == Type.DCX_KRAK ? (byte)6 : (byte)9, 0, 0, 0 });
        Int(0);
        Int(0);
        Int(0);
        Int(0x00010100);
        bw.Write("DCA\0"u8);
        Int(8);
        bw.Write(packed);
        return ms.ToArray();
    }
}
