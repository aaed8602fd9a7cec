// Replacement for the BlobTransferUI sample's BlobTransfer, over WindowsAzure.Storage.
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Core.Util;

namespace BlobTransferUI
{
    public class BlobTransferProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public BlobTransferProgressChangedEventArgs(int progressPercentage)
            : base(progressPercentage, null)
        {
        }
    }

    public class BlobTransfer
    {
        public event EventHandler<BlobTransferProgressChangedEventArgs> TransferProgressChanged;

        public event AsyncCompletedEventHandler TransferCompleted;

        /// <summary>
        /// Starts the upload and returns; progress (0..100) and the completion are raised on
        /// worker threads, the completion also when the upload failed (with its error).
        /// </summary>
        public void UploadBlobAsync(CloudBlockBlob blob, string localFile)
        {
            long length = new FileInfo(localFile).Length;
            var progress = new UploadProgress(this, length);
            blob.UploadFromFileAsync(localFile, null, null, null, progress, CancellationToken.None).ContinueWith(task =>
            {
                Exception error = task.Exception?.InnerException;
                TransferCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, task.IsCanceled, null));
            });
        }

        private class UploadProgress : IProgress<StorageProgress>
        {
            private readonly BlobTransfer transfer;

            private readonly long length;

            public UploadProgress(BlobTransfer transfer, long length)
            {
                this.transfer = transfer;
                this.length = length;
            }

            public void Report(StorageProgress value)
            {
                int percentage = length == 0 ? 100 : (int)(value.BytesTransferred * 100 / length);
                transfer.TransferProgressChanged?.Invoke(transfer, new BlobTransferProgressChangedEventArgs(percentage));
            }
        }
    }
}
