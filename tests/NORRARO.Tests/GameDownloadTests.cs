/*
 * Runs the client's game download against an in-process ApiServer serving the sample data beside
 * ApiServer.DefaultDataFile. ClientServerFixture starts the server and logs the player in once for
 * the whole Client server collection. Each test then points the client's content path at its own
 * temporary root, with Content and Cache folders under it. Run drives a whole GameDownload and
 * returns the errors it raised and the files it fetched, while the last two tests drive a single
 * FileDownload. Expected bytes are read from the server's own files, so the tests check exact
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NORRARO.WebAPI.Contracts.CDN;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Server;
using NORRAROClient.Enums;
using NORRAROClient.Helpers;
using NORRAROClient.Utilities;
using Xunit;

namespace NORRARO.Tests
{
    /// <summary>
    /// The server stand-in at the client's ApiServerAddress (App.config), with the player logged in.
    /// </summary>
    public class ClientServerFixture : IDisposable
    {
        public ClientServerFixture()
        {
            // The port is taken from the client's configured ApiServerAddress, so APIClientHelper
            // reaches this server without any change to the client's configuration.
            Server = new ApiServer(ApiServer.DefaultDataFile, new Uri(ConfigurationManager.AppSettings["ApiServerAddress"]).Port);
            Server.Start();
            // The constructor cannot await, so it blocks on the login; the requests made later in
            // the tests then run as the logged-in player.
            APIClientHelper.Instance.Client.Login("player@example.com", "player-password").GetAwaiter().GetResult();
        }

        public ApiServer Server { get; }

        public void Dispose()
        {
            // xUnit disposes a collection fixture after the last test of the collection, so the
            // server stays up for all of them.
            Server.Dispose();
        }
    }

    // Not run beside other tests: they may reload the client's settings, which hold the content path.
    [CollectionDefinition("Client server", DisableParallelization = true)]
    public class ClientServerCollection : ICollectionFixture<ClientServerFixture>
    {
    }

    [Collection("Client server")]
    public class GameDownloadTests : IDisposable
    {
        /// <summary>
        /// Every test instance gets its own root, and Dispose deletes the whole tree.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "norraro-download-" + Guid.NewGuid().ToString("N"));
        private readonly string content;
        private readonly string cache;

        public GameDownloadTests(ClientServerFixture fixture)
        {
            content = Path.Combine(root, "Content");
            cache = Path.Combine(root, "Cache");
            SettingsHelper.Instance.ContentPath = content;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The folder is relative to the data file's directory; for example, "games/1/1.0" with
        /// "Data/level.dat" reads the level file that version 1.0 serves.
        /// </summary>
        private static byte[] ServerFile(string folder, string path)
        {
            return File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(ApiServer.DefaultDataFile), folder, path));
        }

        /// <summary>
        /// Runs the download to DONE or to a failed state; returns the errors and the files fetched.
        /// </summary>
        private async Task<Tuple<List<DownloadError>, List<string>>> Run(int gameId, string version, Action<GameDownload> prepare = null)
        {
            var download = new GameDownload(gameId, content, cache, false, version);
            prepare?.Invoke(download);
            var errors = new List<DownloadError>();
            var fetched = new List<string>();
            var ended = new TaskCompletionSource<bool>();
            // CurrentFileName is read when each file is enqueued, so a file fetched twice appears
            // twice in the list.
            download.FileEnqueued += (s, e) => fetched.Add(download.CurrentFileName);
            download.OnFinished += (s, e) => ended.TrySetResult(true);
            download.OnError += (s, e) =>
            {
                errors.Add(e.Error);
                // An error ends the run only when the status is SERVER_ERROR or ERROR; other
                // errors are recorded while the download goes on.
                if (download.DownloadStatus == DownloadStatus.SERVER_ERROR || download.DownloadStatus == DownloadStatus.ERROR)
                {
                    ended.TrySetResult(false);
                }
            };

            download.Start();

            // The ten-second delay bounds the wait: if the delay task wins, Assert.Same fails
            // instead of the test hanging.
            Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(10000)));
            return Tuple.Create(errors, fetched);
        }

        [Fact]
        public async Task GameDownloadsIntoTheContentFolder()
        {
            var result = await Run(1, "1.0");

            Assert.Empty(result.Item1);
            foreach (var path in new[] { "SampleGame.exe", "readme.txt", "Data\\level.dat", "Data\\empty.cfg" })
            {
                // On disk the paths use backslashes, while the server's folders take forward
                // slashes.
                Assert.Equal(ServerFile("games/1/1.0", path.Replace('\\', '/')), File.ReadAllBytes(Path.Combine(content, "SampleGame", path)));
            }
            // The game's folder in the cache is gone once the download is done, and the saved
            // manifest marks every file as fully downloaded.
            Assert.False(Directory.Exists(Path.Combine(cache, "SampleGame")));
            var manifest = GameManifest.LoadManifestFile(1, content);
            Assert.Equal(4, manifest.FilesList.Count);
            Assert.All(manifest.FilesList, f => Assert.Equal(f.BytesToDownload, f.BytesDownloaded));
        }

        [Fact]
        public async Task WrongChecksumIsFetchedOnceMoreThenFails()
        {
            // Game 2 is requested with no version. One checksum error is reported after Game.exe
            // has been fetched twice, and the failing file is not left in the content folder.
            var result = await Run(2, null);

            Assert.Equal(DownloadError.CHECKSUM_ERROR, Assert.Single(result.Item1));
            Assert.Equal(new[] { "Game.exe", "Game.exe" }, result.Item2);
            Assert.False(File.Exists(Path.Combine(content, "BrokenGame", "Game.exe")));
        }

        [Fact]
        public async Task ZippedFileFailingItsCheckIsFetchedAndUnpackedAgain()
        {
            var damaged = false;

            // The unpacked level file is damaged on disk once, just before its check.
            var result = await Run(1, "1.0", download => download.DownloadStatusChanged += (s, e) =>
            {
                // The handler is attached through prepare, before Start, so it sees the first
                // change to VALIDATING. The damaged flag limits the damage to that first check, so
                // the second fetch can pass.
                if (download.DownloadStatus == DownloadStatus.VALIDATING && download.CurrentFileName.EndsWith("level.dat") && !damaged)
                {
                    damaged = true;
                    var path = Path.Combine(cache, "SampleGame", "Data\\level.dat");
                    var bytes = File.ReadAllBytes(path);
                    // Flipping every bit of the first byte makes the content differ from the
                    // server copy, whatever that byte was.
                    bytes[0] ^= 0xFF;
                    File.WriteAllBytes(path, bytes);
                }
            });

            Assert.Empty(result.Item1);
            // The level file is fetched twice with no error reported, and the unpacked copy
            // finally equals the server's.
            Assert.Equal(2, result.Item2.Count(f => f.EndsWith("level.dat")));
            Assert.Equal(ServerFile("games/1/1.0", "Data/level.dat"), File.ReadAllBytes(Path.Combine(content, "SampleGame", "Data\\level.dat")));
        }

        [Fact]
        public async Task NewerVersionFetchesOnlyChangedFilesAndDropsOldOnes()
        {
            await Run(1, "1.0");

            // Of 1.1's three files only SampleGame.exe is fetched. This shows that level.dat as
            // installed from 1.0 already matched 1.1, and that readme.txt, which 1.1 lacks, is
            // deleted.
            var result = await Run(1, "1.1");

            Assert.Empty(result.Item1);
            Assert.Equal(new[] { "SampleGame.exe" }, result.Item2);
            Assert.Equal(ServerFile("games/1/1.1", "SampleGame.exe"), File.ReadAllBytes(Path.Combine(content, "SampleGame", "SampleGame.exe")));
            Assert.Equal(ServerFile("games/1/1.1", "Data/level.dat"), File.ReadAllBytes(Path.Combine(content, "SampleGame", "Data\\level.dat")));
            Assert.False(File.Exists(Path.Combine(content, "SampleGame", "readme.txt")));
            Assert.Equal(3, GameManifest.LoadManifestFile(1, content).FilesList.Count);
        }

        [Fact]
        public async Task UpdateRemovesAFolderTheNewVersionDrops()
        {
            await Run(1, "1.0");
            // The installed version also had a folder with a file in it, which 1.1 no longer has.
            var installed = GameManifest.LoadManifestFile(1, content);
            // The folder and its file are added both to the saved manifest and on disk, so the
            // update sees an installed folder that 1.1 does not list.
            installed.FoldersList.Add("Old");
            installed.FilesList.Add(new GameFileDTO(Path.Combine("Old", "notes.txt"), null, 5, 5, new byte[16], false) { UncompressedBytes = 5 });
            installed.SaveManifestToFile(content, 1);
            Directory.CreateDirectory(Path.Combine(content, "SampleGame", "Old"));
            File.WriteAllText(Path.Combine(content, "SampleGame", "Old", "notes.txt"), "notes");

            var result = await Run(1, "1.1");

            Assert.Empty(result.Item1);
            // The whole folder is removed, not just the file in it.
            Assert.False(Directory.Exists(Path.Combine(content, "SampleGame", "Old")));
            Assert.Equal(ServerFile("games/1/1.1", "SampleGame.exe"), File.ReadAllBytes(Path.Combine(content, "SampleGame", "SampleGame.exe")));
        }

        [Fact]
        public async Task PausedFileResumesWithARangeRequest()
        {
            // The 1.1 manifest is fetched through the client to get the file entry with its URL
            // and checksum.
            var manifest = JsonConvert.DeserializeObject<GameManifestDTO>(await APIClientHelper.Instance.Client.Secure.GetManifestStringForGame(1, "1.1"));
            var gameFile = manifest.FilesList.Single(f => f.FilePath == "SampleGame.exe");
            var expected = ServerFile("games/1/1.1", "SampleGame.exe");
            // What a paused download leaves: the first bytes written into the allocated file.
            Directory.CreateDirectory(cache);
            // The partial file has the full length, with zeros after the first 20 bytes.
            // BytesDownloaded tells the download to go on from byte 20.
            var partial = new byte[expected.Length];
            Array.Copy(expected, partial, 20);
            File.WriteAllBytes(Path.Combine(cache, "SampleGame.exe"), partial);
            gameFile.BytesDownloaded = 20;
            var download = new FileDownload(cache, gameFile, 1);
            var resumed = false;
            download.OnResumed += (s, e) => resumed = true;
            // The download is paused before it starts, so Start takes the resume path and raises
            // OnResumed.
            download.Pause();

            await download.Start();

            Assert.True(resumed);
            Assert.Equal(DownloadStatus.DONE, download.DownloadStatus);
            // The 20 kept bytes plus the resumed remainder must equal the whole server file.
            Assert.Equal(expected, File.ReadAllBytes(download.FilePath));
        }

        [Fact]
        public async Task FileThatFailedOnAnErrorIsFetchedOnTheNextStart()
        {
            var manifest = JsonConvert.DeserializeObject<GameManifestDTO>(await APIClientHelper.Instance.Client.Secure.GetManifestStringForGame(1, "1.1"));
            var gameFile = manifest.FilesList.Single(f => f.FilePath == "SampleGame.exe");
            var expected = ServerFile("games/1/1.1", "SampleGame.exe");
            // A second server that is not listening yet, so the first attempt cannot connect.
            using (var server = new ApiServer(ApiServer.DefaultDataFile, 0))
            {
                // The file's path and query are moved onto the second server. The leading slash is
                // trimmed because Address already ends with one, so a URL ending in /files/x
                // becomes Address plus files/x.
                gameFile.DownloadURL = server.Address + new Uri(gameFile.DownloadURL).PathAndQuery.TrimStart('/');
                Directory.CreateDirectory(cache);
                File.WriteAllBytes(Path.Combine(cache, "SampleGame.exe"), new byte[expected.Length]);
                var download = new FileDownload(cache, gameFile, 1, true);
                await download.Start();
                // The same FileDownload object is started again once the server is listening, and
                // this time it ends DONE with the full file.
                Assert.Equal(DownloadStatus.SERVER_ERROR, download.DownloadStatus);
                server.Start();

                await download.Start();

                Assert.Equal(DownloadStatus.DONE, download.DownloadStatus);
                Assert.Equal(expected, File.ReadAllBytes(download.FilePath));
            }
        }
    }
}
