/// <summary>
/// The instrument's network name, address and LAN remote control
/// </summary>
public class NetworkSettings : Settings<NetworkSettings> {
	public string hostname = string.Empty;
	public bool useStaticAddress;
	public string address = string.Empty;
	public string netmask = string.Empty;
	public int LANPortNumber = 5050;
	public char LAN_EOL = '|';

	// The port, the name and the address take effect when the instrument restarts; the EOL and the NetBIOS name at once
	protected override void Apply() {
		RemoteControl.SetEOL(LAN_EOL);
		if (Environment.RunningOn3110)
			NBNSQueryResponder.SetName(hostname);
	}
}
