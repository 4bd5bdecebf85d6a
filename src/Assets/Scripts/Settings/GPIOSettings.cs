/// <summary>
/// The mode of each GPIO port, indexed by port: 'I' input, 'O' output
/// </summary>
public class GPIOSettings : Settings<GPIOSettings> {
	public char[] GPIOAssignments = new string(Sequencer.GPIOModes.MSS_GPIO_INPUT_MODE, Sequencer.GPIOModes.PORTS).ToCharArray();

	protected override void Apply() {
		foreach (int port in Sequencer.GPIOModes.AccessiblePorts)
			Sequencer.GPIOModes.SetMode(port, GPIOAssignments[port]);
	}
}
