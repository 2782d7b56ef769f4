/*
 * Identifiers for screens: the pages plus active calls and transfer.
 */
namespace PeldaTro.Screens
{
    public enum ScreenId
    {
        PageCall,
        PageExtensions,
        PageCallLog,
        PageDevices,
        PageCallback,
        PageQueues,
        PageSettings,
        ActiveCalls,
        TransferMenu
    }
}
