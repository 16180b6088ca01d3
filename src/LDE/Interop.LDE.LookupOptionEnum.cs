namespace LDE
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies how to look up a value.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("64495462-2BFB-11D4-847A-0050DA346D7F", "LDE.LookupOptionEnum")]
    public enum LookupOptionEnum
    {        
        /// <summary>
        /// Look up by value.
        /// </summary>
        lkLookupOptionByValue = 0,        
        /// <summary>
        /// Look up by text.
        /// </summary>
        lkLookupOptionByText = 1,        
        /// <summary>
        /// Look up by key.
        /// </summary>
        lkLookupOptionByKey = 2,
    }
}
