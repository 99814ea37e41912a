/*
 * Remembers which launcher folder last completed first-run setup by writing that folder's full
 * path to a text file under the user's local application data. The check succeeds only when the
 * stored path matches the current base directory, compared case-insensitively after both are
 * normalized, so a launcher run from another folder goes through first run again. Read and write
 * failures are logged and never thrown, and a failed read counts as not completed.
 */
using System;
using System.IO;

namespace CalneTo.Launcher.Services
{
    internal static class FirstRunService
    {
        private const string StateFileName = "first-run-location.txt";

        public static bool HasCompletedForCurrentLauncher()
        {
            return HasCompletedFirstRunForFolder(NormalizeDirectory(AppDomain.CurrentDomain.BaseDirectory));
        }

        public static void MarkCompletedForCurrentLauncher()
        {
            SaveCompletedFolder(NormalizeDirectory(AppDomain.CurrentDomain.BaseDirectory));
        }

        private static bool HasCompletedFirstRunForFolder(string launcherFolder)
        {
            try
            {
                string path = GetStateFilePath();
                if (!File.Exists(path))
                {
                    return false;
                }

                // Trim drops surrounding whitespace such as a trailing newline. The saved text is
                // then normalized the same way as the current folder, so both sides of the
                // comparison match in form.
                string saved = NormalizeDirectory(File.ReadAllText(path).Trim());
                return string.Equals(saved, launcherFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to read the CalneTo first-run state.", ex);
                return false;
            }
        }

        private static void SaveCompletedFolder(string launcherFolder)
        {
            try
            {
                string path = GetStateFilePath();
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // Only one folder is stored, so marking a new location replaces the previous one.
                File.WriteAllText(path, launcherFolder);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to save the CalneTo first-run state.", ex);
            }
        }

        private static string GetStateFilePath()
        {
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The file is kept outside the launcher folder, so replacing or deleting that folder
            // does not erase it.
            return Path.Combine(localApp, "CalneTo", "Launcher", StateFileName);
        }

        private static string NormalizeDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            try
            {
                // This also strips the separator from a drive root, e.g. C:\ becomes C:. Both
                // sides of the comparison pass through this method, so they stay consistent.
                return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                // If GetFullPath rejects the path, the trimmed raw text is used so the comparison
                // can still run.
                return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
        }
    }
}
