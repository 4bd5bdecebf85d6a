// The test report: a detailed report's file on the instrument, the licence refusal on a PC, reporting data through save and open.
using System.IO;
using System.Linq;
using Xunit;

public class ReportTests
{
    [Fact]
    public void DetailedReportOnTheInstrumentPrintsTheHeaderAndEachSegment()
    {
        using (var player = new PlayerProcess(true))
        {
            // Pill 0's start amplitude is entered as 5 and its unit then switched to Vrms, and
            // pill 1 gets a loop count of 3. The tester and standard fields are committed with
            // OnEndEdit before the report is generated.
            player.Send("call SequenceRequest SequenceAddSegment 0 0", "call SequenceRequest SequenceAddSegment 7 1",
                "call SequenceRequest SequenceAddSegment 6 2",
                "set SegmentPill[0].Toggle true", "call SegmentPill[0] onClick",
                "set start_amplitude.InputField 5", "set start_amplitude.PropDropdown Vrms",
                "set SegmentPill[1].Toggle true", "call SegmentPill[1] onClick", "set loop_count.InputField 3",
                "set TestReportWindow.txtTester Ann", "set TestReportWindow.txtStandard IEC 61000",
                "set TestReportWindow.tglDetailedReport true", "call TestReportWindow OnEndEdit",
                "call TestReportWindow GenerateReport");
            // Finish gives the exit code, so the report must come from a run that ended normally.
            Assert.Equal(0, player.Finish());
            Assert.Contains("A report has been saved in the Test Reports directory.", player.Output);

            // The report file is named after the standard, with .rtf, in the Test Reports folder
            // under the data folder.
            var lines = File.ReadAllLines(System.IO.Path.Combine(player.DataDir, "Standards Waveform Generator", "Test Reports", "IEC 61000.rtf"));
            // The first line holds the generation time, whose value is not checked.
            Assert.StartsWith("Time:\t", lines[0]);
            // Apart from the tester and standard, these lines carry the defaults: offset 0, gain
            // 20, and the sine's end amplitude, sweep and duration.
            foreach (var line in new[] { "Tester:\tAnn", "Standard:\tIEC 61000", "Test:", "System Offset:\t0", "System Gain:\t20",
                "Sine", "End Amplitude:\t10\tvp", "Frequency Sweep:\tLIN", "Duration:\t1000\tms" })
                Assert.Contains(line, lines);
            // 5 Vp shown in Vrms, as the panel shows it
            Assert.Contains(lines, l => l.StartsWith("Start Amplitude:\t3.535") && l.EndsWith("\tvrms"));
            // The last ten lines are fixed. Each block starts with an empty line, the loop's start
            // and end enclose the trigger, and the trigger keeps its user type with an empty
            // operator message.
            Assert.Equal(new[] { "", "Fixed Loop Start", "Loop Count:\t3\t", "", "Trigger", "Trigger Type:\tuser", "Operator Msg:\t",
                "Cont. Prev. Wave:\tTrue", "", "Fixed Loop End" }, lines.TakeLast(10));
        }
    }

    [Fact]
    public void GeneratingOnAPcIsRefusedWithoutALicence()
    {
        // Without true the process runs as a PC, not as a 3110.
        using (var player = new PlayerProcess())
        {
            player.Send("call TestReportWindow GenerateReport");
            player.Finish();
            Assert.Contains("Dialog: TestReportWindow: Please contact AE Renmevel to gain access to this feature.", player.Output);
            // The refusal writes no file into Test Reports.
            Assert.Empty(Directory.GetFiles(System.IO.Path.Combine(player.DataDir, "Standards Waveform Generator", "Test Reports")));
        }
    }

    [Fact]
    public void ReportingDataIsSavedInTheFileAndRestoredWhenItOpens()
    {
        using (var player = new PlayerProcess())
        {
            string file = System.IO.Path.Combine(player.DataDir, "Standards Waveform Generator", "run1.swg");
            player.Send("set TestReportWindow.txtCompany ACME", "set TestReportWindow.txtNotes Check the wiring",
                "set TestReportWindow.tglShowNotesOnOpen true", "call TestReportWindow OnEndEdit",
                "call FileRequest FileSaveAs \"" + file + "\"", "call SequenceRequest SequenceNew", "show TestReportWindow",
                "call FileRequest FileOpen \"" + file + "\"", "show TestReportWindow");
            player.Finish();

            // Splitting at the FileOpen echo separates the state after the new sequence from the
            // state after opening.
            var parts = player.Output.Split("> call FileRequest FileOpen");
            // a new sequence starts with empty reporting data
            Assert.Contains("txtCompany [input \"\"]", parts[0]);
            Assert.Contains("tglShowNotesOnOpen [ ]", parts[0]);
            // opening restores it, shows the notes, and the empty standard shows the file's name
            Assert.Contains("Dialog: TestReportWindow: Check the wiring", parts[1]);
            Assert.Contains("txtCompany [input \"ACME\"]", parts[1]);
            // The standard was never filled, so after opening it shows the file's name without its
            // extension.
            Assert.Contains("txtStandard [input \"run1\"]", parts[1]);
            Assert.Contains("tglShowNotesOnOpen [x]", parts[1]);
        }
    }
}
