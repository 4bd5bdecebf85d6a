/*
 * Static helpers that each send one player command to the server through
 * NetworkInterface.SendRequest, pairing a PLAYER_ message type with its payload; play, stop, pause
 * and output enable carry no data, while the others attach a state, the calibration settings or
 * calibration values.
 */
using Newtonsoft.Json;

static public class PlayerRequest
{
    static public void PlayerPlay()
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.PLAYER_PLAY, null);
    }

    static public void PlayerStop()
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.PLAYER_STOP, null);
    }

    static public void PlayerPause()
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.PLAYER_PAUSE, null);
    }

    static public void PlayerOutputEnable()
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.PLAYER_OUTPUT_ENABLE, null);
    }

    static public void PlayerStateChange(Sequencer.State state)
    {
        // The Sequencer.State value itself is the packet's Data, so it is serialized with the rest
        // of the packet.
        NetworkInterface.SendRequest(NetworkPacket.MsgType.PLAYER_STATE_CHANGE, state);
    }

    static public void PlayerSystemCalibrationTest()
    {
        // The payload is whatever BeginSync returns for the shared calibration settings instance,
        // so the test uses the current settings.
        NetworkInterface.SendRequest(NetworkPacket.MsgType.PLAYER_SYSTEM_CALIBRATION_TEST, Settings<CalSettings>.instance.BeginSync());
    }

    /// <summary>
    /// Send calibration parameters to server for testing.
    /// </summary>
    static public void PlayerSegmentCalibrationTest(double varA, double varB, double varC, double varD, double index, double waveGain)
    {
        // The six values go in this fixed order, and the array is turned into a JSON string here,
        // so Data holds a string rather than an array.
        double[] cal = new double[6] {varA, varB, varC, varD, index, waveGain};
        NetworkInterface.SendRequest(NetworkPacket.MsgType.PLAYER_SEGMENT_CALIBRATION_TEST, JsonConvert.SerializeObject(cal));
    }
}
