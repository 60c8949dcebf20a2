// Stands in for SoulsFormats: one named file of a BND4 or BXF4.
namespace SoulsFormats;

public class BinderFile
{
    public Binder.FileFlags Flags { get; set; }

    public int ID { get; }

    public string Name { get; }

    public byte[] Bytes { get; set; }

    public BinderFile(Binder.FileFlags flags, int id, string name, byte[] bytes)
    {
        Flags = flags;
        ID = id;
        Name = name;
        Bytes = bytes;
    }
}
