using System;
using System.Runtime.Serialization;


namespace Nordalix.AutoUpdate.Exceptions
{
	/// <summary>
	/// Thrown when the file fails to download.
	/// </summary>
	[Serializable]
	public class DownloadException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="DownloadException" /> class with
		/// the specified error message.
		/// </summary>
		/// <param name="message">
		/// The error message that explains the reason
		/// for the exception.
		/// </param>
		public DownloadException(string message)
			: base(message)
		{
		}


		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="DownloadException" /> class with serialized data.
		/// </summary>
		/// <param name="info">
		/// The object that holds the serialized
		/// object data.
		/// </param>
		/// <param name="context">
		/// The contextual information about the source
		/// or destination.
		/// </param>
		protected DownloadException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}
}
