using System;
using System.Runtime.Serialization;

namespace Nordalix.AutoUpdate.Exceptions
{
    /// <summary>
    /// Exception for downloads that does not match hash on server
    /// </summary>
    [Serializable]
    public class DownloadCorruptedException : Exception {
        public DownloadCorruptedException(string message, Exception inner) : base (message, inner) {
        }

        protected DownloadCorruptedException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }
}
