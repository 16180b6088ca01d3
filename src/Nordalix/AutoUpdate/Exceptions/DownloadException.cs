/*
 * Signals a failed download with a message only; the protected constructor lets the runtime
 * rebuild it from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Nordalix.AutoUpdate.Exceptions
{
    /// <summary>
    /// Exception for failed downloads
    /// </summary>
    [Serializable]
    public class DownloadException : Exception {
        public DownloadException(string message) : base (message) {
        }

        protected DownloadException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }
}
