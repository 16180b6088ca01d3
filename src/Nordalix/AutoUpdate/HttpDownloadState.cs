/*
 * Per-download state: content length, range support and the token that cancels the transfer.
 */
namespace Nordalix.AutoUpdate
{
	using System.Threading;

	public class HttpDownloadState
	{
		public long ContentLength { get; set; }

		public bool SupportsRanges { get; set; }

		public CancellationToken CancellationToken { get; set; }
	}
}
