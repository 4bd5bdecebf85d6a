/// <summary>
/// The instrument state a LabVIEW client follows; each change is broadcast to it.
/// </summary>
public class LabVIEWData
{
    public static readonly LabVIEWData Instance = new LabVIEWData();

    private byte ampStatus;
    private string sequence = string.Empty;
    private string playingSegment = string.Empty;

    public byte AmpStatus
    {
        get { return ampStatus; }
        set { if (ampStatus != value) { ampStatus = value; Changed(); } }
    }

    public string Sequence
    {
        get { return sequence; }
        set { if (sequence != value) { sequence = value; Changed(); } }
    }

    public string PlayingSegment
    {
        get { return playingSegment; }
        set { if (playingSegment != value) { playingSegment = value; Changed(); } }
    }

    private static void Changed()
    {
        // The LAN remote control runs on the instrument's host only
        if (Environment.RunningOn3110 && NetworkInterface.isHost)
            RemoteControl.BroadcastLabVIEWData();
    }
}
