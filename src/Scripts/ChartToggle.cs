using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Vectrosity;

/// <summary>
/// A segment pill that eases toward its layout target, copies the target's size, and handles
/// selecting and dragging segments to reorder them.
/// </summary>
public class ChartToggle : MonoBehaviour
	{
	public Transform target;
	public SWG_Wave.Segment segment;
	

	// Components
	Toggle toggle;

	// Line data
	string Name; // Segment name
	string Placement; // Loop placement of the segment
	string GUID; // GUID of a paired loop


	// Dragging data
	bool dragging = false;
	/// <summary>
	/// This is the fraction of the remaining gap to the target that is closed each frame while the
	/// pill is not being dragged.
	/// </summary>
	float k = 0.2f; // Partial parent drag coefficient

	// rect transfor mhandler data
	public bool update_line = false;
	RectTransform rectTransform;
	Vector2 old_size;
	Vector2 size;

	VectorLine line; // reference to the line object
	float LastSafeMousePosition; // Position where it is safe to reorder

	void Start()
		{
		toggle = GetComponent<Toggle>();
		rectTransform = target.GetComponent<RectTransform>();

		// get characteristics data
		SWG_Wave.PropertyList properties = segment.descriptors;
		Name = properties.getPropertyAsString("name");
		Placement = properties.getPropertyAsString("loop_placement");
		GUID = properties.getPropertyAsString("pair_guid");

		}

	void Update()
		{
		// While dragging, the pill follows the mouse in onDrag, so easing is suspended.
		if (!dragging)
			{
			float delta = target.transform.position.x - transform.position.x;
			// Motion is -k·delta and is then subtracted, so the pill moves k·delta toward the
			// target. With k 0.2 and a gap of 100, it moves 20 this frame and 16 the next.
			float motion = -k * delta;

			Vector3 temp = transform.position;
			temp.x -= motion;
			transform.position = temp;
			}
		}

	void LateUpdate()
		{
		// It is possible the segment was changed position without resizing the parent
		// In that case, having the line update only on resizing is not helpful
		size = rectTransform.rect.size;
		// update_line forces a redraw when the segment changes without the target resizing. It is
		// cleared once the line is drawn.
		if (old_size.x != size.x || old_size.y != size.y || update_line)
			{
			// Update parent representation.
			var rt = GetComponent<RectTransform>();
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
			rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);

			// Update line iff there's a segment waveform data
			LinePoints.LineDraw(segment, line, ChartContent.instance.offset, ChartContent.instance.scale, size);
			
			update_line = false;
			}

		// This is stored every frame, so a resize triggers a redraw only on the frame where it
		// happens.
		old_size = size;
		}

	/* ==========
	 * EVENT LISTENERS
	 * ==========
	 */
	// Change the pill colouring when button is interacted with.
	public void onClick() // Select this segment
		{
		SelectionHandler();
		}

	// Unsafe to drag means that playback is not idle.
	bool UnsafeToDrag {get { return PlaybackStatus.instance.SequencerState != Sequencer.State.IDLE; }}

	public void onDragBegin()
		{
		if (UnsafeToDrag) return;

		// used in OnDrag() to ensure mouse is held within toggle boundaries, with respect to direction
		dragging = true;
		toggle.isOn = true;
		// onDrag compares mouse x against this value. It starts at the pill's own x.
		LastSafeMousePosition = transform.position.x;

		// Handle segment selection
		SelectionHandler();
		// This is a snapshot of the selection at drag start. onDragEnd moves exactly these
		// indices.
		ChartContent.instance.IndicesBeingDragged = ChartContent.instance.GetSelectedIndices();
		}

	public void onDrag()
		{
		if (UnsafeToDrag) return;

		dragging = true;

		var temp = transform.position; // store our transformation component locally

		// Determine direction
		int direction;
		// Equal positions mean the mouse has not moved, so nothing is reordered.
		if (Input.mousePosition.x < LastSafeMousePosition) direction = -1;
		else if (Input.mousePosition.x > LastSafeMousePosition) direction = 1;
		else return; // no change in mouse position, nothing left to do.

		// test if we can re-order segments;
		bool safe = true;

		// iterate over siblings, obtaining neighbour width for threshold, then changing transform to it
		int index;
		float neighbour_width;
		// The bound uses this pill's parent, but neighbours are read from the target's parent.
		// Both are reordered together below, so their indices stay in step.
		for (index = transform.GetSiblingIndex() + direction; index >= 0 && index < transform.parent.transform.childCount; index += direction)
			{
			Transform pill = target.transform.parent.transform.GetChild(index);
			neighbour_width = pill.GetComponent<RectTransform>().sizeDelta.x;

			// The threshold is the neighbour's position shifted half its width back toward this
			// pill. Crossing it moves this pill past that neighbour. The loop continues while
			// further neighbours are also crossed.
			float center = pill.position.x - (neighbour_width / 2f * direction);
			if ((direction == -1 && Input.mousePosition.x < center) || (direction == 1 && Input.mousePosition.x > center))
				{
				safe = SafeToReorder(index);
				if (!safe) // Reset position marker
					{
					// When blocked, the pill is parked at the neighbour's near side and the loop
					// stops. LastSafeMousePosition is left unchanged.
					temp.x = pill.position.x + (neighbour_width / 2f * -direction);
					transform.position = temp;
					break; // Break here b/c the re-ordering cannot proceed
					}

				// The pill and its target must hold the same sibling index, or the layout and the
				// drag would disagree.
				transform.SetSiblingIndex(index);
				target.transform.SetSiblingIndex(index);
				}
			else break;
			}

		// Only an unblocked drag snaps the pill to the mouse and advances the safe position.
		if (safe)
			{
			// last component updated position, so last safe position is the mouse position
			temp.x = LastSafeMousePosition = Input.mousePosition.x;
			transform.position = temp;
			}
		}

	public void onDragEnd()
		{
		// This is cleared before the playback check, so the pill resumes easing even when the drop
		// is refused.
		dragging = false;
		if (UnsafeToDrag) return;

		GetComponent<Toggle>().isOn = true;

		// Update before sending a request to make things appear responsive
		SegmentPillContainer.instance.MovePills(ChartContent.instance.IndicesBeingDragged, transform.GetSiblingIndex());
		ChartContent.instance.SelectSegments(ChartContent.instance.GetSelectedIndices());
		PropertiesPanel.instance.ClearProperties();

		// This will re-load the chart
		SequenceRequest.SequenceMoveSegments(ChartContent.instance.IndicesBeingDragged, transform.GetSiblingIndex());
		ChartContent.instance.MoveSegments(ChartContent.instance.IndicesBeingDragged, transform.GetSiblingIndex(), false);
		}

	// Returns true when it is safe to re-order the segments
	// This is a stop-gap for loops to prevent strange segments inside the loop.
	// Checks all the loops in the sequence including the point of interaction
	bool SafeToReorder(int targetIndex)
		{
		// Only do this if we are interacting with a loop
		if (Name != "Simple Loop" && Name != "Complex Loop") return true;

		// Only do this if we are interacting with a paired loop
		SWG_Wave.PropertyList properties = PropertiesPanel.instance.GetSegment(targetIndex).descriptors;

		// We are not pushing a loop into another loop
		if (Name != properties.getPropertyAsString("name")) return true;

		// We are not pushing a loop into a different loop's boundaries
		if (GUID != properties.getPropertyAsString("pair_guid")) return true;

		// Loops are not paired with themselves!
		if (Placement == properties.getPropertyAsString("loop_placement")) return true;

		// The above definition is not degenerate, i.e. we know we are pushing the end into the middle of a loop pair
		// With a simple assumption about where loops are located in the sequencer this is pretty easy

		bool behind = transform.GetSiblingIndex() < targetIndex;
		bool safe = !behind && Placement == "start";

		bool front = behind && Placement == "end";

		return safe && front;
		}

	// Instead of highlighting this pill, find all toggles on same layer as this pill and add/remove to selected indices
	void SelectionHandler()
		{
		// Positions in this array are used as segment indices, so toggle order under the parent
		// must match segment order.
		Toggle[] toggles = transform.parent.GetComponentsInChildren<Toggle>();
		Toggle thisToggle = GetComponent<Toggle>();
		
		// Find indices of selected segments
		var seglist = new List<int>();

		// With Ctrl held, every toggle that is on is collected, including this one.
		if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) // Multi-select behaviour
			{
			for (int i = 0; i < toggles.Length; i++)
				{
				if (toggles[i].isOn) seglist.Add(i);
				}
			}
		else if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) // Always select behaviour
		    {}
		else // Select only this segment behaviour
			{
			// Turn off other pills
			int index = 0;
			foreach (Toggle t in toggles)
				{
				// Every other toggle is switched off. This segment is listed only if its own
				// toggle is on.
				if (t != thisToggle) t.isOn = false;
				else if (t.isOn) seglist.Add(index);
				index++;
				}
			}

		// Let ChartContent provide sanity

		// Update ChartContent and PropertiesPanel
		ChartContent.instance.SelectSegments(seglist);
		PropertiesPanel.instance.RefreshProperties();
		}

	// extra magic, honestly, unless this is infrequently called
	public void SetSegment(SWG_Wave.Segment segment)
		{
		this.segment = segment;

		// Clear and destroy any existing vector lines
		VectorLine.Destroy(ref line);
		
		// The previous line is destroyed first, so repeated calls never leave a stale line in the
		// pill. Control segments end up with no line at all.
		switch (segment.descriptors.getPropertyAsString("type"))
			{
			// AWG pills take full flexible width and show the waveform instead of text.
			case "AWG": // All the awg pulses, except DC, which is a control

				// Expand pill to its width
				target.GetComponent<LayoutElement>().flexibleWidth = 1f;

				// Disable pill text
				GetComponentInChildren<Text>().text = string.Empty;

				// Make a line
				LinePoints.LineSetup(out line, segment);

				// Place the line component inside the pill
				line.rectTransform.SetParent(transform, false);

				// Draw it
				update_line = true;

				break;
			
			// Controls take half width and show a vertical letter label, coloured by sub-type.
			case "control":
				// Squash the control into half width
				target.GetComponent<LayoutElement>().flexibleWidth = 0.5f;

				// Modify toggle colors
				var colors = GetComponent<Toggle>().colors;
				colors.normalColor = new Color(1f, 1f, 1f, 0.6f);
				colors.pressedColor = new Color(1f, 1f, 1f, 0.9f);
				colors.highlightedColor = new Color(1f, 1f, 1f, 0.75f);
				GetComponent<Toggle>().colors = colors;

				// The segment is a control, so colour and label it appropriately
				switch (segment.descriptors.getPropertyAsString("sub_type"))
					{
					case "trigger":
						SetControl("T\nR\nI\nG", 0.4f, 1f, 0.4f, 0.8f);
						break;
					case "simple_loop":
						// Loop labels show the pair number and an arrow for start or end. Any
						// other placement text is shown as it is.
						string placement = segment.descriptors.getPropertyAsString("loop_placement");
						switch(placement)
							{
							case "start":
								placement = "↱";
								break;
							case "end":
								placement = "↲";
								break;
							default:
								break;
							}
						SetControl("F\nL\n" + segment.descriptors.getPropertyAsDouble("loop_pair").ToString() + "\n" + placement, 0.4f, 0.4f, 1f, 1f);
						break;
					case "complex_loop":
						string placement2 = segment.descriptors.getPropertyAsString("loop_placement");
						switch(placement2)
							{
							case "start":
								placement2 = "↱";
								break;
							case "end":
								placement2 = "↲";
								break;
							default:
								break;
							}

						SetControl("V\nL\n" + segment.descriptors.getPropertyAsDouble("loop_pair").ToString() + "\n" + placement2, 1f, 0.4f, 0.4f, 1f);
						break;
					case "template_playback":
						SetControl("T\nP\nL\nT", 1f, 0.4f, 1f, 1f);
						break;
					case "gpio_output":
						SetControl("G\nP\nI\nO", 0.4f, 1f, 1f, 1f);
						break;
					case "lan_output":
						SetControl("L\nA\nN", 1f, 1f, 0.2f, 1f);
						break;
					default: break;
					}
				break;
			default: break;
			}
		}

	/// <summary>
	/// This colours children 0 and 2 of the pill, so the pill's child order must keep those images
	/// there. A line parented to the pill is appended after them.
	/// </summary>
	void SetControl(string label, float R, float G, float B, float A = 1f)
		{
		Color temp = new Color(R, G, B, A);

		// Background
        transform.GetChild(2).GetComponent<Image>().color = temp;
        transform.GetChild(0).GetComponent<Image>().color = temp;
        GetComponentInChildren<Text>().text = label;
		}
	}
