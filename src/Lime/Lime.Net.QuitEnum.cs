namespace Lime
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies how to quit CRM
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("908CAFD0-7640-11D3-9325-444553540000", "Lime.QuitEnum")]
    public enum QuitEnum
    {        
        /// <summary>
        /// Quit CRM with a confirmation prompt.
        /// </summary>
        lkQuitDefault = 0,        
        /// <summary>
        /// Quit CRM without a confirmation prompt.
        /// </summary>
        lkQuitNoConfirmationPrompt = 1,
    }
}
