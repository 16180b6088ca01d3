/*
 * Declares embedded COM interop types from the host's data library: a field interface with an
 * options indexer, and enums for option filters, log entry types and lookup modes. LimeLogger
 * passes LogTypeEnum values on to choose warning, error or plain entries.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LDE
{
	[TypeIdentifier("64495462-2BFB-11D4-847A-0050DA346D7F", "LDE.FieldOptionsEnum")]
	public enum FieldOptionsEnum
	{
		lkFieldOptionsActive = 0,
		lkFieldOptionsInactive = 1,
		lkFieldOptionsAll = 2
	}

	[ComImport]
	[TypeIdentifier]
	[Guid("05D5F969-3218-11D4-847A-0050DA346D7F")]
	public interface IField
	{
		[IndexerName("Options")]
		[DispId(331)]
		Options this[[In] FieldOptionsEnum Type = FieldOptionsEnum.lkFieldOptionsActive]
		{
			[DispId(331)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	[TypeIdentifier("64495462-2BFB-11D4-847A-0050DA346D7F", "LDE.LogTypeEnum")]
	public enum LogTypeEnum
	{
		/// <summary>
		/// Values are explicit and not contiguous, so a raw integer maps only to one of these exact
		/// numbers.
		/// </summary>
		lkLogTypeNone = -1,
		lkLogTypeInformation = 0,
		lkLogTypeWarning = 1,
		lkLogTypeError = 2,
		lkLogTypeAuditSuccess = 4,
		lkLogTypeAuditFailure = 6
	}

	[TypeIdentifier("64495462-2BFB-11D4-847A-0050DA346D7F", "LDE.LookupOptionEnum")]
	public enum LookupOptionEnum
	{
		lkLookupOptionByValue = 0,
		lkLookupOptionByText = 1,
		lkLookupOptionByKey = 2
	}
}
