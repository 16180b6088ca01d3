namespace Lime
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies the icon type to use for messages in the <see cref="Notifications"/> collection.
    /// </summary>
    public enum NotificationIconEnum
    {        
        /// <summary>
        /// The message shows no icon.
        /// </summary>
        lkNotificationIconNone = 0,        
        /// <summary>
        /// The message shows an informational icon.
        /// </summary>
        lkNotificationIconInformation = 1,        
        /// <summary>
        /// The message shows a warning icon.
        /// </summary>
        lkNotificationIconWarning = 2,        
        /// <summary>
        /// The message shows an error icon.
        /// </summary>
        lkNotificationIconError = 3,
    }
}
