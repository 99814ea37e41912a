/*
 * Serves two manifest resources embedded in the setup assembly: a shared library loaded from
 * memory when normal assembly probing fails, and a zipped launcher payload unpacked into a new
 * temp folder. Extraction caches the launcher's folder in static fields, so repeat calls return
 * the same path. CleanupExtractedPayload clears both cached paths and deletes the whole temp root.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.IO.Compression;

namespace CalneTo.Setup
{
    internal static class EmbeddedResources
    {
        public const string SharedDllResourceName = "CalneTo.Setup.CalneTo.Shared.dll";
        public const string PayloadZipResourceName = "CalneTo.Setup.LauncherPayload.zip";

        /// <summary>
        /// Folder that directly contains CalneToLauncher.exe, which may sit below the extraction
        /// root; this is the path callers get back.
        /// </summary>
        private static string _extractedPayloadDirectory;
        /// <summary>
        /// Top temp folder made by one extraction; deleting it removes both the zip copy and the
        /// unpacked payload.
        /// </summary>
        private static string _extractRootDirectory;

        public static void RegisterAssemblyResolver()
        {
            // This must run before code first needs CalneTo.Shared, because the handler is only
            // consulted when that load fails.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
        }

        public static bool HasEmbeddedPayload()
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadZipResourceName) != null;
        }

        public static string ExtractEmbeddedPayloadDirectory()
        {
            // The cached folder is reused only while the launcher file still exists; otherwise a
            // new root with a new GUID is created.
            if (!string.IsNullOrWhiteSpace(_extractedPayloadDirectory) && Directory.Exists(_extractedPayloadDirectory) && File.Exists(Path.Combine(_extractedPayloadDirectory, "CalneToLauncher.exe")))
            {
                return _extractedPayloadDirectory;
            }

            using (var payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadZipResourceName))
            {
                if (payloadStream == null)
                {
                    return null;
                }

                // The "N" format gives 32 hex digits with no hyphens, so every extraction gets a
                // distinct folder name.
                var rootDirectory = Path.Combine(Path.GetTempPath(), "CalneToSetup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(rootDirectory);
                _extractRootDirectory = rootDirectory;
                var zipPath = Path.Combine(rootDirectory, "LauncherPayload.zip");
                using (var fileStream = File.Create(zipPath))
                {
                    payloadStream.CopyTo(fileStream);
                }

                var payloadDirectory = Path.Combine(rootDirectory, "payload");
                Directory.CreateDirectory(payloadDirectory);
                ZipFile.ExtractToDirectory(zipPath, payloadDirectory);

                // If the archive holds the launcher in several folders, the shortest full path
                // wins, so payload\CalneToLauncher.exe beats payload\app\CalneToLauncher.exe.
                var launcherPath = Directory
                    .GetFiles(payloadDirectory, "CalneToLauncher.exe", SearchOption.AllDirectories)
                    .OrderBy(path => path.Length)
                    .FirstOrDefault();
                // The root field is already set at this point, so a later cleanup still deletes
                // the unpacked files.
                if (string.IsNullOrWhiteSpace(launcherPath))
                {
                    throw new InvalidOperationException("The embedded launcher payload does not contain CalneToLauncher.exe.");
                }

                _extractedPayloadDirectory = Path.GetDirectoryName(launcherPath);
                return _extractedPayloadDirectory;
            }
        }

        public static void CleanupExtractedPayload()
        {
            var root = _extractRootDirectory;
            // Both fields are cleared before deletion is tried, so a failed delete still resets
            // the cache.
            _extractedPayloadDirectory = null;
            _extractRootDirectory = null;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return;
            }

            try
            {
                // The delete is recursive, and any error, such as a locked file, is swallowed,
                // which leaves the folder behind.
                Directory.Delete(root, true);
            }
            catch
            {
            }
        }

        private static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                // args.Name is a full display name, and reducing it to the simple name means
                // version and public key token play no part in the match.
                var resolvedName = new AssemblyName(args.Name).Name;
                if (!string.Equals(resolvedName, "CalneTo.Shared", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SharedDllResourceName))
                {
                    if (resourceStream == null)
                    {
                        return null;
                    }

                    using (var memoryStream = new MemoryStream())
                    {
                        resourceStream.CopyTo(memoryStream);
                        return Assembly.Load(memoryStream.ToArray());
                    }
                }
            }
            catch
            {
                // Returning null tells the runtime this handler cannot supply the assembly, so the
                // original load failure stands.
                return null;
            }
        }

    }
}
