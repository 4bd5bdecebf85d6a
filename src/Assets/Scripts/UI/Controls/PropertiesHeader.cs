/*
 * Drives a properties panel header: the segment toggle and calibration button are shown only for
 * AWG items, toggle changes go to the first selected chart item, and the button opens a
 * calibration window.
 */
using UnityEngine;
using UnityEngine.UI;

public class PropertiesHeader : MonoBehaviour {

    public Toggle SegmentEnabled;
    public Button SegmentCalibration;
    [SerializeField]
    private Text PropertiesHeaderTitle;

    public void DetermineButtonAvailability(int index) {
        // A negative index leaves the buttons' visibility as it was.
        if (index < 0) {
            return;
        }
        // Only the first entry of the type property is compared, by exact, case-sensitive match.
        if (PropertiesPanel.instance.GetProperty(index, "type").items[0].ToString() == "AWG") {
            SegmentEnabled.gameObject.SetActive(true);
            SegmentCalibration.gameObject.SetActive(true);
        }
        else {
            SegmentEnabled.gameObject.SetActive(false);
            SegmentCalibration.gameObject.SetActive(false);
        }
    }
    public void OnValueChanged(bool enabled) {
        // With several items selected, only the first one gets the enabled flag.
        int idx =ChartContent.instance.GetSelectedIndices()[0];
        SequenceRequest.SequenceSetProperty(idx, "enabled", enabled);
    }
    public void btnCalibrateSegment() {
        SegmentCalibrationWindow.DestroyExistingWindows();
        Instantiate(GlobalYAMLReferences.instance.SegmentCalibrationWindowPrefab);
    }
    public void SetTitle(string title) {
        PropertiesHeaderTitle.text = title;
    }
}
