// Playback on the generator (the Serial stand-in): play/pause/resume/stop, the frames of every kind, GPIO and
// trigger masks, loop variables, templates, LAN and SCPI output, LAN trigger timeouts, hardware faults, a PC's controls.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>
/// Every test except the last runs the Player with --3110, whose PlayerProcess constructor gives it
/// a free LAN port. The tests drive the generator by setting Serial.Reply and reading the Serial TX
/// lines it prints.
/// </summary>
public class PlaybackTests
{
    const string Play = "call PlaybackControls onPlayClick", Stop = "call PlaybackControls onStopClick";
    // Sent once every frame of the sequence is in the generator's cache
    const string Cached = "Serial TX: <SOH>WSE<STX>V:True";

    // What the generator reports: this segment (and loop pass) playing; the status byte, the cache room and the time read the same value
    static string Reply(string value, string loop = "") =>
        "set Serial.Reply {\"TYPE\":\"OK\",\"VALUE\":\"" + value + "\",\"LOOP_ID\":\"" + loop + "\"}";

    /// <summary>
    /// Adds a segment of the numbered type at the given index of the sequence.
    /// </summary>
    static string Add(int type, int index) => "call SequenceRequest SequenceAddSegment " + type + " " + index;

    /// <summary>
    /// Ticks and clicks the pill so that the property rows set afterwards, such as
    /// duration.InputField, edit that segment.
    /// </summary>
    static string Select(int pill) => "set SegmentPill[" + pill + "].Toggle true\ncall SegmentPill[" + pill + "] onClick";

    // An instrument: each step is typed, or, when it starts with "?", waited for; then it quits. What it printed.
    static string OnInstrument(params string[] steps)
    {
        // A step holding newlines sends several lines at once, since WriteLine writes them as they
        // are. A failed "?" step reports the output so far, and the exit code from Finish is not
        // checked.
        using (var player = new PlayerProcess(true))
        {
            foreach (var step in steps)
                if (step.StartsWith("?")) Assert.True(player.WaitFor(step.Substring(1)), "no " + step + " in\n" + player.Output);
                else player.Send(step);
            player.Finish();
            return player.Output;
        }
    }

    static void InOrder(string output, params string[] texts)
    {
        // Each text is searched from where the previous one was found, so the texts must appear in
        // the given order. Two equal texts in a row can be satisfied by a single occurrence.
        int at = 0;
        foreach (var text in texts)
        {
            at = output.IndexOf(text, at);
            Assert.True(at >= 0, "no " + text + " in order in\n" + output);
        }
    }

    /// <summary>
    /// Regex.Escape makes the text literal, so characters like &lt;, . and ( count as themselves.
    /// Matches do not overlap.
    /// </summary>
    static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    static NetworkStream Connect(PlayerProcess player)
    {
        Assert.True(player.WaitFor("Socket Server Started!"));
        // The port comes from the prefs file PlayerProcess wrote. That JSON holds the settings as
        // an escaped string, so \D+ skips the \": between the key and the digits.
        var prefs = File.ReadAllText(System.IO.Path.Combine(player.DataDir, "PlayerPrefs.json"));
        var stream = new TcpClient("127.0.0.1", int.Parse(Regex.Match(prefs, @"LANPortNumber\D+(\d+)").Groups[1].Value)).GetStream();
        // Reads then fail after 10 s instead of blocking the test for good.
        stream.ReadTimeout = 10000;
        Assert.True(player.WaitFor("Accepting Connection"));
        return stream;
    }

    static string ReadUntil(NetworkStream stream, string text)
    {
        var read = new StringBuilder();
        var buffer = new byte[4096];
        // Chunks are appended until the text shows up anywhere in what was read. Everything read
        // is returned, including anything that came after the text.
        while (!read.ToString().Contains(text))
            read.Append(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer)));
        return read.ToString();
    }

    [Fact]
    public void PlayPauseResumeStop()
    {
        // Pause voltage 2 must come out as WSO V:0.1 through the 1/20 gain trim. With total
        // duration off, the time label reads Elapsed. Reply("0") reports segment 0 playing, so the
        // status reads 1 of 1.
        var o = OnInstrument("set SettingsWindow.txtPauseVoltage 2\nset SettingsWindow.tglTotalDuration false\ncall SettingsWindow SaveSettings",
            Add(0, 0), Play, "?" + Cached, Reply("0"), "wait 0.3\nshow PlaybackStatus\nshow SegmentPillContainer",
            "call PlaybackControls OnPauseClick\nwait 0.2\nshow PlaybackStatus", Play, Stop, "show PlaybackStatus\nshow SegmentPillContainer");

        // Play while paused resumes, so the cache line is expected again. Stop then sends the
        // state to IDLE and clears the pill's tick.
        InOrder(o, "State Changed: PLAYING", "WA<STX>F:S,SA:0.5,EA:0.5,SF:1000,EF:1000,P:0,SO:0,EO:0,D:1000,I:0,L:<ETX>", Cached,
            "txtStatus \"System Status: 1 of 1\"", "lblTime \"Elapsed: ", "SegmentPill(Clone) [x]",
            "State Changed: PAUSED", "WSO<STX>V:0.1<ETX>", "WSE<STX>V:False", "System Status: PAUSED",
            "State Changed: PLAYING", Cached, "State Changed: IDLE", "System Status: IDLE", "SegmentPill(Clone) [ ]");
    }

    [Fact]
    public void RemainingTimeRightAfterEachPlayHasTheWholeDurationAsItsTotal()
    {
        // 12.5 s and 1 s; the default reply's time (128 s) is past the end
        var o = OnInstrument(Add(0, 0), Add(3, 1), Select(0), "set duration.InputField 12500", Play, "wait 1.5\nshow PlaybackStatus", Stop,
            Play, "wait 1.5\nshow PlaybackStatus");
        // 12.5 s plus 1 s is 13.5 s, shown as 14s. The label must appear once after each play, so
        // playing again after Stop counts from the whole duration, not from what was left.
        Assert.Equal(2, Count(o, "lblTime \"Remaining: 0s of 14s\""));
    }

    [Fact]
    public void FramesCarryEveryShapeWithTheGainTrimAndNoAmplitudeWithTheOutputOff()
    {
        // pulse.swg holds one segment named HS Pulse. Opening it makes it segment 0, the F:P frame
        // with I:0, and the six adds follow at indexes 1 to 6.
        using (var player = new PlayerProcess(true))
        {
            string pulse = System.IO.Path.Combine(player.DataDir, "pulse.swg");
            File.WriteAllText(pulse, "{\"segments\":[{\"descriptors\":[{\"name\":\"name\",\"type\":\"string\",\"items\":[\"HS Pulse\"]}]}]}");
            player.Send("call FileRequest FileOpen " + pulse, Add(0, 1), Add(1, 2), Add(2, 3), Add(3, 4), Add(4, 5), Add(5, 6),
                Select(1), "set end_amplitude.InputField 5\nset amplitude_sweep_type.PropDropdown EXP\nset start_frequency.InputField 50",
                "set frequency_sweep_type.PropDropdown LOG\nset ripple.Toggle true\nset ripple_amplitude.InputField 2",
                "set ripple_frequency.InputField 400\nset clip_amplitude.InputField 8\nset phase_angle.InputField 90",
                "set start_offset.InputField 1\nset seg_gain.InputField 2", Select(3), "set start_offset.InputField 2\nset end_offset.InputField -2", Play);
            Assert.True(player.WaitFor(Cached));
            // After Stop, the output is switched off. The next play must send amplitudes, offsets
            // and ripple amplitude as 0, while the frequencies, sweep and phase stay.
            player.Send(Stop, "call PlaybackControls onOutputEnabledClick\nshow btnOutputEnabled", Play);
            Assert.True(player.WaitFor("F:S,SA:0,EA:0,SF:50,EF:1000,TF:LOG,P:0.25,SO:0,EO:0,RA:0,RF:400,D:1000,I:1,L:<ETX>"));
            player.Finish();
            var o = player.Output;

            // letter, start/end amplitude and sweep (EXP with its parameter), clip, frequency, phase in cycles, offset, ripple:
            // times the gain trim 1/20 of the system gain, times the segment gain 2
            InOrder(o, "WA<STX>F:P,SA:0,EA:0,SF:0,EF:0,P:0,SO:0,EO:0,D:1000,I:0,L:<ETX>",
                "WA<STX>F:S,SA:1,EA:0.5,TA:EXP5,C:0.8,SF:50,EF:1000,TF:LOG,P:0.25,SO:0.1,EO:0,TO:LIN,RA:0.2,RF:400,D:1000,I:1,L:<ETX>",
                "WA<STX>F:R,SA:0.5,EA:0.5,SF:1000,EF:1000,P:0,SO:0,EO:0,D:1000,I:2,L:<ETX>",
                "WA<STX>F:S,SA:0,EA:0,SF:0,EF:0,P:0,SO:0.1,EO:-0.1,TO:LIN,D:1000,I:3,L:<ETX>",
                "WA<STX>F:T,SA:0.5,EA:0.5,SF:1000,EF:1000,P:0,SO:0,EO:0,D:1000,I:4,L:<ETX>",
                "WA<STX>F:Q,SA:0.5,EA:0.5,SF:1000,EF:1000,P:0,SO:0,EO:0,D:1000,I:5,L:<ETX>",
                "WA<STX>F:W,SA:0.5,EA:0.5,SF:1000,EF:1000,P:0,SO:0,EO:0,D:1000,I:6,L:<ETX>",
                "btnOutputEnabled [button] \"Enable Output\"", "WA<STX>F:S,SA:0,EA:0,SF:50");
        }
    }

    [Fact]
    public void GpioOutputMasksAndTriggerMasksHoldingThePreviousWaveThenAUserTriggerContinues()
    {
        // The held sine sends its end amplitude 4 as 4 × 1/20 = 0.2 and its end frequency 60.
        // Reply("1") reports the trigger segment playing, and the second Play while it waits is
        // the user trigger, awaited as PLAYING: Triggering.
        var o = OnInstrument(Add(0, 0), Add(6, 1), Add(10, 2), Select(0), "set end_amplitude.InputField 4\nset end_frequency.InputField 60",
            Select(1), "set gpio_trig_0_monitor.Toggle true\nset gpio_trig_0_value.InputField 1\nset gpio_trig_5_monitor.Toggle true",
            Select(2), "set gpio_out_0_type.PropDropdown Set\nset gpio_out_0_value.PropDropdown 1\nset gpio_out_1_type.PropDropdown Pulse",
            "set gpio_out_1_value.PropDropdown 1\nset gpio_out_1_duration.InputField 50\nset gpio_out_5_type.PropDropdown Pulse",
            "set gpio_out_5_duration.InputField 100", Play, "?" + Cached, Reply("1"), Play, "?PLAYING: Triggering");

        // trigger: the sine held at its end values until triggered; GPIO 0 and 5 watched (bit 5 is mask 4), GPIO 0 for a 1
        Assert.Contains("WA<STX>F:S,SA:0.2,EA:0.2,SF:60,EF:60,P:0,SO:0,EO:0,D:4294967295.999,I:1,L:,GE:5,GM:1<ETX>", o);
        // GPIO: 0 set high, 1 pulsed high, 5 pulsed low; it lasts the longest pulse
        Assert.Contains("WA<STX>F:G,SA:0,EA:0,SF:0,EF:0,P:0,SO:0,EO:0,D:100,I:2,L:,SG:3,EG:5<ETX>", o);
    }

    [Fact]
    public void ComplexLoopRepeatsWithItsVariableLinearThenScriptedAndTheLoopMonitorFollows()
    {
        const string sine = ",EF:1000,TF:LIN,P:0,SO:0,EO:0,D:1000,I:1,L:";
        // Linear data 300, 100, 100 runs 300, 200, 100 over the three passes. Reply("1", "2")
        // reports the sine in pass 2, shown as 2 of 3, and closing the monitor clears its tick in
        // the settings. Reply("128") restores the default reply's value before the scripted run.
        var o = OnInstrument(Add(8, 0), Add(0, 1), Select(0), "set loop_count.InputField 3\nset var_a_data.InputField 300, 100, 100",
            Select(2), "set start_frequency.PropDropdownVar A", Play, "?" + Cached, Reply("1", "2"), "wait 0.3\nshow LoopMonitorWindow",
            "call LoopMonitorWindow Close\nwait 0.2\nshow SettingsWindow", Stop, Reply("128"), Select(0),
            "set var_a_modtype.PropDropdown Script\nset var_a_data.InputField 100, 300, 200", Play, "?SF:200" + sine + "3<ETX>");

        // linear: from the start value by the step, downwards as the end is lower; script: the value of each pass
        InOrder(o, "SF:300" + sine + "1<ETX>", "SF:200" + sine + "2<ETX>", "SF:100" + sine + "3<ETX>", "lblLoopIterations \"VL1: 2 of 3\\n\"",
            "tglShowLoopMonitor [ ]", "SF:100" + sine + "1<ETX>", "SF:300" + sine + "2<ETX>", "SF:200" + sine + "3<ETX>");
    }

    [Fact]
    public void TemplatePlaybackPlaysTheTemplatesSegmentsUnderItsOwnId()
    {
        using (var player = new PlayerProcess(true))
        {
            // the template holds a template, saved relative to it
            string template = System.IO.Path.Combine(player.DataDir, "template.swg"), inner = System.IO.Path.Combine(player.DataDir, "sub", "inner.swg");
            // inner.swg holds one segment, and template.swg holds two plain segments plus a
            // template row pointing at inner.swg. The played sequence holds one segment and a
            // template row pointing at template.swg. Ids gain one dotted part per level: 1.0 and
            // 1.1 come from the outer template, and 1.2.0 from the inner one.
            player.Send(Add(5, 0), "call FileRequest FileNewFolder " + System.IO.Path.GetDirectoryName(inner), "call FileRequest FileSaveAs " + inner,
                "call SequenceRequest SequenceNew", Add(0, 0), Add(4, 1), Add(9, 2), Select(2), "set template_path.InputField " + inner,
                "call FileRequest FileSaveAs " + template, "call SequenceRequest SequenceNew",
                Add(3, 0), Add(9, 1), Select(1), "set template_path.InputField " + template, Play);
            Assert.True(player.WaitFor(Cached));
            player.Finish();
            InOrder(player.Output, "F:T,SA:0.5,EA:0.5,SF:1000,EF:1000,P:0,SO:0,EO:0,D:1000,I:0,L:<ETX>",
                "F:S,SA:0.5,EA:0.5,SF:1000,EF:1000,P:0,SO:0,EO:0,D:1000,I:1.0,L:<ETX>", "F:Q,SA:0.5,EA:0.5,SF:1000,EF:1000,P:0,SO:0,EO:0,D:1000,I:1.1,L:<ETX>",
                "F:W,SA:0.5,EA:0.5,SF:1000,EF:1000,P:0,SO:0,EO:0,D:1000,I:1.2.0,L:<ETX>");
        }
    }

    [Fact]
    public void LanAndScpiOutputsSendTheirMessagesWhenTheirSegmentPlays()
    {
        // The SCPI output is expected to connect to port 5025, the usual raw SCPI port, on this
        // machine. So the listener starts before the Player, and the finally stops it even when
        // the test fails.
        var scpi = new TcpListener(IPAddress.Loopback, 5025);
        scpi.Start();
        try
        {
            using (var player = new PlayerProcess(true))
            using (var lan = Connect(player))
            {
                // Both segments are LAN outputs. Segment 0 sends "hello lan" to the connected LAN
                // client, ended by |, and segment 1 is switched to scpi-raw with *IDN?, which
                // arrives ended by a newline.
                player.Send(Add(11, 0), Add(11, 1), Select(0), "set lan_string.InputField hello lan",
                    "call SequenceRequest SequenceSetProperty 1 lan_type 'scpi-raw'\ncall SequenceRequest SequenceSetProperty 1 lan_string '*IDN?'", Play);
                Assert.True(player.WaitFor(Cached));
                player.Send(Reply("0"));
                Assert.StartsWith("hello lan|", ReadUntil(lan, "|"));

                player.Send(Reply("1"));
                // Each message goes out only once a reply reports its segment playing. Accepting
                // after the reply still works because the listener queues the pending connection.
                var instrument = scpi.AcceptTcpClientAsync();
                Assert.True(instrument.Wait(10000));
                using (var client = instrument.Result)
                {
                    client.GetStream().ReadTimeout = 10000;
                    Assert.StartsWith("*IDN?\n", ReadUntil(client.GetStream(), "\n"));
                }
            }
        }
        finally
        {
            scpi.Stop();
        }
    }

    [Fact]
    public void LanTriggerSendsItsMessageRetriesAfterEachTimeoutThenStopsPlayback()
    {
        // the generator's time (1 ms) is 2.5 timeouts into the trigger
        var o = OnInstrument(Add(0, 0), Add(6, 1), Select(1), "set trigger_type.PropDropdown lan\nset trigger_lan_output_address.InputField 127.0.0.1",
            "set trigger_lan_output_string.InputField READY\nset timeout.InputField 0.4\nset retries.InputField 1", Play, "?" + Cached, Reply("1"),
            "?State Changed: IDLE");
        // Retries 1 allows one send plus one retry, so the address is expected to be printed twice
        // before playback falls back to IDLE.
        Assert.Equal(2, Count(o, "trigger_lan_output_address: 127.0.0.1"));
    }

    [Fact]
    public void AmplifierFaultsShowErrorsAndReachLabViewAndACacheErrorStopsPlayback()
    {
        using (var player = new PlayerProcess(true))
        using (var labview = Connect(player))
        {
            // Settings| is written on the LAN link first, and the AmpStatus report is then
            // expected over that same link.
            labview.Write(Encoding.UTF8.GetBytes("Settings|"));
            player.Send(Add(0, 0), Play);
            Assert.True(player.WaitFor(Cached));
            // Status 31 is expected to log StandBy, Fault, OverLoad, OverTemp and OverVoltage in
            // that order, with the dialog naming the last one.
            player.Send(Reply("31"), "show DialogManager");
            Assert.Contains("\"AmpStatus\":31", ReadUntil(labview, "\"AmpStatus\":31"));
            Assert.True(player.WaitFor("lblMessage \"The connected amplifier is in the the OverVoltage state.\""));

            player.Send(Stop, "set Serial.Reply {\"TYPE\":\"ERROR\",\"VALUE\":\"cache\",\"LOOP_ID\":\"\"}", Play);
            // The first IDLE comes from Stop and the second from the ERROR reply to the new Play,
            // so this waits for two.
            Assert.True(SpinWait.SpinUntil(() => Count(player.Output, "State Changed: IDLE") == 2, 30000), player.Output);
            player.Finish();
            var o = player.Output;
            InOrder(o, "StandBy state", "Fault state", "OverLoad state", "OverTemp state", "OverVoltage state");
            // Everything after the first TYPE":"ERROR text belongs to the failed play: it must log
            // the firmware error and go IDLE without sending any waveform frame.
            var error = o.Substring(o.IndexOf("TYPE\":\"ERROR"));
            InOrder(error, "State Changed: PLAYING", "FirmwareResponse Error: cache", "State Changed: IDLE");
            Assert.DoesNotContain("<SOH>WA", error);
        }
    }

    [Fact]
    public void OnAPcTheControlsDoNothingAndHoverShowsTheTooltip()
    {
        // Without --3110, no Serial TX is printed and no state changes, and the exit code is
        // discarded.
        var (o, _) = PlayerProcess.Run(Add(0, 0) + "\n" + Play + "\nwait 0.3\ncall PlaybackControls OnPauseClick\ncall PlaybackControls onOutputEnabledClick\n"
            + Stop + "\nshow PlaybackControls\ncall PlaybackControls OnPointerEnter\nshow PlaybackControls\ncall PlaybackControls OnPointerExit\nshow PlaybackControls");
        Assert.DoesNotContain("Serial TX", o);
        Assert.DoesNotContain("State Changed", o);
        // AppendLine ends each captured line with System.Environment.NewLine. So this matches the
        // tooltip line printed without its (inactive) mark, which is how it appears while the
        // pointer hovers.
        InOrder(o, "pnlToolTip (inactive)", "OnPointerEnter", "  pnlToolTip" + System.Environment.NewLine, "OnPointerExit", "pnlToolTip (inactive)");
    }
}
