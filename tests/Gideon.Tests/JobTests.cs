/*
 * Runs copies of the program's build output with dotnet inside a temporary folder for each test,
 * feeding standard input, then checks standard output and the files left behind. Helpers lay out a
 * mod (deploy folder, Gideon.ini, menu/hi, a project.ini) and build small TPF and binder files
 * with the SoulsFormats types, which also read the results back. One test also calls TexturePacker
 * directly to check its result codes.
 */
using System.Diagnostics;
using SoulsFormats;

namespace Gideon.Tests;

public class JobTests : IDisposable
{
    /// <summary>
    /// CopyBuildOutput copies these from the test's own output folder without overwriting, so a
    /// missing one fails the test during setup.
    /// </summary>
    private static readonly string[] BuildOutput = { "Gideon.dll", "Gideon.runtimeconfig.json", "Gideon.deps.json", "PromptPlus.dll", "SoulsFormats.dll" };

    /// <summary>
    /// xUnit makes one instance per test, so each test gets its own folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("gideon-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void EmbedAsksForAnExistingModFolderAndCopiesGideonIntoIt()
    {
        // This copy has no Gideon.ini beside it, unlike the deploy folder that Mod builds.
        var gideon = CopyBuildOutput(Folder("gideon"));
        var mod = Folder("mod");

        // The first answer names a missing folder, so the prompt must appear twice, which gives
        // the 3 pieces checked below.
        var output = Run(gideon, $"{root}/no-mod\n{mod}\n");

        Assert.Equal(3, output.Split("Mod folder:").Length);
        Assert.True(File.Exists($"{mod}/menu/deploy/Gideon.dll"));
        Assert.True(File.Exists($"{mod}/menu/deploy/Gideon.ini"));
        Assert.True(Directory.Exists($"{mod}/menu/deploy/projects"));
    }

    [Fact]
    public void ModderUpdatePacksTexturesAndLayoutsOfTheGivenFolders()
    {
        // project.ini holds My Menu, solo, common and layout; the output check below shows its
        // first line used as the display name.
        var mod = Mod("Menu", "My Menu", "solo", "common", "layout");
        var art = Folder("mod/art");
        // a and b are identical and c differs, so two textures should be packed.
        File.WriteAllBytes($"{art}/a.dds", Dds(1));
        File.WriteAllBytes($"{art}/b.dds", Dds(1));
        File.WriteAllBytes($"{art}/c.dds", Dds(2));
        var layouts = Folder("layouts");
        File.WriteAllText($"{layouts}/menu.layout", "<layout/>");

        // art is relative to the mod folder and layouts is absolute; common is listed but gets no
        // folder, and map is neither listed nor given.
        var output = Run($"{mod}/menu/deploy", "", "--project", "Menu", "--solo", "art", "--layout", layouts);

        var project = $"{mod}/menu/deploy/projects/Menu";
        var packed = Directory.GetFiles($"{project}/solo", "*.tpf.dcx");
        Assert.Equal(2, packed.Length);
        foreach (var path in packed)
        {
            var name = Path.GetFileName(path).Split('.')[0];
            var texture = Assert.Single(SoulsFile<TPF>.Read(path).Textures);
            Assert.Equal(name, texture.Name);
            Assert.Equal(File.ReadAllBytes($"{art}/{name}.dds"), texture.Bytes);
        }

        // Which of a and b is kept depends on directory listing order, so either line passes.
        Assert.Contains(Assert.Single(File.ReadAllLines($"{project}/solo/mappings.ini")), new[] { "a|b", "b|a" });
        Assert.Equal("<layout/>", File.ReadAllText($"{project}/layout/menu.layout"));
        Assert.Contains("My Menu: no common folder was given", output);
        Assert.False(Directory.Exists($"{project}/common"));
        Assert.EndsWith("Finished project file update.", output.Trim());
    }

    [Fact]
    public void UpdateAsksForTheProjectNameAndSilentHidesAllButTheClosingLine()
    {
        var mod = Mod("Menu", "solo");
        var art = Folder("mod/art");
        File.WriteAllBytes($"{art}/a.dds", Dds(1));
        File.WriteAllBytes($"{art}/b.dds", Dds(1));

        // Other names no project, so the name is asked for twice; --silent should hide every
        // per-part message.
        var output = Run($"{mod}/menu/deploy", "Other\nMenu\n", "--solo", art, "--silent");

        Assert.Equal(3, output.Split("Project name:").Length);
        Assert.Single(Directory.GetFiles($"{mod}/menu/deploy/projects/Menu/solo", "*.tpf.dcx"));
        Assert.DoesNotContain("identical", output);
        Assert.DoesNotContain("Packed", output);
        Assert.EndsWith("Finished project file update.", output.Trim());
    }

    [Fact]
    public void PlayerSetupPutsEveryPartIntoTheModArchives()
    {
        var mod = Mod("Menu", "solo", "common", "layout", "map");
        var project = $"{mod}/menu/deploy/projects/Menu";
        var binders = new[] { ("solo", $"{mod}/menu/hi/00_Solo", "00_Solo"), ("map", $"{mod}/menu/71_maptile", "71_MapTile") };
        foreach (var (part, archive, folder) in binders)
        {
            var bxf = new BXF4();
            // The archive holds only shared (fill 0, ID 7); the project brings a new shared, a new
            // orig and a mapping that adds copy as a duplicate of orig.
            bxf.Files.Add(new BinderFile(Binder.FileFlags.Flag1, 7, $@"{folder}\shared.tpf.dcx", Tpf("shared", Dds(0))));
            bxf.Write($"{archive}.tpfbhd", $"{archive}.tpfbdt");
            Directory.CreateDirectory($"{project}/{part}");
            File.WriteAllBytes($"{project}/{part}/shared.tpf.dcx", Tpf("shared", Dds(1)));
            File.WriteAllBytes($"{project}/{part}/orig.tpf.dcx", Tpf("orig", Dds(2)));
            File.WriteAllText($"{project}/{part}/mappings.ini", "copy|orig\n");
        }

        // 01_common is a single DFLT-compressed TPF, not a binder.
        var common = new TPF();
        common.Textures.Add(new TPF.Texture("shared", 102, 0, Dds(0)));
        common.Write($"{mod}/menu/hi/01_common.tpf.dcx", DCX.Type.DCX_DFLT_11000_44_9);
        Directory.CreateDirectory($"{project}/common");
        File.WriteAllBytes($"{project}/common/shared.tpf.dcx", Tpf("shared", Dds(1)));
        File.WriteAllBytes($"{project}/common/fresh.tpf.dcx", Tpf("fresh", Dds(2)));
        // The archive names the layout by its full game path while the project has only
        // shared.layout, so matching goes by file name.
        var layoutName = @"N:\GR\data\Menu\ScaleForm\SBLayout\01_Common\Hi\shared.layout";
        var layouts = new BND4();
        layouts.Files.Add(new BinderFile(Binder.FileFlags.Flag1, 3, layoutName, "old"u8.ToArray()));
        layouts.Write($"{mod}/menu/hi/01_common.sblytbnd.dcx", DCX.Type.DCX_DFLT_11000_44_9);
        Directory.CreateDirectory($"{project}/layout");
        File.WriteAllText($"{project}/layout/shared.layout", "new");
        File.WriteAllText($"{project}/layout/fresh.layout", "fresh");

        var output = Run($"{mod}/menu/deploy", "", "--user", "--project", "Menu");

        // Solo and map each get orig and copy as new files and shared replaced, 3 in all; common
        // and layout get one new file and one replaced file each.
        Assert.Contains("Solo archive: Successfully wrote 3 files (2 new files, 1 existing files replaced)", output);
        Assert.Contains("Map archive: Successfully wrote 3 files (2 new files, 1 existing files replaced)", output);
        Assert.Contains("Common archive: Successfully wrote 2 files (1 new files, 1 existing files replaced)", output);
        Assert.Contains("Layout archive: Successfully wrote 2 files (1 new files, 1 existing files replaced)", output);
        foreach (var (_, archive, folder) in binders)
        {
            var files = BXF4.Read($"{archive}.tpfbhd", $"{archive}.tpfbdt").Files;
            Assert.Equal(new[] { $@"{folder}\copy.tpf.dcx", $@"{folder}\orig.tpf.dcx", $@"{folder}\shared.tpf.dcx" }, files.Select(x => x.Name).Order());
            // New entries need IDs of their own and carry Flag1 like the existing entry.
            Assert.Equal(3, files.Select(x => x.ID).Distinct().Count());
            Assert.All(files, x => Assert.Equal(Binder.FileFlags.Flag1, x.Flags));
            Assert.Equal(Dds(1), Texture(files.Single(x => x.Name.EndsWith("shared.tpf.dcx")).Bytes).Bytes);
            var copy = Texture(files.Single(x => x.Name.EndsWith("copy.tpf.dcx")).Bytes);
            Assert.Equal("copy", copy.Name);
            Assert.Equal(Dds(2), copy.Bytes);
        }

        Assert.Equal("DCX\0"u8.ToArray(), File.ReadAllBytes($"{mod}/menu/hi/01_common.tpf.dcx")[..4]);
        var textures = SoulsFile<TPF>.Read($"{mod}/menu/hi/01_common.tpf.dcx").Textures;
        Assert.Equal(new[] { "fresh", "shared" }, textures.Select(x => x.Name).Order());
        Assert.Equal(Dds(1), textures.Single(x => x.Name == "shared").Bytes);
        var layoutFiles = SoulsFile<BND4>.Read($"{mod}/menu/hi/01_common.sblytbnd.dcx").Files;
        Assert.Equal(2, layoutFiles.Count);
        Assert.Equal("new"u8.ToArray(), layoutFiles.Single(x => x.Name == layoutName).Bytes);
    }

    [Fact]
    public void PlayerSetupReportsMissingEmptyAndBrokenArchivesAndAWrongProject()
    {
        var mod = Mod("Menu", "solo");
        // Called directly; menu/hi holds no common archive, so the result has code 1.
        var missing = TexturePacker.PackCommon(mod, "Menu");
        Assert.Equal((1, true), (missing.Code, missing.Text.Contains("could not find")));

        var bhd = $"{mod}/menu/hi/00_Solo.tpfbhd";
        var bxf = new BXF4();
        bxf.Files.Add(new BinderFile(Binder.FileFlags.Flag1, 1, @"00_Solo\shared.tpf.dcx", Tpf("shared", Dds(0))));
        bxf.Write(bhd, $"{mod}/menu/hi/00_Solo.tpfbdt");
        // Kept to prove that an empty project folder leaves the archive unchanged byte for byte.
        var header = File.ReadAllBytes(bhd);
        Directory.CreateDirectory($"{mod}/menu/deploy/projects/Menu/solo");
        var empty = TexturePacker.PackSolo(mod, "Menu");
        Assert.Equal((0, true), (empty.Code, empty.Text.Contains("no action needed")));
        Assert.Equal(header, File.ReadAllBytes(bhd));

        File.WriteAllBytes($"{mod}/menu/deploy/projects/Menu/solo/shared.tpf.dcx", Tpf("shared", Dds(1)));
        // The first file entry starts at 0x40 and is 0x24 bytes long, so cutting the file at 0x50
        // leaves that entry unreadable.
        File.WriteAllBytes(bhd, header[..0x50]);
        var malformed = TexturePacker.PackSolo(mod, "Menu");
        Assert.Equal((1, true), (malformed.Code, malformed.Text.Contains("malformed")));

        var output = Run($"{mod}/menu/deploy", "", "--user", "--project", "Elsewhere");
        Assert.Contains("Gideon was not supplied with a correct project name", output);
    }

    private string Folder(string name) => Directory.CreateDirectory($"{root}/{name}").FullName;

    private static string CopyBuildOutput(string folder)
    {
        foreach (var file in BuildOutput)
        {
            File.Copy($"{AppContext.BaseDirectory}/{file}", $"{folder}/{file}");
        }

        return folder;
    }

    /// <summary>
    /// Lays out root/mod with the build output and an empty Gideon.ini in deploy, an empty menu/hi
    /// and the project.ini; a second call would fail, because the copy doesn't overwrite.
    /// </summary>
    private string Mod(string project, params string[] projectInfo)
    {
        var deploy = CopyBuildOutput(Folder("mod/menu/deploy"));
        File.WriteAllText($"{deploy}/Gideon.ini", "");
        Folder("mod/menu/hi");
        File.WriteAllLines($"{Folder($"mod/menu/deploy/projects/{project}")}/project.ini", projectInfo);
        return $"{root}/mod";
    }

    /// <summary>
    /// Not a real DDS: 0x80 equal bytes, enough to tell textures apart.
    /// </summary>
    private static byte[] Dds(byte fill) => Enumerable.Repeat(fill, 0x80).ToArray();

    private static byte[] Tpf(string name, byte[] dds)
    {
        var tpf = new TPF();
        tpf.Textures.Add(new TPF.Texture(name, 102, 0, dds));
        return tpf.Write(DCX.Type.DCX_DFLT_11000_44_9);
    }

    /// <summary>
    /// SoulsFile reads only from a path, so each call overwrites one scratch file.
    /// </summary>
    private TPF.Texture Texture(byte[] tpf)
    {
        var path = $"{root}/read.tpf.dcx";
        File.WriteAllBytes(path, tpf);
        return Assert.Single(SoulsFile<TPF>.Read(path).Textures);
    }

    private static string Run(string gideon, string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add($"{gideon}/Gideon.dll");
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start);
        process.StandardInput.Write(input);
        // Closing input lets a prompt past the given lines see end of input instead of waiting.
        process.StandardInput.Close();
        // Reading all output before WaitForExit keeps a full pipe from blocking the child process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
