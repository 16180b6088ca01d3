using System;
using System.Runtime.Serialization;


namespace Nordalix.AutoUpdate.Exceptions
{
	/// <summary>
	/// Thrown when the downloaded file is corrupted.
	/// </summary>
	[Serializable]
	public class DownloadCorruptedException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="DownloadCorruptedException" /> class with
		/// the specified error message.
		/// </summary>
		/// <param name="message">
		/// The error message that explains the reason
		/// for the exception.
		/// </param>
		/// <param name="inner">
		/// Containing the <see cref="Exception" />.
		/// </param>
		public DownloadCorruptedException(string message, Exception inner)
			: base(message, inner)
		{
		}


		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="DownloadCorruptedException" /> class with
		/// serialized data.
		/// </summary>
		/// <param name="info">
		/// The object that holds the serialized
		/// object data.
		/// </param>
		/// <param name="context">
		/// The contextual information about the source
		/// or destination.
		/// </param>
		protected DownloadCorruptedException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}
}
