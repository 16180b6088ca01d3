namespace Lime
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Represents the link clicked events' delegate.
    /// </summary>
    /// <param name="URL">URL clicked</param>
    /// <param name="ID">ID of the clicked message</param>
    public delegate void INotificationsEvents_LinkClickedEventHandler([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string URL, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string ID);
    
    /// <summary>
    /// Represents the shut down events' delegate.
    /// </summary>
    /// <param name="Cancel">cancel shut down or not</param>
    public delegate void IApplicationEvents_ShutDownEventHandler(ref bool Cancel);
    
    /// <summary>
    /// Represents the click events' delegates
    /// </summary>
    public delegate void IMenuItemEvents_ClickEventHandler();
}
