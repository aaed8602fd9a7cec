// Replacement for NAppUpdate.Framework's UpdateManager.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using NAppUpdate.Framework.Common;
using NAppUpdate.Framework.Sources;

namespace NAppUpdate.Framework
{
    /// <summary>
    /// The feed is XML: &lt;Feed&gt;&lt;File path="relative path" md5="hex" url="absolute, or
    /// relative to the feed"/&gt;...&lt;/Feed&gt;. A file missing in the application folder or
    /// with another MD5 is an update. Replaced files are kept in Updates\Backup until CleanUp, and
    /// Updates\Backup\state.txt records an apply in progress, so an interrupted one is rolled back.
    /// </summary>
    public sealed class UpdateManager
    {
        /// <summary>
        /// This has no AfterRestart, which NAppUpdate's UpdateProcessState has; after a restart,
        /// ReinstateIfRestarted gives AppliedSuccessfully or RollbackRequired instead.
        /// </summary>
        public enum UpdateProcessState
        {
            NotChecked,
            Checked,
            Prepared,
            AppliedSuccessfully,
            RollbackRequired
        }

        private const string ApplyingState = "Applying";

        private const string AppliedState = "Applied";

        private static readonly UpdateManager instance = new UpdateManager();

        private readonly List<FeedFile> updates = new List<FeedFile>();

        private readonly string appFolder;

        private readonly string tempFolder;

        private readonly string backupFolder;

        private readonly string stateFile;

        private UpdateManager()
        {
            appFolder = AppDomain.CurrentDomain.BaseDirectory;
            tempFolder = Path.Combine(appFolder, "Updates", "Temp");
            backupFolder = Path.Combine(appFolder, "Updates", "Backup");
            stateFile = Path.Combine(backupFolder, "state.txt");
        }

        public static UpdateManager Instance => instance;

        public event ReportProgressDelegate ReportProgress;

        public IUpdateSource UpdateSource { get; set; }

        public UpdateProcessState State { get; private set; }

        public bool IsWorking { get; private set; }

        public int UpdatesAvailable => updates.Count;

        /// <summary>
        /// The feed is parsed as the fixed File list, not through an IUpdateFeedReader as in
        /// NAppUpdate, and no conditions or tasks are evaluated: only a file's existence and its
        /// MD5 decide whether it is an update.
        /// </summary>
        public void CheckForUpdates()
        {
            IsWorking = true;
            try
            {
                XDocument feed = XDocument.Parse(UpdateSource.GetUpdatesFeed());
                updates.Clear();
                foreach (XElement element in feed.Root.Elements("File"))
                {
                    var file = new FeedFile
                    {
                        Path = ((string)element.Attribute("path")).Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar),
                        Md5 = (string)element.Attribute("md5"),
                        Url = (string)element.Attribute("url")
                    };
                    string local = Path.Combine(appFolder, file.Path);
                    if (!File.Exists(local) || !string.Equals(Md5Of(local), file.Md5, StringComparison.OrdinalIgnoreCase))
                    {
                        updates.Add(file);
                    }
                }
                State = UpdateProcessState.Checked;
            }
            finally
            {
                IsWorking = false;
            }
        }

        /// <summary>
        /// Downloads the updates on a worker thread; the callback gets the finished task.
        /// </summary>
        public IAsyncResult BeginPrepareUpdates(AsyncCallback callback, object state)
        {
            IsWorking = true;
            Task task = Task.Factory.StartNew(s => PrepareUpdates(), state);
            task.ContinueWith(t =>
            {
                IsWorking = false;
                callback?.Invoke(t);
            });
            return task;
        }

        public void EndPrepareUpdates(IAsyncResult ar)
        {
            try
            {
                ((Task)ar).Wait();
            }
            catch (AggregateException ex)
            {
                Exception inner = ex.InnerException;
                throw inner as UpdateProcessFailedException ?? new UpdateProcessFailedException(inner.Message, inner);
            }
        }

        /// <summary>
        /// Moves the prepared files into the application folder (a running file can be renamed,
        /// so the old one goes to the backup first). On failure everything swapped is put back.
        /// </summary>
        public void ApplyUpdates(bool relaunchApplication)
        {
            if (State != UpdateProcessState.Prepared)
            {
                throw new UpdateProcessFailedException("No prepared updates to apply.");
            }
            IsWorking = true;
            try
            {
                Directory.CreateDirectory(backupFolder);
                File.WriteAllLines(stateFile, new[] { ApplyingState });
                // Every file is swapped inside this process by moving it; NAppUpdate hands cold
                // updates to its separate updater executable, which runs after the application
                // exits, and this class never starts one.
                foreach (FeedFile file in updates)
                {
                    string target = Path.Combine(appFolder, file.Path);
                    string backup = Path.Combine(backupFolder, file.Path);
                    bool added = !File.Exists(target);
                    File.AppendAllLines(stateFile, new[] { (added ? "+" : string.Empty) + file.Path });
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (!added)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        if (File.Exists(backup))
                        {
                            File.Delete(backup);
                        }
                        File.Move(target, backup);
                    }
                    File.Move(Path.Combine(tempFolder, file.Path), target);
                }
                string[] lines = File.ReadAllLines(stateFile);
                lines[0] = AppliedState;
                File.WriteAllLines(stateFile, lines);
            }
            catch (Exception ex)
            {
                try
                {
                    RollbackUpdates();
                }
                catch (Exception)
                {
                    // The state file still says Applying, so the next start asks for the rollback.
                    State = UpdateProcessState.RollbackRequired;
                }
                throw new UpdateProcessFailedException(ex.Message, ex);
            }
            finally
            {
                IsWorking = false;
            }
            State = UpdateProcessState.AppliedSuccessfully;
            if (relaunchApplication)
            {
                Process.Start(Process.GetCurrentProcess().MainModule.FileName, "-restart");
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Reads the state an earlier run left: an apply that never finished needs a rollback.
        /// </summary>
        public void ReinstateIfRestarted()
        {
            if (!File.Exists(stateFile))
            {
                return;
            }
            string[] lines = File.ReadAllLines(stateFile);
            State = lines.Length > 0 && lines[0] == AppliedState ? UpdateProcessState.AppliedSuccessfully : UpdateProcessState.RollbackRequired;
        }

        /// <summary>
        /// Puts back the files the last apply replaced and removes the ones it added.
        /// </summary>
        public void RollbackUpdates()
        {
            if (File.Exists(stateFile))
            {
                string[] lines = File.ReadAllLines(stateFile);
                for (int i = lines.Length - 1; i > 0; i--)
                {
                    bool added = lines[i].StartsWith("+");
                    string path = added ? lines[i].Substring(1) : lines[i];
                    string target = Path.Combine(appFolder, path);
                    string backup = Path.Combine(backupFolder, path);
                    if (File.Exists(backup))
                    {
                        if (File.Exists(target))
                        {
                            File.Delete(target);
                        }
                        File.Move(backup, target);
                    }
                    else if (added && File.Exists(target))
                    {
                        File.Delete(target);
                    }
                }
                File.Delete(stateFile);
            }
            updates.Clear();
            State = UpdateProcessState.NotChecked;
        }

        /// <summary>
        /// Forgets the found updates and deletes the downloads and old files. Files still in use
        /// stay for the next clean-up. A pending rollback keeps its backup.
        /// </summary>
        public void CleanUp()
        {
            if (State == UpdateProcessState.RollbackRequired)
            {
                return;
            }
            DeleteFolder(tempFolder);
            DeleteFolder(backupFolder);
            updates.Clear();
            State = UpdateProcessState.NotChecked;
        }

        private void PrepareUpdates()
        {
            for (int i = 0; i < updates.Count; i++)
            {
                FeedFile file = updates[i];
                string local = Path.Combine(tempFolder, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                try
                {
                    UpdateSource.GetData(file.Url, local);
                }
                catch (Exception ex)
                {
                    throw new UpdateProcessFailedException("Couldn't download " + file.Path + ": " + ex.Message, ex);
                }
                if (!string.Equals(Md5Of(local), file.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    throw new UpdateProcessFailedException("Downloaded file doesn't match its checksum: " + file.Path);
                }
                ReportProgress?.Invoke(new UpdateProgressInfo { Percentage = (i + 1) * 100 / updates.Count });
            }
            State = UpdateProcessState.Prepared;
        }

        private static void DeleteFolder(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private static string Md5Of(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        private class FeedFile
        {
            public string Path { get; set; }

            public string Md5 { get; set; }

            public string Url { get; set; }
        }
    }
}
