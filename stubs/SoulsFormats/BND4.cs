// Stands in for SoulsFormats: a BND4 binder in one file.
namespace SoulsFormats;

public class BND4 : SoulsFile<BND4>
{
    private byte[] version = Binder.NewVersion;

    public List<BinderFile> Files { get; private set; } = new();

    protected override void Read(BinaryReader br) => Files = Binder.ReadFiles(br, br, out version);

    protected override void Write(BinaryWriter bw) => Binder.WriteFiles(bw, bw, "BND4", version, Files);
}
