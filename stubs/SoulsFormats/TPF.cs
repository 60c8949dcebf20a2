// Stands in for SoulsFormats: a TPF of PC textures with UTF-16 names.
namespace SoulsFormats;

public class TPF : SoulsFile<TPF>
{
    public List<Texture> Textures { get; set; } = new();

    /// <summary>
    /// Reads only the PC layout at fixed offsets; SoulsFormats' TPF also reads platform and
    /// encoding from the header.
    /// </summary>
    protected override void Read(BinaryReader br)
    {
        br.BaseStream.Position = 0x08;
        var count = br.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            br.BaseStream.Position = 0x10 + 0x14 * i;
            var offset = br.ReadUInt32();
            var size = br.ReadInt32();
            var format = br.ReadByte();
            br.ReadBytes(2);
            var flags1 = br.ReadByte();
            var name = Binder.ReadName(br, br.ReadUInt32());
            Textures.Add(new Texture(name, format, flags1, Binder.ReadBytes(br, offset, size)));
        }
    }

    protected override void Write(BinaryWriter bw)
    {
        bw.Write("TPF\0"u8);
        bw.Write(Textures.Sum(x => x.Bytes.Length));
        bw.Write(Textures.Count);
        bw.Write(new byte[] { 0, 3, 1, 0 });
        bw.Write(new byte[0x14 * Textures.Count]);
        var names = Textures.Select(x => Binder.WriteName(bw, x.Name)).ToArray();
        var offsets = Textures.Select(x => Binder.WriteData(bw, x.Bytes)).ToArray();
        bw.BaseStream.Position = 0x10;
        for (var i = 0; i < Textures.Count; i++)
        {
            var texture = Textures[i];
            bw.Write(offsets[i]);
            bw.Write(texture.Bytes.Length);
            bw.Write(texture.Format);
            bw.Write((byte)0);
            bw.Write(texture.Bytes.Length > 0x1C ? texture.Bytes[0x1C] : (byte)0);
            bw.Write(texture.Flags1);
            bw.Write(names[i]);
            bw.Write(0);
        }
    }

    public class Texture
    {
        public string Name { get; set; }

        public byte[] Bytes { get; set; }

        /// <summary>
        /// Internal and read-only here; SoulsFormats makes Format and Flags1 public and settable.
        /// </summary>
        internal byte Format { get; }

        internal byte Flags1 { get; }

        public Texture(string name, byte format, byte flags1, byte[] bytes)
        {
            Name = name;
            Format = format;
            Flags1 = flags1;
            Bytes = bytes;
        }
    }
}
