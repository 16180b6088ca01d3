/*
 * Declares the host's COM logging interfaces. A factory hands out a logger for a given category
 * and name, and each logger writes messages at three levels. All strings cross the boundary as
 * BSTR.
 */
using System.Runtime.InteropServices;

namespace Nordalix.Logger
{
	/// <summary>
	/// The host's factory of log writers.
	/// </summary>
	[ComImport]
	[Guid("B2F1C3A0-5E2D-4C7B-9A51-2C0F3D8E6A10")]
	public interface ILoggerFactory
	{
		[DispId(1)]
		[return: MarshalAs(UnmanagedType.Interface)]
		ILogger CreateLogger([In, MarshalAs(UnmanagedType.BStr)] string Category, [In, MarshalAs(UnmanagedType.BStr)] string Name);
	}

	/// <summary>
	/// Adds no members of its own. It exposes the inherited CreateLogger under a separate GUID.
	/// </summary>
	[ComImport]
	[Guid("B2F1C3A1-5E2D-4C7B-9A51-2C0F3D8E6A10")]
	public interface LoggerFactory : ILoggerFactory
	{
	}

	/// <summary>
	/// A log writer of the host.
	/// </summary>
	[ComImport]
	[Guid("B2F1C3A2-5E2D-4C7B-9A51-2C0F3D8E6A10")]
	public interface ILogger
	{
		[DispId(1)]
		void Log([In, MarshalAs(UnmanagedType.BStr)] string Message);

		[DispId(2)]
		void LogWarning([In, MarshalAs(UnmanagedType.BStr)] string Message);

		[DispId(3)]
		void LogError([In, MarshalAs(UnmanagedType.BStr)] string Message);
	}
}
