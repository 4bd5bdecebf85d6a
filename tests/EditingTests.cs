// Sequence editing from the start (new, add, select, edit, reorder, delete, open and save) and the rules it rests on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SWG_Wave;
using Xunit;
using IOPath = System.IO.Path;

/// <summary>
/// Each test drives the program through PlayerProcess with text commands and checks what it prints:
/// each command is echoed as "&gt; " plus the command, and call results print on a line starting "=
/// ".
/// </summary>
public class EditingTests
{
    /// <summary>
    /// Two numbers follow: the kind of segment to add and the index it is inserted at; some kinds
    /// add a start and an end segment, which is why twelve kinds give fourteen pills below.
    /// </summary>
    const string Add = "call SequenceRequest SequenceAddSegment ";

    // A click on a segment pill
    static string Click(int pill) => "set SegmentPill[" + pill + "].Toggle true;call SegmentPill[" + pill + "] onClick;";

    /// <summary>
    /// Runs a whole script in one player process and fails the test unless the player exits with
    /// code 0.
    /// </summary>
    static string Run(string commands, bool on3110 = false)
    {
        // Commands are written with ; between them and the player reads one per line, so no
        // command in these scripts can itself hold a semicolon.
        var (output, code) = PlayerProcess.Run(commands.Replace(';', '\n'), on3110);
        Assert.Equal(0, code);
        return output;
    }

    // JSON written with ' for "
    static string Q(string text) => text.Replace('\'', '"');

    // What a run of a command printed (the last one by default)
    static string Block(string output, string command, int nth = -1)
    {
        // Only lines that are exactly "> " plus the command match, so a run of the same command
        // with other arguments is not found.
        var starts = Regex.Matches(output, "^> " + Regex.Escape(command) + "$", RegexOptions.Multiline).Select(m => m.Index).ToList();
        Assert.True(starts.Count > 0, command + " not run");
        // nth counts runs from 0 and -1 takes the last; the block ends before the next echoed
        // command (searched from start + 2 to skip the run's own "> ") or at the end of the
        // output, so with three runs nth 1 gives the second echo and what it printed.
        int start = starts[nth < 0 ? starts.Count - 1 : nth], end = output.IndexOf("\n> ", start + 2, StringComparison.Ordinal);
        return end < 0 ? output.Substring(start) : output.Substring(start, end - start);
    }

    /// <summary>
    /// Joins groups 1 and 2 of each match with commas; in a pattern with two alternatives the group
    /// that did not match has Value "", so each match gives whichever group caught it.
    /// </summary>
    static string Matches(string text, string pattern) => string.Join(",", Regex.Matches(text, pattern).Select(m => m.Groups[1].Value + m.Groups[2].Value));

    // The segment names of a printed wave, the segment pills' labels
    static string Names(string wave) => Matches(wave, Q("'name':'name','type':'string','items':\\['([^']+)'"));

    /// <summary>
    /// Only the last show SegmentPillContainer is read, in its printed order.
    /// </summary>
    static string Pills(string output) => Matches(Block(output, "show SegmentPillContainer"), "lblSegmentPill \"([^\"]+)\"");

    // A property of a printed wave whose items start so
    static void Holds(string wave, string name, string items) =>
        Assert.Matches(Regex.Escape(Q("'" + name + "','type':'")) + "\\w+" + Regex.Escape(Q("','items':[" + items)), wave);

    [Fact]
    public void NewClearsChartPillsAndReportingData()
    {
        // Adds two segments and types a company, then starts a new file and confirms the dialog
        // before showing what is left.
        var output = Run(Add + "0 0;" + Add + "7 1;set TestReportWindow.txtCompany ACME;call TestReportWindow OnEndEdit;"
            + "call FilesWindow OnNewFileClick;call DialogManager OnOkClick;show SegmentPillContainer;show ChartContent;show TestReportWindow");

        Assert.Equal("", Pills(output));
        Assert.DoesNotContain("ChartPill", Block(output, "show ChartContent"));
        Assert.Contains("txtCompany [input \"\"]", Block(output, "show TestReportWindow"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AddMakesEveryKindAtItsIndexWithTheDefaults(bool on3110)
    {
        // A default of 3 Vrms is saved first; kinds 11 down to 0 are each inserted at index 0, so
        // each goes in front and the list ends in ascending kind order.
        var output = Run("set SettingsWindow.txtDefaultStartAmplitude 3;set SettingsWindow.selDefaultStartAmplitudeUOM Vrms;call SettingsWindow SaveSettings;"
            + string.Concat(Enumerable.Range(0, 12).Reverse().Select(type => Add + type + " 0;")) + "show SegmentPillContainer;show ChartContent;call ChartContent ToWave", on3110);

        Assert.Equal("1. Sine,2. Ripple,3. DC,4. Triangle,5. Square,6. Sawtooth,7. Trigger,8. FL2,9. FL2,10. VL1,11. VL1,12. Template,13. GPIO,14. LAN",
            Pills(output));
        var chart = Block(output, "show ChartContent");
        // Curved and straight shapes print as their *_line child, the other kinds as a label with
        // one letter per line; the arrows mark the start and the end of a pair.
        Assert.Equal("curve_line,curve_line,straight_line,straight_line,straight_line,straight_line,T\\nR\\nI\\nG,F\\nL\\n2\\n↱,F\\nL\\n2\\n↲,"
            + "V\\nL\\n1\\n↱,V\\nL\\n1\\n↲,T\\nP\\nL\\nT,G\\nP\\nI\\nO,L\\nA\\nN", Matches(chart, "Label \"(.+?)\"|(\\w+_line)"));
        Assert.Contains("Background RGBA(0.400, 1.000, 0.400, 0.800)", chart);
        // Holds matches only the beginning of the items, so longer values with these leading
        // digits also pass.
        Holds(Block(output, "call ChartContent ToWave"), "start_amplitude", "4.243"); // 3 Vrms of a sine, stored in Vp
    }

    [Fact]
    public void SelectFromChartOrPillShowsThatSegment()
    {
        // The chart toggle is selected first and the pills and header shown, then a pill is
        // clicked and the chart and panel shown, so the selection is checked in both directions.
        var output = Run(Add + "0 0;" + Add + "3 1;set ChartToggle[1].Toggle true;call ChartToggle[1] onClick;show SegmentPillContainer;show PropertiesHeader;"
            + Click(0) + "show ChartContent;show PropertiesPanel");

        Assert.Matches("\\[x\\] \\{SegmentPill\\}\\s+icon\\s+lblSegmentPill \"2. Triangle\"", Block(output, "show SegmentPillContainer"));
        Assert.Contains("PropertiesHeaderTitle \"2. Triangle\"", Block(output, "show PropertiesHeader"));
        var chart = Block(output, "show ChartContent");
        // After the pill click the checked chart toggle is the one holding a curve_line, the sine.
        Assert.Matches("\\[x\\] \\{ChartToggle\\}\\s+Background\\s+Label \"\"\\s+Checkmark\\s+curve_line", chart);
        Assert.Contains("PropertiesHeaderTitle \"1. Sine\"", Block(output, "show PropertiesPanel"));
    }

    [Fact]
    public void EditRowsSendTheirValuesAndRefuseOutOfLimits()
    {
        // PlayerProcess is used directly because the script needs the player's DataDir for file
        // paths; Finish gives the exit code and Output what was printed.
        using (var player = new PlayerProcess())
        {
            string docs = IOPath.Combine(player.DataDir, "Standards Waveform Generator");
            // Everything is read back in one ToWave at the end, so each Holds below sees the final
            // stored values.
            player.Send((Add + "8 0;" + Add + "0 1;" + Add + "9 3;" + Add + "6 4;"
                // the sine in the complex loop: UOM, limits, VL variable, sweep, toggle, header
                + Click(2) + "show PropertiesPanel;set start_amplitude.PropDropdown Vrms;"
                + "set start_amplitude.InputField 7;set end_amplitude.InputField 201;set start_frequency.PropDropdown KHz;"
                + "set start_frequency.InputField 2;set start_frequency.PropDropdownVar B;set frequency_sweep_type.PropDropdown EXP;"
                + "set frequency_sweep_type.InputField 0;set ripple.Toggle true;set PropertiesHeader.SegmentEnabled false;"
                + "call PropertiesHeader btnCalibrateSegment;show SegmentCalibrationWindow;"
                // the loop's variable lists, the trigger's dropdown and text, the template's path from the file chooser
                + Click(0) + "set var_a_data.InputField 1,2, 3;set var_a_modtype.PropDropdown Script;"
                + Click(4) + "set trigger_type.PropDropdown gpio;set operator_message.InputField Go now;"
                + "call FileRequest FileNewFolder \"" + docs + "/A\";call FileRequest FileSaveAs \"" + docs + "/A/t.swg\";"
                + Click(3) + "call template_path Button;"
                + "set FileListItem[0].Toggle true;call FilesWindow OnOpenClick;set FileListItem[0].Toggle true;call FilesWindow OnOpenClick;"
                + "call ChartContent ToWave").Split(';'));
            Assert.Equal(0, player.Finish());
            var output = player.Output;

            var panel = Block(output, "show PropertiesPanel");
            Assert.Contains("PropertiesHeaderTitle \"2. Sine\"", panel);
            // This is the only show PropertiesPanel, printed right after the sine was selected and
            // before any edit, so these are its defaults.
            Assert.Contains("Label \"End Frequency\"\n      InputField [input \"1000\"]\n      PropDropdown [dropdown 0: Hz]\n      PropDropdownVar [dropdown 0: --]", panel);
            // 201 is refused, so end_amplitude keeps 10.0 below; 0 is refused as an EXP sweep
            // parameter, which keeps 5.0.
            Assert.Contains("Dialog: PropertiesPanel: End Amplitude must be a number from 0 to 200 Vp.", output);
            Assert.Contains("Dialog: PropertiesPanel: Frequency Sweep Parameter must be a number", output);
            Assert.Contains("Title \"2. Sine Wave Segment Calibration\"", Block(output, "show SegmentCalibrationWindow"));

            var wave = Block(output, "call ChartContent ToWave");
            // Values are stored converted: 2 KHz as 2000.0, "1,2, 3" as three trimmed strings, the
            // Script choice in lower case.
            foreach (var (name, items) in new[] { ("start_amplitude", "9.90098"), ("amp_uom_start", "'Vrms']"), ("end_amplitude", "10.0]"),
                ("start_frequency", "2000.0]"), ("start_frequency_var", "'B']"), ("frequency_sweep_type", "'EXP']"), ("frequency_sweep_parameter", "5.0]"),
                ("ripple", "true]"), ("enabled", "false]"), ("var_a_data", "'1','2','3']"), ("var_a_modtype", "'script']"), ("trigger_type", "'gpio']"),
                ("operator_message", "'Go now']"), ("template_path", "'" + docs + "/A/t.swg']") })
                Holds(wave, name, items);
        }
    }

    [Fact]
    public void DraggingAChartPillReordersButALoopEndStopsAtItsStart()
    {
        // {0} is the chart toggle index and {1} the mouse x the drag ends at; each drag is
        // followed by a ToWave so the order after it can be read.
        const string Drag = "call ChartToggle[{0}] onDragBegin;set Input.mousePosition {1},0;call ChartToggle[{0}] onDrag;call ChartToggle[{0}] onDragEnd;"
            + "call ChartContent ToWave;";
        var output = Run(Add + "0 0;" + Add + "3 1;" + Add + "7 1;" + string.Format(Drag, 0, 1200) + string.Format(Drag, 3, 1200) + string.Format(Drag, 3, 100)
            + "show SegmentPillContainer;show ChartContent");

        Assert.Equal("Simple Loop,Simple Loop,Triangle,Sine", Names(Block(output, "call ChartContent ToWave", 0)));
        Assert.Equal("Simple Loop,Triangle,Sine,Simple Loop", Names(Block(output, "call ChartContent ToWave", 1)));
        // The third drag, toward x 100, leaves the loop end right after its start, giving the same
        // order as after the first drag.
        Assert.Equal("Simple Loop,Simple Loop,Triangle,Sine", Names(Block(output, "call ChartContent ToWave", 2)));
        Assert.Equal("1. FL1,2. FL1,3. Triangle,4. Sine", Pills(output));
        Assert.Matches("↱(.|\n)*↲(.|\n)*straight_line(.|\n)*curve_line", Block(output, "show ChartContent"));

        // the sine and the triangle, both selected, are dragged to the end
        output = Run(Add + "0 0;" + Add + "2 1;" + Add + "3 2;" + Add + "4 3;" + Click(0) + "call Input SetKey LeftControl true;"
            + "set ChartToggle[2].Toggle true;call ChartToggle[2] onClick;" + string.Format(Drag, 2, 1200) + "show SegmentPillContainer");
        // The adds give Sine, DC, Triangle, Square; the two selected move to the end together and
        // keep their order.
        Assert.Equal("DC,Square,Sine,Triangle", Names(Block(output, "call ChartContent ToWave")));
        Assert.Equal("1. DC,2. Square,3. Sine,4. Triangle", Pills(output));
    }

    [Fact]
    public void DeleteTakesALoopsPartnerWithIt()
    {
        // The adds build an outer pair (0 and 4) around an inner pair (1 and 3) around the
        // triangle at 2, with the sine at 5; the first delete removes the triangle, the second a
        // pair end that takes its partner, leaving three segments.
        var output = Run(Add + "0 0;" + Add + "8 0;" + Add + "7 1;" + Add + "3 2;call PropertiesPanel GetMatchingLoopSegment 0;"
            + "call PropertiesPanel GetMatchingLoopSegment 3;call PropertiesPanel GetSurroundingLoops 2 complex_loop;"
            + "call PropertiesPanel GetSurroundingLoops 2 simple_loop;call PropertiesPanel GetSurroundingLoops 5 complex_loop;"
            + "call SegmentPill[2] onDeleteClick;call DialogManager OnOkClick;call SegmentPill[3] onDeleteClick;call DialogManager OnOkClick;"
            + "show SegmentPillContainer;call ChartContent ToWave");

        // The partners of 0 and 3, the loops around 2 (complex, simple) and around 5
        Assert.Equal(Q("4,1,[{'StartIndex':0,'EndIndex':4}],[{'StartIndex':1,'EndIndex':3}],[]"), Matches(output, "(?m)^= (\\d+|\\[.*)$"));
        Assert.Equal("1. FL2,2. FL2,3. Sine", Pills(output));
        Assert.Equal("Simple Loop,Simple Loop,Sine", Names(Block(output, "call ChartContent ToWave")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OpenAHandMadeFileThenSaveAsOpensToTheSame(bool on3110)
    {
        using (var player = new PlayerProcess(on3110))
        {
            string docs = IOPath.Combine(player.DataDir, "Standards Waveform Generator");
            Directory.CreateDirectory(docs);
            // The file lists only some descriptors, a template path relative to the file's folder,
            // and reporting data.
            File.WriteAllText(IOPath.Combine(docs, "hand.swg"), Q("{'name':'hand','segments':[{'descriptors':[{'name':'name','type':'string',"
                + "'items':['Sine']},{'name':'duration','type':'double','items':[0.5]},{'name':'time_uom','type':'string','items':['μS']}]},"
                + "{'descriptors':[{'name':'name','type':'string','items':['Template Playback']},{'name':'template_path','type':'string','items':['sub/t.swg']}]}"
                + "],'reportingData':{'company':'Hand Co'}}"));
            // Saves as "again" (the name typed into the dialog), starts a new file and opens
            // again.swg, so the second ToWave follows a full save and reload.
            player.Send(("call FileRequest FileOpen \"" + docs + "/hand.swg\";show SegmentPillContainer;show GlobalYAMLReferences;"
                + Click(0) + "show duration;call ChartContent ToWave;"
                + "call FilesWindow OnSaveAsClick;set DialogManager.txtInput again;call DialogManager OnOkClick;call FilesWindow OnNewFileClick;"
                + "call DialogManager OnOkClick;call FileRequest FileOpen \"" + docs + "/again.swg\";show TestReportWindow;call ChartContent ToWave").Split(';'));
            Assert.Equal(0, player.Finish());
            var output = player.Output;

            Assert.Equal("1. Sine,2. Template", Pills(output));
            Assert.Contains("LoadedFileName \"/hand\"", Block(output, "show GlobalYAMLReferences"));
            // A duration stored as 0.5 shows as 500, the factor of 1000 that UnitsConvertBothWays
            // checks for µS.
            Assert.Contains("InputField [input \"500\"]\n  PropDropdown [dropdown 0: µS]", Block(output, "show duration"));
            var opened = Block(output, "call ChartContent ToWave", 0);
            // start_amplitude, absent from the file, is filled in with 10, and the template path
            // is made absolute against the file's folder.
            Holds(opened, "start_amplitude", "10");
            Holds(opened, "template_path", "'" + docs + "/sub/t.swg'");
            // The first line printed by each ToWave must be the same before and after the save and
            // reopen.
            Assert.Equal(opened.Split('\n')[1], Block(output, "call ChartContent ToWave", 1).Split('\n')[1]);
            Assert.Contains("txtCompany [input \"Hand Co\"]", Block(output, "show TestReportWindow"));
            // On disk the path is written relative again, as in the hand-made file.
            Holds(File.ReadAllText(IOPath.Combine(docs, "again.swg")), "template_path", "'sub/t.swg'");
        }
    }

    // Limits against a system gain of 1; a LOG sweep keeps its minimum an epsilon above zero
    [Theory]
    [InlineData("start_amplitude", "sine", "LIN", 0, true)]
    [InlineData("start_amplitude", "sine", "LOG", 0.000152, false)]
    [InlineData("end_amplitude", "ripple", "LOG", 0.00075, false)]
    [InlineData("start_frequency", "sine", "LOG", 0.00023, false)]
    [InlineData("start_frequency", "sine", "LOG", 0.00024, true)]
    [InlineData("end_frequency", "ripple", "LOG", 0.023, false)]
    [InlineData("end_frequency", "ripple", "LOG", 0.024, true)]
    [InlineData("start_offset", "sine", "LOG", -1, false)]
    [InlineData("start_frequency", "square", "LIN", 15001, false)]
    [InlineData("start_frequency", "ripple", "LIN", 300000, true)]
    [InlineData("ripple_frequency", "sine", "LIN", 300000, true)]
    [InlineData("ripple_frequency", "sine", "LIN", 300001, false)]
    [InlineData("amplitude_sweep_parameter", "sine", "EXP", 0, false)]
    public void LimitsAtTheirEdges(string name, string shape, string sweep, double value, bool within)
    {
        // All three sweep types get the same value, and the gain passed is 1; a sine's
        // start_amplitude of 0 passes with LIN but not LOG, and a LOG start_frequency fails at
        // 0.00023 and passes at 0.00024.
        var descriptors = new PropertyList();
        descriptors.setProperty("shape", shape);
        foreach (var swept in new[] { "amplitude", "frequency", "offset" })
            descriptors.setProperty(swept + "_sweep_type", sweep);

        Assert.Equal(within, SegmentProperties.IsWithinLimits(name, value, 1, descriptors));
    }

    // Stored value -> shown in the unit, and back when saving
    [Theory]
    [InlineData(10, "Vpp", "sine", 20)]
    [InlineData(10, "Vrms", "sine", 7.07)]
    [InlineData(10, "Vrms", "triangle", 5.77)]
    [InlineData(10, "Vrms", "square", 10)]
    [InlineData(2000, "KHz", "sine", 2)]
    [InlineData(0.25, "deg", "sine", 90)]
    [InlineData(1, "µS", "sine", 1000)]
    public void UnitsConvertBothWays(double stored, string uom, string shape, double shown)
    {
        // The way back is checked to 2 places because shown values are rounded: 7.07 Vrms of a
        // sine gives 7.07 × √2 = 9.998, which rounds to 10.00.
        Assert.Equal(shown, SegmentProperties.GetValueAfterUOM(stored, uom, shape), 3);
        Assert.Equal(stored, SegmentProperties.GetValueAfterUOM(shown, uom, shape, true), 2);
        // A unit that is not known throws.
        Assert.ThrowsAny<Exception>(() => SegmentProperties.GetValueAfterUOM(1, "furlong", shape));
    }

    [Fact]
    public void APropertyTakesTheKindOfItsNewValueNumbersReadAlikeInEveryCultureAndFiltersKeepTheirGroups()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE reads a comma as the decimal mark, so "1.5" still reading as 1.5 shows the parsing
        // does not follow the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var properties = new PropertyList();
            // name is set twice and the later double replaces the string; null for notes reads
            // back as ""; the JValue reads as a bool and the float as a double.
            foreach (var (name, value) in new (string, object)[] { ("name", "Sine"), ("name", 2.5), ("speed", 1.5f), ("notes", "x"), ("notes", null),
                ("monitor", new Newtonsoft.Json.Linq.JValue(true)), ("var_a_data", new[] { "1.5", "2" }) })
                properties.setProperty(name, value);
            Assert.Equal(2.5, properties.getPropertyAsDouble("name"));
            Assert.Equal(1.5, properties.getPropertyAsDouble("speed"));
            Assert.Equal("", properties.getPropertyAsString("notes"));
            Assert.True(properties.getPropertyAsBool("monitor"));
            Assert.Equal(new[] { 1.5, 2 }, properties.getPropertyAsDoubleArray("var_a_data"));
        }
        finally
        {
            // Restored in finally so a failed assert does not leave de-DE in place for code run
            // later on this thread.
            CultureInfo.CurrentCulture = culture;
        }

        var wave = new Wave();
        // The two lists line up by position, so group B, third in filter_groups, selects z, the
        // third filter.
        wave.descriptors.setProperty("filter_groups", new List<string> { "A", "A", "B" });
        wave.descriptors.setProperty("filters", new List<string> { "x", "y", "z" });
        Assert.Equal("z", wave.getWaveFilterbyGroup("B"));
    }

    [Fact]
    public void PathsInAWaveBecomeRelativeToItsFileAndBack()
    {
        string docs = IOPath.Combine(IOPath.GetTempPath(), "docs"), file = IOPath.Combine(docs, "seq", "seq.swg");
        var wave = new Wave("seq");
        // A template inside the file's folder, the word none, and a script one folder above the
        // file's folder.
        foreach (var (name, path) in new[] { ("template_path", IOPath.Combine(docs, "seq", "sub", "t.swg")), ("template_path", "none"),
            ("script_path", IOPath.Combine(docs, "s.csv")) })
        {
            wave.segments.Add(new Segment());
            wave.segments.Last().descriptors.setProperty(name, path);
        }
        // Each segment has only one of the two descriptors; the asserts expect the missing one to
        // add nothing.
        Func<Wave, string> paths = w => string.Join(",", w.segments.Select(s => s.descriptors.getPropertyAsString("template_path") + s.descriptors.getPropertyAsString("script_path")));
        string absolute = paths(wave);

        // true gives paths relative to the file's folder, false absolute ones; the original wave
        // is left unchanged, as the next check shows.
        var relative = FileRequest.ConvertPathsInWave(wave, file, true);
        Assert.Equal(string.Join(",", IOPath.Combine("sub", "t.swg"), "none", IOPath.Combine("..", "s.csv")), paths(relative));
        Assert.Equal(absolute, paths(wave));
        // A backslash-separated relative path converts back to the same absolute path.
        relative.segments[0].descriptors.setProperty("template_path", "sub\\t.swg");
        Assert.Equal(absolute, paths(FileRequest.ConvertPathsInWave(relative, file, false)));
    }
}
