/*
 * Packs the chosen parts of a project from folders the modder names into
 * menu/deploy/projects/<project>/<part>, using the layout packer for layouts and the texture
 * packer for the other parts, then reports each result.
 */
namespace Gideon;

public static class Deployment
{
    public static void UpdateDeployment(string modPath, string projectName, string displayName, bool solo, bool common, bool layout, bool map,
        string soloFolder, string commonFolder, string layoutFolder, string mapFolder)
    {
        var parts = new[] { ("solo", solo, soloFolder), ("common", common, commonFolder), ("layout", layout, layoutFolder), ("map", map, mapFolder) };
        foreach (var (part, _, folder) in parts.Where(x => x.Item2))
        {
            // A part that is switched on but has no folder is reported and skipped rather than
            // failed, and silent mode hides that notice.
            if (string.IsNullOrWhiteSpace(folder))
            {
                UserInput.Print($"{displayName}: no {part} folder was given, its {part} files were left as they are.");
                continue;
            }

            var targetPath = $@"{modPath}/menu/deploy/projects/{projectName}/{part}";
            // Path.Combine returns folder itself when it is rooted, so both absolute folders and
            // folders relative to the mod work.
            var sourcePath = Path.Combine(modPath, folder);
            var message = part == "layout"
                ? TexturePacker.PackLayoutsForDeployment(modPath, targetPath, sourcePath)
                : TexturePacker.PackTexturesForDeployment(modPath, targetPath, sourcePath);
            UserInput.Print($"{displayName} ({part}): {message.Text}", message.Code == 1);
        }
    }
}
