/*
 * Supplies a device handler whose initialization does nothing.
 */
using GarneMex.Devices;


namespace PeldaTro.Handlers
{
    public class MyDeviceHandler : DeviceHandler
    {

        public override void InitAbstract()
        {

        }
    }
}
