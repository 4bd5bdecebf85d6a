/*
 * Builds the editor for the one selected chart segment and sends each edit back as a sequence
 * request. RefreshProperties clears the old rows, fills the header, then reads every static field
 * of SegmentProperties and SegmentProperties.VL, flattening arrays, and passes each value to
 * AddRows. AddRows picks a row builder by the kind of property. Each builder asks NewRow for a
 * row, and NewRow gives none when the segment's PropertyList lacks the property. Every listener
 * sends its change through SequenceRequest.SequenceSetProperty using the Index field as it stands
 * when the listener fires, so rows must be rebuilt whenever the selection changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SWG_Wave;
using UnityEngine;
using UnityEngine.UI;

public class PropertiesPanel : MonoBehaviour {

    /// <summary>
    /// A loop pair: the indices of its start and end segments.
    /// </summary>
    public struct LoopInfo {
        /// <summary>
        /// StartIndex is the segment whose loop_placement is "start"; EndIndex is its partner as
        /// found by GetMatchingLoopSegment.
        /// </summary>
        public int StartIndex;
        public int EndIndex;
    }

    public static PropertiesPanel instance;

    [SerializeField]
    private PropertiesHeader Header;
    // Where the property rows go
    [SerializeField]
    private Transform Content;
    // A row: children Label (Text), InputField, PropDropdown, PropDropdownVar, Toggle, Button, in that order
    [SerializeField]
    private GameObject PropertyRowPrefab;

    /// <summary>
    /// Child indices into PropertyRowPrefab, which Part reads with GetChild; they must follow the
    /// prefab's child order.
    /// </summary>
    private const int LabelPart = 0, FieldPart = 1, DropdownPart = 2, VarPart = 3, TogglePart = 4, ButtonPart = 5;

    // The index of the segment shown
    private int Index = -1;

    void Awake() {
        // Gives other code a static way to reach the panel; the last panel to wake is the one
        // reached.
        instance = this;
    }

    public Segment GetSegment(int index) {
        // There is no range check here; callers pass indices within ChartContent's segments.
        return ChartContent.instance.segments[index];
    }

    public Property GetProperty(int index, string name) {
        return GetSegment(index).descriptors.getProperty(name);
    }

    /// <summary>
    /// The other segment of a loop pair: same sub type and pair, the other placement.
    /// </summary>
    /// <returns>Its index, -1 if there is none.</returns>
    public int GetMatchingLoopSegment(int index) {
        // Scans every segment, including the given one, which the placement test then excludes;
        // the first match wins. For example, a start at 2 and an end at 7 with the same sub_type
        // and loop_pair give 7 for 2 and 2 for 7.
        PropertyList loop = GetSegment(index).descriptors;
        for (int i = 0; i < ChartContent.instance.TotalSegments; i++) {
            PropertyList other = GetSegment(i).descriptors;
            if (other.getPropertyAsString("sub_type") == loop.getPropertyAsString("sub_type")
                && other.getPropertyAsDouble("loop_pair") == loop.getPropertyAsDouble("loop_pair")
                && other.getPropertyAsString("loop_placement") != loop.getPropertyAsString("loop_placement")) {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The loops of a sub type that enclose a segment, outermost first.
    /// </summary>
    public LoopInfo[] GetSurroundingLoops(int index, string subType) {
        List<LoopInfo> loops = new List<LoopInfo>();
        // Only segments before the index can open an enclosing loop, and a loop counts only when
        // its end lies after the index. So a loop's own start and end segments are not inside it,
        // and a missing partner (-1) never counts. With loops 1–9 and 3–6, index 4 gives {1,9}
        // then {3,6}, and index 7 gives only {1,9}.
        for (int i = 0; i < index; i++) {
            PropertyList loop = GetSegment(i).descriptors;
            if (loop.getPropertyAsString("sub_type") == subType && loop.getPropertyAsString("loop_placement") == "start") {
                int end = GetMatchingLoopSegment(i);
                if (end > index) {
                    loops.Add(new LoopInfo { StartIndex = i, EndIndex = end });
                }
            }
        }
        return loops.ToArray();
    }

    public void ClearProperties() {
        // Destroy takes effect at the end of the frame, so this loop over Content's children is
        // not disturbed by it.
        foreach (Transform row in Content) {
            Destroy(row.gameObject);
        }
        Header.SetTitle(string.Empty);
        Header.SegmentEnabled.gameObject.SetActive(false);
        Header.SegmentCalibration.gameObject.SetActive(false);
    }

    /// <summary>
    /// Show the selected segment in the header and a row for each property it holds.
    /// </summary>
    public void RefreshProperties() {
        // Clearing first means that with no selection, or with several selected segments, the
        // panel stays empty.
        ClearProperties();
        List<int> selected = ChartContent.instance.GetSelectedIndices();
        if (selected.Count != 1) {
            return;
        }
        Index = selected[0];
        PropertyList descriptors = GetSegment(Index).descriptors;
        // The title counts from 1: a segment at Index 0 named "Sine" shows as "1. Sine".
        Header.SetTitle((Index + 1) + ". " + descriptors.getPropertyAsString("name"));
        Header.DetermineButtonAvailability(Index);
        // Show the state without sending it back
        Header.SegmentEnabled.onValueChanged.RemoveAllListeners();
        Header.SegmentEnabled.isOn = descriptors.getPropertyAsBool(SegmentProperties.Enabled.Name);
        Header.SegmentEnabled.onValueChanged.AddListener(Header.OnValueChanged);

        // Number rows get a variable dropdown only when at least one VariableLoop encloses this
        // segment.
        bool inComplexLoop = GetSurroundingLoops(Index, SegmentProperties.SubType.VariableLoop).Length > 0;
        foreach (FieldInfo field in typeof(SegmentProperties).GetFields().Concat(typeof(SegmentProperties.VL).GetFields())) {
            // Fields are read with a null target, which works only for static ones.
            object value = field.GetValue(null);
            // An array field contributes each of its elements, and any other value counts as one
            // property.
            foreach (object property in value as object[] ?? new object[] { value }) {
                AddRows(descriptors, property, inComplexLoop);
            }
        }
    }

    private void AddRows(PropertyList descriptors, object property, bool inComplexLoop) {
        // Values that match no case add nothing. A DoubleProperty or StringProperty without a
        // FormalName is skipped. The Enabled boolean is also skipped because the header's toggle
        // shows it.
        switch (property) {
            case SegmentProperties.DoubleProperty number when number.FormalName != null:
                // A sweepable number gets a start row, an end row and a sweep type row. The unit
                // and variable names are passed only when the property has a unit or the segment
                // is in a variable loop.
                if (number.Sweepable) {
                    AddNumberRow(descriptors, number.StartName, number.StartFormalName,
                        number.HasUOM ? number.UOM.StartName : null, inComplexLoop ? number.VLVar.StartName : null);
                    AddNumberRow(descriptors, number.EndName, number.EndFormalName,
                        number.HasUOM ? number.UOM.EndName : null, inComplexLoop ? number.VLVar.EndName : null);
                    AddSweepRow(descriptors, number.SweepType);
                }
                else {
                    AddNumberRow(descriptors, number.Name, number.FormalName,
                        number.HasUOM ? number.UOM.Name : null, inComplexLoop ? number.VLVar.Name : null);
                }
                break;
            case SegmentProperties.BooleanProperty boolean when boolean != SegmentProperties.Enabled:
                AddToggleRow(descriptors, boolean.Name, boolean.FormalName);
                break;
            case SegmentProperties.DropdownProperty dropdown:
                GameObject row = NewRow(descriptors, dropdown.Name, dropdown.FormalName);
                if (row != null) {
                    // Options of dropdown properties are stored in lower case, so lower is true
                    // here.
                    AddDropdown(row, dropdown.Name, Value(descriptors, dropdown.Name), dropdown.Options, true);
                }
                break;
            case SegmentProperties.StringProperty text when text.FormalName != null:
                // A PathProperty is also a StringProperty; it additionally gets the file chooser
                // button.
                AddTextRow(descriptors, text.Name, text.FormalName, false, text is SegmentProperties.PathProperty);
                break;
            case SegmentProperties.StringArrayProperty list:
                AddTextRow(descriptors, list.Name, list.FormalName, true, false);
                break;
        }
    }

    /// <summary>
    /// A row for a property the segment holds, only its label shown; null if the segment does not hold it.
    /// </summary>
    private GameObject NewRow(PropertyList descriptors, string name, string label) {
        // Every caller returns early on null, so properties the segment doesn't hold get no row.
        if (descriptors.getProperty(name) == null) {
            return null;
        }
        GameObject row = Instantiate(PropertyRowPrefab);
        row.name = name;
        // Passing false keeps the prefab's local layout under Content.
        row.transform.SetParent(Content, false);
        Part<Text>(row, LabelPart).text = label;
        // Every part after the label starts hidden, and Part shows only the ones a builder uses.
        for (int part = FieldPart; part < row.transform.childCount; part++) {
            row.transform.GetChild(part).gameObject.SetActive(false);
        }
        return row;
    }

    // Show a part of a row
    private T Part<T>(GameObject row, int part) where T : Component {
        // Part activates the child before reading its component, so fetching a part also shows it.
        row.transform.GetChild(part).gameObject.SetActive(true);
        return row.transform.GetChild(part).GetComponent<T>();
    }

    // A property's value as text (a list comma separated)
    private static string Value(PropertyList descriptors, string name) {
        // For example, items "a" and "b" give "a, b"; AddTextRow splits and trims this back into
        // the list.
        return string.Join(", ", descriptors.getProperty(name).items);
    }

    // A stored value as shown in its unit
    private static string Shown(double value, string uom, string shape) {
        // Converts into the unit when one is given, then rounds to 6 decimals; for example,
        // 0.1234567 with no unit shows as "0.123457".
        return Math.Round(uom == null ? value : SegmentProperties.GetValueAfterUOM(value, uom, shape), 6).ToString();
    }

    private void AddNumberRow(PropertyList descriptors, string name, string label, string uomName, string varName) {
        GameObject row = NewRow(descriptors, name, label);
        if (row == null) {
            return;
        }
        // Parts are added in this order: unit dropdown, variable dropdown, then the number field.
        // The field is shown in the unit currently stored.
        if (uomName != null) {
            AddDropdown(row, uomName, Value(descriptors, uomName), SegmentProperties.GetDropdownOptions(uomName), false);
        }
        // A variable dropdown also needs the segment to hold the variable property.
        if (varName != null && descriptors.getProperty(varName) != null) {
            PropDropdownVar variable = Part<PropDropdownVar>(row, VarPart);
            string[] options = SegmentProperties.GetDropdownOptions(varName);
            variable.prop_name = varName;
            // Fill runs before the listener is added, so choosing the current option doesn't send
            // it. A change of the inner Dropdown goes to PropDropdownVar.OnValueChanged, and the
            // panel's listener sends the chosen option's text.
            Fill(variable.GetComponentInChildren<Dropdown>(), options, Value(descriptors, varName))
                .onValueChanged.AddListener(value => variable.OnValueChanged());
            variable.onValueChanged.AddListener((prop, value, part) => SequenceRequest.SequenceSetProperty(Index, prop, options[value]));
        }
        AddNumberField(row, descriptors, name, label, uomName == null ? null : Value(descriptors, uomName));
    }

    /// <summary>
    /// A number typed in its unit is stored converted, if within the limits; otherwise refused.
    /// </summary>
    private void AddNumberField(GameObject row, PropertyList descriptors, string name, string label, string uom) {
        InputField field = Part<InputField>(row, FieldPart);
        string shape = descriptors.getPropertyAsString(SegmentProperties.Shape.Name);
        // The shown text is fixed when the row is built; an edit that ends on it unchanged sends
        // nothing.
        string shown = field.text = Shown(descriptors.getPropertyAsDouble(name), uom, shape);
        field.onEndEdit.AddListener(text => {
            if (text == shown) {
                return;
            }
            double value;
            // Text that doesn't parse leaves isNumber false and falls through to the refusal
            // message.
            bool isNumber = double.TryParse(text, out value);
            if (uom != null) {
                // The true argument turns the typed value in the row's unit back into the stored
                // value before the limits check.
                value = SegmentProperties.GetValueAfterUOM(value, uom, shape, true);
            }
            // The limits depend on the current system gain, which CalSettings.Apply sets on the
            // host.
            double gain = Sequencer.CalVals.SystemGain;
            if (isNumber && SegmentProperties.IsWithinLimits(name, value, gain, descriptors)) {
                SequenceRequest.SequenceSetProperty(Index, name, value);
                return;
            }
            double min = SegmentProperties.GetLimitValue(name, descriptors, gain, SegmentProperties.GetLimitValueOption.Minimum);
            double max = SegmentProperties.GetLimitValue(name, descriptors, gain, SegmentProperties.GetLimitValueOption.Maximum);
            // The range is shown in the row's unit; for a label "Frequency" with unit "Hz" it
            // reads "Frequency must be a number from A to B Hz.", and then the field is reset to
            // the shown text.
            DialogManager.instance.ShowMessage(GetType(), label + " must be a number from " + Shown(min, uom, shape) +
                " to " + Shown(max, uom, shape) + (uom == null ? "." : " " + uom + "."));
            field.text = shown;
        });
    }

    // The sweep type, with its parameter when exponential
    private void AddSweepRow(PropertyList descriptors, SegmentProperties.SweepType sweep) {
        GameObject row = NewRow(descriptors, sweep.Name, sweep.FormalName);
        if (row == null) {
            return;
        }
        string type = Value(descriptors, sweep.Name);
        AddDropdown(row, sweep.Name, type, SegmentProperties.GetDropdownOptions(sweep.Name), false);
        // Options[2] is the exponential sweep. Its parameter field shares this row and has no
        // unit. The field is added only while the rows are built, not when the dropdown changes.
        if (type == SegmentProperties.SweepType.Options[2]) {
            AddNumberField(row, descriptors, sweep.ParameterName, sweep.FormalName + " Parameter", null);
        }
    }

    // The row's PropDropdown for a property; a dropdown property's option is stored in lower case
    private void AddDropdown(GameObject row, string name, string current, string[] options, bool lower) {
        PropDropdown dropdown = Part<PropDropdown>(row, DropdownPart);
        dropdown.prop_name = name;
        // Fill runs before the listener is added, so choosing the current option sends nothing.
        // The panel's listener sends the option text, lowered for dropdown properties.
        Fill(dropdown.GetComponentInChildren<Dropdown>(), options, current)
            .onValueChanged.AddListener(value => dropdown.OnValueChanged());
        dropdown.onValueChanged.AddListener((prop, value, part) =>
            SequenceRequest.SequenceSetProperty(Index, prop, lower ? options[value].ToLower() : options[value]));
    }

    private static Dropdown Fill(Dropdown dropdown, string[] options, string current) {
        dropdown.options.Clear();
        foreach (string option in options) {
            dropdown.options.Add(new Dropdown.OptionData(option));
        }
        // The match ignores case, because stored dropdown values are lower case while the options
        // are not; with no match FindIndex gives -1.
        dropdown.value = Array.FindIndex(options, option => option.ToLower() == current.ToLower());
        return dropdown;
    }

    private void AddToggleRow(PropertyList descriptors, string name, string label) {
        GameObject row = NewRow(descriptors, name, label);
        if (row == null) {
            return;
        }
        Toggle toggle = Part<Toggle>(row, TogglePart);
        // isOn is set before the listener is added, so the loaded state is not sent back.
        toggle.isOn = descriptors.getPropertyAsBool(name);
        toggle.onValueChanged.AddListener(on => SequenceRequest.SequenceSetProperty(Index, name, on));
    }

    // A text, a comma separated list, or a path that can also be chosen with the file chooser
    private void AddTextRow(PropertyList descriptors, string name, string label, bool list, bool path) {
        GameObject row = NewRow(descriptors, name, label);
        if (row == null) {
            return;
        }
        InputField field = Part<InputField>(row, FieldPart);
        string shown = field.text = Value(descriptors, name);
        field.onEndEdit.AddListener(text => {
            if (text != shown) {
                // A list is split on commas and each item trimmed: "a, b ,c" becomes
                // ["a","b","c"]. The object cast lets both branches share one type.
                SequenceRequest.SequenceSetProperty(Index, name, list ? (object)text.Split(',').Select(item => item.Trim()).ToArray() : text);
            }
        });
        if (path) {
            // A chosen file path is sent as it is, with no comparison to the current value.
            Part<Button>(row, ButtonPart).onClick.AddListener(() =>
                FilesWindow.instance.ShowFileChooser(chosen => SequenceRequest.SequenceSetProperty(Index, name, chosen)));
        }
    }
}
