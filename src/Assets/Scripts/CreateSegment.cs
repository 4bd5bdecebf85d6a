/*
 * Builds new wave segments of each kind and enqueues them on ChartContent.add_segments as a
 * two-item list holding the segment and its target index, for ChartContent to insert. The static
 * default_* fields are shared state. GetDefaults overwrites them from the user's SegmentDefaults
 * settings for a given shape, and AddDefaultPeriodicProperties then copies them onto a segment, so
 * GetDefaults must run first. Trigger, loop, template playback, GPIO and LAN segments never call
 * GetDefaults and take only what their SegmentProperties helper adds. Loop kinds enqueue a start
 * and end segment that share a pair guid, a pair name and a pair number from GetNextLoopPair.
 */
using SWG_Wave;
using System;
using System.Collections.Generic;
using UnityEngine;

public class CreateSegment
{
  /// <summary>
  /// These initial values are the SegmentProperties defaults and are used only until the first
  /// GetDefaults call; after that each field holds whatever settings the most recent GetDefaults
  /// call loaded, for whichever shape that was.
  /// </summary>
  private static double default_start_amplitude = SegmentProperties.Amplitude.DefaultValue;
  private static string default_start_amplitude_uom = SegmentProperties.Amplitude.UOM.DefaultName;
  private static double default_end_amplitude = SegmentProperties.Amplitude.DefaultValue;
  private static string default_end_amplitude_uom = SegmentProperties.Amplitude.UOM.DefaultName;
  private static double default_clip_amplitude = SegmentProperties.ClipAmplitude.DefaultValue;
  private static string default_clip_amplitude_uom = SegmentProperties.ClipAmplitude.UOM.DefaultName;
  private static bool default_ripple = SegmentProperties.Ripple.DefaultValue;
  private static double default_ripple_amplitude = SegmentProperties.RippleAmplitude.DefaultValue;
  private static string default_ripple_amplitude_uom = SegmentProperties.RippleAmplitude.UOM.DefaultName;
  private static string default_amplitude_sweep_type = SegmentProperties.Amplitude.SweepType.DefaultValue;

  private static double default_start_frequency = SegmentProperties.Frequency.DefaultValue;
  private static string default_start_frequency_uom = SegmentProperties.Frequency.UOM.DefaultName;
  private static double default_end_frequency = SegmentProperties.Frequency.DefaultValue;
  private static string default_end_frequency_uom = SegmentProperties.Frequency.UOM.DefaultName;
  private static double default_ripple_frequency = SegmentProperties.RippleFrequency.DefaultValue;
  private static string default_ripple_frequency_uom = SegmentProperties.RippleFrequency.UOM.DefaultName;
  private static string default_frequency_sweep_type = SegmentProperties.Frequency.SweepType.DefaultValue;

  /// <summary>
  /// Offsets carry no unit-of-measure field, unlike the other quantities here.
  /// </summary>
  private static double default_start_offset = SegmentProperties.Offset.DefaultValue;
  private static double default_end_offset = SegmentProperties.Offset.DefaultValue;
  private static string default_offset_sweep_type = SegmentProperties.Offset.SweepType.DefaultValue;

  private static double default_phase_angle = SegmentProperties.Phase.DefaultValue;
  private static string default_phase_angle_uom = SegmentProperties.Phase.UOM.DefaultName;

  private static double default_duration = SegmentProperties.Duration.DefaultValue;
  private static string default_time_uom = SegmentProperties.Duration.UOM.DefaultName;

  /// <summary>
  /// Reloads every default from Settings&lt;SegmentDefaults&gt;.instance. Each value that has a
  /// unit goes through SegmentProperties.GetValueAfterUOM with that unit, the shape and true, so
  /// the stored number depends on the shape passed in. The unit field is assigned before its value
  /// because the conversion reads it. Offsets and sweep types are copied unchanged.
  /// </summary>
  private static void GetDefaults(string shape)
  {
    default_start_amplitude_uom = Settings<SegmentDefaults>.instance.default_start_amplitude_uom;
    default_start_amplitude = SegmentProperties.GetValueAfterUOM(Settings<SegmentDefaults>.instance.default_start_amplitude, default_start_amplitude_uom, shape, true);

    default_end_amplitude_uom = Settings<SegmentDefaults>.instance.default_end_amplitude_uom;
    default_end_amplitude = SegmentProperties.GetValueAfterUOM(Settings<SegmentDefaults>.instance.default_end_amplitude, default_end_amplitude_uom, shape, true);

    default_amplitude_sweep_type = Settings<SegmentDefaults>.instance.default_amplitude_sweep_type;

    default_clip_amplitude_uom = Settings<SegmentDefaults>.instance.default_clip_amplitude_uom;
    default_clip_amplitude = SegmentProperties.GetValueAfterUOM(Settings<SegmentDefaults>.instance.default_clip_amplitude, default_clip_amplitude_uom, shape, true);

    default_ripple = Settings<SegmentDefaults>.instance.default_ripple;

    default_ripple_amplitude_uom = Settings<SegmentDefaults>.instance.default_ripple_amplitude_uom;
    default_ripple_amplitude = SegmentProperties.GetValueAfterUOM(Settings<SegmentDefaults>.instance.default_ripple_amplitude, default_ripple_amplitude_uom, shape, true);

    default_start_frequency_uom = Settings<SegmentDefaults>.instance.default_start_frequency_uom;
    default_start_frequency = SegmentProperties.GetValueAfterUOM(Settings<SegmentDefaults>.instance.default_start_frequency, default_start_frequency_uom, shape, true);

    default_end_frequency_uom = Settings<SegmentDefaults>.instance.default_end_frequency_uom;
    default_end_frequency = SegmentProperties.GetValueAfterUOM(Settings<SegmentDefaults>.instance.default_end_frequency, default_end_frequency_uom, shape, true);

    default_frequency_sweep_type = Settings<SegmentDefaults>.instance.default_frequency_sweep_type;

    default_ripple_frequency_uom = Settings<SegmentDefaults>.instance.default_ripple_frequency_uom;
    default_ripple_frequency = SegmentProperties.GetValueAfterUOM(Settings<SegmentDefaults>.instance.default_ripple_frequency, default_ripple_frequency_uom, shape, true);

    // Offsets are copied straight from the settings with no unit conversion, since they have no
    // UOM.
    default_start_offset = Settings<SegmentDefaults>.instance.default_start_offset;
    default_end_offset = Settings<SegmentDefaults>.instance.default_end_offset;
    default_offset_sweep_type = Settings<SegmentDefaults>.instance.default_offset_sweep_type;

    default_phase_angle_uom = Settings<SegmentDefaults>.instance.default_phase_angle_uom;
    default_phase_angle = SegmentProperties.GetValueAfterUOM(Settings<SegmentDefaults>.instance.default_phase_angle, default_phase_angle_uom, shape, true);

    default_time_uom = Settings<SegmentDefaults>.instance.default_time_uom;
    default_duration = SegmentProperties.GetValueAfterUOM(Settings<SegmentDefaults>.instance.default_duration, default_time_uom, shape, true);
  }

  /// <summary>
  /// Writes the cached defaults onto the segment's descriptors. It reads the static fields as they
  /// stand, so the caller must have called GetDefaults for the right shape first; Sine, Ripple,
  /// Triangle, Square and Sawtooth all do.
  /// </summary>
  public static void AddDefaultPeriodicProperties(Segment segment)
  {
    segment.descriptors.setProperty(SegmentProperties.Amplitude.StartName, default_start_amplitude);
    segment.descriptors.setProperty(SegmentProperties.Amplitude.UOM.StartName, default_start_amplitude_uom);
    segment.descriptors.setProperty(SegmentProperties.Amplitude.EndName, default_end_amplitude);
    segment.descriptors.setProperty(SegmentProperties.Amplitude.UOM.EndName, default_end_amplitude_uom);
    // A segment whose "shape" descriptor is "ripple" gets no clip amplitude and no ripple, ripple
    // amplitude or ripple frequency properties. Every other periodic shape gets all of them.
    if (segment.descriptors.getPropertyAsString("shape") != "ripple")
    {
      segment.descriptors.setProperty(SegmentProperties.ClipAmplitude.Name, default_clip_amplitude);
      segment.descriptors.setProperty(SegmentProperties.ClipAmplitude.UOM.Name, default_clip_amplitude_uom);
      segment.descriptors.setProperty(SegmentProperties.Ripple.Name, default_ripple);
      segment.descriptors.setProperty(SegmentProperties.RippleAmplitude.Name, default_ripple_amplitude);
      segment.descriptors.setProperty(SegmentProperties.RippleAmplitude.UOM.Name, default_ripple_amplitude_uom);
      segment.descriptors.setProperty(SegmentProperties.RippleFrequency.Name, default_ripple_frequency);
      segment.descriptors.setProperty(SegmentProperties.RippleFrequency.UOM.Name, default_ripple_frequency_uom);
    }
    segment.descriptors.setProperty(SegmentProperties.Frequency.StartName, default_start_frequency);
    segment.descriptors.setProperty(SegmentProperties.Frequency.UOM.StartName, default_start_frequency_uom);
    segment.descriptors.setProperty(SegmentProperties.Frequency.EndName, default_end_frequency);
    segment.descriptors.setProperty(SegmentProperties.Frequency.UOM.EndName, default_end_frequency_uom);
    segment.descriptors.setProperty(SegmentProperties.Offset.StartName, default_start_offset);
    segment.descriptors.setProperty(SegmentProperties.Offset.EndName, default_end_offset);
    segment.descriptors.setProperty(SegmentProperties.Duration.Name, default_duration);
    segment.descriptors.setProperty(SegmentProperties.Duration.UOM.Name, default_time_uom);
    segment.descriptors.setProperty(SegmentProperties.Amplitude.SweepType.Name, default_amplitude_sweep_type);
    segment.descriptors.setProperty(SegmentProperties.Frequency.SweepType.Name, default_frequency_sweep_type);
    segment.descriptors.setProperty(SegmentProperties.Offset.SweepType.Name, default_offset_sweep_type);
    segment.descriptors.setProperty(SegmentProperties.Phase.Name, default_phase_angle);
    segment.descriptors.setProperty(SegmentProperties.Phase.UOM.Name, default_phase_angle_uom);
  }

  /// <summary>
  /// Every shape factory follows the same order: load defaults for the shape, add the shape's own
  /// properties, add the shared periodic defaults, then enqueue the segment with its index.
  /// </summary>
  public static void Sine(int index)
  {
    GetDefaults("sine");
    Segment segment = new Segment();
    SegmentProperties.AddSineProperties(segment);
    AddDefaultPeriodicProperties(segment);
    // The queued entry is a List<object> of exactly two items: the Segment first and the int index
    // second.
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  public static void Ripple(int index)
  {
    GetDefaults("ripple");
    Segment segment = new Segment();
    SegmentProperties.AddRippleProperties(segment);
    AddDefaultPeriodicProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  /// <summary>
  /// A DC segment skips AddDefaultPeriodicProperties and gets only the offset, duration and offset
  /// sweep type defaults. It has no amplitude, frequency or phase defaults.
  /// </summary>
  public static void DC(int index)
  {
    GetDefaults("DC");
    Segment segment = new Segment();
    SegmentProperties.AddDCProperties(segment);
    segment.descriptors.setProperty(SegmentProperties.Offset.StartName, default_start_offset);

    segment.descriptors.setProperty(SegmentProperties.Offset.EndName, default_end_offset);
    segment.descriptors.setProperty(SegmentProperties.Duration.Name, default_duration);
    segment.descriptors.setProperty(SegmentProperties.Duration.UOM.Name, default_time_uom);
    segment.descriptors.setProperty(SegmentProperties.Offset.SweepType.Name, default_offset_sweep_type);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  public static void Triangle(int index)
  {
    GetDefaults("triangle");
    Segment segment = new Segment();
    SegmentProperties.AddTriangleProperties(segment);
    AddDefaultPeriodicProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  public static void Square(int index)
  {
    GetDefaults("square");
    Segment segment = new Segment();
    SegmentProperties.AddSquareProperties(segment);
    AddDefaultPeriodicProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  public static void Sawtooth(int index)
  {
    GetDefaults("sawtooth");
    Segment segment = new Segment();
    SegmentProperties.AddSawtoothProperties(segment);
    AddDefaultPeriodicProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  /// <summary>
  /// No GetDefaults call here, so the segment carries only what AddTriggerProperties sets.
  /// </summary>
  public static void Trigger(int index)
  {
    Segment segment = new Segment();
    SegmentProperties.AddTriggerProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  /// <summary>
  /// Creates a matched pair of loop segments. The start goes at index and the end at index + 1.
  /// Both share one guid, a name such as "FL3" and loop_pair 3, which is how the two halves are
  /// tied together.
  /// </summary>
  public static void FixedLoop(int index)
  {
    Segment segment = new Segment();
    string guid = SegmentProperties.LoopPairGUID.NextLoopPairGuid;
    // The pair number is computed before either segment is enqueued. It only sees segments already
    // in ChartContent.instance.ToWave().
    int pair_number = GetNextLoopPair();
    segment.descriptors.setProperty("loop_placement", "start");
    segment.descriptors.setProperty("pair_guid", guid);
    segment.descriptors.setProperty("pair_name", "FL" + pair_number.ToString());
    segment.descriptors.setProperty("loop_pair", pair_number);
    SegmentProperties.AddFixedLoopProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });

    // The end segment repeats the start's pair descriptors and differs only in loop_placement
    // "end".
    Segment end_segment = new Segment();
    end_segment.descriptors.setProperty("loop_placement", "end");
    end_segment.descriptors.setProperty("pair_guid", guid);
    end_segment.descriptors.setProperty("pair_name", "FL" + pair_number.ToString());
    end_segment.descriptors.setProperty("loop_pair", pair_number);
    SegmentProperties.AddFixedLoopProperties(end_segment);
    ChartContent.add_segments.Enqueue(new List<object> { end_segment, index + 1 });
  }

  /// <summary>
  /// Same as FixedLoop, except the pair names use the "VL" prefix and the segments get
  /// variable-loop properties.
  /// </summary>
  public static void VariableLoop(int index)
  {
    Segment segment = new Segment();
    string guid = SegmentProperties.LoopPairGUID.NextLoopPairGuid;
    int pair_number = GetNextLoopPair();
    segment.descriptors.setProperty("loop_placement", "start");
    segment.descriptors.setProperty("pair_guid", guid);
    segment.descriptors.setProperty("pair_name", "VL" + pair_number.ToString());
    segment.descriptors.setProperty("loop_pair", pair_number);
    SegmentProperties.AddVariableLoopProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });

    Segment end_segment = new Segment();
    end_segment.descriptors.setProperty("loop_placement", "end");
    end_segment.descriptors.setProperty("pair_guid", guid);
    end_segment.descriptors.setProperty("pair_name", "VL" + pair_number.ToString());
    end_segment.descriptors.setProperty("loop_pair", pair_number);
    SegmentProperties.AddVariableLoopProperties(end_segment);
    ChartContent.add_segments.Enqueue(new List<object> { end_segment, index + 1 });
  }

  /// <summary>
  /// TemplatePlayback, GPIOOutput and LANOutput take no defaults and only add their type's
  /// properties before enqueueing.
  /// </summary>
  public static void TemplatePlayback(int index)
  {
    Segment segment = new Segment();
    SegmentProperties.AddTemplatePlaybackProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  public static void GPIOOutput(int index)
  {
    Segment segment = new Segment();
    SegmentProperties.AddGPIOOutputProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  public static void LANOutput(int index)
  {
    Segment segment = new Segment();
    SegmentProperties.AddLANOutputProperties(segment);
    ChartContent.add_segments.Enqueue(new List<object> { segment, index });
  }

  /// <summary>
  /// Returns the smallest positive pair number not already used by a "Simple Loop" or "Complex
  /// Loop" segment in the current wave.
  /// </summary>
  private static int GetNextLoopPair()
  {
    List<int> pair_numbers = new List<int>();
    foreach (Segment seg in ChartContent.instance.ToWave().segments)
    {
      // Matching is by the "name" descriptor. Start and end segments share a number, so duplicates
      // are skipped when collecting.
      if (seg.descriptors.getPropertyAsString("name").Equals("Simple Loop") || seg.descriptors.getPropertyAsString("name").Equals("Complex Loop"))
      {
        int pair = (int)seg.descriptors.getPropertyAsDouble("loop_pair");
        if (!pair_numbers.Contains(pair))
        {
          pair_numbers.Add(pair);
        }
      }
    }
    // The search walks the sorted numbers upward from 1 and stops at the first gap. Used {1,2,4}
    // gives 3, used {2,3} gives 1 at once, and an empty list gives 1.
    int loop_pair = 1;
    if (pair_numbers.Count > 0)
    {
      pair_numbers.Sort();
      foreach (int num in pair_numbers)
      {
        if (num == loop_pair)
        {
          loop_pair++;
        }
        else
        {
          break;
        }
      }
    }
    return loop_pair;
  }
}
