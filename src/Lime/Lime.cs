/*
 * Declares the COM interface of the host application, through which add-ins read session state,
 * reach the host's logging and statistics services, and show dialogs, splash text or menu items.
 * As a ComImport interface with no explicit interface type, its vtable follows declaration order,
 * so members must not be reordered or removed, and each DispId must keep its number.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Lime
{
	[ComImport]
	[Guid("A7159EA3-7248-11D3-9325-444553540000")]
	public interface IApplication
	{
		[DispId(362)]
		void Quit([In] QuitEnum flags = QuitEnum.lkQuitDefault);

		[DispId(456)]
		string Version
		{
			[DispId(456)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[DispId(189)]
		LDE.Database Database
		{
			[DispId(189)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(118)]
		LDE.User ActiveUser
		{
			[DispId(118)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(293)]
		string Locale
		{
			[DispId(293)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// Tag reads and writes host-side values by string name, each marshaled as a VARIANT
		/// (UnmanagedType.Struct) in both directions.
		/// </summary>
		[IndexerName("Tag")]
		[DispId(425)]
		object this[[In, MarshalAs(UnmanagedType.BStr)] string Name]
		{
			[DispId(425)]
			[return: MarshalAs(UnmanagedType.Struct)]
			get;
			[DispId(425)]
			[param: In, MarshalAs(UnmanagedType.Struct)]
			set;
		}

		[DispId(898)]
		Notifications Notifications
		{
			[DispId(898)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(900)]
		void SplashMessage([MarshalAs(UnmanagedType.BStr)] string Message);

		[DispId(903)]
		Nordalix.Logger.LoggerFactory LoggerFactory
		{
			[DispId(903)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(906)]
		IStatsProvider StatsProvider
		{
			[DispId(906)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(919)]
		bool DisplayAlerts
		{
			[DispId(919)]
			get;
		}

		/// <summary>
		/// Type is passed as a raw int and the host's int result is returned unchanged, so callers
		/// interpret both themselves.
		/// </summary>
		[DispId(380)]
		int MessageBox([In, MarshalAs(UnmanagedType.BStr)] string Prompt, [In] int Type, [In, MarshalAs(UnmanagedType.BStr)] string Caption, [In, MarshalAs(UnmanagedType.BStr)] string Button1, [In, MarshalAs(UnmanagedType.BStr)] string Button2, [In, MarshalAs(UnmanagedType.BStr)] string Button3, [In, MarshalAs(UnmanagedType.BStr)] string HelpText);

		[DispId(905)]
		[return: MarshalAs(UnmanagedType.Interface)]
		MenuItem AddMenuItem([In, MarshalAs(UnmanagedType.BStr)] string Caption);
	}
}
