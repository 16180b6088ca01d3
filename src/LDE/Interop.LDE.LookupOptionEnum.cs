namespace LDE
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies how to look up a value.
    /// </summary>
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
