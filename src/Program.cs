/*
 * Entry point that picks one of three paths from the folder layout and the command-line flags.
 * When a mod folder two levels above the executable and a Gideon.ini beside it both exist,
 * `--user` runs the end-user setup for one deployed project. Without `--user`, it runs the
 * developer update: it takes the project name from `--project` or asks for it, reads that
 * project's project.ini, works out which sections are enabled and any folder overrides, and hands
 * all of it to Deployment.UpdateDeployment. If either path is missing, it calls
 * UserInput.EmbedInMod instead.
 */
using PPlus;
using PPlus.Controls;
using System.Globalization;

namespace Gideon
{
    internal class Program
    {
        /// <summary>
        /// Set from `--silent` before any path runs; this method never reads it again.
        /// </summary>
        public static bool Silent = false;

        [STAThread]
        public static void Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            // Invariant culture keeps formatting and parsing on this thread the same on every
            // machine locale; PromptPlus gets its own culture on the next line.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            PromptPlus.Config.DefaultCulture = new CultureInfo("en-us");
            using (PromptPlus.EscapeColorTokens())
            {
                // The four section keywords project.ini may list; a first line that is not one of
                // these is read as a display name.
                string[] normalTypes = new[] { "solo", "common", "layout", "map" };

                // Resolves to the folder two levels above the executable's folder, so an
                // executable in Mod/menu/deploy gives Mod; every project is looked up under
                // modPath/menu/deploy/projects.
                string modPath = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "/../..");
                string iniPath = AppDomain.CurrentDomain.BaseDirectory + "/Gideon.ini";

                if (Directory.Exists(modPath) && File.Exists(iniPath))
                {
                    var argList = args.ToList();

                    string projectName = null;
                    string displayName = null;
                    if (args.Contains("--silent"))
                    {
                        Silent = true;
                    }

                    if (args.Contains("--project"))
                    {
                        // The project name is whatever argument directly follows the flag.
                        projectName = argList[argList.IndexOf("--project") + 1];
                    }

                    if (args.Contains("--user"))
                    {
                        // The name must be non-blank, ASCII only, and an existing folder under
                        // projects; if any check fails, a message is printed and the program exits
                        // without setup.
                        if (string.IsNullOrWhiteSpace(projectName) || !projectName.All(char.IsAscii) || !Directory.Exists(modPath + "/menu/deploy/projects/" + projectName))
                        {
                            UserInput.PrintLogo();
                            UserInput.Print("Gideon was not supplied with a correct project name to start as a deployed instance." +
                                "\r\nIf you are a user who used a shortcut as advised by a modder, please report it to them so they may report it to toolmaker." +
                                "\r\nIf you are a modder, you likely entered the wrong arguments for Gideon. Please consult the README.", true);
                            // Short pause so the message can be read before the console closes.
                            Thread.Sleep(1000);
                            return;
                        }

                        displayName = projectName;
                        var userProjectPath = modPath + "/menu/deploy/projects/" + projectName;
                        if (!File.Exists(userProjectPath + "/project.ini"))
                        {
                            UserInput.PrintLogo();
                            UserInput.Print("Gideon could not find the project settings for the supplied project name." +
                                "\r\nIf you are a user who used a shortcut as advised by a modder, please report it to the mod creator.", true);
                            Thread.Sleep(1000);
                            return;
                        }

                        var userProjectInfo = File.ReadAllLines(userProjectPath + "/project.ini");

                        // Example: with project.ini lines "My Pack", "solo", "map", displayName
                        // becomes "My Pack" and the info becomes ["solo", "map"]; if the first
                        // line is "solo", nothing is skipped and displayName stays the folder
                        // name.
                        if (!normalTypes.Contains(userProjectInfo[0]))
                        {
                            displayName = userProjectInfo[0];
                            userProjectInfo = userProjectInfo.Skip(1).ToArray();
                        }

                        UserInput.PrintLogo(displayName, "Now setting up...");
                        // The user path always returns after setup, so `--user` never reaches the
                        // developer update below.
                        UserInput.UserMode(modPath, projectName, displayName, userProjectInfo);
                        Thread.Sleep(2000);
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(projectName))
                    {
                        UserInput.PrintLogo("Now updating...");
                        UserInput.Print("If you are not the developer of this mod, you should not be running this program directly." +
                            "\r\nRun the shortcut in the base folder of the mod to create your texture files." +
                            "\r\n" +
                            "\r\nIf you are a user on Linux, run: menu\\deploy\\Gideon.exe --user --project \"PROJECT NAME HERE\"" +
                            "\r\nwhere \"PROJECT NAME HERE\" is the name of the folder in menu\\deploy\\projects.\r\n");
                        Thread.Sleep(2000);

                        UserInput.Print("You have launched Gideon without providing a project name." +
                            "\r\nPlease enter a valid name for a currently installed project to update it.\r\n");
                        // Keeps asking until an entered name passes the same three checks used for
                        // `--project`; the first valid entry ends the loop.
                        while (string.IsNullOrWhiteSpace(projectName))
                        {
                            var enteredName = PromptPlus.Input("Project name").Run().Value;
                            if (!string.IsNullOrWhiteSpace(enteredName) && enteredName.All(char.IsAscii) && Directory.Exists(modPath + "/menu/deploy/projects/" + enteredName))
                            {
                                projectName = enteredName;
                                break;
                            }

                            UserInput.Print("Please provide a plain, existing ASCII name (no special characters).");
                        }
                    }
                    else
                    {
                        UserInput.PrintLogo(projectName, "Now updating...");
                        UserInput.Print("If you are not the developer of this mod, you should not be running this program directly." +
                            "\r\nRun the shortcut in the base folder of the mod to create your texture files." +
                            "\r\n" +
                            "\r\nIf you are a user on Linux, run: menu\\deploy\\Gideon.exe --user --project " + projectName + "\r\n");
                        Thread.Sleep(2000);
                    }

                    // displayName is reset here because it was only set on the `--user` path,
                    // which has already returned.
                    displayName = projectName;
                    var projectPath = modPath + "/menu/deploy/projects/" + projectName;
                    if (!File.Exists(projectPath + "/project.ini"))
                    {
                        UserInput.PrintLogo();
                        UserInput.Print("Gideon could not find the project settings for the supplied project name." +
                        "\r\nYou may have entered the wrong arguments, or there is a technical issue. Please consult the README or open an issue.", true);
                        Thread.Sleep(1000);
                        return;
                    }

                    var projectInfo = File.ReadAllLines(projectPath + "/project.ini");
                    // Same display-name rule as the user path: a first line outside the four
                    // keywords becomes the display name and is removed before the section checks.
                    if (!normalTypes.Contains(projectInfo[0]))
                    {
                        displayName = projectInfo[0];
                        projectInfo = projectInfo.Skip(1).ToArray();
                    }

                    // A section counts as enabled only if its keyword is a line in project.ini;
                    // its folder override (`--solo` and so on) is read only for enabled sections,
                    // so a disabled section always passes a null folder.
                    bool hasSolo = projectInfo.Contains("solo");
                    string soloFolder = null;
                    if (hasSolo && args.Contains("--solo"))
                    {
                        soloFolder = argList[argList.IndexOf("--solo") + 1];
                    }

                    bool hasCommon = projectInfo.Contains("common");
                    string commonFolder = null;
                    if (hasCommon && args.Contains("--common"))
                    {
                        commonFolder = argList[argList.IndexOf("--common") + 1];
                    }

                    bool hasLayout = projectInfo.Contains("layout");
                    string layoutFolder = null;
                    if (hasLayout && args.Contains("--layout"))
                    {
                        layoutFolder = argList[argList.IndexOf("--layout") + 1];
                    }

                    bool hasMap = projectInfo.Contains("map");
                    string mapFolder = null;
                    if (hasMap && args.Contains("--map"))
                    {
                        mapFolder = argList[argList.IndexOf("--map") + 1];
                    }

                    // Passes both the enabled flags and the folder overrides; a null folder means
                    // no override was given on the command line.
                    Deployment.UpdateDeployment(modPath, projectName, displayName, hasSolo, hasCommon, hasLayout, hasMap, soloFolder, commonFolder, layoutFolder, mapFolder);
                    UserInput.Print("\r\nFinished project file update.\r\n", true);
                    Thread.Sleep(1000);
                }
                else
                {
                    UserInput.PrintLogo();
                    // Reached when the mod folder or Gideon.ini is missing, meaning the executable
                    // is not sitting inside a mod.
                    UserInput.EmbedInMod();
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
