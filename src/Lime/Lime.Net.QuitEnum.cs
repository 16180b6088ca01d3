namespace Lime
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies how to quit CRM
    /// </summary>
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
