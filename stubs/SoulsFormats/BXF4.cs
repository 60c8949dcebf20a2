// Stands in for SoulsFormats: a BXF4 binder, its file table in a BHF4 header file and its data in a BDF4 file.
namespace SoulsFormats;

/// <summary>
/// Keeps only Files and the version bytes; SoulsFormats' BXF4 also keeps header settings such as
/// Format and Unicode and writes them back.
/// </summary>
public class BXF4
{
    private byte[] version = Binder.NewVersion;

    public List<BinderFile> Files { get; private set; } = new();

    public static BXF4 Read(string bhdPath, string bdtPath)
    {
        using var header = new BinaryReader(File.OpenRead(bhdPath));
        using var data = new BinaryReader(File.OpenRead(bdtPath));
        var bxf = new BXF4();
        bxf.Files = Binder.ReadFiles(header, data, out bxf.version);
        return bxf;
    }

    public void Write(string bhdPath, string bdtPath)
    {
        var header = new MemoryStream();
        var data = new MemoryStream();
        var dataWriter = new BinaryWriter(data);
        dataWriter.Write("BDF4"u8);
        dataWriter.Write(0);
        dataWriter.Write(new byte[] { 0, 0, 1, 0 });
        dataWriter.Write(0);
        dataWriter.Write(0x30L);
        dataWriter.Write(version);
        dataWriter.Write(0L);
        dataWriter.Write(0L);
        Binder.WriteFiles(new BinaryWriter(header), dataWriter, "BHF4", version, Files);
        File.WriteAllBytes(bhdPath, header.ToArray());
        File.WriteAllBytes(bdtPath, data.ToArray());
    }
}
