/*
 * Downloads one game file over HTTP into a destination directory and can resume it from the byte
 * count kept on the GameFileDTO. Start prepares the target folder, opens the existing file at the
 * resume offset, then runs CommenceDownload on the thread pool, which streams with a Range request
 * and hands off to FinalizeDownload. Every status change goes through the DownloadStatus setter,
 * which logs it and raises the matching event. Pause and Cancel only set flags that the read loop
 * polls. Flags, status and counters are serialized with Json.NET so a paused download can be
 * restored later.
 */
namespace NORRAROClient.Utilities
{
    #region Using Directives

    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using Enums;
    using Helpers;
    using Newtonsoft.Json;
    using NORRARO.WebAPI.Contracts.DTO;

    #endregion

    /// <summary>
    /// Holds the state of a single file transfer; one instance is meant to be started, paused and
    /// resumed repeatedly, carrying the offset in GameFile.BytesDownloaded.
    /// </summary>
    public class FileDownload
    {
        #region Members
        /// <summary>
        /// Serialized and cleared after its first use in PrepareDownloadInformations, so a restored
        /// or resumed download continues instead of starting from zero again.
        /// </summary>
        [JsonProperty]
        bool overwriteFile;

        [JsonProperty]
        readonly string downloadDestinationDirectory;
        GameFileDTO gameFile;

        [JsonProperty]
        public int RetryCount { get; set; }

        [JsonProperty]
        public bool IsPaused { get; private set; }

        /// <summary>
        /// Public field polled by the read loop; once true it is never reset here.
        /// </summary>
        [JsonProperty]
        public bool IsCanceled;

        [JsonProperty]
        public GameFileDTO GameFile {
            get { return gameFile; }
            set
            {
                gameFile = value;
            }
        }

        /// <summary>
        /// The field, not the property, is serialized, so Json.NET restores it directly without
        /// running the setter's logging and events.
        /// </summary>
        [JsonProperty]
        DownloadStatus downloadStatus;

        [JsonIgnore]
        public DownloadStatus DownloadStatus
        {
            get { return downloadStatus; }
            // DONE, CANCELED and PAUSED each raise their own event; IN_PROGRESS and the error
            // statuses only log. Handlers run on whichever thread sets the status, which during a
            // transfer is the Task.Run thread.
            private set
            {
                downloadStatus = value;

                Logger.Debug("File download status changed: " + downloadStatus + "     File: " + FileName);
                if (downloadStatus == DownloadStatus.DONE)
                {
                    OnFinished(this, EventArgs.Empty);
                    return;
                }

                if (downloadStatus == DownloadStatus.CANCELED)
                {
                    // Releases a Cancel call that is blocked waiting, before the canceled handlers
                    // run.
                    cancelWaitHandle.Set();
                    OnCanceled(this, EventArgs.Empty);
                    return;
                }

                if(downloadStatus == DownloadStatus.PAUSED)
                {
                    OnPaused(this, EventArgs.Empty);
                }
            }
        }

        [JsonIgnore]
        public string FilePath
        {
            get
            {
                // Path.Combine returns the second path unchanged when it is rooted, so both rooted
                // and ".." paths are caught by the check below; for example "C:\Games" plus
                // "..\x.dll" resolves to "C:\x.dll" and throws.
                string combinedPath = Path.Combine(downloadDestinationDirectory, gameFile.FilePath);
                EnsureInsideDestinationDirectory(combinedPath);
                return combinedPath;
            }
        }

        [JsonIgnore]
        public string FileName
        {
            get { return Path.GetFileName(gameFile.FilePath); }
        }

        void EnsureInsideDestinationDirectory(string combinedPath)
        {
            // An empty destination is treated as the current directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(downloadDestinationDirectory) ? "." : downloadDestinationDirectory);
            // The trailing separator keeps a sibling folder such as "C:\Games2\a" from passing a
            // prefix test against "C:\Games".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(combinedPath);
            // Ordinal, case-insensitive comparison of the fully resolved paths.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("File path is outside the download directory: " + gameFile.FilePath);
            }
        }
        #endregion

        #region Events
        public delegate void DownloadErrorHandler(object sender, FileDownloadErrorEventArgs e);

        /// <summary>
        /// Each event starts with an empty delegate, so raising it never needs a null check.
        /// </summary>
        public event DownloadErrorHandler OnError = delegate { };

        public event EventHandler OnFinished = delegate { };

        public event EventHandler OnPaused = delegate { };

        public event EventHandler OnResumed = delegate { };

        public event EventHandler OnCanceled = delegate { };

        public delegate void DownloadProgressHandler(object sender, FileDownloadProgressEventArg e);

        public event DownloadProgressHandler OnProgress = delegate { };
        #endregion

        [JsonIgnore]
        readonly EventWaitHandle cancelWaitHandle = new AutoResetEvent(false);

        public FileDownload(string downloadDestinationDirectory, GameFileDTO gameFile, int retryCount, bool overwrite = false)
        {
            this.downloadDestinationDirectory = downloadDestinationDirectory;
            GameFile = gameFile;
            overwriteFile = overwrite;
            RetryCount = retryCount;
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Routes a restored pause through the setter so the status reads PAUSED and OnPaused
            // fires for any handlers attached at that moment.
            if (IsPaused)
            {
                DownloadStatus = DownloadStatus.PAUSED;
            }
        }

        /// <summary>
        /// The returned task completes when the transfer finishes, pauses, cancels or fails;
        /// failures surface as status and OnError rather than as exceptions, except those thrown
        /// before the transfer task starts.
        /// </summary>
        public async Task Start()
        {
            if (IsPaused)
            {
                Logger.Debug("Resuming download: " + downloadDestinationDirectory);
                OnResumed(this, EventArgs.Empty);
                IsPaused = false;
            }

            DownloadStatus = DownloadStatus.IN_PROGRESS;

            Logger.Debug("Preparing download: " + GameFile.FilePath);

            Uri source = new Uri(GameFile.DownloadURL);
            PrepareDownloadInformations(source);

            // PrepareDownloadInformations sets DONE when the stored counts already match, and then
            // no stream or request is opened.
            if (DownloadStatus != DownloadStatus.DONE)
            {
                FileStream saveFileStream = CreateProperStream();

                Logger.Debug("Starting download: " + GameFile.FilePath);
                // Task.Run keeps the blocking responseStream.Read calls off the caller's thread.
                await Task.Run(() => CommenceDownload(source, saveFileStream));
            }
        }

        void PrepareDownloadInformations(Uri source)
        {
            if (!overwriteFile)
            {
                // Equal counts mean nothing remains; otherwise the transfer continues from
                // BytesDownloaded.
                if (GameFile.BytesDownloaded == GameFile.BytesToDownload)
                {
                    Logger.Debug("File is completed");
                    DownloadStatus = DownloadStatus.DONE;
                    return;
                }

                DownloadStatus = DownloadStatus.IN_PROGRESS;
            }
            else
            {
                Logger.Debug("Overwrite mode active, overwriting file: " + GameFile.FilePath);
                GameFile.BytesDownloaded = 0;
                DownloadStatus = DownloadStatus.IN_PROGRESS;
                overwriteFile = false;
            }

            // The FilePath getter runs the containment check, so an escaping path throws here
            // before any directory is created.
            string subFolder = Path.GetDirectoryName(FilePath);
            if (subFolder != null && !Directory.Exists(subFolder))
            {
                Directory.CreateDirectory(subFolder);
            }
        }

        FileStream CreateProperStream()
        {
            // FileMode.Open requires the file to exist already; if it does not, the constructor
            // throws from Start, outside CommenceDownload's catch blocks.
            FileStream saveFileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);

            if (GameFile.BytesDownloaded > 0)
            {
                // Positions writes at the resume offset so the bytes requested from that offset
                // onward land in place.
                saveFileStream.Seek(GameFile.BytesDownloaded, SeekOrigin.Begin);
                Logger.Debug("Seeking in stream: " + GameFile.FilePath);
            }
            return saveFileStream;
        }

        async Task CommenceDownload(Uri source, FileStream saveFileStream)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest) WebRequest.Create(source);
            // Requests bytes from the stored offset to the end; with an offset of 0 that is the
            // whole file.
            httpWebRequest.AddRange(GameFile.BytesDownloaded);

            try
            {
                using (WebResponse httpWebResponse = await httpWebRequest.GetResponseAsync())
                {
                    using (Stream responseStream = httpWebResponse.GetResponseStream())
                    {
                        // A read that stalls longer than 5000 ms fails and ends in one of the
                        // catch blocks below.
                        responseStream.ReadTimeout = 5000;

                        Logger.Debug("Download commencing: " + GameFile.FilePath);
                        Stopwatch durationStopwatch = new Stopwatch();
                        Stopwatch intervalStopwatch = new Stopwatch();
                        long bytesDownloadedThisInterval = 0;
                        long bytesDownloadedThisSession = 0;
                        durationStopwatch.Start();
                        intervalStopwatch.Start();

                        // 128 * 8192 = 1,048,576 bytes per read.
                        byte[] downBuffer = new byte[128 * 8192];
                        // Pause and Cancel are noticed only between reads, so at most one more
                        // buffer is written after either flag is set.
                        while (!IsPaused && !IsCanceled)
                        {
                            int bytesRead = responseStream.Read(downBuffer, 0, downBuffer.Length);
                            if (bytesRead == 0)
                            {
                                break;
                            }

                            //Wait for the buffer to finis writing
                            await saveFileStream.WriteAsync(downBuffer, 0, bytesRead);

                            // The counter advances only after the write is awaited, so the stored
                            // offset matches what was handed to the file stream.
                            GameFile.BytesDownloaded += bytesRead;
                            double transferRateBytesPerSecond = 0.0;
                            bytesDownloadedThisSession += bytesRead;
                            bytesDownloadedThisInterval += bytesRead;

                            if (durationStopwatch.Elapsed.TotalSeconds > 0)
                            {
                                // Average over the whole session, not the interval; 3,000,000
                                // bytes after 1.5 s gives 2,000,000 bytes per second.
                                transferRateBytesPerSecond = bytesDownloadedThisSession / durationStopwatch.Elapsed.TotalSeconds;
                            }

                            // Progress is raised at most about every 200 ms, carrying only the
                            // bytes since the previous report, which is then reset.
                            if (intervalStopwatch.Elapsed.TotalMilliseconds > 200)
                            {
                                OnProgress(this, new FileDownloadProgressEventArg(GameFile.BytesToDownload, bytesDownloadedThisInterval, transferRateBytesPerSecond));
                                bytesDownloadedThisInterval = 0;
                                intervalStopwatch.Restart();
                            }
                        }
                        // Reports the bytes left over since the last interval, with a rate of 0.
                        OnProgress(this, new FileDownloadProgressEventArg(GameFile.BytesToDownload, bytesDownloadedThisInterval, 0));

                        //Wait for the buffer to finis writing
                        await saveFileStream.FlushAsync();

                        // Both streams are disposed here; the enclosing using blocks dispose the
                        // response stream again, which streams allow.
                        FinalizeDownload(saveFileStream, responseStream, durationStopwatch);
                    }

                    Logger.Debug("Disposing httpWebResponse");
                    httpWebResponse.Dispose();
                }
            }
            catch (WebException ex)
            {
                // Shared with general exception.
                Logger.Debug("Disposing Save file stream");
                // Needed here because FinalizeDownload is not reached on failure.
                saveFileStream.Dispose();
                // END OF General exception.
                Logger.Debug(ex.ToString());
                // The counter keeps the bytes written, so a later Start resumes from there.
                DownloadStatus = DownloadStatus.SERVER_ERROR;
                Logger.Error(ex.ToString(), ex);
                // The status is set before OnError, so handlers already see SERVER_ERROR.
                OnError(this, new FileDownloadErrorEventArgs(DownloadError.SERVER_ERROR));
            }
            catch (Exception ex)
            {
                Logger.Debug("Disposing Save file stream");
                saveFileStream.Dispose();
                Logger.Debug(ex.ToString());
                // Any non-web failure, including file write errors, becomes ERROR and is reported
                // as a client error.
                DownloadStatus = DownloadStatus.ERROR;
                Logger.Error(ex.ToString(), ex);
                OnError(this, new FileDownloadErrorEventArgs(DownloadError.CLIENT_ERROR));
            }
        }

        /// <summary>
        /// Cancel is checked before pause, so a download both paused and canceled ends as CANCELED;
        /// a loop that ended without either flag counts as finished.
        /// </summary>
        void FinalizeDownload(FileStream saveFileStream, Stream responseStream, Stopwatch duration)
        {
            Logger.Debug("Disposing Response stream");
            responseStream.Dispose();
            Logger.Debug("Disposing Save file stream");
            saveFileStream.Dispose();
            duration.Stop();

            if (IsCanceled)
            {
                Logger.Debug("Download canceled: " + FileName);
                DownloadStatus = DownloadStatus.CANCELED;
                return;
            }

            if (IsPaused)
            {
                Logger.Debug("Download paused: " + FileName);
                DownloadStatus = DownloadStatus.PAUSED;
                return;
            }

            Logger.Debug("Download finished: " + FileName);
            DownloadStatus = DownloadStatus.DONE;
        }

        public void Pause()
        {
            Logger.Debug("Paused download: " + FilePath);
            // Only sets the flag; the status becomes PAUSED later, when the read loop exits and
            // FinalizeDownload runs. Reading FilePath for the log also runs the containment check.
            IsPaused = true;
        }

        public void Cancel()
        {
            // Set first so a running loop stops at its next check.
            IsCanceled = true;

            //if the file is canceled when paused or errored, cancel the download instantly since it is no longer running.
            if (IsPaused || DownloadStatus == DownloadStatus.DONE || DownloadStatus == DownloadStatus.ERROR || DownloadStatus == DownloadStatus.SERVER_ERROR)
            {
                Logger.Debug("Download canceled: " + FileName);
                DownloadStatus = DownloadStatus.CANCELED;
                return;
            }

            // wait for another thread to Signal. (or one seconds timeout) Then Cancels.
            cancelWaitHandle.WaitOne(1000);
        }
    }

    /// <summary>
    /// Carries the error category passed to OnError.
    /// </summary>
    public class FileDownloadErrorEventArgs : EventArgs
    {
        public DownloadError Error { get; private set; }
        public FileDownloadErrorEventArgs(DownloadError error)
        {
            Error = error;
        }
    }

    /// <summary>
    /// Payload of OnProgress: total size, a byte count and a rate in bytes per second.
    /// </summary>
    public class FileDownloadProgressEventArg : EventArgs
    {
        public long BytesDownloaded { get; private set; }

        public long BytesToDownload { get; private set; }

        public double BytesPerSecond { get; private set; }

        public double ProgressPercentage { get; private set; }

        public FileDownloadProgressEventArg(long bytesToDownload, long bytesDownloaded, double bytesPerSecond)
        {
            BytesToDownload = bytesToDownload;
            BytesDownloaded = bytesDownloaded;
            BytesPerSecond = bytesPerSecond;
            if (bytesToDownload != 0)
            {
                // A fraction between 0 and 1, not a percent; 500,000 of 2,000,000 gives 0.25. A
                // total of 0 yields 0 instead of dividing by zero.
                ProgressPercentage = (double)bytesDownloaded/bytesToDownload;
            }
            else
            {
                ProgressPercentage = 0;
            }
        }
    }
}
