// Stands in for SoulsFormats: the file table shared by BND4 and BXF4, and the byte helpers of this replacement.
using System.Text;

namespace SoulsFormats;

public static class Binder
{
    public enum FileFlags : byte
    {
        Flag1 = 0x40
    }

    internal static readonly byte[] NewVersion = "07D7R6\0\0"u8.ToArray();

    /// <summary>
    /// Reads every entry at a fixed 0x24-byte stride with UTF-16 names and no per-file compression,
    /// whereas SoulsFormats takes the entry layout, name encoding and compression from the header's
    /// format and flags.
    /// </summary>
    internal static List<BinderFile> ReadFiles(BinaryReader header, BinaryReader data, out byte[] version)
    {
        header.BaseStream.Position = 0x0C;
        var count = header.ReadInt32();
        version = ReadBytes(header, 0x18, 8);
        var files = new List<BinderFile>();
        for (var i = 0; i < count; i++)
        {
            header.BaseStream.Position = 0x40 + 0x24 * i;
            var flags = (FileFlags)header.ReadByte();
            header.ReadBytes(15);
            var size = header.ReadInt64();
            var offset = header.ReadUInt32();
            var id = header.ReadInt32();
            var name = ReadName(header, header.ReadUInt32());
            files.Add(new BinderFile(flags, id, name, ReadBytes(data, offset, (int)size)));
        }

        return files;
    }

    internal static void WriteFiles(BinaryWriter header, BinaryWriter data, string magic, byte[] version, List<BinderFile> files)
    {
        // Format and encoding bytes are written as fixed values here, where SoulsFormats writes
        // the binder's own settings.
        header.Write(Encoding.ASCII.GetBytes(magic));
        header.Write(0);
        header.Write(new byte[] { 0, 0, 1, 0 });
        header.Write(files.Count);
        header.Write(0x40L);
        header.Write(version);
        header.Write(0x24L);
        header.Write(0L);
        header.Write(new byte[] { 1, 0x74, 0, 0 });
        header.Write(0);
        header.Write(0L);
        header.Write(new byte[0x24 * files.Count]);
        var names = files.Select(x => WriteName(header, x.Name)).ToArray();
        var namesEnd = header.BaseStream.Position;
        var offsets = files.Select(x => WriteData(data, x.Bytes)).ToArray();
        header.BaseStream.Position = 0x28;
        header.Write(header == data ? namesEnd : 0L);
        header.BaseStream.Position = 0x40;
        for (var i = 0; i < files.Count; i++)
        {
            header.Write((byte)files[i].Flags);
            header.Write(new byte[3]);
            header.Write(-1);
            header.Write((long)files[i].Bytes.Length);
            header.Write((long)files[i].Bytes.Length);
            header.Write(offsets[i]);
            header.Write(files[i].ID);
            header.Write(names[i]);
        }
    }

    internal static byte[] ReadBytes(BinaryReader br, long offset, int count)
    {
        var bytes = new byte[count];
        br.BaseStream.Position = offset;
        br.BaseStream.ReadExactly(bytes);
        return bytes;
    }

    internal static string ReadName(BinaryReader br, long offset)
    {
        br.BaseStream.Position = offset;
        var name = new StringBuilder();
        for (var c = (char)br.ReadUInt16(); c != '\0'; c = (char)br.ReadUInt16())
        {
            name.Append(c);
        }

        return name.ToString();
    }

    internal static uint WriteName(BinaryWriter bw, string name)
    {
        var offset = (uint)bw.BaseStream.Position;
        bw.Write(Encoding.Unicode.GetBytes(name + "\0"));
        return offset;
    }

    internal static uint WriteData(BinaryWriter bw, byte[] bytes)
    {
        bw.Write(new byte[(16 - bw.BaseStream.Position % 16) % 16]);
        var offset = (uint)bw.BaseStream.Position;
        bw.Write(bytes);
        return offset;
    }
}
