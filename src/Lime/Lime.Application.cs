/*
 * Declares the COM interfaces through which the add-in talks to the host application: the
 * application object with its shutdown event, the notification list with its link-click event,
 * single notifications, menu items with their click event, and the statistics provider. Each
 * interface that has events pairs a dispatch interface with an event interface, so callers
 * subscribe with ordinary .NET event syntax.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Lime
{
	[ComImport]
	[Guid("A7159EA2-7248-11D3-9325-444553540000")]
	public interface Application : IApplication, IApplicationEvents_Event
	{
	}

	/// <summary>
	/// Not exposed to COM; it only lets .NET code subscribe and unsubscribe with += and -=.
	/// </summary>
	[ComVisible(false)]
	public interface IApplicationEvents_Event
	{
		event IApplicationEvents_ShutDownEventHandler ShutDown;
	}

	[ComImport]
	[Guid("A7159F10-7248-11D3-9325-444553540000")]
	public interface INotifications
	{
		[DispId(1)]
		int Count
		{
			[DispId(1)]
			get;
		}

		[DispId(2)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Notification Add([In] NotificationIconEnum Icon, [In, MarshalAs(UnmanagedType.BStr)] string Text);

		[DispId(3)]
		void Clear();

		[DispId(4)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Notification Item([In] int Index);

		[DispId(5)]
		void Remove([In, MarshalAs(UnmanagedType.Interface)] Notification Item);
	}

	[ComVisible(false)]
	public interface INotificationsEvents_Event
	{
		event INotificationsEvents_LinkClickedEventHandler LinkClicked;
	}

	[ComImport]
	[Guid("A7159F11-7248-11D3-9325-444553540000")]
	public interface Notifications : INotifications, INotificationsEvents_Event
	{
	}

	[ComImport]
	[Guid("A7159F12-7248-11D3-9325-444553540000")]
	public interface Notification
	{
		/// <summary>
		/// DispId 0 makes Text the default member of a notification.
		/// </summary>
		[DispId(0)]
		string Text
		{
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}
	}

	[ComVisible(false)]
	public interface IMenuItemEvents_Event
	{
		event IMenuItemEvents_ClickEventHandler Click;
	}

	[ComImport]
	[Guid("A7159F13-7248-11D3-9325-444553540000")]
	public interface MenuItem : IMenuItemEvents_Event
	{
	}

	[ComImport]
	[Guid("A7159F14-7248-11D3-9325-444553540000")]
	public interface IStatsProvider
	{
		[DispId(1)]
		void SendStatEvent([In, MarshalAs(UnmanagedType.BStr)] string Event);
	}

	public enum MsgBoxTypeEnum
	{
		lkMsgBoxTypeInformation = 64
	}
}
