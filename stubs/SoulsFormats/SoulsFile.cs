// Stands in for SoulsFormats: a file that may sit inside a DCX, read and written back with the same compression.
namespace SoulsFormats;

public abstract class SoulsFile<T> where T : SoulsFile<T>, new()
{
    private DCX.Type compression;

    public static T Read(string path)
    {
        var bytes = DCX.Decompress(File.ReadAllBytes(path), out var type);
        var file = new T();
        file.compression = type;
        file.Read(new BinaryReader(new MemoryStream(bytes)));
        return file;
    }

    public void Write(string path) => Write(path, compression);

    public void Write(string path, DCX.Type type) => File.WriteAllBytes(path, Write(type));

    public byte[] Write(DCX.Type type)
    {
        var ms = new MemoryStream();
        Write(new BinaryWriter(ms));
        return DCX.Compress(ms.ToArray(), type);
    }

    protected abstract void Read(BinaryReader br);

    protected abstract void Write(BinaryWriter bw);
}
