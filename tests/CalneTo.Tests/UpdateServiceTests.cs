/*
 * Exercises the client updater against a local TestServer. Serve publishes a file's content and
 * returns its manifest entry with size and hash. Publish serializes the manifest, signs it with
 * the private key from the test output folder and serves both files. The tests cover a signed
 * install that skips classic MPQs, trusting saved state unless the check is manual, rejecting a
 * bad signature even with a cached manifest, falling back to the cached manifest, and mirror
 * fallback in which no file is installed unless every file verifies.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalneTo.Launcher.Models;
using CalneTo.Launcher.Services;
using Xunit;

namespace CalneTo.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so each test gets its
    /// own server, game root and config.
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        private readonly UpdateService _service = new UpdateService();
        private readonly string _root = TestServer.NewFolder();
        private readonly LauncherConfig _config;

        public UpdateServiceTests()
        {
            _config = LauncherConfig.CreateDefault();
            _config.GameRoot = _root;
            _config.ManifestUrl = _server.BaseUrl + "manifest.json";
            _config.ManifestSignatureUrl = _server.BaseUrl + "manifest.sig";
            _config.AllowInsecureHttp = true;
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        /// <summary>
        /// servedAt lets the content live at a different URL path than its manifest path. For
        /// example, Serve("Game.exe", "game", "mirror/Game.exe") serves the bytes at
        /// client/mirror/Game.exe while the entry still says Game.exe.
        /// </summary>
        private ManifestFile Serve(string path, string content, string servedAt = null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            _server.Files["client/" + (servedAt ?? path)] = bytes;
            using (SHA256 sha = SHA256.Create())
            {
                // The size is the byte count of the UTF-8 content, and the hash is uppercase hex
                // without dashes, matching the form of the launcher update test.
                return new ManifestFile { Path = path, Size = bytes.Length, Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "") };
            }
        }

        private void Publish(params ManifestFile[] files)
        {
            UpdateManifest manifest = new UpdateManifest { Build = "b1", BaseUrl = _server.BaseUrl + "client/", Files = files.ToList() };
            // Patch_D2.mpq is served only under client/mpq/, so MPQ files are expected to download
            // from this base rather than from BaseUrl.
            manifest.MpqBaseUrls.Add(_server.BaseUrl + "client/mpq");
            // The signature covers these exact bytes, so the served manifest must be the same
            // array that is signed.
            byte[] bytes = Encoding.UTF8.GetBytes(JsonService.Serialize(manifest));
            _server.Files["manifest.json"] = bytes;
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-private-key.xml")));
                // The signature is an RSA signature over the SHA-256 of the manifest bytes, sent
                // as Base64 text.
                _server.Files["manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(bytes, "SHA256")));
            }
        }

        private Task<UpdateCheckResult> CheckAsync(bool manual = false)
        {
            // Non-manual checks are the default, and progress and cancellation are not used.
            return _service.CheckAsync(_config, manual, null, CancellationToken.None);
        }

        [Fact]
        public async Task SignedCheckInstallsMissingFilesAndSkipsClassicMpqs()
        {
            _config.RequireSignedManifest = true;
            Publish(Serve("Game.exe", "game"), Serve("data/global.txt", "global"), Serve("d2data.mpq", "classic"));

            UpdateCheckResult first = await CheckAsync();
            // d2data.mpq is in the manifest but is expected to be left out of the updates, and it
            // is never installed.
            Assert.Equal(new[] { "Game.exe", "data/global.txt" }, first.Updates.Select(u => u.ManifestFile.Path));

            await _service.ApplyAsync(_config, first, null, CancellationToken.None);
            Assert.Equal("global", File.ReadAllText(Path.Combine(_root, "data", "global.txt")));
            Assert.False(File.Exists(Path.Combine(_root, "d2data.mpq")));
            // After the apply, a second check finds nothing to do.
            Assert.Empty((await CheckAsync()).Updates);
        }

        [Fact]
        public async Task OnlyManualCheckHashesFilesTheSavedStateVouchesFor()
        {
            Publish(Serve("Game.exe", "game"));
            await _service.ApplyAsync(_config, await CheckAsync(), null, CancellationToken.None);

            // A whole second survives the file system's time precision, so the saved state can
            // vouch for the file again.
            string game = Path.Combine(_root, "Game.exe");
            DateTime written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(game, written);
            Assert.Empty((await CheckAsync()).Updates);
            // "gam3" has the same length as "game", and the timestamp is restored, so size and
            // time still match the saved state and only hashing can reveal the change.
            File.WriteAllText(game, "gam3");
            File.SetLastWriteTimeUtc(game, written);

            // An automatic check trusts the saved state, while a manual check rehashes the file
            // and finds the one changed file.
            Assert.Empty((await CheckAsync()).Updates);
            Assert.Single((await CheckAsync(manual: true)).Updates);
        }

        [Fact]
        public async Task WrongSignatureThrowsEvenWithACachedManifest()
        {
            Publish(Serve("Game.exe", "game"));
            // This first check runs without a signature requirement, so the manifest is cached
            // before the signature is replaced.
            await CheckAsync();
            _config.RequireSignedManifest = true;
            // Replaces the signature with one that cannot verify the served manifest.
            _server.Files["manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(new byte[256]));

            // The check must fail instead of falling back to the cached manifest.
            await Assert.ThrowsAsync<InvalidDataException>(() => CheckAsync());
        }

        [Fact]
        public async Task UnreachableManifestFallsBackToTheCachedCopy()
        {
            Publish(Serve("Game.exe", "game"));
            await CheckAsync();
            // Nothing listens on a fresh free port, so fetching the manifest fails.
            _config.ManifestUrl = "http://127.0.0.1:" + TestServer.FreePort() + "/manifest.json";

            UpdateCheckResult result = await CheckAsync();
            Assert.True(result.UsedCachedManifest);
            // Game.exe was never installed, so the cached manifest still lists it as an update.
            Assert.Equal("Game.exe", result.Updates.Single().ManifestFile.Path);
        }

        [Fact]
        public async Task DownloadsFallBackToMirrorsAndNeverInstallUnverifiedFiles()
        {
            ManifestFile game = Serve("Game.exe", "game", "mirror/Game.exe");
            // The relative Url resolves against BaseUrl to client/Game.exe, which serves "evil"
            // and fails the hash, so only the mirror can supply the right bytes.
            game.Url = "Game.exe";
            game.Mirrors.Add(_server.BaseUrl + "client/mirror/Game.exe");
            _server.Files["client/Game.exe"] = Encoding.UTF8.GetBytes("evil");
            ManifestFile patch = Serve("Patch_D2.mpq", "patch", "mpq/Patch_D2.mpq");
            // The right content sits at a path that no URL points to, while the primary URL serves
            // junk and there is no mirror, so broken.dll can never verify.
            ManifestFile broken = Serve("broken.dll", "good", "nowhere/broken.dll");
            _server.Files["client/broken.dll"] = Encoding.UTF8.GetBytes("junk");
            Publish(game, patch, broken);

            UpdateCheckResult result = await CheckAsync();
            // One unverifiable file fails the whole apply. Even Game.exe, which verified through
            // its mirror, must not be installed, and the staging folder must be removed.
            await Assert.ThrowsAsync<InvalidDataException>(() => _service.ApplyAsync(_config, result, null, CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(_root, "Game.exe")));
            Assert.False(Directory.Exists(Path.Combine(_root, ".calneto-client-update")));

            // With broken.dll dropped, the same result must install Game.exe from its mirror and
            // Patch_D2.mpq from the MPQ base.
            result.Updates.RemoveAll(u => u.ManifestFile.Path == "broken.dll");
            await _service.ApplyAsync(_config, result, null, CancellationToken.None);
            Assert.Equal("game", File.ReadAllText(Path.Combine(_root, "Game.exe")));
            Assert.Equal("patch", File.ReadAllText(Path.Combine(_root, "Patch_D2.mpq")));
        }
    }
}
