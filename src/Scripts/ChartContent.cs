using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using SWG_Wave;

/// <summary>
/// The sequence's chart. The segments, the chart pills and the layout targets are always kept in
/// the same order.
/// </summary>
public class ChartContent : MonoBehaviour
	{
	public static ChartContent instance;

	// Segments made by CreateSegment, waiting to be put in the chart: { segment, index }
	public static Queue<List<object>> add_segments = new Queue<List<object>>();

	// Segments received with a chart sync, waiting to be put in the chart
	public static List<List<Segment>> sync_segments = new List<List<Segment>>();

	// The makers of SEQUENCE_ADD_SEGMENT's segment types, in order
	static readonly Action<int>[] segment_types = {
		CreateSegment.Sine, CreateSegment.Ripple, CreateSegment.DC, CreateSegment.Triangle,
		CreateSegment.Square, CreateSegment.Sawtooth, CreateSegment.Trigger, CreateSegment.FixedLoop,
		CreateSegment.VariableLoop, CreateSegment.TemplatePlayback, CreateSegment.GPIOOutput, CreateSegment.LANOutput };

	// A chart pill: Toggle + ChartToggle, its children 0 and 2 with an Image, a Text label below it
	public GameObject chart_pill_prefab;
	// The layout element a chart pill follows: a LayoutElement
	public GameObject layout_target_prefab;

	// The chart pills (nothing else), and the layout group of their targets, both in the segments' order
	public Transform chart_pills;
	public Transform layout_targets;

	// The sequence's segments in order
	public SegmentList segments = new SegmentList();

	// Vertical offset and scale for LinePoints, fitting every segment in the chart
	public Vector2 offset = Vector2.zero;
	public Vector2 scale = new Vector2(1f, 1f);

	public List<int> IndicesBeingDragged { get; set; }

	public int TotalSegments { get { return segments.Count; } }

	string name_of_wave = "null";
	PropertyList wave_descriptors = new PropertyList();
	List<Segment> selected = new List<Segment>();

	void Awake()
		{
		instance = this;
		}

	public void Initialize()
		{
		NetworkInterface.FileOpenedEvent.AddListener(OnFileOpened);
		NetworkInterface.FileNewEvent.AddListener(OnFileNew);
		if (NetworkInterface.isHost)
			NetworkInterface.SetPropertyRequestEvent.AddListener(SetProperty);

		// Get the sequence from the host
		SequenceRequest.SequenceRequestSync();
		}

	void Update()
		{
		// The queues filled by the static lists are drained here, once per frame.
		bool changed = false;

		// The synced chart comes first: later additions are placed in it
		while (sync_segments.Count > 0)
			{
			foreach (Segment segment in sync_segments[0])
				{
				Insert(segment, segments.Count);
				SegmentPillContainer.instance.new_segments.Enqueue(new List<object> { segment, -1 });
				}
			sync_segments.RemoveAt(0);
			changed = true;
			}

		while (add_segments.Count > 0)
			{
			List<object> new_segment = add_segments.Dequeue();
			int index = (int)new_segment[1];
			// An index that is out of range appends; with 3 segments, -1 or 7 both become 3.
			if (index < 0 || index > segments.Count) index = segments.Count;
			Insert(new_segment[0] as Segment, index);
			SegmentPillContainer.instance.new_segments.Enqueue(new List<object> { new_segment[0], index });
			changed = true;
			}

		// Rescale runs once after all the additions, not once per segment.
		if (changed) Rescale();
		}

	ChartToggle Pill(int index)
		{
		return chart_pills.GetChild(index).GetComponent<ChartToggle>();
		}

	// Put a segment in the chart with its chart pill and layout target
	void Insert(Segment segment, int index)
		{
		segments.Insert(index, segment);

		GameObject target = Instantiate(layout_target_prefab);
		target.transform.SetParent(layout_targets, false);
		// The sibling index is set after SetParent, so the child order matches the segments'
		// order.
		target.transform.SetSiblingIndex(index);

		GameObject pill = Instantiate(chart_pill_prefab);
		pill.transform.SetParent(chart_pills, false);
		pill.transform.SetSiblingIndex(index);

		ChartToggle chart_toggle = pill.GetComponent<ChartToggle>();
		chart_toggle.target = target.transform;
		chart_toggle.SetSegment(segment);
		}

	void Remove(int index)
		{
		ChartToggle pill = Pill(index);
		GameObject target = pill.target.gameObject;
		// The segment leaves the selection first, so GetSelectedIndices never returns -1 for it.
		selected.Remove(segments[index]);
		segments.RemoveAt(index);
		// Destroy waits until the end of the frame, so the objects are unparented first to keep
		// childCount and GetChild in step with the segments.
		pill.transform.SetParent(null);
		Destroy(pill.gameObject);
		target.transform.SetParent(null);
		Destroy(target);
		}

	void Clear()
		{
		// Segments are removed from the end, so the indices still to be removed stay valid.
		for (int i = segments.Count - 1; i >= 0; i--) Remove(i);
		// Pending additions are dropped, so nothing queued before the clear shows up afterwards.
		add_segments.Clear();
		sync_segments.Clear();
		Rescale();
		PropertiesPanel.instance.ClearProperties();
		}

	// Fit the lowest and highest voltage of all segments (and zero) into the chart, then redraw
	void Rescale()
		{
		double low = 0, high = 0;
		foreach (Segment segment in segments)
			{
			if (segment.descriptors.getPropertyAsString("type") != "AWG") continue;
			foreach (string end in new[] { "start_", "end_" })
				{
				double amplitude = Math.Abs(segment.descriptors.getPropertyAsDouble(end + "amplitude"));
				double level = segment.descriptors.getPropertyAsDouble(end + "offset");
				low = Math.Min(low, level - amplitude);
				high = Math.Max(high, level + amplitude);
				}
			}
		// Zero is always inside the range. For example, offset 1 with amplitude 2 gives low -1 and
		// high 3, so the offset is -1 and the scale is 2/4 = 0.5. With no AWG range the scale is 1
		// and the offset is 0.
		offset = high > low ? new Vector2(0f, (float)(-(high + low) / 2)) : Vector2.zero;
		scale = high > low ? new Vector2(1f, (float)(2 / (high - low))) : new Vector2(1f, 1f);

		for (int i = 0; i < chart_pills.childCount; i++) Pill(i).update_line = true;
		}

	// Show the selected segments on the chart pills and the segment pills
	void ShowSelection()
		{
		List<int> indices = GetSelectedIndices();
		for (int i = 0; i < chart_pills.childCount; i++)
			Pill(i).GetComponent<Toggle>().isOn = indices.Contains(i);
		Transform pills = SegmentPillContainer.instance.transform;
		for (int i = 0; i < pills.childCount; i++)
			pills.GetChild(i).GetComponent<Toggle>().isOn = indices.Contains(i);
		}

	public void SelectSegments(List<int> indices)
		{
		// Indices out of range are dropped. The segments themselves are stored, so the selection
		// follows them when they move.
		selected = indices.Where(i => i >= 0 && i < segments.Count).Select(i => segments[i]).ToList();
		ShowSelection();
		}

	public List<int> GetSelectedIndices()
		{
		return selected.Select(s => segments.IndexOf(s)).OrderBy(i => i).ToList();
		}

	public void DeselectAllSegments()
		{
		SelectSegments(new List<int>());
		}

	// SEQUENCE_ADD_SEGMENT: make a segment of the type (CreateSegment's order) at the index
	public void AddSegment(int type, int index)
		{
		// A type outside segment_types throws.
		segment_types[type](index);
		}

	// SEQUENCE_MOVE_SEGMENTS: move each segment in turn to the position, like SegmentPillContainer.MovePills.
	// The segment pills are moved too unless the caller has moved them already.
	public void MoveSegments(List<int> indices, int position, bool move_pills)
		{
		// Indices are turned into segments first, because each removal shifts them. With A,B,C,D,
		// indices [0,1] and position 2, the result is C,A,B,D. The position must be at most Count
		// - 1.
		foreach (Segment segment in indices.Select(i => segments[i]).ToList())
			{
			segments.Remove(segment);
			segments.Insert(position, segment);
			}
		if (move_pills) SegmentPillContainer.instance.MovePills(indices, position);

		// Put the chart pills and their layout targets in the segments' order
		for (int i = 0; i < segments.Count; i++)
			for (int j = i; j < chart_pills.childCount; j++)
				if (Pill(j).segment == segments[i])
					{
					ChartToggle pill = Pill(j);
					pill.transform.SetSiblingIndex(i);
					pill.target.SetSiblingIndex(i);
					break;
					}
		ShowSelection();
		}

	// SEQUENCE_DELETE_SEGMENTS
	public void DeleteSegments(int[] indices)
		{
		// Removing in descending order keeps the lower indices valid.
		foreach (int i in indices.OrderByDescending(i => i)) Remove(i);
		SegmentPillContainer.instance.DestroyPills(indices);
		Rescale();
		ShowSelection();
		PropertiesPanel.instance.ClearProperties();
		}

	// SEQUENCE_SET_PROPERTY: { index, name, value }, then redraw
	public void SetProperty(NetworkPacket packet)
		{
		JArray data = (JArray)packet.Data;
		// Whole JSON numbers arrive as long and are stored as double, so 5 becomes 5.0; elements
		// inside a list are not converted.
		object value = data[2] is JValue ? ((JValue)data[2]).Value : data[2].ToObject<List<object>>();
		if (value is long) value = Convert.ToDouble(value);
		segments[(int)data[0]].descriptors.setProperty((string)data[1], value);
		Rescale();
		}

	public Wave ToWave()
		{
		Wave wave = new Wave(name_of_wave);
		wave.descriptors = wave_descriptors;
		// The wave holds these same segment objects and descriptors, not copies.
		wave.segments.AddRange(segments);
		return wave;
		}

	// CLIENT_REFRESH: the chart as the host has it
	public List<Segment> GetChartSync()
		{
		// This is the live list, not a copy.
		return segments;
		}

	public void Sync(List<Segment> chart)
		{
		// The chart is rebuilt from sync_segments in the next Update.
		Clear();
		SegmentPillContainer.instance.RemoveAllSegments();
		sync_segments.Add(chart);
		}

	void OnFileOpened(NetworkPacket packet)
		{
		Wave wave = packet.Data as Wave;
		Clear();
		name_of_wave = wave.name;
		wave_descriptors = wave.descriptors;
		foreach (Segment segment in wave.segments) Insert(segment, segments.Count);
		Rescale();
		}

	void OnFileNew()
		{
		Clear();
		name_of_wave = "null";
		wave_descriptors = new PropertyList();
		SegmentPillContainer.instance.RemoveAllSegments();
		}
	}
