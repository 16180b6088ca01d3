using System.Threading;

namespace Nordalix.AutoUpdate
{
	/// <summary>
	/// Downloads resources.
	/// </summary>
	public interface IDownload
	{
		/// <summary>
		/// Downloads the specified resource.
		/// </summary>
		/// <param name="source"> the uri. </param>
		/// <param name="destinationPath"> the destination path. </param>
		/// <param name="cancellationToken"> The cancellation token. </param>
		void Download(string source, string destinationPath, CancellationToken cancellationToken);
	}
}
