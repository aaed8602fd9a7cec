// Replacement for NAppUpdate.Framework's progress and failure types.
using System;

namespace NAppUpdate.Framework.Common
{
    public delegate void ReportProgressDelegate(UpdateProgressInfo currentStatus);

    public class UpdateProgressInfo
    {
        public int Percentage { get; set; }
    }
}

namespace NAppUpdate.Framework
{
    public class UpdateProcessFailedException : Exception
    {
        public UpdateProcessFailedException(string message)
            : base(message)
        {
        }

        public UpdateProcessFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
