/*
 * Locates the game folder and executable, checks for and copies the six required archive files,
 * and judges whether a chosen install folder is acceptable. ResolveGameRoot is the shared starting
 * point: it uses the configured GameRoot or, when that is blank or invalid, the launcher's own
 * folder. The executable lookup and NeedsSetup build on it. Each archive helper takes a folder and
 * treats a blank or missing folder as holding none of the files. Folder validation combines
 * NormalizeDirectory with LooksLikeSharedOrMainDiabloInstall and fixed checks for cloud-sync and
 * Program Files locations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    internal static class GamePathService
    {
        /// <summary>
        /// Classic game MPQs the user must provide from their own Diablo II install.
        /// The launcher copies them into the game root.
        /// </summary>
        public static readonly string[] RequiredMpqFiles = new[]
        {
            "d2char.mpq",
            "d2data.mpq",
            "d2music.mpq",
            "d2sfx.mpq",
            "d2speech.mpq",
            "d2video.mpq"
        };

        /// <summary>
        /// Optional MPQs that are reported when present but are not required.
        /// </summary>
        public static readonly string[] IgnoredMpqFiles = new[]
        {
            "Patch_D2.mpq",
            "d2exp.mpq",
            "d2xmusic.mpq",
            "d2xtalk.mpq",
            "d2xvideo.mpq"
        };

        /// <summary>
        /// Strips any folders from the path, accepting either separator, then matches the bare file
        /// name case-insensitively against the required list only. E.g. "Game/D2DATA.MPQ" gives
        /// true and "Patch_D2.mpq" gives false.
        /// </summary>
        public static bool IsUserProvidedGameMpq(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }

            string fileName = Path.GetFileName(relativePath.Trim().Replace('/', '\\'));
            foreach (string required in RequiredMpqFiles)
            {
                if (string.Equals(fileName, required, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static string DefaultGameRootSuggestion()
        {
            // This only builds a path; nothing here creates the folder or stores it in the config.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalneTo");
        }

        public static string ResolveGameRoot(LauncherConfig config)
        {
            if (config != null && !string.IsNullOrWhiteSpace(config.GameRoot))
            {
                // An invalid configured path makes GetFullPath throw, and the empty catch falls
                // through to the launcher folder instead of failing.
                try
                {
                    return NormalizeDirectory(config.GameRoot);
                }
                catch
                {
                }
            }

            return NormalizeDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        public static string GetGameExecutablePath(LauncherConfig config)
        {
            string root = ResolveGameRoot(config);
            // Uses the same fallback name as Normalize, so a config that was never normalized
            // still gives an executable name.
            string exe = config != null && !string.IsNullOrWhiteSpace(config.GameExecutable)
                ? config.GameExecutable
                : "Game.exe";

            return Path.Combine(root, exe);
        }

        public static bool GameExecutableExists(LauncherConfig config)
        {
            if (File.Exists(GetGameExecutablePath(config)))
            {
                return true;
            }

            // A second, fixed executable name in the same root is also accepted.
            string root = ResolveGameRoot(config);
            return File.Exists(Path.Combine(root, "Diablo II.exe"));
        }

        public static bool HasRequiredMpqs(string gameRoot)
        {
            return GetMissingMpqs(gameRoot).Count == 0;
        }

        public static List<string> GetMissingMpqs(string gameRoot)
        {
            List<string> missing = new List<string>();
            // A blank or absent folder reports all six files as missing, so HasRequiredMpqs is
            // false for it.
            if (string.IsNullOrWhiteSpace(gameRoot) || !Directory.Exists(gameRoot))
            {
                missing.AddRange(RequiredMpqFiles);
                return missing;
            }

            foreach (string file in RequiredMpqFiles)
            {
                string path = Path.Combine(gameRoot, file);
                if (!File.Exists(path))
                {
                    missing.Add(file);
                }
            }

            return missing;
        }

        public static List<string> FindPresentMpqs(string sourceFolder)
        {
            List<string> found = new List<string>();
            if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
            {
                return found;
            }

            foreach (string file in RequiredMpqFiles)
            {
                string path = Path.Combine(sourceFolder, file);
                if (File.Exists(path))
                {
                    found.Add(file);
                }
            }

            return found;
        }

        public static List<MpqCheckItem> GetRequiredMpqChecklist(string sourceFolder)
        {
            // Always returns one item per required file, in list order. Each item is marked absent
            // when the folder itself is missing.
            List<MpqCheckItem> items = new List<MpqCheckItem>(RequiredMpqFiles.Length);
            bool folderOk = !string.IsNullOrWhiteSpace(sourceFolder) && Directory.Exists(sourceFolder);
            foreach (string file in RequiredMpqFiles)
            {
                bool present = folderOk && File.Exists(Path.Combine(sourceFolder, file));
                items.Add(new MpqCheckItem { Name = file, Present = present });
            }

            return items;
        }

        /// <summary>
        /// Reports only the optional files; CopyRequiredMpqs never copies them.
        /// </summary>
        public static List<string> FindIgnoredMpqsPresent(string sourceFolder)
        {
            List<string> found = new List<string>();
            if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
            {
                return found;
            }

            foreach (string file in IgnoredMpqFiles)
            {
                string path = Path.Combine(sourceFolder, file);
                if (File.Exists(path))
                {
                    found.Add(file);
                }
            }

            return found;
        }

        public static string TryDetectClassicInstallPath()
        {
            try
            {
                // Reads InstallPath from the current user's registry key. It returns an empty
                // string when the key or value is missing, is not a string, points to a folder
                // that no longer exists, or the read throws.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Blizzard Entertainment\Diablo II"))
                {
                    object value = key != null ? key.GetValue("InstallPath") : null;
                    string path = value as string;
                    if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                    {
                        return NormalizeDirectory(path);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to read the Classic Diablo II InstallPath from the registry.", ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns an error message when the folder is unsuitable as the game root
        /// (main Diablo II install, OneDrive or Program Files), or null when it is acceptable.
        /// </summary>
        public static string ValidateGameRootCandidate(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return "Choose a folder for CalneTo.";
            }

            string full;
            try
            {
                // GetFullPath throws on a malformed path, and that is reported as an invalid
                // folder rather than thrown.
                full = NormalizeDirectory(folder);
            }
            catch
            {
                return "That folder path is not valid.";
            }

            // The checks run in order, and the message of the first failing check is returned.
            // Passing null makes the helper take the leaf folder name from the path.
            if (LooksLikeSharedOrMainDiabloInstall(full, null))
            {
                return "Do not install CalneTo inside your main Diablo II / LoD / Beta folder. Pick a dedicated folder such as %LOCALAPPDATA%\\CalneTo.";
            }

            // Backslashes are forced so the prefix checks compare like with like. The cloud-folder
            // match is a plain substring, so that word anywhere in the path is refused.
            string blockedCheck = full.Replace('/', '\\');
            if (blockedCheck.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Avoid OneDrive folders — updates and Repair can fail there.";
            }

            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // GetFolderPath returns an empty string when a special folder does not exist, and an
            // empty prefix would match every path, so each folder is tested only when it is set.
            if ((!string.IsNullOrEmpty(programFiles) && blockedCheck.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(programFilesX86) && blockedCheck.StartsWith(programFilesX86, StringComparison.OrdinalIgnoreCase)))
            {
                return "Avoid Program Files — Windows may block Install/Repair. Use a folder under your user profile instead.";
            }

            return null;
        }

        public static int CopyRequiredMpqs(string sourceFolder, string destinationFolder, IProgress<string> progress)
        {
            if (string.IsNullOrWhiteSpace(sourceFolder) || !Directory.Exists(sourceFolder))
            {
                throw new DirectoryNotFoundException("The Diablo II source folder was not found.");
            }

            if (string.IsNullOrWhiteSpace(destinationFolder))
            {
                throw new ArgumentException("Destination folder is empty.", "destinationFolder");
            }

            // The destination is created up front, even when no file ends up being copied.
            Directory.CreateDirectory(destinationFolder);

            int copied = 0;
            foreach (string file in RequiredMpqFiles)
            {
                string source = Path.Combine(sourceFolder, file);
                string destination = Path.Combine(destinationFolder, file);

                // Absent source files are skipped silently, so the return value is the number
                // actually copied. E.g. with four of the six present it returns 4, and
                // GetMissingMpqs on the destination can list the rest.
                if (!File.Exists(source))
                {
                    continue;
                }

                if (progress != null)
                {
                    progress.Report("Copying " + file + "…");
                }

                // Existing destination files are overwritten. A copy that throws stops the loop
                // and propagates, leaving earlier copies in place.
                File.Copy(source, destination, overwrite: true);
                copied++;
            }

            return copied;
        }

        public static bool NeedsSetup(LauncherConfig config)
        {
            // With a configured root, setup is needed when that folder is missing or lacks any
            // required file; the executable is not checked on that path. Without a configured
            // root, the launcher folder must hold both the files and the executable to skip setup.
            string root = ResolveGameRoot(config);
            bool hasConfiguredRoot = !string.IsNullOrWhiteSpace(config != null ? config.GameRoot : null);

            if (hasConfiguredRoot)
            {
                if (!Directory.Exists(root))
                {
                    return true;
                }

                return !HasRequiredMpqs(root);
            }

            // Default base folder: no setup needed if the game files already live there.
            if (HasRequiredMpqs(root) && GameExecutableExists(config))
            {
                return false;
            }

            return true;
        }

        public static string NormalizeDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            // A drive root keeps its separator: "C:" alone names the current folder on that drive.
            string full = Path.GetFullPath(path.Trim());
            // E.g. C:\Games\ becomes C:\Games, while C:\ keeps its backslash. GetFullPath
            // exceptions are not caught here, so callers handle them.
            return full.Length > Path.GetPathRoot(full).Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }

        /// <summary>
        /// Detects typical Blizzard D2 installs so CalneTo is not put inside them.
        /// </summary>
        public static bool LooksLikeSharedOrMainDiabloInstall(string gameRoot, string folderName = null)
        {
            // Returns false only when both inputs are blank; either one alone is enough to run the
            // checks.
            if (string.IsNullOrWhiteSpace(gameRoot) && string.IsNullOrWhiteSpace(folderName))
            {
                return false;
            }

            string name = folderName;
            if (string.IsNullOrWhiteSpace(name))
            {
                try
                {
                    // DirectoryInfo.Name is the last path segment. If constructing it throws, the
                    // whole string is used as the name instead.
                    name = new DirectoryInfo(gameRoot).Name;
                }
                catch
                {
                    name = gameRoot;
                }
            }

            // Any ancestor matches as well: "C:\Games\Diablo II\CalneTo" is refused because a
            // parent folder is "Diablo II".
            string check = gameRoot ?? string.Empty;
            if (check.IndexOf("\\Diablo II Beta\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                check.IndexOf("\\Diablo II Beta", StringComparison.OrdinalIgnoreCase) >= 0 ||
                check.IndexOf("\\Diablo II\\", StringComparison.OrdinalIgnoreCase) >= 0 ||
                check.EndsWith("\\Diablo II", StringComparison.OrdinalIgnoreCase) ||
                check.EndsWith("\\Diablo II Beta", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Leaf-name check: any folder name that begins with the prefix is refused, whatever
            // follows it.
            if (string.Equals(name, "Diablo II", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Diablo II Beta", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Diablo II LOD", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "Diablo II Lord of Destruction", StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(name) && name.StartsWith("Diablo II", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return false;
        }

        public const string BattleNetClassicShopUrl = "https://us.shop.battle.net/en-us/product/diablo-ii";
    }

    /// <summary>
    /// One row of the required-file checklist; Mark turns Present into a check or cross symbol for
    /// display.
    /// </summary>
    internal sealed class MpqCheckItem
    {
        public string Name { get; set; }
        public bool Present { get; set; }
        public string Mark { get { return Present ? "✓" : "✗"; } }
    }
}
