/*
 * Packs modded menu assets into the game's archives in two stages. The deployment methods turn
 * loose DDS images into one-texture compressed TPF files, hash their contents so byte-identical
 * images are packed once and recorded as aliases in mappings.ini, and copy layout files into a
 * target folder. The archive methods read a project's deploy folder under menu/deploy/projects,
 * expand mappings.ini into alias entries, and then replace or append entries in the Solo or Map
 * split binder, the Common TPF, or the layout binder before writing that archive back in place.
 * Each packing method that reads or writes compressed data first calls AssetUnpacker.GrabOodle and
 * hands the value it returns to KillOodle before returning a Message.
 */
using System.Security.Cryptography;
using SoulsFormats;
using UserInput;

namespace Gideon;

public static class TexturePacker
{
    /// <summary>
    /// Hashes the whole file with MD5 and returns 32 uppercase hex characters;
    /// BitConverter.ToString yields the "AB-CD-.." form, so the dashes are stripped. Within this
    /// class the hash only serves to spot byte-identical DDS files.
    /// </summary>
    public static string GetMD5HashFromFile(string fileName)
    {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(fileName);
        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
    }

    /// <summary>
    /// Writes one TPF per distinct DDS image into targetPath; later images that match an earlier
    /// one byte for byte produce no TPF and are listed in mappings.ini instead.
    /// </summary>
    public static Message PackTexturesForDeployment(string modPath, string targetPath, string ddsPath)
    {
        var ddsFiles = Directory.GetFiles(ddsPath, "*.dds");
        var existingTextureDict = new Dictionary<string, string>();
        var duplicateTextures = new Dictionary<string, string>();

        if (ddsFiles.Length == 0)
        {
            return new Message { Text = "There were no DDS files detected in the source folder, no action needed." };
        }

        // The target is created if absent and then emptied of its top-level files (subfolders
        // stay), so TPFs and mappings.ini from an earlier run cannot reach the archive stage; an
        // empty source returns before this and leaves old output in place.
        Directory.CreateDirectory(targetPath);
        foreach (var filePath in Directory.GetFiles(targetPath))
        {
            File.Delete(filePath);
        }

        AssetUnpacker.GrabOodle(out var hOodle);

        foreach (var filePath in ddsFiles)
        {
            var newTPF = new TPF();
            var hash = GetMD5HashFromFile(filePath);
            var filenameWithoutExt = Path.GetFileNameWithoutExtension(filePath);

            // The first file in Directory.GetFiles order wins: if a.dds and b.dds hold the same
            // bytes, a.tpf.dcx is written and b is recorded as "b|a". Values.Contains scans every
            // stored hash, so cost grows with the square of the file count.
            if (existingTextureDict.Values.Contains(hash))
            {
                var duplicateName = existingTextureDict.FirstOrDefault(x => x.Value == hash).Key;
                if (!Program.Silent)
                {
                    Console.WriteLine($"{filenameWithoutExt} is identical to {duplicateName}, adding to mappings list and not packing texture.");
                }
                duplicateTextures.TryAdd(filenameWithoutExt, duplicateName);
                continue;
            }
            var ddsFile = File.ReadAllBytes(filePath);
            // The texture takes the file's base name; the archive methods rename a texture only
            // when its name equals that source base name, so this naming is what lets aliases
            // work.
            var texture = new TPF.Texture(filenameWithoutExt, 102, 0, ddsFile);
            newTPF.Textures.Add(texture);
            var tpfPath = $@"{targetPath}/{filenameWithoutExt}.tpf.dcx";
            if (File.Exists(tpfPath))
            {
                File.Delete(tpfPath);
            }

            newTPF.Write(tpfPath, DCX.Type.DCX_DFLT_11000_44_9);
            // The hash is stored only after the write succeeds, so later identical files are
            // mapped to a name that really has a TPF.
            existingTextureDict.TryAdd(filenameWithoutExt, hash);
        }

        AssetUnpacker.KillOodle(hOodle);

        if (duplicateTextures.Count > 0)
        {
            // One "alias|packed" line per duplicate, read back by PackSolo, PackMap and
            // PackCommon; the file is created only when duplicates exist.
            File.WriteAllLines($"{targetPath}/mappings.ini", duplicateTextures.Select(x => $"{x.Key}|{x.Value}"));
        }

        // The count includes mapped duplicates: 5 images with 2 duplicates report "Packed 5"
        // although 3 TPFs were written.
        return new Message { Text = $"Packed {ddsFiles.Length} textures for deployment." };
    }

    /// <summary>
    /// Copies every *.layout file into targetPath, overwriting same-named files; unlike the texture
    /// step it does not clear the target, so a layout deleted from the source remains there.
    /// </summary>
    public static Message PackLayoutsForDeployment(string modPath, string targetPath, string layoutPath)
    {
        var layoutFiles = Directory.GetFiles(layoutPath, "*.layout");

        if (layoutFiles.Length == 0)
        {
            return new Message { Text = "There were no Layout files detected in the source folder, no action needed." };
        }

        Directory.CreateDirectory(targetPath);

        foreach (var filePath in layoutFiles)
        {
            var layoutFileName = Path.GetFileName(filePath);
            File.Copy(filePath, $"{targetPath}/{layoutFileName}", true);
        }

        return new Message { Text = $"Packed {layoutFiles.Length} layouts for deployment." };
    }

    public static Message PackSolo(string modPath, string projectName)
    {
        var bhdPath = $@"{modPath}/menu/hi/00_Solo.tpfbhd";
        var bdtPath = $@"{modPath}/menu/hi/00_Solo.tpfbdt";
        var texPath = $@"{modPath}/menu/deploy/projects/{projectName}/solo";

        if (!File.Exists(bhdPath) || !File.Exists(bdtPath))
        {
            return new Message { Text = "Solo packer could not find the BHD/BDT files.", Code = 1 };
        }

        if (!Directory.Exists(texPath))
        {
            return new Message { Text = "Solo packer could not find the path containing the textures.", Code = 1 };
        }

        var tpfFiles = Directory.GetFiles(texPath, "*.tpf.dcx");

        if (tpfFiles.Length == 0)
        {
            return new Message { Text = "There were no textures detected in the target folder, no action needed.", Code = 0 };
        }

        // Keys are destination paths and values are the TPF whose bytes go there; an alias line
        // maps to its packed file. A line without "|" or a repeated alias makes ToDictionary throw
        // here, before the try block.
        Dictionary<string, string> tpfDict = new();
        var mapPath = $@"{texPath}/mappings.ini";

        if (File.Exists(mapPath))
        {
            tpfDict = File.ReadLines(mapPath).ToDictionary(
                x => $@"{texPath}/{x.Split("|")[0]}.tpf.dcx",
                x =>
                    $"{texPath}/{x.Split("|")[1]}.tpf.dcx");
        }

        foreach (var file in tpfFiles)
        {
            // Each real file maps to itself and, being added after the mappings, overrides an
            // alias entry with the same key.
            tpfDict[file] = file;
        }

        // Sorting by destination path makes new binder IDs follow alphabetical order of the
        // destination names.
        tpfDict = tpfDict.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

        AssetUnpacker.GrabOodle(out var hOodle);

        var fileCount = 0;
        var existingCount = 0;
        var newCount = 0;

        try
        {
            var bndFile = BXF4.Read(bhdPath, bdtPath);
            // New IDs start one above the highest existing ID, e.g. 0..41 gives 42. An empty
            // binder makes First throw, which the general handler reports.
            var fileId = bndFile.Files.OrderByDescending(item => item.ID).First().ID + 1;

            foreach (var (destPath, srcPath) in tpfDict)
            {
                // Split(".", 2)[0] keeps the text before the first dot: "icon.tpf.dcx" gives
                // "icon", and "a.b.tpf.dcx" gives "a".
                var srcNameNoExt = Path.GetFileName(srcPath).Split(".", 2)[0];
                var destNameNoExt = Path.GetFileName(destPath).Split(".", 2)[0];
                var destName = Path.GetFileName(destPath);
                byte[] tpfBytes;

                // For an alias, the packed TPF is loaded, the texture named after the packed file
                // is renamed to the alias name and the result is recompressed; self-mapped files
                // are copied byte for byte.
                if (srcNameNoExt != destNameNoExt)
                {
                    var origTPF = SoulsFile<TPF>.Read(srcPath);
                    origTPF.Textures = origTPF.Textures.Select(tex =>
                    {
                        if (tex.Name == srcNameNoExt)
                        {
                            tex.Name = destNameNoExt;
                        }

                        return tex;
                    }).ToList();
                    tpfBytes = origTPF.Write(DCX.Type.DCX_DFLT_11000_44_9);
                }
                else
                {
                    tpfBytes = File.ReadAllBytes(srcPath);
                }

                // Binder entry names carry the "00_Solo\" prefix and are compared exactly, case
                // included.
                var collision = bndFile.Files.Find(file => file.Name == $@"00_Solo\{destName}");

                if (collision != null)
                {
                    // A replaced entry keeps its ID but has its flags forced to Flag1 and its
                    // bytes swapped.
                    collision.Flags = Binder.FileFlags.Flag1;
                    collision.Bytes = tpfBytes;
                    existingCount++;
                }
                else
                {
                    bndFile.Files.Add(new BinderFile(Binder.FileFlags.Flag1, fileId, $@"00_Solo\{destName}", tpfBytes));
                    newCount++;
                }

                // fileId advances for replacements too, so new IDs can skip numbers: replacing one
                // entry and then adding one after 41 assigns 43.
                fileId++;
                fileCount++;
            }

            // Both header and data files are rewritten in place; an exception before this call
            // leaves the archive on disk unchanged.
            bndFile.Write(bhdPath, bdtPath);
        }
        catch (EndOfStreamException ex)
        {
            AssetUnpacker.KillOodle(hOodle);
            return new Message
            {
                Code = 1,
                Text = $"Your Solo archive is malformed, please delete menu\\hi\\00_Solo.tpfbdt and 00_Solo.tpfbhd, verify game files on Steam and try again: {ex}"
            };
        }
        catch (Exception ex)
        {
            AssetUnpacker.KillOodle(hOodle);
            return new Message { Code = 1, Text = $"Error while packing the Solo archive: {ex}" };
        }

        AssetUnpacker.KillOodle(hOodle);
        return new Message
            {Text = $"Solo archive: Successfully wrote {fileCount} files ({newCount} new files, {existingCount} existing files replaced)"};
    }

    /// <summary>
    /// Same flow as PackSolo, applied to 71_maptile with the "71_MapTile\" entry prefix.
    /// </summary>
    public static Message PackMap(string modPath, string projectName)
    {
        var bhdPath = $@"{modPath}/menu/71_maptile.tpfbhd";
        var bdtPath = $@"{modPath}/menu/71_maptile.tpfbdt";
        var texPath = $@"{modPath}/menu/deploy/projects/{projectName}/map";

        if (!File.Exists(bhdPath) || !File.Exists(bdtPath))
        {
            return new Message { Text = "Map packer could not find the BHD/BDT files.", Code = 1 };
        }

        if (!Directory.Exists(texPath))
        {
            return new Message { Text = "Map packer could not find the path containing the textures.", Code = 1 };
        }

        var tpfFiles = Directory.GetFiles(texPath, "*.tpf.dcx");

        if (tpfFiles.Length == 0)
        {
            return new Message { Text = "There were no textures detected in the target folder, no action needed.", Code = 0 };
        }

        Dictionary<string, string> tpfDict = new();
        var mapPath = $@"{texPath}/mappings.ini";

        if (File.Exists(mapPath))
        {
            tpfDict = File.ReadLines(mapPath).ToDictionary(
                x => $@"{texPath}/{x.Split("|")[0]}.tpf.dcx",
                x =>
                    $"{texPath}/{x.Split("|")[1]}.tpf.dcx");
        }

        foreach (var file in tpfFiles)
        {
            tpfDict[file] = file;
        }

        tpfDict = tpfDict.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

        AssetUnpacker.GrabOodle(out var hOodle);

        var fileCount = 0;
        var existingCount = 0;
        var newCount = 0;

        try
        {
            var bndFile = BXF4.Read(bhdPath, bdtPath);
            var fileId = bndFile.Files.OrderByDescending(item => item.ID).First().ID + 1;

            foreach (var (destPath, srcPath) in tpfDict)
            {
                var srcNameNoExt = Path.GetFileName(srcPath).Split(".", 2)[0];
                var destNameNoExt = Path.GetFileName(destPath).Split(".", 2)[0];
                var destName = Path.GetFileName(destPath);
                byte[] tpfBytes;

                if (srcNameNoExt != destNameNoExt)
                {
                    var origTPF = SoulsFile<TPF>.Read(srcPath);
                    origTPF.Textures = origTPF.Textures.Select(tex =>
                    {
                        if (tex.Name == srcNameNoExt)
                        {
                            tex.Name = destNameNoExt;
                        }

                        return tex;
                    }).ToList();
                    // Renamed alias copies are recompressed with DCX_KRAK here, whereas PackSolo
                    // uses DCX_DFLT_11000_44_9.
                    tpfBytes = origTPF.Write(DCX.Type.DCX_KRAK);
                }
                else
                {
                    tpfBytes = File.ReadAllBytes(srcPath);
                }

                var collision = bndFile.Files.Find(file => file.Name == $@"71_MapTile\{destName}");

                if (collision != null)
                {
                    collision.Flags = Binder.FileFlags.Flag1;
                    collision.Bytes = tpfBytes;
                    existingCount++;
                }
                else
                {
                    bndFile.Files.Add(new BinderFile(Binder.FileFlags.Flag1, fileId, $@"71_MapTile\{destName}", tpfBytes));
                    newCount++;
                }

                fileId++;
                fileCount++;
            }

            bndFile.Write(bhdPath, bdtPath);
        }
        catch (EndOfStreamException ex)
        {
            AssetUnpacker.KillOodle(hOodle);
            return new Message
            {
                Code = 1,
                Text = $"Your Map archive is malformed, please delete menu\\71_maptile.tpfbdt and 71_maptile.tpfbhd, verify game files on Steam and try again: {ex}"
            };
        }
        catch (Exception ex)
        {
            AssetUnpacker.KillOodle(hOodle);
            return new Message { Code = 1, Text = $"Error while packing the Map archive: {ex}" };
        }

        AssetUnpacker.KillOodle(hOodle);
        return new Message
            {Text = $"Map archive: Successfully wrote {fileCount} files ({newCount} new files, {existingCount} existing files replaced)"};
    }

    /// <summary>
    /// The Common target is a single TPF rather than a binder, so packing merges textures into its
    /// texture list instead of adding binder entries, and no IDs are involved.
    /// </summary>
    public static Message PackCommon(string modPath, string projectName)
    {
        var dcxPath = $@"{modPath}/menu/hi/01_common.tpf.dcx";
        var texPath = $@"{modPath}/menu/deploy/projects/{projectName}/common";

        if (!File.Exists(dcxPath))
        {
            return new Message { Text = "Common packer could not find the DCX file.", Code = 1 };
        }

        if (!Directory.Exists(texPath))
        {
            return new Message { Text = "Common packer could not find the path containing the textures.", Code = 1 };
        }

        var tpfFiles = Directory.GetFiles(texPath, "*.tpf.dcx");

        if (tpfFiles.Length == 0)
        {
            return new Message { Text = "There were no textures detected in the target folder, no action needed.", Code = 0 };
        }

        Dictionary<string, string> tpfDict = new();
        var mapPath = $@"{texPath}/mappings.ini";

        if (File.Exists(mapPath))
        {
            tpfDict = File.ReadLines(mapPath).ToDictionary(
                x => $@"{texPath}/{x.Split("|")[0]}.tpf.dcx",
                x =>
                    $"{texPath}/{x.Split("|")[1]}.tpf.dcx");
        }

        foreach (var file in tpfFiles)
        {
            tpfDict[file] = file;
        }

        tpfDict = tpfDict.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

        AssetUnpacker.GrabOodle(out var hOodle);

        var fileCount = 0;
        var existingCount = 0;
        var newCount = 0;

        try
        {
            var tpfFile = SoulsFile<TPF>.Read(dcxPath);

            foreach (var (destPath, srcPath) in tpfDict)
            {
                // Only the first texture of each source TPF is used, and it is renamed to the
                // destination name, which is how an alias gets its own texture; a TPF with no
                // textures throws and is reported by the handler below.
                var addedTpf = SoulsFile<TPF>.Read(srcPath);
                var destName = Path.GetFileName(destPath).Split(".", 2)[0];
                var newTexture = addedTpf.Textures[0];
                newTexture.Name = destName;
                var collision = tpfFile.Textures.Find(file => file.Name == destName);

                // On a name match only Bytes is copied, so the existing texture keeps its other
                // fields.
                if (collision != null)
                {
                    collision.Bytes = newTexture.Bytes;
                    existingCount++;
                }
                else
                {
                    tpfFile.Textures.Add(newTexture);
                    newCount++;
                }

                fileCount++;
            }

            // Nothing is written unless every source was merged; the one general handler covers
            // all read and merge failures.
            tpfFile.Write(dcxPath);
        }
        catch (Exception ex)
        {
            AssetUnpacker.KillOodle(hOodle);
            return new Message { Code = 1, Text = $"Error while packing the Common archive: {ex}" };
        }

        AssetUnpacker.KillOodle(hOodle);
        return new Message
            {Text = $"Common archive: Successfully wrote {fileCount} files ({newCount} new files, {existingCount} existing files replaced)"};
    }

    /// <summary>
    /// Merges the project's layout files into the BND4 layout binder, replacing matching entries
    /// and appending the rest.
    /// </summary>
    public static Message PackLayout(string modPath, string projectName)
    {
        var dcxPath = $@"{modPath}/menu/hi/01_common.sblytbnd.dcx";
        var layoutPath = $@"{modPath}/menu/deploy/projects/{projectName}/layout";

        if (!File.Exists(dcxPath))
        {
            return new Message { Text = "Layout packer could not find the DCX file.", Code = 1 };
        }

        if (!Directory.Exists(layoutPath))
        {
            return new Message { Text = "Layout packer could not find the path containing the layouts.", Code = 1 };
        }

        var layoutFiles = Directory.GetFiles(layoutPath, "*.layout");

        if (layoutFiles.Length == 0)
        {
            return new Message { Text = "There were no layouts detected in the target folder, no action needed.", Code = 0 };
        }

        AssetUnpacker.GrabOodle(out var hOodle);

        var fileCount = 0;
        var existingCount = 0;
        var newCount = 0;

        try
        {
            var sblytFile = SoulsFile<BND4>.Read(dcxPath);
            // New entries receive IDs above the current maximum, as in PackSolo; an empty binder
            // makes First throw into the handler.
            var fileId = sblytFile.Files.OrderByDescending(item => item.ID).First().ID +
                         1;
            foreach (var filePath in layoutFiles)
            {
                var layoutBytes = File.ReadAllBytes(filePath);
                var layoutFileName = Path.GetFileName(filePath);
                // Matching is a substring test on the entry's full internal path, taking the first
                // hit in list order.
                var collision = sblytFile.Files.Find(file => file.Name.Contains(layoutFileName));

                if (collision != null)
                {
                    // Unlike PackSolo and PackMap, a replaced layout keeps its existing flags.
                    collision.Bytes = layoutBytes;
                    existingCount++;
                }
                else
                {
                    // New entries get a fixed internal directory path with the layout's file name
                    // appended.
                    var newBinderFile = new BinderFile(Binder.FileFlags.Flag1, fileId, $@"N:\GR\data\Menu\ScaleForm\SBLayout\01_Common\Hi\{layoutFileName}",
                        layoutBytes);
                    sblytFile.Files.Add(newBinderFile);
                    newCount++;
                }

                fileId++;
                fileCount++;
            }

            sblytFile.Write(dcxPath);
        }
        catch (Exception ex)
        {
            AssetUnpacker.KillOodle(hOodle);
            return new Message { Code = 1, Text = $"Error while packing the Layout archive: {ex}" };
        }

        AssetUnpacker.KillOodle(hOodle);
        return new Message
            {Text = $"Layout archive: Successfully wrote {fileCount} files ({newCount} new files, {existingCount} existing files replaced)"};
    }
}
