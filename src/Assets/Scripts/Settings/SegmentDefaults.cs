/*
 * Holds the values new segments start with: amplitude, clip level, ripple, frequency, offset,
 * phase and duration. Most numbers carry a unit name, and the sweepable ones a sweep type. Every
 * field starts at the matching SegmentProperties default, and the factory values are serialized
 * from a fresh instance, so ResetToFactory returns to exactly these initializers. The base class
 * persists and syncs the fields as JSON by field name, so a renamed field loses its saved value.
 * With no Apply override, a sync only stores the values on the host.
 */
using SWG_Wave;

/// <summary>
/// The values new segments start with (see CreateSegment)
/// </summary>
public class SegmentDefaults : Settings<SegmentDefaults> {
	public double default_start_amplitude = SegmentProperties.Amplitude.DefaultValue;
	public string default_start_amplitude_uom = SegmentProperties.Amplitude.UOM.DefaultName;
	public double default_end_amplitude = SegmentProperties.Amplitude.DefaultValue;
	public string default_end_amplitude_uom = SegmentProperties.Amplitude.UOM.DefaultName;
	public string default_amplitude_sweep_type = SegmentProperties.Amplitude.SweepType.DefaultValue;
	public double default_clip_amplitude = SegmentProperties.ClipAmplitude.DefaultValue;
	public string default_clip_amplitude_uom = SegmentProperties.ClipAmplitude.UOM.DefaultName;
	public bool default_ripple = SegmentProperties.Ripple.DefaultValue;
	public double default_ripple_amplitude = SegmentProperties.RippleAmplitude.DefaultValue;
	public string default_ripple_amplitude_uom = SegmentProperties.RippleAmplitude.UOM.DefaultName;
	public double default_ripple_frequency = SegmentProperties.RippleFrequency.DefaultValue;
	public string default_ripple_frequency_uom = SegmentProperties.RippleFrequency.UOM.DefaultName;

	public double default_start_frequency = SegmentProperties.Frequency.DefaultValue;
	public string default_start_frequency_uom = SegmentProperties.Frequency.UOM.DefaultName;
	public double default_end_frequency = SegmentProperties.Frequency.DefaultValue;
	public string default_end_frequency_uom = SegmentProperties.Frequency.UOM.DefaultName;
	public string default_frequency_sweep_type = SegmentProperties.Frequency.SweepType.DefaultValue;

	/// <summary>
	/// Offsets have no unit field, so both ends are kept as plain numbers.
	/// </summary>
	public double default_start_offset = SegmentProperties.Offset.DefaultValue;
	public double default_end_offset = SegmentProperties.Offset.DefaultValue;
	public string default_offset_sweep_type = SegmentProperties.Offset.SweepType.DefaultValue;

	public double default_phase_angle = SegmentProperties.Phase.DefaultValue;
	public string default_phase_angle_uom = SegmentProperties.Phase.UOM.DefaultName;

	/// <summary>
	/// The unit of the duration is kept in default_time_uom.
	/// </summary>
	public double default_duration = SegmentProperties.Duration.DefaultValue;
	public string default_time_uom = SegmentProperties.Duration.UOM.DefaultName;
}
