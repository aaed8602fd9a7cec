namespace NORRARO.WebAPI.Contracts.Helpers
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading.Tasks;

    #endregion

    /// <summary>
    /// Hashes a file in the background and reports the MD5 through OnFinished.
    /// </summary>
    public class MD5Hasher
    {
        public class HashingFinishedEventArgs : EventArgs
        {
            public HashingFinishedEventArgs(byte[] hash)
            {
                Hash = hash;
            }

            /// <summary>
            /// MD5 of the file, empty when the file could not be read.
            /// </summary>
            public byte[] Hash { get; }
        }

        public event EventHandler<HashingFinishedEventArgs> OnFinished;

        /// <summary>
        /// OnFinished is raised once, on a worker thread, also when the file cannot be read.
        /// </summary>
        public Task HashAsync(string filePath)
        {
            return Task.Run(() =>
            {
                byte[] hash;
                try
                {
                    hash = ComputeHash(filePath);
                }
                catch (Exception)
                {
                    hash = new byte[0];
                }

                OnFinished?.Invoke(this, new HashingFinishedEventArgs(hash));
            });
        }

        internal static byte[] ComputeHash(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filePath))
            {
                return md5.ComputeHash(stream);
            }
        }
    }
}
