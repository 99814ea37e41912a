/*
 * Chooses the render mode from the launcher configuration and, for Glide full-screen, installs and
 * configures the bundled Glide wrapper. Prepare first normalises the mode. In Glide mode it copies
 * glide3x.dll from the launcher's Renderer\Glide folder into the game root when the copies differ,
 * requires the client's D2Glide.dll to be present, then overwrites the wrapper's registry
 * settings, in that order. The returned GraphicsLaunchProfile tells the caller whether to use
 * Glide and whether to add a windowed argument. OpenGlideConfiguration separately starts the
 * wrapper's setup tool.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using CalneTo.Launcher.Models;

namespace CalneTo.Launcher.Services
{
    /// <summary>
    /// Prepares the graphics renderer vendored with the launcher. The Glide path
    /// intentionally supports stock 1.06b clients that already contain D2Glide.dll.
    /// </summary>
    internal sealed class GraphicsProfileService
    {
        /// <summary>
        /// Opened under HKEY_CURRENT_USER in the process's default registry view, unlike the
        /// gateway value, which goes through the 32-bit view.
        /// </summary>
        private const string GlideRegistryPath = @"Software\GLIDE3toOpenGL";
        private const string BundledRendererDirectory = @"Renderer\Glide";
        private const string GlideDllName = "glide3x.dll";
        private const string GlideSetupName = "glide-init.exe";

        /// <summary>
        /// Throws ArgumentNullException for a null config or a blank game root. Throws
        /// FileNotFoundException when the bundled wrapper or D2Glide.dll is missing. Windowed mode
        /// touches no files and no registry values.
        /// </summary>
        public GraphicsLaunchProfile Prepare(LauncherConfig config, string gameRoot)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrWhiteSpace(gameRoot))
            {
                throw new ArgumentNullException("gameRoot");
            }

            string mode = NormalizeMode(config.GraphicsMode, config.WindowedMode);
            bool glideMode = IsGlideMode(mode);

            if (glideMode)
            {
                // The wrapper is copied before the driver check runs, so a missing D2Glide.dll
                // still leaves glide3x.dll installed in the game root.
                EnsureGlideRenderer(gameRoot);
                EnsureNativeGlideDriver(gameRoot);
                WriteGlideSettings(config.PreserveAspectRatio);
            }

            // AddWindowedArgument is true only for the normalised "Windowed" mode, and
            // ApplyWindowController is always false here.
            GraphicsLaunchProfile profile = new GraphicsLaunchProfile
            {
                Mode = mode,
                UseGlide = glideMode,
                AddWindowedArgument = string.Equals(mode, "Windowed", StringComparison.OrdinalIgnoreCase),
                ApplyWindowController = false
            };

            Logger.Info("Graphics profile prepared: mode=" + profile.Mode + ", glide=" + profile.UseGlide + ", preserve4x3=" + config.PreserveAspectRatio);
            return profile;
        }

        /// <summary>
        /// Prefers glide-init.exe under Renderer\Glide beside the launcher and falls back to the
        /// launcher's own directory. When neither exists, the exception carries the fallback path.
        /// The tool starts through the shell, with its own folder as working directory, and is not
        /// waited for.
        /// </summary>
        public void OpenGlideConfiguration()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string bundledSetup = Path.Combine(baseDirectory, BundledRendererDirectory, GlideSetupName);
            string rootSetup = Path.Combine(baseDirectory, GlideSetupName);
            string setupPath = File.Exists(bundledSetup) ? bundledSetup : rootSetup;

            if (!File.Exists(setupPath))
            {
                throw new FileNotFoundException("glide-init.exe is not installed. Rebuild or repair the launcher package so Renderer\\Glide is present.", setupPath);
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = setupPath,
                WorkingDirectory = Path.GetDirectoryName(setupPath),
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Maps any stored mode onto exactly two values. "GlideWindowed" or "Windowed" (any case)
        /// becomes "Windowed". A blank mode becomes "Windowed" only when the older windowed flag is
        /// set. Everything else, unknown names included, becomes "GlideFullscreen". For example,
        /// (null, false) gives "GlideFullscreen", ("", true) gives "Windowed", and ("Other", true)
        /// gives "GlideFullscreen".
        /// </summary>
        public static string NormalizeMode(string mode, bool legacyWindowedMode)
        {
            if (string.Equals(mode, "GlideWindowed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "Windowed", StringComparison.OrdinalIgnoreCase))
            {
                return "Windowed";
            }

            if (string.IsNullOrWhiteSpace(mode) && legacyWindowedMode)
            {
                return "Windowed";
            }

            return "GlideFullscreen";
        }

        /// <summary>
        /// Only "GlideFullscreen" counts, so after NormalizeMode the two possible modes split
        /// cleanly into Glide and non-Glide.
        /// </summary>
        public static bool IsGlideMode(string mode)
        {
            return string.Equals(mode, "GlideFullscreen", StringComparison.OrdinalIgnoreCase);
        }

        private static void EnsureGlideRenderer(string gameRoot)
        {
            string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BundledRendererDirectory, GlideDllName);
            string destination = Path.Combine(gameRoot, GlideDllName);

            if (!File.Exists(source))
            {
                throw new FileNotFoundException("The bundled Glide wrapper is missing. Expected Renderer\\Glide\\glide3x.dll beside the launcher.", source);
            }

            // When the game root already holds an identical file, the copy is skipped and the DLL
            // is not rewritten on every launch. A differing file is overwritten.
            if (File.Exists(destination) && FilesMatch(source, destination))
            {
                return;
            }

            File.Copy(source, destination, true);
            Logger.Info("Installed bundled Sven Glide wrapper: " + destination);
        }

        /// <summary>
        /// Only the file's presence is checked; its content and version are not inspected.
        /// </summary>
        private static void EnsureNativeGlideDriver(string gameRoot)
        {
            string nativeDriver = Path.Combine(gameRoot, "D2Glide.dll");
            if (!File.Exists(nativeDriver))
            {
                throw new FileNotFoundException("D2Glide.dll is missing from the Diablo II 1.06b client. The -3dfx renderer cannot start without the version-correct D2Glide.dll.", nativeDriver);
            }
        }

        /// <summary>
        /// Writes the same fixed set of DWORD values on every Glide launch, so changes made to
        /// these names through glide-init.exe are replaced the next time. Only aspectratio depends
        /// on the configuration: 1 when preserving the aspect ratio, otherwise 0. CreateSubKey
        /// creates the key when needed and opens it writable.
        /// </summary>
        private static void WriteGlideSettings(bool preserveAspectRatio)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(GlideRegistryPath))
            {
                if (key == null)
                {
                    throw new InvalidOperationException("Unable to create the Glide wrapper settings key in the current user registry.");
                }

                key.SetValue("windowed", 0, RegistryValueKind.DWord);
                key.SetValue("desktopresolution", 1, RegistryValueKind.DWord);
                key.SetValue("aspectratio", preserveAspectRatio ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("capturedmouse", 1, RegistryValueKind.DWord);
                key.SetValue("windowextras", 0, RegistryValueKind.DWord);
                key.SetValue("centered", 0, RegistryValueKind.DWord);
                key.SetValue("rememberpos", 0, RegistryValueKind.DWord);
                key.SetValue("vsync", 0, RegistryValueKind.DWord);
                key.SetValue("fpslimit", 100, RegistryValueKind.DWord);
                key.SetValue("refreshrate", 75, RegistryValueKind.DWord);
                key.SetValue("staticview", 0, RegistryValueKind.DWord);
                key.SetValue("english", 1, RegistryValueKind.DWord);
                key.SetValue("texturemem", 108, RegistryValueKind.DWord);
                key.SetValue("texturesize", 10, RegistryValueKind.DWord);
                key.SetValue("32bitrenderwindow", 0, RegistryValueKind.DWord);
                key.SetValue("texturevideos", 1, RegistryValueKind.DWord);
                key.SetValue("bilinear", 1, RegistryValueKind.DWord);
                key.SetValue("shadergamma", 1, RegistryValueKind.DWord);
                key.SetValue("nogamma", 0, RegistryValueKind.DWord);
                key.SetValue("keepcomposition", 0, RegistryValueKind.DWord);
                key.SetValue("supersampling", 0, RegistryValueKind.DWord);
                key.SetValue("GL_EXT_vertex_array", 1, RegistryValueKind.DWord);
                key.SetValue("GL_ATI_fragment_shader", 1, RegistryValueKind.DWord);
                key.SetValue("GL_ARB_fragment_program", 1, RegistryValueKind.DWord);
                key.SetValue("GL_EXT_paletted_texture", 1, RegistryValueKind.DWord);
                key.SetValue("GL_EXT_shared_texture_palette", 1, RegistryValueKind.DWord);
                key.SetValue("GL_EXT_packed_pixels", 1, RegistryValueKind.DWord);
                key.SetValue("GL_EXT_texture_env_combine", 1, RegistryValueKind.DWord);
                key.SetValue("WGL_EXT_swap_control", 1, RegistryValueKind.DWord);
                key.SetValue("WGL_ARB_render_texture", 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Compares file sizes first, so hashing happens only when the sizes are equal. It then
        /// compares the SHA-256 digests of both files byte by byte. Each file is opened read-only
        /// and only for the length of the check.
        /// </summary>
        private static bool FilesMatch(string firstPath, string secondPath)
        {
            FileInfo first = new FileInfo(firstPath);
            FileInfo second = new FileInfo(secondPath);
            if (first.Length != second.Length)
            {
                return false;
            }

            using (SHA256 sha = SHA256.Create())
            using (FileStream firstStream = File.OpenRead(firstPath))
            using (FileStream secondStream = File.OpenRead(secondPath))
            {
                byte[] firstHash = sha.ComputeHash(firstStream);
                byte[] secondHash = sha.ComputeHash(secondStream);
                if (firstHash.Length != secondHash.Length)
                {
                    return false;
                }

                for (int i = 0; i < firstHash.Length; i++)
                {
                    if (firstHash[i] != secondHash[i])
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Result of Prepare. When built there, Mode is one of the two normalised values and UseGlide
    /// is true exactly for "GlideFullscreen".
    /// </summary>
    internal sealed class GraphicsLaunchProfile
    {
        public string Mode { get; set; }
        public bool UseGlide { get; set; }
        public bool AddWindowedArgument { get; set; }
        public bool ApplyWindowController { get; set; }
    }
}
