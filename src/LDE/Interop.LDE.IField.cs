/*
 * Declares a COM-imported field interface with one indexer that returns the field's options
 * filtered by a FieldOptionsEnum. Its metadata name is Options and its dispatch ID is 331, and it
 * returns active options when no argument is given.
 */
namespace LDE
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Represents a field.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.GuidAttribute("05D5F969-3218-11D4-847A-0050DA346D7F")]
    public interface IField
    {
        /// <summary>
        /// Gets the options of the field.
        /// </summary>
        /// <param name="Type">which options to return</param>
        [System.Runtime.CompilerServices.IndexerName("Options")]
        [System.Runtime.InteropServices.DispId(331)]
        Options this[[System.Runtime.InteropServices.In] FieldOptionsEnum Type = FieldOptionsEnum.lkFieldOptionsActive]
        {
            // InternalCall marks the getter as having no managed body, so calls go through the COM
            // object.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(331)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }
}
