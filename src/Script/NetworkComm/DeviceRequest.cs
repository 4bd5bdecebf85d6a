/// <summary>
/// Asks for the device information by sending a DEVICE_INFO request that carries no payload.
/// </summary>
static public class DeviceRequest
{
    static public void DeviceGetInfo()
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.DEVICE_INFO, null);
    }
}
