namespace Lime
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Represents the link clicked events' delegate.
    /// </summary>
    /// <param name="URL">URL clicked</param>
    /// <param name="ID">ID of the clicked message</param>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("908CAFD0-7640-11D3-9325-444553540000", "Lime.INotificationsEvents_LinkClickedEventHandler")]
    public delegate void INotificationsEvents_LinkClickedEventHandler([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string URL, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string ID);
    
    /// <summary>
    /// Represents the shut down events' delegate.
    /// </summary>
    /// <param name="Cancel">cancel shut down or not</param>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("908CAFD0-7640-11D3-9325-444553540000", "Lime.IApplicationEvents_ShutDownEventHandler")]
    public delegate void IApplicationEvents_ShutDownEventHandler(ref bool Cancel);
    
    /// <summary>
    /// Represents the click events' delegates
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute("908CAFD0-7640-11D3-9325-444553540000", "Lime.IMenuItemEvents_ClickEventHandler")]
    public delegate void IMenuItemEvents_ClickEventHandler();
}
