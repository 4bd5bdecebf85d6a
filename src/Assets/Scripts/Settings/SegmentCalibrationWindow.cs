using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using SWG_Wave;

/// <summary>
/// Wave Segment Calibration Test Window Controls
/// </summary>
public class SegmentCalibrationWindow : MonoBehaviour {

	[SerializeField]
	private Text Title;

	[SerializeField]
	private InputField txtLoopIteration;

	[SerializeField]
	private Button btnPrevLoop;

	[SerializeField]
	private Button btnNextLoop;

	[SerializeField]
	private GameObject pnlLoopCalColumnLabels;
	
	[SerializeField]
	private Text lblGoal;

	[SerializeField]
	private Text lblValue;
	
	[SerializeField]
	private GameObject pnlDivider;

	[SerializeField]
	private InputField txtWaveGain;

	[SerializeField]
	private Button btnRunSegmentCalibration;

	[SerializeField]
	private InputField[] VariableInputFields;
	
	[SerializeField]
	private Text[] Goals;

	/// <summary>
	/// Stays -1 until Initialize stores the segment index of the opened window.
	/// </summary>
	private int Index = -1;

	/// <summary>
	/// One array per loop variable, indexed [variable][iteration]. They stay empty until a scripted
	/// loop is found.
	/// </summary>
	private double[][] VarData = new double[][] { new double[]{}, new double[]{}, new double[]{}, new double[]{} };
	
	private double[][] VarGoal = new double[][] { new double[]{}, new double[]{}, new double[]{}, new double[]{} };

	/// <summary>
	/// Text last shown or accepted in each variable field. OnVarEndEdit uses it to restore an
	/// emptied field and to skip values that did not change.
	/// </summary>
	private string[] PreviousValues = new string[4];

	private PropertiesPanel.LoopInfo? LoopInfo = null;

	private const float WindowWidth = 500f;

	private const float WindowHeight = 140f;

	private const float WindowLoopHeight = 380f;
	
	private const string RunCalibrationButtonText = "Run Calibration Test";
	
	private const string StopCalibrationButtonText = "Stop Calibration Test";

	/// <summary>
	/// Loop Iteration being calibrated/edited.
	/// </summary>
	private int LoopIteration {
		get { return loopIteration; }
		// While a test is running, moving to another iteration resends the values, because
		// OnVarEndEdit ends by requesting a new test.
		set {
			loopIteration = value;
			RefreshVariables();
			// Is test currently running? 
			if (SegCalTestRunning)
				OnVarEndEdit();
		}
	}

	/// <summary>
	/// Backing field of LoopIteration.
	/// </summary>
	private int loopIteration;

	/// <summary>
	/// Indices of all surrounding loops ordered from outermost to innermost.
	/// </summary>
	private PropertiesPanel.LoopInfo[] SurroundingLoops;

	/// <summary>
	/// Is the segment calibration test running?
	/// </summary>
	private bool SegCalTestRunning = false;

	/// <summary>
	/// Total loopIteration length.
	/// </summary>
	private int TotalIterations;
	
	private enum Direction {
		backward = -1,
		forward = 1
	}

	public void Start() {
		transform.SetParent(GlobalYAMLReferences.instance.Canvas.transform);
		transform.localPosition = Vector3.zero;
		GetComponent<RectTransform>().sizeDelta = new Vector2(WindowWidth, WindowHeight);
		PlaybackStatus.instance.PlayerStateChangeEvent.AddListener(OnPlayerStateChanged);
		List<int> selectedIndices = ChartContent.instance.GetSelectedIndices();
		// Opens on the first selected segment. An empty selection list throws here.
		Open(selectedIndices[0]);
	}

	/// <summary>
	/// Open the specified segment index calibration window.
	/// </summary>
	/// <param name="index">Segment Index</param>
	private void Open(int index) {
		// Read the current state because the window can open while a test is already playing.
		// OnPlayerStateChanged only sees later changes.
		SegCalTestRunning = PlaybackStatus.instance.SequencerState == Sequencer.State.PLAYING_CAL_SPECIAL;

		// Set variable calibration data if loop(s) is present
		SurroundingLoops = PropertiesPanel.instance.GetSurroundingLoops(index, "complex_loop");
		LoopInfo = FindInnermostScriptedLoop();
		if (LoopInfo.HasValue) {
			var descriptors = PropertiesPanel.instance.GetSegment(this.LoopInfo.Value.StartIndex).descriptors;
			// TotalIterations is the length of the longest VarData array. Shorter arrays leave
			// their field blank and locked in RefreshVariables.
			TotalIterations = 0;
			SegmentProperties.VL.ForEach(var =>
			{
				VarData[var] = descriptors.getPropertyAsDoubleArray(SegmentProperties.VL.VarData[var].Name);
				VarGoal[var] = descriptors.getPropertyAsDoubleArray(SegmentProperties.VL.VarGoal[var].Name);
				if (VarData[var].Length > TotalIterations)
					TotalIterations = VarData[var].Length;
			});
		}
		// Set the backing field directly. The setter could fire OnVarEndEdit and request a test
		// before Initialize has set Index and the gain text.
		loopIteration = 0;
		RefreshVariables();

		string name = PropertiesPanel.instance.GetProperty(index, "name").items[0].ToString();
		string gain = PropertiesPanel.instance.GetProperty(index, "seg_gain").items[0].ToString();
		Initialize((index), (index + 1) + ". " + name + " Wave Segment Calibration", gain);
	}

	/// <summary>
	/// Given an array of wave properties for (assumed) all surrounding Complex Loops, finds the last / innermost
	/// loop which has a non default setting.
	/// MOD_TYPE scripted and script_path non-default.
	/// </summary>
	/// <returns>Innermost Complex Loop segment index or null if not found.</returns>
	private PropertiesPanel.LoopInfo? FindInnermostScriptedLoop() {
		if (SurroundingLoops == null || SurroundingLoops.Length == 0) {
			return null;
		}
		// Walk from the innermost loop outward, so the first match is the innermost one.
		for (int i = SurroundingLoops.Length - 1; i >= 0; i--) {
			var loopMode = PropertiesPanel.instance.GetProperty(SurroundingLoops[i].StartIndex, SegmentProperties.VL.VarModType[0].Name).items[0].ToString().ToLower();
			var scriptPath = PropertiesPanel.instance.GetProperty(SurroundingLoops[i].StartIndex, SegmentProperties.VL.ScriptPath.Name).items[0].ToString();
			// The mod type is compared case-insensitively with the second mod-type option, and the
			// script path must differ from its default.
			if (loopMode == SegmentProperties.VL.ModTypeOptions[1].ToLower() &&
			    scriptPath != SegmentProperties.VL.ScriptPath.DefaultValue) {
				return SurroundingLoops[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Refresh the variables for the current loop.
	/// </summary>
	private void RefreshVariables() {
		bool show = LoopInfo != null;
		var rect = GetComponent<RectTransform>();
		rect.sizeDelta = new Vector2(WindowWidth, show ? WindowLoopHeight : WindowHeight);
		// Cells span the window width less 40. For example, 500 gives cells of 460 x 40.
		GetComponentInChildren<GridLayoutGroup>().cellSize = new Vector2(rect.sizeDelta.x - 40f, 40f);

		txtLoopIteration.transform.parent.gameObject.SetActive(show);
		pnlLoopCalColumnLabels.SetActive(show);
		SegmentProperties.VL.ForEach(var => VariableInputFields[var].transform.parent.gameObject.SetActive(show));
		pnlDivider.SetActive(show);
		if (show) {
			// Show loop values
			txtLoopIteration.text = (LoopIteration + 1).ToString();
			SegmentProperties.VL.ForEach(var => {
				// A field is editable only if its array covers every iteration. For example, with
				// 5 iterations an array of 3 stays blank and locked at every iteration.
				bool isInteractable = VarData[var].Length == TotalIterations &&
				                      LoopIteration < TotalIterations;
				VariableInputFields[var].interactable = isInteractable;
				// Store what is shown so an edit can be compared with it or restored from it.
				VariableInputFields[var].text = PreviousValues[var] = isInteractable ?
					VarData[var][LoopIteration].ToString() : string.Empty;
				Goals[var].text = isInteractable ?
					VarGoal[var][LoopIteration].ToString() : string.Empty;
			});
		}

		CustomInputField customInputField = txtWaveGain.GetComponent<CustomInputField>();
		if (customInputField == null) {
			// Gain can only be edited on the first iteration.
			txtWaveGain.interactable = loopIteration == 0;	// Only editable when on first loop.
		}
		else {
			customInputField.MakeInteractable(loopIteration == 0);
		}
	}
	
	private void OnPlayerStateChanged (NetworkPacket packet)
	{
		// Data carries the sequencer state as an integer.
		SegCalTestRunning = Convert.ToInt32 (packet.Data) == (int)Sequencer.State.PLAYING_CAL_SPECIAL;
		UpdateRunSegmentCalibrationButtonText();
		ChartContent.instance.SelectSegments (new List<int>{ Index });
		PropertiesPanel.instance.RefreshProperties ();
		lblGoal.gameObject.SetActive(SegCalTestRunning);
		lblValue.text = SegCalTestRunning ? "Measured:" : "Value:";
		SegmentProperties.VL.ForEach(variable => Goals[variable].gameObject.SetActive(SegCalTestRunning));
		RefreshVariables();
	}

	/// <summary>
	/// Initialize this window with the specified segment index and title.
	/// </summary>
	/// <param name="index">Index.</param>
	/// <param name="title">Title.</param>
	private void Initialize(int index, string title, string waveGain) {
		this.Index = index;
		Title.text = title;
		txtWaveGain.text = waveGain;

		UpdateRunSegmentCalibrationButtonText();
	}
	
	private void UpdateRunSegmentCalibrationButtonText() {
		btnRunSegmentCalibration.GetComponentInChildren<Text>().text =
			SegCalTestRunning ? StopCalibrationButtonText : RunCalibrationButtonText;
	}

	/// <summary>
	/// Called when the loop iterationEndEdit.
	/// </summary>
	/// <param name="value">Index value input by user.</param>
	[SerializeField] public void OnLoopIterationEndEdit(string value) {
		int loop;
		int.TryParse(value, out loop);
		// The entered number counts from 1. "3" gives iteration 2, while "0", negatives and
		// unparseable text give 0. There is no upper clamp, and RefreshVariables blanks the fields
		// when the iteration is past TotalIterations.
		LoopIteration = Math.Max(loop, 1) - 1;
	}

	/// <summary>
	/// Executed right after edit ends. Sets changed variables and previous value tracking.
	/// </summary>
	[SerializeField] private void OnVarEndEdit() {
		SegmentProperties.VL.ForEach(variable => {
			// No input, revert to previous value
			string text = VariableInputFields[variable].text;
			// An empty field is restored only when there was a previous value to restore.
			if (text.Length == 0 && PreviousValues[variable].Length != 0) {
				VariableInputFields[variable].text = PreviousValues[variable];
				return;
			}
			double parsedText;
			double.TryParse(text, out parsedText);
			// Skip when the iteration is out of range or the text is unchanged. During a test, a
			// measured 0 is skipped because it is used as a divisor below.
			if (LoopIteration >= VarData[variable].Length
			    || VarData[variable][LoopIteration].ToString() == text
			    || PreviousValues[variable] == text
			    || (SegCalTestRunning && parsedText == 0))
				return;
			
			if (SegCalTestRunning) {
				// During a test the text is the measured value, so the stored value is scaled by
				// goal/measured. For example, stored 2, measured 4 and goal 5 give 2.5.
				VarData[variable][LoopIteration] = (VarData[variable][LoopIteration] / parsedText) * VarGoal[variable][LoopIteration];
			} else {
				VarData[variable][LoopIteration] = parsedText;
			}
			// The whole array is written to the loop's start segment, not only the edited element.
			SequenceRequest.SequenceSetProperty (LoopInfo.Value.StartIndex, SegmentProperties.VL.VarData[variable].Name, VarData[variable]);
			PreviousValues[variable] = text;
		});
		// One test request is sent after all four variables are processed.
		if (SegCalTestRunning)
			RequestCalibrationTest();
	}
	
	/// <summary>
	/// Executed right after edit ends. Sets changed segment and recalibrates if test is running.
	/// </summary>
	[SerializeField] private void OnTxtWaveGainChanged() {
		double parsedText;
		// Unparseable text parses to 0 and is sent as 0.
		double.TryParse(txtWaveGain.text, out parsedText);
		SequenceRequest.SequenceSetProperty (Index, "seg_gain", parsedText);
		if (SegCalTestRunning)
			RequestCalibrationTest();
	}

	/// <summary>
	/// The user has clicked the start calibration button.
	/// </summary>
	[SerializeField] private void OnRunCalibrationTestClick() {
		// Nothing happens unless a connection is present.
		if (!Environment.ConnectedTo3110)
			return;
		if (SegCalTestRunning)
			PlayerRequest.PlayerStop();
		else
			RequestCalibrationTest();
	}

	/// <summary>
	/// Requests the calibration test.
	/// </summary>
	private void RequestCalibrationTest() {
		double parsedText;
		double.TryParse(txtWaveGain.text, out parsedText);
		PlayerRequest.PlayerSegmentCalibrationTest (VarDataValue(VarData[0]),
			VarDataValue(VarData[1]),
			VarDataValue(VarData[2]),
			VarDataValue(VarData[3]),
			Index,
			parsedText);
	}

	private double VarDataValue(double[] varData) {
		// An iteration past the end of the array sends 0 for that variable.
		return LoopIteration > varData.Length - 1 ? 0 : varData[LoopIteration];
	}
	
	/// <summary>
	/// User has clicked the previous loop iteration.
	/// </summary>
	[SerializeField] private void OnPreviousLoopClick() {
		if (LoopIteration - 1 >= 0)
			LoopIteration--;
	}
	
	/// <summary>
	/// User has clicked the next loop iteration.
	/// </summary>
	[SerializeField] private void OnNextLoopClick() {
		// The highest allowed iteration is TotalIterations - 1. When TotalIterations is 0 this
		// does nothing.
		if (LoopIteration + 1 < TotalIterations)
			LoopIteration++;
	}

	/// <summary>
	/// User chose the previous waveform segment.
	/// </summary>
	[SerializeField] private void OnPreviousClick() {
		NextSegment(Direction.backward);
	}

	/// <summary>
	/// User chose the next waveform segment.
	/// </summary>
	[SerializeField] private void OnNextClick() {
		NextSegment(Direction.forward);
	}

	private void NextSegment(Direction direction) {
		var wave = ChartContent.instance.ToWave();
		var segments = wave.segments;
		// Walks from the neighbouring segment in the given direction and opens the first AWG
		// segment. Nothing changes if there is none.
		for (int i = Index + (int)direction; 
		     i >= 0 && i < ChartContent.instance.TotalSegments; 
		     i += (int)direction) {
			string type = segments[i].descriptors.getPropertyAsString("type");
			if (type == "AWG") {
				// Found a segment!
				if (SegCalTestRunning)
					PlayerRequest.PlayerStop();
				ChartContent.instance.SelectSegments(new List<int>{i});
				PropertiesPanel.instance.RefreshProperties();
				Open(i);
				break;
			}
		}
	}

	/// <summary>
	/// Destroy all other calibration windows.
	/// </summary>
	public static void DestroyExistingWindows() {

		var windows = GameObject.FindObjectsOfType<SegmentCalibrationWindow>();
		for (int i = windows.Length - 1; i >= 0 ; i--)
			Destroy(windows[i].gameObject);
	}

	/// <summary>
	/// User wishes to close the window.
	/// </summary>
	[SerializeField] private void Close() {
		if (SegCalTestRunning)
			PlayerRequest.PlayerStop();
		Destroy(this.gameObject);
	}
}
