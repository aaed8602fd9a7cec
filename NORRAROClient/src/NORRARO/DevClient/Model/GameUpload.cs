/*
 * Uploads one game version's files and its manifest to Azure blob storage, reporting each step
 * through the publisher view model's log. SetupConnection must run first: it stores in
 * connectionString the write-access container URI that UploadPackage and UploadManifest build on.
 * ForceUpload then runs UploadPackage. That method indexes existing blobs by MD5 across all
 * version sets, tells the server the upload begins, and sends files one at a time,
 * gzip-compressing larger ones through a shared temp file or reusing blobs with matching
 * checksums. Finally it uploads the manifest, tells the server it finished and deletes blobs in
 * the version folder that the manifest does not list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BlobTransferUI;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using NORRARO.ClientCommunication;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.CDN;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Proxy.Exceptions;
using NORRARO.WebAPI.Contracts.DTO.Responses.Publisher;
using NORRAROClient.Exceptions;
using NORRAROClient.Helpers;
using NORRAROClient.Publisher.ViewModels;
using NORRAROClient.Publisher.Views;

namespace NORRARO.DevClient.Model
{
    class GameUpload
    {
        /// <summary>
        /// Starts false and changes only through the IsValid setter; Fail clears it.
        /// </summary>
        private bool isValid;
        /// <summary>
        /// Version set names; FindExistingFiles asks for read access to each one to gather blobs
        /// that can be reused.
        /// </summary>
        private readonly List<string> allVersionSets;
        private readonly GameManifest manifest;
        private readonly PublisherViewModel publisherVM;
        private readonly APIClientHelper api;
        /// <summary>
        /// Only its VersionId is read, to build the details page link opened once the upload
        /// finishes.
        /// </summary>
        private WriteAccessGrantForGameVersionSet grant;
        private const string TempDirectoryName = "CyvoVexUploaderTemp";
        /// <summary>
        /// Full path of the temp folder, set by CreateTempFolder; compressed files are written here
        /// before transfer.
        /// </summary>
        private string tempdirectoryPath;
        /// <summary>
        /// Paces the upload loop: each Set releases one WaitOne and then resets. A Set made before
        /// the wait, as when a reused or copied blob finishes synchronously, is kept until the wait
        /// consumes it.
        /// </summary>
        private AutoResetEvent fileUploadDone = new AutoResetEvent(false);
        private string connectionString;
        /// <summary>
        /// Written by the transfer-completed handler when a transfer fails, and checked after each
        /// file's wait, where a non-null value makes the loop fail.
        /// </summary>
        private Exception transferError;
        private PublisherWindow window;

        public GameUpload(GameManifest manifest, PublisherViewModel publisherVM, List<string> allVersionSets, WriteAccessGrantForGameVersionSet grant, PublisherWindow window)
        {
            this.grant = grant;
            this.manifest = manifest;
            this.publisherVM = publisherVM;
            api = APIClientHelper.Instance;
            this.window = window;
            this.allVersionSets = allVersionSets;
        }

        /// <summary>
        /// True only when a manifest exists and the flag was set; since the flag defaults to false,
        /// a caller has to set it to true before ForceUpload does anything.
        /// </summary>
        public bool IsValid {
            get { return manifest != null && isValid; }
            set { isValid = value; }
        }

        /// <summary>
        /// Errors from the upload, including the CyvoVexException that Fail throws, are logged
        /// rather than rethrown, and the finally block clears IsBusy on every path through the try.
        /// </summary>
        public async Task ForceUpload()
        {
            if (!IsValid)
            {
                publisherVM.Log("Uploading failed validation #2");
                return;
            }
            try
            {
                await UploadPackage();
            }
            catch (Exception e)
            {
                publisherVM.Log("There was an error during upload: " + Environment.NewLine + e);
            }
            finally
            {
                publisherVM.IsBusy = false;
            }
        }

        /// <summary>
        /// Has to complete before ForceUpload, because UploadPackage builds its container from
        /// connectionString. A missing manifest or a GameId below 1 fails before any API call, and
        /// every failure reaches the caller as the exception Fail throws.
        /// </summary>
        public async Task SetupConnection()
        {
            if (manifest == null || manifest.GameId < 1)
            {
                Fail("Manifest is invalid. Can't continue.");
                return;
            }

            try
            {
                // The returned string is later passed to new Uri to build the CloudBlobContainer,
                // so it has to be a complete container URI.
                connectionString = await api.Client.Publisher.GetWriteAccessForGameVersionSet(manifest.GameId, manifest.Version);
                publisherVM.Log("Write access granted for game: " + manifest.Name);
            }
            catch (APIClientException e)
            {
                // Fail throws a CyvoVexException, so this catch converts an API error into that
                // exception.
                Fail(e.Error == APIErrors.VersionSetNotEditable ? "This version set cannot be edited." : e.HumanReadableError);
            }
        }

        /// <summary>
        /// Always throws after clearing validity and logging, so no line after a call to Fail runs.
        /// </summary>
        private void Fail(string msg)
        {
            IsValid = false;
            publisherVM.Log(msg);
            throw new CyvoVexException(msg);
        }

        private async Task UploadPackage()
        {
            // Recreates an empty temp folder, so a compressed file left from an earlier run is
            // gone before any transfer begins.
            CreateTempFolder();

            var container = new CloudBlobContainer(new Uri(connectionString));

            publisherVM.IsBusy = true;
            int i = 1;
            var total = manifest.FilesList.Count;
            publisherVM.Log("Connecting to content server... ", false);

            Dictionary<string, CloudBlockBlob> existingFiles;
            try
            {
                // Built before any transfer so each file can be matched by MD5 against blobs
                // already stored in any version set.
                existingFiles = await FindExistingFiles(manifest);
            }
            catch (StorageException)
            {
                // A storage error only logs and returns, so ForceUpload ends without an exception
                // and without ever notifying the server.
                publisherVM.Log("There was an error connecting to content server. Contact us.");
                return;
            }
            catch (Exception)
            {
                Fail("Unknown error.");
                throw;
            }

            publisherVM.Log("done!");

            publisherVM.Log("Notifying server about upload.");
            // Blocks until the server accepts the start; transfers begin only after this.
            api.Client.Publisher.BeginUpload(manifest).Wait(); 

            publisherVM.Log("Server is awaiting files. Starting transfers.");

            foreach (var file in manifest.FilesList) {
                // Post-increment gives 1-based positions: with three files the prefixes are (1/3),
                // (2/3) and (3/3).
                publisherVM.Log("(" + i++ + "/" + total + ") ", false);
                UploadSingleGameFile(container, file, manifest.Version, existingFiles);
                // Each file must signal fileUploadDone through FinishSingleFileUpload before the loop
                // continues, so transfers run one at a time and all of them share one temp gzip
                // file. A file whose transfer never completes blocks this loop forever; a failed
                // transfer signals it too and ends the upload here.
                fileUploadDone.WaitOne();
                if (transferError != null) Fail("Transfer failed: " + transferError.Message);
            }

            // Summed only after the loop, because FinishSingleFileUpload replaces each file's
            // BytesToDownload with its stored blob length, and compression sets UncompressedBytes.
            // For example, files stored as 400 and 1000 bytes give 1400.
            manifest.BytesToDownload = manifest.FilesList.Select(x => x.BytesToDownload).Sum();
            manifest.BytesUncompressed = manifest.FilesList.Select(x => x.UncompressedBytes).Sum();
            // The manifest JSON is written after the totals so it carries them.
            UploadManifest(manifest);

            publisherVM.Log("Transfer complete. Asking server to confirm...");
            api.Client.Publisher.FinishUpload(manifest).Wait(); 
            publisherVM.Log("Server acknowledged. Upload complete.");

            DeleteTempFolder();
            // Runs after the server acknowledged; its pass or fail result only shows in the log.
            VerifyRemoteContentAndDeleteLeftoverFiles(container, manifest);

            publisherVM.IsBusy = false;
            publisherVM.Status = "";
           
            publisherVM.Log("Done uploading files. You can continue processing this version set on the website.");

            // UseShellExecute lets the URL open in the default browser.
            Process.Start(new ProcessStartInfo(APIClientHelper.Instance.Client.ServerAddress + "Publisher/VersionSet/Details/" + grant.VersionId){UseShellExecute = true});
        }

        /// <summary>
        /// Lists every blob under the version prefix and ticks each one off against the manifest's
        /// file paths. Blobs not in the manifest are deleted, and manifest paths never seen are
        /// reported as missing. Returns true only when every manifest path was found; ToDictionary
        /// throws if two manifest files share a FilePath.
        /// </summary>
        private bool VerifyRemoteContentAndDeleteLeftoverFiles(CloudBlobContainer container, GameManifest manifest)
        {
            publisherVM.Log("Starting validation.");

            var blobs = container.ListBlobs(manifest.Version + "/", true, BlobListingDetails.Metadata).ToList();
            var filesDictionary = manifest.FilesList.ToDictionary(file => file.FilePath);

            foreach (var listBlobItem in blobs) {
                var path = ExtractPathWithoutVersion(listBlobItem);
                if (filesDictionary.ContainsKey(path))
                {
                    filesDictionary.Remove(path);
                }
                else
                {
                    publisherVM.Log("Deleting file: " + path + ", because it was not uploaded with this set.");
                    ((CloudBlockBlob)listBlobItem).Delete();
                }
            }

            if (filesDictionary.Count > 0)
            {
                publisherVM.Log("" + filesDictionary.Count + " files were not found on the server:");

                foreach (var key in filesDictionary.Keys)
                {
                    publisherVM.Log(key);
                }

                publisherVM.Log("Please try uploading again.");
                return false;
            }

            publisherVM.Log("All files exist on server. Validation complete. You can close this window safely.");
            return true;
        }

        /// <summary>
        /// Turns a blob URI into a relative path with backslashes. For example,
        /// /container/ver/sub/a.txt becomes the segments /, container/, ver/, sub/ and a.txt once
        /// the slashes are re-added, and skipping three gives sub\a.txt. Fewer than four segments
        /// yields null.
        /// </summary>
        private static string ExtractPathWithoutVersion(IListBlobItem listBlobItem)
        {
            var split = listBlobItem.Uri.LocalPath.Split('/').ToList();
            //delete the versionname from the path. e.g. /cyvovex/game_11_cyvovex-main-2.2/version5/CyvoVex.exe
            for (int i = 0; i < split.Count - 1; i++) { split[i] += "/";}
            if (split.Count > 0 && listBlobItem.Uri.DnsSafeHost == "127.0.0.1") {
                split.RemoveAt(1);
            }

            if (split.Count() < 4)
            {
                return null;
            }
            return split.Skip(3).Aggregate((i, j) => i + j).Replace('/', '\\');
        }

        /// <summary>
        /// Starts one file's transfer and returns. Completion arrives later through fileUploadDone,
        /// either from the transferer's completed event or directly when an existing blob is reused
        /// or copied.
        /// </summary>
        private void UploadSingleGameFile(CloudBlobContainer container, GameFileDTO file, string localVersion, Dictionary<string, CloudBlockBlob> existingFiles)
        {
            string blobPath = Path.Combine(manifest.Version, file.FilePath);
            // Path.Combine with a single argument just returns it, so this is plain concatenation
            // and FolderPath and FilePath together have to supply the separator.
            string sourcePath = Path.Combine(publisherVM.FolderPath + file.FilePath);
            // Base64 of the manifest checksum, the same form as a blob's ContentMD5, which is the
            // key FindExistingFiles uses.
            string md5 = Convert.ToBase64String(file.CheckSum);
            var blob = container.GetBlockBlobReference(blobPath);
            
            if (!File.Exists(sourcePath))
            {
                publisherVM.Log("File not found: " + file.FilePath);
            }

            var blobTransferer = new BlobTransfer();

            blobTransferer.TransferProgressChanged += (s, e) => {
                publisherVM.ProgressValue = e.ProgressPercentage;
            };

            // The handler reads sourcePath as a captured variable, so it sees the temp gzip path
            // assigned below and deletes only that file, never the source.
            blobTransferer.TransferCompleted += (s, e) => {
                if (e.Error != null) {
                    transferError = e.Error;
                    fileUploadDone.Set();
                    return;
                }
                publisherVM.Log("Done! (" + md5 + ")");
                // ContentMD5 holds the manifest checksum of the original file, not of the gzip
                // bytes, so later runs find this blob by the file's own checksum.
                blob.Properties.ContentMD5 = md5;
                if (file.IsZipped) {
                    blob.Properties.ContentEncoding = "gzip";
                    if (File.Exists(sourcePath) && sourcePath.EndsWith(".gzip.TEMP")) {
                        File.Delete(sourcePath);    
                    }
                }
                blob.SetProperties();
                FinishSingleFileUpload(blob, file);
            };

            // Compares the size from the manifest before it is overwritten: a 1024-byte file stays
            // raw, while a 1025-byte file is compressed.
            if (file.BytesToDownload > 1024) {
                publisherVM.Log(" Compressing... ", false);
                var sourceFile = sourcePath;
                // Every compressed file goes to this one name, which is why files have to be sent
                // one at a time.
                var tempFileName = Path.Combine(tempdirectoryPath, "upload.gzip.TEMP");
                sourcePath = tempFileName;
                using (FileStream sourceStream = new FileStream(sourceFile, FileMode.Open)) {
                    using (FileStream destinationStream = File.Create(tempFileName)) {
                        using (GZipStream gzipStream = new GZipStream(destinationStream, CompressionMode.Compress)) {
                            sourceStream.CopyTo(gzipStream);
                            gzipStream.Flush();
                            file.UncompressedBytes = sourceStream.Length;
                            file.BytesToDownload = destinationStream.Length;
                            // For example, 2000 bytes compressed to 500 gives 25.00%.
                            var compressionRate = (100.0d * ((double)file.BytesToDownload / file.UncompressedBytes)).ToString("0.00") + "%";
                            publisherVM.Log("Compressed to " + compressionRate + ". ", false);
                        }
                    }           
                }
                file.IsZipped = true;
            }
            else {
                file.IsZipped = false;
                file.UncompressedBytes = file.BytesToDownload;
            }

            // A match at the same path within the same version means the blob is reused as it is.
            // Removing it keeps a later file with the same checksum from finishing against that
            // same blob, so that file gets its own copy or upload. A match at another path is
            // copied like one from another version.
            if (existingFiles.ContainsKey(md5))
            {
                string version = ExtractVersionFromUri(existingFiles[md5].Uri);
                if (version == localVersion && ExtractPathWithoutVersion(existingFiles[md5]) == file.FilePath)
                {
                    publisherVM.Log("Skipping file that already exists in this version and matches MD5: " + file.FilePath);
                    FinishSingleFileUpload(existingFiles[md5], file);
                    existingFiles.Remove(md5);
                    return;
                }
                publisherVM.Log("File " + file.FilePath + " found in version " + version + ". Skipping upload and copying from over there... ", false);
                // The copy starts on the server from the matching blob, and the file is then
                // finished against the new blob at this version's path.
                blob.StartCopy(existingFiles[md5]);
                publisherVM.Log("Done!");
                FinishSingleFileUpload(blob, file);
                return;
            }

            // Returns without waiting; the completed handler later sets properties and signals the
            // loop.
            blobTransferer.UploadBlobAsync(blob, sourcePath);
            publisherVM.Log("Uploading file: " + blobPath + "... ", false);
        }

        private string ExtractVersionFromUri(Uri uri)
        {
            var uriSegments = uri.Segments.ToList();
            if (uri.DnsSafeHost == "127.0.0.1")
            {
                uriSegments.RemoveAt(1); 
            }
            return uriSegments[2].TrimEnd('/');
        }

        /// <summary>
        /// Writes the manifest as JSON under its versioned name in the write-access container,
        /// replacing any blob already there.
        /// </summary>
        private void UploadManifest(GameManifest manifest)
        {
            var versionedName = manifest.GetVersionedName();
            var container = new CloudBlobContainer(new Uri(connectionString));
            var blob = container.GetBlockBlobReference(versionedName);
            if (blob.Exists())
            {
                publisherVM.Log("Overwriting existing manifest.");
            }
         
            string json = JsonConvert.SerializeObject(manifest);
            publisherVM.Log("Uploading manifest: " + versionedName);
            blob.UploadText(json);
        }

        /// <summary>
        /// FetchAttributes refreshes Properties, so Length is the stored size (the compressed size
        /// for gzip files), which replaces BytesToDownload before the loop is released.
        /// </summary>
        private void FinishSingleFileUpload(CloudBlockBlob blob, GameFileDTO file)
        {
            blob.FetchAttributes();
            file.BytesToDownload = blob.Properties.Length;
            fileUploadDone.Set();
        }

        /// <summary>
        /// Will check every resource in the manifest, and see if a resource with the same MD5 exists on the server.
        /// </summary>
        /// <returns>MD5 Hash-Base64 encoding</returns>
        private async Task<Dictionary<string, CloudBlockBlob>> FindExistingFiles(GameManifest manifest)
        {
            var blobs = new List<IListBlobItem>();

            foreach (var set in allVersionSets) {

                string connectionString;
                try {
                    connectionString = await api.Client.Publisher.GetReadAccessForGameVersionSet(manifest.GameId, set);
                }
                catch {
                    // A set whose read access fails is skipped, so it simply offers no reusable
                    // blobs.
                    continue;
                }

                var container = new CloudBlobContainer(new Uri(connectionString));

                // A flat listing of the whole container with metadata, so ContentMD5 is filled in
                // for each blob.
                blobs.AddRange(container.ListBlobs(null, true, BlobListingDetails.Metadata).ToList());
            }
                
            var md5Dictionary = new Dictionary<string, CloudBlockBlob>();

            foreach (var listBlobItem in blobs) {
                var cldBlob = (CloudBlockBlob)listBlobItem;
                string md5 = cldBlob.Properties.ContentMD5;
                // Blobs without ContentMD5 can't be matched and are left out.
                if (md5 != null) {
                    if (!md5Dictionary.ContainsKey(md5)) {
                        md5Dictionary.Add(md5, cldBlob);
                    }
                    else {
                        // On a duplicate checksum the first blob found is kept, unless the new one
                        // is in the manifest's own version and the kept one is not. Same-version
                        // blobs win, so they can be skipped instead of copied.
                        if (ExtractVersionFromUri(cldBlob.Uri) == manifest.Version &&
                            ExtractVersionFromUri(md5Dictionary[md5].Uri) != manifest.Version) {
                            md5Dictionary.Remove(md5);
                            md5Dictionary.Add(md5, cldBlob);
                        }
                    }
                }
            }
            return md5Dictionary;
        }

        /// <summary>
        /// Returns false and leaves tempdirectoryPath unset when the manifest is missing or
        /// invalid, or when no folder is chosen.
        /// </summary>
        internal bool CreateTempFolder()
        {
            if (manifest == null || manifest.IsInvalid || string.IsNullOrWhiteSpace(publisherVM.FolderPath)) { return false; }
            // The temp folder sits inside the publisher's chosen folder, under a fixed name.
            var tempdirectory = Path.Combine(publisherVM.FolderPath + @"\", TempDirectoryName);
            if (Directory.Exists(tempdirectory)) {
                Directory.Delete(tempdirectory, true);
            }

            DirectoryInfo dirInfo = Directory.CreateDirectory(tempdirectory);
            tempdirectoryPath = dirInfo.FullName;
            return true;
        }

        /// <summary>
        /// Removes the temp folder with its contents, guarded by the same checks as
        /// CreateTempFolder.
        /// </summary>
        internal void DeleteTempFolder()
        {
            if (manifest == null || manifest.IsInvalid || string.IsNullOrWhiteSpace(publisherVM.FolderPath)) {
                publisherVM.Log("Failed deleting temporary folder.");
                return;
            }
            var tempdirectory = Path.Combine(publisherVM.FolderPath + @"\", TempDirectoryName);
            Directory.Delete(tempdirectory, true);
        }
    }
}
