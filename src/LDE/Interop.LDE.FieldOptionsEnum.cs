namespace LDE
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies which options of a field to return.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("64495462-2BFB-11D4-847A-0050DA346D7F", "LDE.FieldOptionsEnum")]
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
