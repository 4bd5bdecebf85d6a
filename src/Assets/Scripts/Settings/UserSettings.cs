/// <summary>
/// Playback preferences
/// </summary>
public class UserSettings : Settings<UserSettings> {
	/// <summary>
	/// There is no Apply override, so syncs persist these on the host and push them nowhere.
	/// </summary>
	public bool ShowLoopMonitorWhilePlaying = true;
	public bool ComputeTotalDuration = true;
	public double PauseVoltage;
}
