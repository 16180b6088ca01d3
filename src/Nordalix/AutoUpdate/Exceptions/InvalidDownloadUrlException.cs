using System;
using System.Runtime.Serialization;

namespace Nordalix.AutoUpdate.Exceptions
{
    /// <summary>
    /// Exception for downloads that is not a valid download url at the moment
    /// </summary>
    [Serializable]
    public class InvalidDownloadUrlException : Exception {
        public InvalidDownloadUrlException(string url) : base(url + " is not a valid download url.") {
        }

        protected InvalidDownloadUrlException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }
}
