using System;
using System.Runtime.Serialization;


namespace Nordalix.AutoUpdate.Exceptions
{
	/// <summary>
	/// Thrown when trying to download from an invalid url.
	/// </summary>
	[Serializable]
	public class InvalidDownloadUrlException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="InvalidDownloadUrlException" /> class with
		/// the specified error message.
		/// </summary>
		/// <param name="url">
		/// The url that didn't work.
		/// </param>
		public InvalidDownloadUrlException(string url)
			: base(url + " is not a valid download url.")
		{
		}


		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="InvalidDownloadUrlException" /> class with
		/// serialized data.
		/// </summary>
		/// <param name="info">
		/// The object that holds the serialized
		/// object data.
		/// </param>
		/// <param name="context">
		/// The contextual information about the
		/// source or destination.
		/// </param>
		protected InvalidDownloadUrlException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}
}
