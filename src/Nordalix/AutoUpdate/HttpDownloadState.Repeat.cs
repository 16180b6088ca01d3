/*
 * Holds a download's total length, whether ranges are supported, and its cancellation token.
 */
using System.Threading;

namespace Nordalix.AutoUpdate
{
    public class HttpDownloadState
    {
        public long ContentLength { get; set; }
        public bool SupportsRanges { get; set; }

        public CancellationToken CancellationToken { get; set; }
    }
}
