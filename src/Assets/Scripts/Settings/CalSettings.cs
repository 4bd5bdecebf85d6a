/// <summary>
/// The system calibration and its test signal
/// </summary>
public class CalSettings : Settings<CalSettings> {
	public double SystemGain { get; set; } = Sequencer.CalVals.DEFAULT_SYSTEM_GAIN;
	public double SystemOffset { get; set; } = Sequencer.CalVals.DEFAULT_SYSTEM_OFFSET;
	public double TestAmplitude { get; set; } = Sequencer.CalTest.DEFAULT_SINE_AMPLITUDE;
	public double TestFrequency { get; set; } = SWG_Wave.SegmentProperties.Frequency.DefaultValue;

	/// <summary>
	/// Pushes the stored calibration into Sequencer's calibration values and test signal. The base
	/// class calls this on the host after loading the saved values and after each received sync.
	/// </summary>
	protected override void Apply() {
		Sequencer.CalVals.SystemGain = SystemGain;
		Sequencer.CalVals.SystemOffset = SystemOffset;
		Sequencer.CalTest.SineAmplitude = TestAmplitude;
		Sequencer.CalTest.SineFrequency = TestFrequency;
	}
}
