using System.Linq;
using System.Net.Sockets;

/// <summary>
/// The instrument's wired network interface
/// </summary>
public static class Eth0 {
	// Its IPv4 address, or null without one
	public static System.Net.IPAddress IPAddress {
		get {
			return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
				.Where(i => i.Name == "eth0")
				.SelectMany(i => i.GetIPProperties().UnicastAddresses)
				.Select(a => a.Address)
				.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
		}
	}
}
