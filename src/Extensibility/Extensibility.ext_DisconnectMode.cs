/*
 * Declares the COM enum of reasons passed to IDTExtensibility2.OnDisconnection, with explicit
 * values 0 to 3 and a fixed COM GUID.
 */
namespace Extensibility
{
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Possible values for <see cref="IDTExtensibility2.OnDisconnection"/>
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("289E9AF2-4973-11D1-AE81-00A0C90F26F4")]
    public enum ext_DisconnectMode
    {        
        ext_dm_HostShutdown = 0,        
        ext_dm_UserClosed = 1,        
        ext_dm_UISetupComplete = 2,        
        ext_dm_SolutionClosed = 3,
    }
}
