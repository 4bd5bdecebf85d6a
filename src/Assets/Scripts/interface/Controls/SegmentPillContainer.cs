/*
 * Keeps the container's pill children in step with the wave. Update rebuilds every pill when a
 * loaded wave is flagged, then drains queued insertions, each a two-item list of segment and
 * index. Every add, move or destroy fires the static UpdatePills event so all pills renumber.
 */
using UnityEngine;
using System.Linq;
using System.Collections; 
using System.Collections.Generic;
using UnityEngine.Events;
using SWG_Wave;


public partial class SegmentPillContainer : MonoBehaviour {
	public GameObject segment_prefab;
	public Queue<List<object>> new_segments = new Queue<List<object>>();
	private bool waveLoaded = false;
	private Wave wave = null;

	public static SegmentPillContainer instance;
	void Awake(){
		instance = this;
	}

	void Update () {
		if(waveLoaded){
			RemoveAllSegments();
			foreach (Segment segment in wave.segments){
				// A negative index makes AddSegment append, keeping the wave's order.
				AddSegment(segment, -10);
			}
			waveLoaded = false;
		}
		while(new_segments.Count > 0){
			List<object> o_new_segment = new_segments.Dequeue();
			// Item 0 must be a Segment and item 1 a boxed int, or the cast throws.
			AddSegment(o_new_segment[0] as Segment, (int) o_new_segment[1]);
		}
	}

	// Used to reset the queue for events to be serviced.
	public void Initialize() {
		new_segments = new Queue<List<object>>();
		// Listen to FILE_OPENED event
		NetworkInterface.FileOpenedEvent.AddListener (onFileLoaded);
	}

	public void RemoveAllSegments(){	
	for (int i = transform.childCount - 1; i >= 0; i--){
		var child = transform.GetChild(i);
		// Detaching first makes childCount and sibling indexes change at once, since Destroy only
		// takes effect at the end of the frame.
		child.transform.SetParent(null);
		Destroy(child.gameObject);
	}

	}

	// The index at which to put the new pill,
	// is position in the tree and not in the segment array.
	public void AddSegment(Segment segment, int index){
		GameObject new_pill = Instantiate(segment_prefab);
		new_pill.transform.SetParent(transform);
		new_pill.GetComponent<SegmentPill>().SetSegment(segment);
		// A negative index or an empty chart leaves the pill at the end.
		if (index >= 0 && ChartContent.instance.TotalSegments > 0) { 
			new_pill.transform.SetSiblingIndex(index);
		}
		UpdatePills.Invoke();
	}

	public void MovePills(List<int> fromIndices, int toIndex){
		// The transforms are collected before any move, because each move shifts child indexes.
		foreach(Transform pill in fromIndices.Select(i => transform.GetChild(i)).ToList()){
			pill.SetSiblingIndex(toIndex);
		}
		UpdatePills.Invoke();
	}

	public void DestroyPills(int[] indices){
		// Removing from highest to lowest keeps the indexes still to come valid, e.g. [1, 4]
		// removes 4 then 1.
		foreach(int i in indices.OrderByDescending(i => i).ToArray()){
			GameObject pill = transform.GetChild(i).gameObject;
			pill.transform.SetParent(null);
			Destroy(pill);
			UpdatePills.Invoke();
		}
	}

	public static UnityEvent UpdatePills = new UnityEvent();
}
