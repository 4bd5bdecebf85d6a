/*
 * Builds settings and server-info requests for the server. SystemSyncSettings sends six settings
 * groups in one SETTINGS packet, while SystemGetSettings and SystemGetServerInfo send their types
 * with no payload.
 */
using System.Collections.Generic;

static public class SystemRequest {

    static public void SystemSyncSettings()
    {
        // One BeginSync string per settings group, in the order added below.
        List<string> settings = new List<string>();

        settings.Add(Settings<NetworkSettings>.instance.BeginSync());
        settings.Add(Settings<SegmentDefaults>.instance.BeginSync());
        settings.Add(Settings<CalSettings>.instance.BeginSync());
        settings.Add(Settings<GPIOSettings>.instance.BeginSync());
        settings.Add(Settings<UserSettings>.instance.BeginSync());
        settings.Add(Settings<HardwareSettings>.instance.BeginSync());

        NetworkInterface.SendRequest(NetworkPacket.MsgType.SETTINGS, settings);
    }

    static public void SystemGetSettings()
    {
        // Same SETTINGS type as SystemSyncSettings, differing only by having no payload.
        NetworkInterface.SendRequest(NetworkPacket.MsgType.SETTINGS, null);
    }

    static public void SystemGetServerInfo()
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.SERVER_INFO, null);
    }
}
