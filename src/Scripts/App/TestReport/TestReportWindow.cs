/*
 * Holds the test-report metadata for the loaded file and keeps it in step with the report form's
 * input fields and toggles. The metadata lives in a static ReportingData object. SetReportingData
 * replaces it and pushes it into the controls through the Instance set in Awake. OnEndEdit copies
 * the controls back and sends the result through SequenceRequest. GenerateReport asks the
 * sequencer for a report only when the feature is available. SaveReport writes the form fields,
 * and for a detailed report each chart segment's settings, to a text file through a static
 * StreamWriter that the Print helpers share.
 */
using UnityEngine;
using UnityEngine.UI;
using SWG_Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine.Events;
using Newtonsoft.Json;

using Debug = UnityEngine.Debug;

partial class TestReportWindow : MonoBehaviour {
	/// <summary>
	/// Set in Awake. SetReportingData, SaveReport and the event handlers reach the form through it,
	/// so they need Awake to have run first.
	/// </summary>
	public static TestReportWindow Instance = null;
	/// <summary>
	/// Shared report metadata. It is null until Initialize, SetReportingData or OnFileNew assigns
	/// it, and Refresh and OnEndEdit dereference it without checks.
	/// </summary>
	static Wave.ReportingData ReportingData = null;

	[SerializeField] private Button btnTestReport = null;
	[SerializeField] private InputField txtCompany = null;
	[SerializeField] private InputField txtReportNumber = null;
	[SerializeField] private InputField txtTester = null;
	[SerializeField] private InputField txtCustomer = null;
	[SerializeField] private InputField txtStandard = null;
	[SerializeField] private InputField txtApplication = null;
	[SerializeField] private InputField txtDUT = null;
	[SerializeField] private InputField txtNotes = null;
	[SerializeField] private Toggle tglShowNotesOnOpen = null;
	[SerializeField] private Toggle tglDetailedReport = null;
	[SerializeField] private Button btnGenerateReport = null;
	
	/// <summary>
	/// Open only while SaveReport runs; the Print helpers write to it, so they may be called only
	/// from inside SaveReport.
	/// </summary>
	static StreamWriter sw;

	public static Wave.ReportingData GetReportingData() {
		return ReportingData;
	}

	/// <summary>
	/// Stores the object by reference and redraws the form from it, so later OnEndEdit calls change
	/// that same object in place.
	/// </summary>
	public static void SetReportingData(Wave.ReportingData reportingData) {
		ReportingData = reportingData;
		Instance.Refresh();
	}

	void Awake() {
		Instance = this;

		// Subscribes to file and report events so the form can reset for a new file and confirm
		// generated reports.
		NetworkInterface.FileOpenedEvent.AddListener(OnFileOpened);
		NetworkInterface.FileNewEvent.AddListener(OnFileNew);
		NetworkInterface.GenerateReportEvent.AddListener(OnGenerateReport);
	}

	/// <summary>
	/// Starts with a fresh ReportingData so Refresh and OnEndEdit have an object to read; Awake
	/// must have run first.
	/// </summary>
	public void Initialize() {
		SetReportingData(new Wave.ReportingData());
	}

	void Refresh() {
		txtCompany.text = ReportingData.company;
		txtReportNumber.text = ReportingData.reportNumber;
		txtTester.text = ReportingData.tester;
		txtCustomer.text = ReportingData.customer;
		// An empty standard is shown as the loaded file's name. For example, standard "" with file
		// "Test1" shows "Test1", and the next OnEndEdit then stores "Test1" as the standard.
		txtStandard.text = ReportingData.standard == string.Empty ? FilesWindow.LoadedFileName : ReportingData.standard;
		txtApplication.text = ReportingData.application;
		txtDUT.text = ReportingData.dut;
		txtNotes.text = ReportingData.notes;
		tglShowNotesOnOpen.isOn = ReportingData.showNotesOnOpen;
		tglDetailedReport.isOn = ReportingData.detailedReport;
	}

	/// <summary>
	/// Copies every field and toggle into the metadata, overwriting all of it rather than only the
	/// edited field, then sends the whole object to the sequencer.
	/// </summary>
	[SerializeField] private void OnEndEdit() {
		ReportingData.company = txtCompany.text;
		ReportingData.reportNumber = txtReportNumber.text;
		ReportingData.tester = txtTester.text;
		ReportingData.customer = txtCustomer.text;
		ReportingData.standard = txtStandard.text;
		ReportingData.application = txtApplication.text;
		ReportingData.dut = txtDUT.text;
		ReportingData.notes = txtNotes.text;
		ReportingData.showNotesOnOpen = tglShowNotesOnOpen.isOn;
		ReportingData.detailedReport = tglDetailedReport.isOn;

		SequenceRequest.SequenceUpdateReportingData(ReportingData);
	}

	[SerializeField] private void GenerateReport() {
		// The request is sent when the ReportGeneration feature is enabled or RunningOn3110 is
		// true; otherwise the user only sees a message.
		if (Environment.FeatureEnabled("ReportGeneration") || Environment.RunningOn3110) {
			SequenceRequest.SequenceGenerateReport();
		} else {
			DialogManager.instance.ShowMessage(GetType(),
				"Please contact AE Renmevel to gain access to this feature."
			);
		}
	}

	/// <summary>
	/// Returns false instead of throwing when any step fails. The exception is logged and the
	/// writer is closed.
	/// </summary>
	public static bool SaveReport() {
		bool success = true;

		try {
			// The file name is the Standard field plus ".rtf" inside TestReportsPath;
			// File.CreateText overwrites an existing file of that name.
			string path = Path.Combine(Environment.TestReportsPath, Instance.txtStandard.text + ".rtf");
			sw = File.CreateText(path);
			// Each line is a label, a tab, then the value, so the fields form tab-separated
			// columns.
			sw.WriteLine("Time:\t" + DateTime.Now);
			sw.WriteLine();
			sw.WriteLine("Company:\t" + Instance.txtCompany.text);
			sw.WriteLine("Report #:\t" + Instance.txtReportNumber.text);
			sw.WriteLine("Tester:\t" + Instance.txtTester.text);
			sw.WriteLine("Customer:\t" + Instance.txtCustomer.text);
			sw.WriteLine("Standard:\t" + Instance.txtStandard.text);
			sw.WriteLine("Application:\t" + Instance.txtApplication.text);
			sw.WriteLine("DUT:\t" + Instance.txtDUT.text);
			sw.WriteLine("Notes:");
			sw.WriteLine(Instance.txtNotes.text);

			// Segment details are written only for a detailed report, after the calibration offset
			// and gain lines.
			if (Instance.tglDetailedReport.isOn) {
				sw.WriteLine();
				sw.WriteLine("Test:");
				sw.WriteLine("System Offset:\t" + Sequencer.CalVals.SystemOffset);
				sw.WriteLine("System Gain:\t" + Sequencer.CalVals.SystemGain);

				// ToWave builds the wave from the chart content, and segments are written in its
				// order.
				foreach (Segment segment in ChartContent.instance.ToWave().segments) {
					sw.WriteLine();
					string segmentType = segment.descriptors.getPropertyAsString("name");
					string loopPlacement = segment.descriptors.getPropertyAsString("loop_placement");

					if (loopPlacement != string.Empty) {
						// Capitalises the first letter, so "start" becomes "Start" and gives
						// headings such as "Fixed Loop Start". Segments of other types that have a
						// placement get no heading line.
						string placement = loopPlacement.First().ToString().ToUpper() + loopPlacement.Substring(1);
						if (segmentType == "Simple Loop") {
							sw.WriteLine("Fixed Loop " + placement);
						} else if (segmentType == "Complex Loop") {
							sw.WriteLine("Variable Loop " + placement);
						}
					} else {
						sw.WriteLine(segmentType);
					}

					// Each case prints the properties that segment type uses; unlisted types get
					// only their heading.
					switch(segmentType) {
						case "Sine":
						case "Ripple":
						case "Triangle":
						case "Square":
						case "Sawtooth":
							PrintDoubleProperty(segment, SegmentProperties.SegmentGain);
							PrintDoubleProperty(segment, SegmentProperties.Amplitude);
							PrintDoubleProperty(segment, SegmentProperties.Frequency);
							PrintDoubleProperty(segment, SegmentProperties.Offset);
							PrintDoubleProperty(segment, SegmentProperties.Phase);
							PrintDoubleProperty(segment, SegmentProperties.Duration);

							break;
						case "DC":
							PrintDoubleProperty(segment, SegmentProperties.SegmentGain);
							PrintDoubleProperty(segment, SegmentProperties.Offset);
							PrintDoubleProperty(segment, SegmentProperties.Duration);

							break;
						case "Trigger":
							string trigType = PrintDropdownProperty(segment, SegmentProperties.TriggerType);

							// Options[0] prints the operator message. Options[1] prints each GPIO
							// monitor flag, plus its value only when that flag is true.
							// ContinuePrevWave is printed for every trigger.
							if (trigType == SegmentProperties.TriggerType.Options[0]) {
								PrintStringProperty(segment, SegmentProperties.OperatorMessage);
							} else if (trigType == SegmentProperties.TriggerType.Options[1]) {
								if (PrintBooleanProperty(segment, SegmentProperties.GPIOTrig0Monitor)) {
									PrintStringProperty(segment, SegmentProperties.GPIOTrig0Value);
								}
								if (PrintBooleanProperty(segment, SegmentProperties.GPIOTrig1Monitor)) {
									PrintStringProperty(segment, SegmentProperties.GPIOTrig1Value);
								}
								if (PrintBooleanProperty(segment, SegmentProperties.GPIOTrig5Monitor)) {
									PrintStringProperty(segment, SegmentProperties.GPIOTrig5Value);
								}
							}

							PrintBooleanProperty(segment, SegmentProperties.ContinuePrevWave);

							break;
						case "Simple Loop":
							if (loopPlacement == "end") {
								// This continue applies to the foreach, so a loop-end segment
								// writes only its heading line.
								continue;
							}
							PrintDoubleProperty(segment, SegmentProperties.LoopCount);

							break;
						case "Complex Loop":
							if (loopPlacement == "end") {
								continue;
							}
							// Only the first variable's modulation type is read, and it decides
							// whether the script path and script notes are printed.
							string varIterType = segment.descriptors.getPropertyAsString(SegmentProperties.VL.VarModType[0].Name);
							bool isScriptType = varIterType == "script";
							if (isScriptType) {
								PrintStringProperty(segment, SegmentProperties.VL.ScriptPath);
							}
							// Prints each variable's data array as a JSON line.
							SegmentProperties.VL.ForEach(delegate(int var) {
								PrintStringArrayProperty(segment, SegmentProperties.VL.VarData[var]);
							});
							if (isScriptType) {
								string serializedNotes = JsonConvert.SerializeObject(segment.descriptors.getProperty(SegmentProperties.VL.ScriptNotes.Name).items);
								sw.WriteLine("Script Notes:\t" + serializedNotes);
							}
							break;
						case "Template Playback":
							PrintStringProperty(segment, SegmentProperties.TemplatePath);

							break;
						case "GPIO Output":
							string t0type = PrintDropdownProperty(segment, SegmentProperties.GPIOOut0Type);
							// Stored types are compared with the lowercased option names.
							// Options[1] or Options[2] add the output value, and Options[2] alone
							// also adds the duration; outputs 1 and 5 below repeat this pattern.
							if (t0type == SegmentProperties.GPIOOut0Type.Options[1].ToLower() || t0type == SegmentProperties.GPIOOut0Type.Options[2].ToLower()) {
								PrintDropdownProperty(segment, SegmentProperties.GPIOOut0Value);
							}
							if (t0type == SegmentProperties.GPIOOut0Type.Options[2].ToLower()) {
								PrintDoubleProperty(segment, SegmentProperties.GPIOOut0Duration);
							}
							
							string t1type = PrintDropdownProperty(segment, SegmentProperties.GPIOOut1Type);
							if (t1type == SegmentProperties.GPIOOut1Type.Options[1].ToLower() || t1type == SegmentProperties.GPIOOut1Type.Options[2].ToLower()) {
								PrintDropdownProperty(segment, SegmentProperties.GPIOOut1Value);
							}
							if (t1type == SegmentProperties.GPIOOut1Type.Options[2].ToLower()) {
								PrintDoubleProperty(segment, SegmentProperties.GPIOOut1Duration);
							}

							string t5type = PrintDropdownProperty(segment, SegmentProperties.GPIOOut5Type);
							if (t5type == SegmentProperties.GPIOOut5Type.Options[1].ToLower() || t5type == SegmentProperties.GPIOOut5Type.Options[2].ToLower()) {
								PrintDropdownProperty(segment, SegmentProperties.GPIOOut5Value);
							}
							if (t5type == SegmentProperties.GPIOOut5Type.Options[2].ToLower()) {
								PrintDoubleProperty(segment, SegmentProperties.GPIOOut5Duration);
							}

							break;
						default:
							break;
					}
				}
			}

			sw.Close();
		} catch (Exception e) {
			success = false;
			Debug.LogException(e);
			if (sw != null) sw.Close();
		}

		return success;
	}

	/// <summary>
	/// A sweepable property prints start, end and sweep-type lines; any other prints one value
	/// line. When the property has a unit, each value is passed through GetValueAfterUOM with the
	/// segment's shape before printing, and the unit follows after a tab.
	/// </summary>
	private static void PrintDoubleProperty(Segment segment, SegmentProperties.DoubleProperty doubleProperty) {
		bool hasUOM = SegmentProperties.HasUOM(doubleProperty.Name);
		string shape = segment.descriptors.getPropertyAsString("shape");
		if (doubleProperty.Sweepable) {
			string uom = string.Empty;
			double start = segment.descriptors.getPropertyAsDouble(doubleProperty.StartName);
			string uomEnd = string.Empty;
			double end = segment.descriptors.getPropertyAsDouble(doubleProperty.EndName);
			if (hasUOM) {
				uom = segment.descriptors.getPropertyAsString(doubleProperty.UOM.StartName);
				start = SegmentProperties.GetValueAfterUOM(start, uom, shape, false);
				uomEnd = segment.descriptors.getPropertyAsString(doubleProperty.UOM.EndName);
				end = SegmentProperties.GetValueAfterUOM(end, uomEnd, shape, false);
			}
			sw.WriteLine(doubleProperty.StartFormalName + ":\t" + start + "\t" + uom);
			sw.WriteLine(doubleProperty.EndFormalName + ":\t" + end + "\t" + uomEnd);
			string sweeps = segment.descriptors.getPropertyAsString(doubleProperty.SweepType.Name);
			sw.WriteLine(doubleProperty.SweepType.FormalName + ":\t" + sweeps);
		} else {
			double val = segment.descriptors.getPropertyAsDouble(doubleProperty.Name);
			string uom = string.Empty;
			if (hasUOM) {
				uom = segment.descriptors.getPropertyAsString(doubleProperty.UOM.Name);
				val = SegmentProperties.GetValueAfterUOM(val, uom, shape, false);
			}
			sw.WriteLine(doubleProperty.FormalName + ":\t" + val + "\t" + uom);
		}
	}

	/// <summary>
	/// Returns the value so callers can decide whether to print dependent properties.
	/// </summary>
	private static bool PrintBooleanProperty(Segment segment, SegmentProperties.BooleanProperty booleanProperty) {
		bool boolean = segment.descriptors.getPropertyAsBool(booleanProperty.Name);

		sw.WriteLine(booleanProperty.FormalName + ":\t" + boolean);

		return boolean;
	}

	/// <summary>
	/// Returns the raw stored string, which callers compare against option names.
	/// </summary>
	private static string PrintDropdownProperty(Segment segment, SegmentProperties.DropdownProperty dropdownProperty) {
		string dropdown = segment.descriptors.getPropertyAsString(dropdownProperty.Name);

		sw.WriteLine(dropdownProperty.FormalName + ":\t" + dropdown);

		return dropdown;
	}

	private static void PrintStringProperty(Segment segment, SegmentProperties.StringProperty stringProperty) {
		string stringVal = segment.descriptors.getPropertyAsString(stringProperty.Name);

		sw.WriteLine(stringProperty.FormalName + ":\t" + stringVal);
	}

	/// <summary>
	/// The stored items are serialized into a single JSON line.
	/// </summary>
	private static void PrintStringArrayProperty(Segment segment, SegmentProperties.StringArrayProperty stringArrayProperty) {
		string stringArrayVal = JsonConvert.SerializeObject(segment.descriptors.getProperty(stringArrayProperty.Name).items);

		sw.WriteLine(stringArrayProperty.FormalName + ":\t" + stringArrayVal);
	}

	/// <summary>
	/// Only confirms to the user; writing the file happens in SaveReport, not here.
	/// </summary>
	void OnGenerateReport() {
		DialogManager.instance.ShowMessage(GetType(),
			"A report has been saved in the Test Reports directory."
		);
	}

	/// <summary>
	/// Replaces the metadata with a fresh ReportingData and redraws the form, so entries from the
	/// previous file are not kept.
	/// </summary>
	static void OnFileNew() {
		SetReportingData(new Wave.ReportingData());
	}
}
