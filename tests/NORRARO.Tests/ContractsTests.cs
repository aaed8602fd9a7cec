/*
 * Tests the shared contract types: GameManifest building a manifest from a folder on disk, saving,
 * loading and deleting it by game id, MD5Hasher, and the validity check of SignedMessage. Each
 * test gets a fresh temporary folder holding game/game.exe and game/data/level.dat. The
 * constructor creates it and Dispose deletes it, and xUnit makes a new instance for each test, so
 * no test sees another's files.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NORRARO.WebAPI.Contracts.CDN;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using NORRARO.WebAPI.Contracts.DTO.Responses.Premium;
using NORRARO.WebAPI.Contracts.Helpers;
using Xunit;

namespace NORRARO.Tests
{
    public class ContractsTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps the folders of tests running at the same time apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "contracts-" + Guid.NewGuid().ToString("N"));

        public ContractsTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "game", "data"));
            File.WriteAllText(Path.Combine(folder, "game", "game.exe"), "exe");
            File.WriteAllText(Path.Combine(folder, "game", "data", "level.dat"), "level data");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The reference hash is computed directly over the file bytes, so it can be compared with
        /// what the manifest and the hasher report.
        /// </summary>
        static byte[] Md5(string path)
        {
            using (var md5 = MD5.Create())
                return md5.ComputeHash(File.ReadAllBytes(path));
        }

        [Fact]
        public void CreatedManifestListsTheFolderWithTheHashesOfItsFiles()
        {
            var manifest = new GameManifest();
            var done = new ManualResetEventSlim();
            // The results are read only after HashingComplete has fired, waiting up to five
            // seconds.
            manifest.HashingComplete += (s, e) => done.Set();

            // The folder is passed with a trailing separator, and the listed file paths come out
            // relative to it, such as game.exe and data/level.dat.
            manifest.CreateManifest(7, "Game", Path.Combine(folder, "game") + Path.DirectorySeparatorChar, true);

            Assert.True(done.Wait(5000));
            Assert.False(manifest.IsInvalid);
            Assert.Equal(new[] { "data" }, manifest.FoldersList);
            Assert.Equal(new[] { Path.Combine("data", "level.dat"), "game.exe" }, manifest.FilesList.Select(f => f.FilePath).OrderBy(p => p));
            Assert.All(manifest.FilesList, f => Assert.Equal(Md5(Path.Combine(folder, "game", f.FilePath)), f.CheckSum));
            // 13 bytes is the 3 bytes of "exe" plus the 10 bytes of "level data".
            Assert.Equal(13, manifest.BytesToDownload);
        }

        [Fact]
        public void ManifestOfMissingFolderIsInvalidAndStillCompletes()
        {
            var manifest = new GameManifest();
            var done = new ManualResetEventSlim();
            manifest.HashingComplete += (s, e) => done.Set();

            // A folder that does not exist marks the manifest invalid and still raises
            // HashingComplete, so a caller waiting on the event is not left hanging.
            manifest.CreateManifest(7, "Game", Path.Combine(folder, "missing"), true);

            Assert.True(done.Wait(5000));
            Assert.True(manifest.IsInvalid);
        }

        [Fact]
        public void SavedManifestLoadsBackAndDeleteRemovesIt()
        {
            var manifest = new GameManifest { GameId = 3, InstallDir = "Game", ExePath = "game.exe" };
            // The file's download progress and checksum must survive the save and load round trip.
            manifest.FilesList.Add(new WebAPI.Contracts.DTO.GameFileDTO("game.exe", "http://127.0.0.1/game.exe", 2, 3, new byte[] { 1, 2 }, true));
            manifest.SaveManifestToFile(folder, 3);

            var loaded = GameManifest.LoadManifestFile(3, folder);

            Assert.Equal("game.exe", loaded.ExePath);
            Assert.Equal(2, loaded.FilesList.Single().BytesDownloaded);
            Assert.Equal(new byte[] { 1, 2 }, loaded.FilesList.Single().CheckSum);
            // Loading an id with no saved manifest gives null rather than throwing, and so does
            // loading after DeleteManifest.
            Assert.Null(GameManifest.LoadManifestFile(4, folder));

            GameManifest.DeleteManifest(3, folder);
            Assert.Null(GameManifest.LoadManifestFile(3, folder));
        }

        [Fact]
        public async Task HasherReportsTheMd5OfTheFile()
        {
            var path = Path.Combine(folder, "game", "game.exe");
            var hasher = new MD5Hasher();
            byte[] hash = null;
            // The hash arrives through OnFinished, which has already run by the time HashAsync's
            // task completes.
            hasher.OnFinished += (s, e) => hash = e.Hash;

            await hasher.HashAsync(path);

            Assert.Equal(Md5(path), hash);
        }

        [Fact]
        public void ChangedOrUnsignedMessageIsNotValid()
        {
            var payload = JsonConvert.SerializeObject(new PremiumServiceSetDTO { MachineId = "machine" });
            var message = new SignedMessage { Type = SignedMessage.MessageType.SignedMessage, Payload = payload, Signature = new byte[256] };
            // Replacing the text in the serialized JSON changes the payload but not the signature.
            // The changed payload still extracts, yet IsValid turns false.
            var stored = JsonConvert.DeserializeObject<SignedMessage>(JsonConvert.SerializeObject(message).Replace("machine", "another"));

            Assert.Equal("another", stored.Extract<PremiumServiceSetDTO>().MachineId);
            Assert.False(stored.IsValid);
            // A message with no signature at all is reported invalid rather than throwing.
            Assert.False(new SignedMessage { Type = SignedMessage.MessageType.SignedMessage, Payload = payload }.IsValid);
        }
    }
}
