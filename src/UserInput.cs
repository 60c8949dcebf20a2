/*
 * Console output and prompts: a logo, messages that silent mode can hold back, copying the
 * program's own files into a mod's menu/deploy folder, and player mode, which packs each part a
 * project lists and prints results with code 1 even when silent.
 */
using PPlus;

namespace Gideon;

public static class UserInput
{
    public static void PrintLogo(params string[] lines)
    {
        Console.WriteLine(@"
   ____ _     _
  / ___(_) __| | ___  ___  _ __
 | |  _| |/ _` |/ _ \/ _ \| '_ \
 | |_| | | (_| |  __/ (_) | | | |
  \____|_|\__,_|\___|\___/|_| |_|
");
        foreach (var line in lines)
        {
            Console.WriteLine(line);
        }
    }

    public static void Print(string text, bool always = false)
    {
        if (always || !Program.Silent)
        {
            Console.WriteLine(text);
        }
    }

    public static void EmbedInMod()
    {
        Print("Gideon is not inside a mod yet. Name the mod's folder to embed it there.");
        var modPath = PromptPlus.Input("Mod folder").Run().Value;
        // Asks again until the answer names an existing folder, and a blank answer also repeats
        // the prompt.
        while (string.IsNullOrWhiteSpace(modPath) || !Directory.Exists(modPath))
        {
            Print("Please provide an existing folder.");
            modPath = PromptPlus.Input("Mod folder").Run().Value;
        }

        var deployPath = Path.GetFullPath($@"{modPath}/menu/deploy");
        Directory.CreateDirectory($@"{deployPath}/projects");
        // Copies every file beside the running program and overwrites earlier copies, so embedding
        // again refreshes them.
        foreach (var filePath in Directory.GetFiles(AppContext.BaseDirectory))
        {
            File.Copy(filePath, $@"{deployPath}/{Path.GetFileName(filePath)}", true);
        }

        File.WriteAllText($@"{deployPath}/Gideon.ini", string.Empty);
        // Printed with always set, so the usage hint shows even in silent mode.
        Print($"Gideon is now in {deployPath}." +
            "\r\nMake a folder for each project in its projects folder, with a project.ini listing its parts (solo, common, layout, map), then update it with:" +
            $"\r\ndotnet {deployPath}/Gideon.dll --project NAME --solo DIR --common DIR --layout DIR --map DIR", true);
    }

    public static void UserMode(string modPath, string projectName, string displayName, string[] projectInfo)
    {
        foreach (var part in projectInfo)
        {
            // Each line of projectInfo picks one pack step; a line that names no part gives null
            // and is skipped, and a repeated line packs that part again.
            var message = part switch
            {
                "solo" => TexturePacker.PackSolo(modPath, projectName),
                "common" => TexturePacker.PackCommon(modPath, projectName),
                "layout" => TexturePacker.PackLayout(modPath, projectName),
                "map" => TexturePacker.PackMap(modPath, projectName),
                _ => null
            };
            if (message != null)
            {
                Print(message.Text, message.Code == 1);
            }
        }
    }
}
