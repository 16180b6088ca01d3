/*
 * Declares embedded COM interop types for add-in lifecycle callbacks: the interface a host calls
 * to connect, notify and disconnect an add-in, and enums for the connect and disconnect reasons.
 * TypeIdentifier matches these local copies to the host's types by GUID and name, so neither may
 * change.
 */
using System;
using System.Runtime.InteropServices;

namespace Extensibility
{
	[TypeIdentifier("ac0714f2-3d04-11d1-ae7d-00a0c90f26f4", "Extensibility.ext_ConnectMode")]
	[Guid("289E9AF1-4973-11D1-AE81-00A0C90F26F4")]
	public enum ext_ConnectMode
	{
		/// <summary>
		/// Values are implicit, 0 through 5 in declaration order, so reordering them changes what
		/// the host's numbers mean.
		/// </summary>
		ext_cm_AfterStartup,
		ext_cm_Startup,
		ext_cm_External,
		ext_cm_CommandLine,
		ext_cm_Solution,
		ext_cm_UISetup
	}
}

namespace Extensibility
{

	[TypeIdentifier("ac0714f2-3d04-11d1-ae7d-00a0c90f26f4", "Extensibility.ext_DisconnectMode")]
	[Guid("289E9AF2-4973-11D1-AE81-00A0C90F26F4")]
	public enum ext_DisconnectMode
	{
		ext_dm_HostShutdown,
		ext_dm_UserClosed,
		ext_dm_UISetupComplete,
		ext_dm_SolutionClosed
	}
}

namespace Extensibility
{

	[ComImport]
	[TypeIdentifier]
	[Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
	public interface IDTExtensibility2
	{
		[DispId(1)]
		void OnConnection([MarshalAs(UnmanagedType.IDispatch), In] object Application, [In] ext_ConnectMode ConnectMode, [MarshalAs(UnmanagedType.IDispatch), In] object AddInInst, [In] ref Array custom);

		[DispId(2)]
		void OnDisconnection([In] ext_DisconnectMode RemoveMode, [In] ref Array custom);

		[DispId(3)]
		void OnAddInsUpdate([In] ref Array custom);

		[DispId(4)]
		void OnStartupComplete([In] ref Array custom);

		[DispId(5)]
		void OnBeginShutdown([In] ref Array custom);
	}
}
