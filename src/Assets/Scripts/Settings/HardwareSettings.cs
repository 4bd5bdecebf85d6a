using Newtonsoft.Json;

/// <summary>
/// The instrument's serial number, set once
/// </summary>
public class HardwareSettings : Settings<HardwareSettings> {
	[JsonProperty]
	public string SerialNumber { get; private set; } = string.Empty;

	public void TrySetSerialNumber(string serialNumber) {
		if (SerialNumber == string.Empty)
			SerialNumber = serialNumber;
	}
}
