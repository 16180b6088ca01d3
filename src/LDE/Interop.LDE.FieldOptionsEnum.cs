namespace LDE
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies which options of a field to return.
    /// </summary>
    public enum FieldOptionsEnum
    {        
        /// <summary>
        /// Only active options.
        /// </summary>
        lkFieldOptionsActive = 0,        
        /// <summary>
        /// Only inactive options.
        /// </summary>
        lkFieldOptionsInactive = 1,        
        /// <summary>
        /// All options.
        /// </summary>
        lkFieldOptionsAll = 2,
    }
}
