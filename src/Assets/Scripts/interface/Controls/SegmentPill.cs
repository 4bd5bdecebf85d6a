/*
 * A clickable pill standing for one segment of the wave: SetSegment reads the segment's type, then
 * its shape or sub_type, to pick a display name and icon, and UpdatePill labels it with its
 * 1-based position among its siblings plus that name. Each pill listens to the container's shared
 * UpdatePills event, so all labels renumber whenever pills are added, moved or destroyed. onClick
 * turns the toggle states into a list of selected indexes for the chart and properties panel.
 * onDeleteClick asks for confirmation, then deletes the segment, together with its paired start or
 * end segment when it is a loop.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using SWG_Wave;

public class SegmentPill : MonoBehaviour {

	public Image icon;

	public Sprite imgSine;

	public Sprite imgRipple;

	public Sprite imgDC;

	public Sprite imgTriangle;

	public Sprite imgSquare;

	public Sprite imgSawtooth;
	
	public Sprite imgTrigger;
	
	public Sprite imgVariableLoopStart;
	
	public Sprite imgVariableLoopEnd;
	
	public Sprite imgFixedLoopStart;
	
	public Sprite imgFixedLoopEnd;
	
	public Sprite imgLoop;

	public Sprite imgTemplatePlayback;
	
	public Sprite imgGPIOOutput;

	public Sprite imgLANOutput;
	
	[SerializeField]
	private Text lblSegmentPill;

	/// <summary>
	/// Set only by SetSegment; if no case matches, it keeps its earlier value, and while still
	/// unset the label shows just the number.
	/// </summary>
	string Name;

	void Awake() {
		// Subscribing in Awake means the pill is renumbered on every container change, even before
		// SetSegment has given it a name.
		SegmentPillContainer.UpdatePills.AddListener(UpdatePill);
	}

	void UpdatePill () {
		// The number comes from sibling order, not from the segment, e.g. the third child showing
		// "Sine" reads "3. Sine".
		lblSegmentPill.text = (transform.GetSiblingIndex() + 1) + ". " + Name;
	}

	void Update () {
		
	}

	public void SetSegment(Segment segment)	{
		switch (segment.descriptors.getPropertyAsString ("type")) {
			case "AWG":
				switch (segment.descriptors.getPropertyAsString ("shape")) {
					case "sine":
						Name = "Sine";
						this.icon.sprite = imgSine;
						break;
					case "ripple":
						Name = "Ripple";
						this.icon.sprite = imgRipple;
						break;
					case "DC":
						Name = "DC";
						this.icon.sprite = imgDC;
						break;
					case "triangle":
						Name = "Triangle";
						this.icon.sprite = imgTriangle;
						break;
					case "square":
						Name = "Square";
						this.icon.sprite = imgSquare;
						break;
					case "sawtooth":
						Name = "Sawtooth";
						this.icon.sprite = imgSawtooth;
						break;
					// Only the name changes here; the icon keeps whatever sprite it already had.
					case "pulse":
						Name = "Pulse";
						break;
				}
				break;
			case "control":
				switch(segment.descriptors.getPropertyAsString("sub_type")){
					case "trigger":
						Name = "Trigger";
						this.icon.sprite = imgTrigger;
						break;
					case "simple_loop":
						// The loop number is read as a double and concatenated, so a pair of 2
						// gives "FL2".
						double SL_num = segment.descriptors.getPropertyAsDouble("loop_pair");
						Name = "FL" + SL_num;

						// Only "start" and "end" pick a dedicated icon; any other placement falls
						// back to the generic loop icon.
						var SL_loop_placement = segment.descriptors.getPropertyAsString("loop_placement");
						if(SL_loop_placement == "start"){
							this.icon.sprite = imgFixedLoopStart;
						}
						else if (SL_loop_placement == "end"){
							this.icon.sprite = imgFixedLoopEnd;
						}
						else{
							this.icon.sprite = imgLoop;
						}
						break;
					case "complex_loop":
						double CL_num = segment.descriptors.getPropertyAsDouble("loop_pair");
						Name = "VL" + CL_num;

						var CL_loop_placement = segment.descriptors.getPropertyAsString("loop_placement");
						if(CL_loop_placement == "start"){
							this.icon.sprite = imgVariableLoopStart;
						}
						else if (CL_loop_placement == "end"){
							this.icon.sprite = imgVariableLoopEnd;
						}
						else{
							this.icon.sprite = imgLoop;
						}
						break;
					case "template_playback":
						Name = "Template";
						this.icon.sprite = imgTemplatePlayback;
						break;
					case "gpio_output":
						Name = "GPIO";
						this.icon.sprite = imgGPIOOutput;
						break;
					case "lan_output":
						Name = "LAN";
						this.icon.sprite = imgLANOutput;
						break;
				}
				break;
		}
		// Runs even when no case matched, so the number still updates with the previous name.
		UpdatePill();
	}

	public void onClick() {
		List<int> indexes = new List<int>();
		// The positions in this array are sent below as segment indexes, so they rely on the
		// children following the segment order.
		var toggles = transform.parent.GetComponentsInChildren<Toggle> ();

		// Multi-select if Control(right or left) or shift(right or left) is being held. 
		if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || 
		   Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)){
		// Do not uncheck last selected.
		}
		else {
			// Uncheck all other pills
			foreach (Toggle toggle in toggles) {
				// Without a modifier key every other pill is cleared, while this pill keeps
				// whatever state its own toggle already has.
				if (toggle != this.GetComponent<Toggle>())
					toggle.isOn = false;
			}
		}
		// Collect all selected pill indexes.
		for (int i = 0; i < toggles.Length; i++ ){
			if (toggles [i].isOn)
				indexes.Add (i);
		}

		// Update chart
		ChartContent.instance.SelectSegments(indexes);

		// Make properties window reflect changes
		PropertiesPanel.instance.RefreshProperties ();


	}

	public void onDeleteClick () {
		// Ask if user is sure
		UnityAction onConfirm = () => {
			// The pill's sibling position is used as its segment index.
			int currentPillPosition = transform.GetSiblingIndex();
			int matchingLoop = -1; // To hold the matching start or end loop segment of a loop to be deleted.
			PropertiesPanel.instance.ClearProperties();
			var type = PropertiesPanel.instance.GetProperty(currentPillPosition, "type");
			if (type.items[0].ToString () == "control") {
				var sub_type = PropertiesPanel.instance.GetProperty (currentPillPosition, "sub_type");
				if(sub_type.items[0].ToString() == "simple_loop" || sub_type.items[0].ToString() == "complex_loop") {
					// Deleting one end of a loop also deletes its partner; -1 means no partner was
					// looked up.
					matchingLoop = PropertiesPanel.instance.GetMatchingLoopSegment(currentPillPosition);
				}
			}
			if (matchingLoop == -1) {
				SequenceRequest.SequenceDeleteSegments(new int[]{ currentPillPosition });
			} else {
				SequenceRequest.SequenceDeleteSegments(new int[]{ currentPillPosition, matchingLoop });
			}
		};
		// In read-only mode no dialog is shown, so the delete never runs.
		if(!InteractableListener.ReadOnly)
			DialogManager.instance.ShowConfirmationDialog("Are you sure?", "Are you sure you'd like to delete the selected segment?", null, onConfirm);
	}

}
