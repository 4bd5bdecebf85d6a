// The settings window (open, save/sync/persist, new segment defaults, reset, cancel, static address, host name,
// LAN port and EOL), system calibration, the segment calibration window and About.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[Collection("NetBIOS")] // a 3110 with a host name holds UDP 137, as RemoteControlTests' does: never at once
public class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own settings folder, and
    /// Dispose removes it with all its contents.
    /// </summary>
    readonly string data = Directory.CreateTempSubdirectory("swg-settings-").FullName;

    public void Dispose() => Directory.Delete(data, true);

    // Runs the commands after opening the settings window, with this test's --data folder.
    string Run(string commands, bool on3110 = false)
    {
        // The script always opens the settings window first and ends with quit. Each call is
        // therefore one whole program run over this folder, and settings saved in one run are read
        // by the next.
        var (output, code) = PlayerProcess.Run("call SettingsWindow onOpen\n" + commands + "\nquit\n", on3110, data);
        Assert.Equal(0, code);
        // Any exception text in the output fails the test, so the test that expects one calls
        // PlayerProcess.Run directly.
        Assert.DoesNotContain("Exception", output);
        return output;
    }

    /// <summary>
    /// Regex.Escape makes brackets and quotes in the text count literally.
    /// </summary>
    static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    /// <summary>
    /// {0} is the pill index; toggling the pill on and then calling onClick selects it.
    /// </summary>
    const string Select = "set SegmentPill[{0}].Toggle true\ncall SegmentPill[{0}] onClick\n";

    // A sine in a complex loop whose variable A is scripted (data 1,2,3, goals 10,20,30) and sets its start amplitude.
    const string ScriptedLoop = "call SequenceRequest SequenceAddSegment 8 0\ncall SequenceRequest SequenceAddSegment 0 1\n"
        + "set SegmentPill[0].Toggle true\ncall SegmentPill[0] onClick\nset var_a_modtype.PropDropdown 1\nset script_path.InputField a.csv\n"
        + "set var_a_data.InputField 1,2,3\nset var_a_goal.InputField 10,20,30\nset var_b_goal.InputField 0,0,0\n"
        + "set var_c_goal.InputField 0,0,0\nset var_d_goal.InputField 0,0,0\nset SegmentPill[0].Toggle false\n"
        + "set SegmentPill[2].Toggle true\ncall SegmentPill[2] onClick\nset start_amplitude.PropDropdownVar 1\n";

    [Fact]
    public void OpenReloadsEveryFieldFromTheSettings()
    {
        // The two fields are changed but not saved, and reopening the window reloads them: 7 goes
        // back to 1000 and the loop monitor is ticked again.
        var o = Run("set SettingsWindow.txtDefaultDuration 7\nset SettingsWindow.tglShowLoopMonitor false\n"
            + "call SettingsWindow onOpen\nshow SettingsWindow");
        // Only the last show is checked, so the earlier edits in the output do not count.
        var shown = o.Substring(o.LastIndexOf("> show"));
        foreach (var field in new[] { "tglShowLoopMonitor [x]", "txtPauseVoltage [input \"0\"]", "Label \"GPIO 5:\"", "txtDefaultDuration [input \"1000\"]",
            "selDefaultTimeUOM [dropdown 1: mS]", "selDefaultStartFrequencyUOM [dropdown 0: Hz]", "txtTestAmplitude [input \"1\"]",
            "txtSystemGain [input \"20\"]", "txtLANComPort [input \"5050\"]", "NetworkTab (inactive)" })
            Assert.Contains(field, shown);
        // Three GPIO assignment rows are built when the window is filled.
        Assert.Equal(3, Count(shown, "GPIOAssignment(Clone)"));
    }

    [Fact]
    public void SaveAppliesSyncsPersistsAndTheNextSegmentUsesTheNewDefaults()
    {
        // The second GPIO row is set to output, and the start amplitude, sweep, duration and
        // ripple defaults are changed before saving. A sine added afterwards must take these
        // defaults.
        var o = Run("set SettingsWindow.tglShowLoopMonitor false\nset SettingsWindow.txtPauseVoltage 1.5\nset GPIOAssignment(Clone)[1].Output true\n"
            + "set SettingsWindow.txtDefaultStartAmplitude 3\nset SettingsWindow.selDefaultStartAmplitudeUOM 1\nset SettingsWindow.selDefaultAmplitudeSweepType 1\n"
            + "set SettingsWindow.txtDefaultDuration 5\nset SettingsWindow.selDefaultTimeUOM 2\nset SettingsWindow.tglDefaultRipple true\n"
            + "call SettingsWindow SaveSettings\ncall SequenceRequest SequenceAddSegment 0 0\n" + string.Format(Select, 0)
            + "show start_amplitude\nshow amplitude_sweep_type\nshow duration\nshow ripple");
        // The new sine's start amplitude is 3 in unit 1, Vpp, the new default.
        Assert.Contains("InputField [input \"3\"]\n  PropDropdown [dropdown 1: Vpp]", o);
        Assert.Contains("PropDropdown [dropdown 1: LOG]", o);
        Assert.Contains("InputField [input \"5\"]\n  PropDropdown [dropdown 2: Sec]", o);
        Assert.Contains("Toggle [x]", o.Substring(o.IndexOf("> show ripple")));
        // None of these settings is a network setting, so no reboot is asked for.
        Assert.DoesNotContain("reboot", o);

        // A second run over the same folder must show the saved values after the restart.
        o = Run("show SettingsWindow");
        foreach (var field in new[] { "tglShowLoopMonitor [ ]", "txtPauseVoltage [input \"1.5\"]", "Label \"GPIO 1:\"\n      Input [ ] \"In\"\n      Output [x]",
            "txtDefaultStartAmplitude [input \"3\"]\n    selDefaultStartAmplitudeUOM [dropdown 1: Vpp]", "selDefaultAmplitudeSweepType [dropdown 1: LOG]",
            "txtDefaultDuration [input \"5\"]\n    selDefaultTimeUOM [dropdown 2: Sec]", "tglDefaultRipple [x]" })
            Assert.Contains(field, o);
    }

    [Fact]
    public void ResetToDefaultsShowsTheFactoryValuesAndCancelReloadsTheSavedOnes()
    {
        // 3 is saved first, so it is what cancel goes back to after the reset.
        var o = Run("set SettingsWindow.txtDefaultStartAmplitude 3\ncall SettingsWindow SaveSettings\ncall SettingsWindow onOpen\n"
            + "call SettingsWindow ResetToDefaults\nshow txtDefaultStartAmplitude\nshow DialogManager\n"
            + "call SettingsWindow CancelSettings\nshow txtDefaultStartAmplitude");
        // Reset fills in the factory value 10 and says so in a dialog.
        Assert.Contains("> show txtDefaultStartAmplitude\ntxtDefaultStartAmplitude [input \"10\"]", o);
        Assert.Contains("All settings have been temporarily reset to factory defaults.", o);
        // The text just before quit, trimmed of its trailing line break, is the last show after
        // cancel: the saved 3.
        Assert.EndsWith("txtDefaultStartAmplitude [input \"3\"]", o.Substring(0, o.LastIndexOf("> quit")).Trim());
    }

    [Theory]
    [InlineData("10.0.0.300", "Invalid Static IP Address configuration. Static IP Address disabled.", "tglUseStaticAddress [ ]")]
    [InlineData("10.0.0.3", "Please wait at least a minute and then reboot the 3110", "tglUseStaticAddress [x]\n  pnlStaticAddress\n    rowAddress\n      txtAddress [input \"10.0.0.3\"]")]
    public void StaticAddressIsCheckedAndANetworkChangeAsksForAReboot(string address, string message, string shown)
    {
        // After saving, the window is opened again, so the panel shows what was stored and not
        // what was typed.
        var o = Run("set SettingsWindow.tglUseStaticAddress true\nset SettingsWindow.txtAddress " + address + "\n"
            + "set SettingsWindow.txtNetmask 255.255.255.0\ncall SettingsWindow SaveSettings\ncall SettingsWindow onOpen\nshow pnlNetwork");
        Assert.Contains("Dialog: SettingsWindow: " + message, o);
        Assert.Contains(shown, o);
    }

    [Fact]
    public void HostNameBecomesNetBIOSNameAndSerialNumberAndLANPortAndEOLReachRemoteControl()
    {
        int port = PlayerProcess.FreePort();
        // The steps are: host name x, then lab-swg with the free port and ';' as EOL, then the
        // invalid port abc, then two NetBIOS queries passed to the responder as comma-separated
        // bytes.
        var o = Run("set SettingsWindow.txtHostname x\ncall SettingsWindow SaveSettings\nshow lblSerialNumber\n"
            + "set SettingsWindow.txtHostname lab-swg\nset SettingsWindow.txtLANComPort " + port + "\nset SettingsWindow.txtLANEOLCharacter ;\n"
            + "call SettingsWindow SaveSettings\nshow lblSerialNumber\nset SettingsWindow.txtLANComPort abc\ncall SettingsWindow SaveSettings\n"
            + "call NBNSQueryResponder Answer " + string.Join(",", PlayerProcess.NetBiosQuery("LAB-SWG")) + "\ncall NBNSQueryResponder Answer " + string.Join(",", PlayerProcess.NetBiosQuery("OTHER")), true);
        // After saving x the serial number label is empty, and after lab-swg it shows the host
        // name.
        Assert.Contains("lblSerialNumber \"\"", o);
        Assert.Contains("lblSerialNumber \"lab-swg\"", o);
        // Although three saves are made, the reboot dialog appears only once.
        Assert.Equal(1, Count(o, "Dialog: SettingsWindow: Please wait at least a minute and then reboot"));
        // The query for LAB-SWG prints a quoted answer and the later query for OTHER prints null,
        // in that order.
        Assert.Matches("= \"[^\"]+\"\n(.*\n)*= null", o);

        // A new process over the same folder starts with the saved host name, port and EOL; the
        // client connecting below shows that abc did not replace the port.
        using (var player = new PlayerProcess(true, data))
        {
            player.Send("call SettingsWindow onOpen", "set SettingsWindow.txtHostname other", "call SettingsWindow SaveSettings", "show lblSerialNumber");
            // Waiting for this label also gives the program time to start its server before the
            // client connects. Saving another host name here leaves the label at lab-swg.
            Assert.True(player.WaitFor("lblSerialNumber \"lab-swg\""), player.Output);
            using (var client = new TcpClient("127.0.0.1", port))
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 10000;
                // Messages on this connection end with the saved ';'.
                Assert.Equal("ACK;Complete:0;", PlayerProcess.Ask(stream, "GetRunState;", "Complete:0;"));
                player.Send("set SettingsWindow.txtLANEOLCharacter #", "call SettingsWindow SaveSettings", "show txtLANEOLCharacter");
                Assert.True(player.WaitFor("txtLANEOLCharacter [input \"#\"]"), player.Output);
                // A new EOL saved while the client is connected takes effect on the same
                // connection.
                Assert.Equal("ACK#Complete:0#", PlayerProcess.Ask(stream, "GetRunState#", "Complete:0#"));
            }
            player.Finish();
        }
    }

    [Fact]
    public void SystemCalibrationComputesGainAndOffset()
    {
        // Each change recomputes and then shows the gain input and the applied DC offset label.
        const string Change = "call SettingsWindow OnSystemCalibrationChanged\nshow txtSystemGain\nshow lblAppliedDCOffset\n";
        var o = Run("set SettingsWindow.txtMeasuredDCOffset 0.5\n" + Change
            + "set SettingsWindow.txtMeasuredOutputVoltage 2\n" + Change
            + "set SettingsWindow.txtSystemGain 20\n" + Change
            + "set SettingsWindow.txtMeasuredDCOffset -1.5\n" + Change, true);
        // The regex takes, in output order, the gain value and the offset label text, so the
        // results alternate between gain and offset.
        var results = Regex.Matches(o, "(txtSystemGain \\[input \"|lblAppliedDCOffset \")([^\"]*)\"").Select(m => m.Groups[2].Value);
        // A measured offset of 0.5 gives -0.5 V at gain 20. A measured output of 2 raises the gain
        // to 40 and the offset to -1 V. Setting the gain back to 20 restores -0.5 V, and a
        // measured offset of -1.5 then gives +1 V.
        Assert.Equal(new[] { "20", "-0.5 V", "40", "-1 V", "20", "-0.5 V", "20", "+1 V" }, results);
        // Both offset results are sent to the generator as WSO commands.
        Assert.Contains("WSO<STX>V:-0.025<ETX>", o);
        Assert.Contains("WSO<STX>V:0.05<ETX>", o);
    }

    [Fact]
    public void CalibrationTestPlaysTheSineAtTheCalSettingsAndStopsOnTheNextClick()
    {
        // a ripple above the sine's frequencies first
        var o = Run("set SettingsWindow.txtTestFrequency 20000\ncall SettingsWindow OnSystemCalibrationChanged\n"
            + "call SettingsWindow OnCalibrationTestClick\ncall SettingsWindow OnCalibrationTestClick\n"
            + "set SettingsWindow.txtTestAmplitude 2\nset SettingsWindow.txtTestFrequency 500\nset SettingsWindow.txtMeasuredOutputVoltage 2.5\n"
            + "set SettingsWindow.txtMeasuredDCOffset 0.5\ncall SettingsWindow OnSystemCalibrationChanged\n"
            + "call SettingsWindow OnCalibrationTestClick\nshow btnRunCalibrationTest\ncall SettingsWindow OnCalibrationTestClick\nshow btnRunCalibrationTest", true);
        // This is everything from the first test click on; the checks need only appear somewhere
        // after it.
        var play = o.Substring(o.IndexOf("> call SettingsWindow OnCalibrationTestClick"));
        Assert.Contains("WSO<STX>V:-0.025<ETX>", play);
        Assert.Contains("State Changed: PLAYING_CAL_TEST", play);
        // With 2 V asked, 2.5 V measured and 500 Hz, the wave is sent with start and end amplitude
        // 0.08 and start and end frequency 500.
        Assert.Contains("WA<STX>F:S,SA:0.08,EA:0.08,SF:500,EF:500,", play);
        Assert.Contains("btnRunCalibrationTest [button] \"Stop Calibration Test\"", play);
        // Only the last click is the one that stops the test.
        var stop = play.Substring(play.LastIndexOf("> call SettingsWindow OnCalibrationTestClick"));
        // Stopping sends ASE with V:False and relabels the button.
        Assert.Contains("ASE<STX>V:False", stop);
        Assert.Contains("btnRunCalibrationTest [button] \"Run Calibration Test\"", stop);
    }

    [Fact]
    public void SegmentCalibrationSetsTheGainRunsSkipsToOtherSegmentsAndStopsOnClose()
    {
        // A sine, a segment of type 8 and a triangle are added, then the sine is selected and its
        // calibration window opened.
        var o = Run("call SequenceRequest SequenceAddSegment 0 0\ncall SequenceRequest SequenceAddSegment 8 1\ncall SequenceRequest SequenceAddSegment 3 2\n"
            + string.Format(Select, 0) + "call PropertiesHeader btnCalibrateSegment\nshow Title\n"
            + "set SegmentCalibrationWindow.txtWaveGain 2\ncall SegmentCalibrationWindow OnTxtWaveGainChanged\nshow seg_gain\n"
            + "call SegmentCalibrationWindow OnRunCalibrationTestClick\nshow btnRunSegmentCalibration\n"
            + "call SegmentCalibrationWindow OnNextClick\nshow Title\ncall SegmentCalibrationWindow OnNextClick\nshow Title\n"
            + "call SegmentCalibrationWindow OnRunCalibrationTestClick\ncall SegmentCalibrationWindow Close\nshow txtStatus", true);
        // The title numbers the segment by its position and names its wave.
        Assert.Contains("Title \"1. Sine Wave Segment Calibration\"", o);
        Assert.Contains("InputField [input \"2\"]", o.Substring(o.IndexOf("> show seg_gain")));
        Assert.Contains("State Changed: PLAYING_CAL_SPECIAL", o);
        Assert.Contains("WA<STX>F:S,SA:1,EA:1,SF:1000,EF:1000,", o);
        Assert.Contains("btnRunSegmentCalibration [button] \"Stop Calibration Test\"", o);
        // Both shows after Next display the triangle: segment 2 is skipped, and the second click
        // stays on the triangle.
        Assert.Equal(2, Count(o, "Title \"3. Triangle Wave Segment Calibration\""));
        // Closing the window while the test plays stops the output and leaves the system idle.
        var close = o.Substring(o.LastIndexOf("> call SegmentCalibrationWindow Close"));
        Assert.Contains("ASE<STX>V:False", close);
        Assert.Contains("txtStatus \"System Status: IDLE\"", close);
    }

    [Fact]
    public void SegmentCalibrationInAScriptedLoopShowsEachIterationAndCalibratesItsVariables()
    {
        // a measured 0 is refused; the triangle after the loop opens at its first iteration, its gain editable
        var o = Run(ScriptedLoop + "call SequenceRequest SequenceAddSegment 3 3\ncall PropertiesHeader btnCalibrateSegment\nshow Grid\n"
            + "set SegmentCalibrationWindow.txtWaveGain 2\ncall SegmentCalibrationWindow OnTxtWaveGainChanged\ncall SegmentCalibrationWindow OnNextLoopClick\n"
            + "call SegmentCalibrationWindow OnRunCalibrationTestClick\nset SegmentCalibrationWindow.VariableInputFields[0] 4\n"
            + "call SegmentCalibrationWindow OnVarEndEdit\nset SegmentCalibrationWindow.VariableInputFields[0] 0\ncall SegmentCalibrationWindow OnVarEndEdit\n"
            + "call SegmentCalibrationWindow OnLoopIterationEndEdit 3\nshow Grid\ncall SegmentCalibrationWindow OnPreviousLoopClick\nshow rowVar0\n"
            + "call SegmentCalibrationWindow OnNextClick\nshow txtWaveGain\ncall SegmentCalibrationWindow Close\nset SegmentPill[2].Toggle false\n"
            + string.Format(Select, 0) + "show var_a_data", true);
        // Each part is the text after one show Grid: grids[0] is the first grid, and grids[1] is
        // the grid after moving to iteration 3.
        var grids = o.Split("> show Grid").Skip(1).ToArray();
        Assert.Contains("txtLoopIteration [input \"1\"]", grids[0]);
        // Iteration 1 shows variable A's data 1 with its goal 10.
        Assert.Contains("VariableInputFields[0] [input \"1\"]\n    Goals[0] \"10\"", grids[0]);
        Assert.Contains("WA<STX>F:S,SA:0.2,EA:1,", o);
        Assert.Contains("WU<STX>F:S,SA:1,EA:1,", o);
        Assert.Contains("txtLoopIteration [input \"3\"]", grids[1]);
        Assert.Contains("VariableInputFields[0] [input \"3\"]\n    Goals[0] \"30\"", grids[1]);
        // At iteration 3 the gain keeps its value 2 but cannot be edited.
        Assert.Contains("txtWaveGain [input \"2\", disabled]", grids[1]);
        // The measured 4 at iteration 2, with data 2 and goal 20, becomes 10 = 2 × 20 / 4. The
        // following 0 is refused and leaves the 10 in place.
        Assert.Contains("VariableInputFields[0] [input \"10\"]\n  Goals[0] \"20\"", o);
        // The loop's data keeps 1 and 3 and takes the calibrated 10 for iteration 2.
        Assert.Contains("InputField [input \"1, 10, 3\"]", o.Substring(o.LastIndexOf("> show var_a_data")));
        // The next segment opens with its own gain of 1.
        Assert.Contains("txtWaveGain [input \"1\"]", o.Substring(o.LastIndexOf("> show txtWaveGain")));
    }

    [Fact]
    public void AResponseHandlersErrorIsLoggedAndLaterResponsesStillArrive()
    {
        // B, C and D keep their one default goal for three data: iteration 2 cannot show them (RefreshVariables throws)
        var (o, _) = PlayerProcess.Run(ScriptedLoop.Replace("set var_b_goal.InputField 0,0,0\nset var_c_goal.InputField 0,0,0\nset var_d_goal.InputField 0,0,0\n", "")
            + "call PropertiesHeader btnCalibrateSegment\ncall SegmentCalibrationWindow OnRunCalibrationTestClick\ncall SegmentCalibrationWindow OnNextLoopClick\n"
            + "call SegmentCalibrationWindow OnRunCalibrationTestClick\nwait 0.5\ncall SequenceRequest SequenceAddSegment 0 3\nshow SegmentPillContainer\nquit\n", true, data);
        // This test goes through PlayerProcess.Run rather than Run, because Run's checks would
        // reject the exception text; the exit code is ignored. The logged IndexOutOfRangeException
        // is the expected failure.
        Assert.Contains("Exception: IndexOutOfRangeException", o);
        // A segment added after the failure still appears as pill 4, so later responses were still
        // handled.
        Assert.Contains("lblSegmentPill \"4. Sine\"", o);
    }

    [Fact]
    public void AboutShowsVersionsAddressAndSerialNumberAndUpdateCheckStartsTheUpdater()
    {
        // The generator's reply carries the version string. The 5.2 s wait gives the program time
        // to ask for it and receive it before the window is reopened.
        var o = Run("set Serial.Reply {\"TYPE\":\"OK\",\"VALUE\":\"SWG 3110 2.3.4567\",\"LOOP_ID\":\"\"}\nwait 5.2\n"
            + "call SettingsWindow onOpen\nshow pnlAbout\ncall SettingsWindow UpdateCheck", true);
        // The expected address is eth0's, or localhost when eth0 has none.
        var ip = Eth0.IPAddress?.ToString() ?? "localhost";
        Assert.Contains("pnlAbout\n  lblSerialNumber \"\"\n  lblSoftwareVersion \"1.0.0\"\n  lblFirmwareVersion \"2.3.4567\"\n  lblIPAddress \"" + ip + "\"", o);
        // On a 3110 the update check looks for an update package and reports that none was found.
        Assert.Contains("No update package (.apk) found", o);
        Assert.DoesNotContain("not implemented", o);
    }

    [Fact]
    public void UpdateCheckOnAPCSaysItIsNotImplemented()
    {
        // On a PC the check only reports that updates are not implemented.
        Assert.Contains("lblMessage \"Software Update for this platform is not implemented yet.\"", Run("call SettingsWindow UpdateCheck\nshow DialogManager"));
    }
}
