// The program starts with and without --3110, show prints the main window's controls, quit ends it with 0.
using Xunit;

public class StartTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void StartsShowsTheMainWindowAndQuits(bool on3110)
    {
        // The test runs once as a PC and once as a 3110. The same script shows the main window,
        // quits, and ends with a line that must never run.
        var (output, code) = PlayerProcess.Run("show\nquit\ncall Serial TX never\n", on3110);

        Assert.Equal(0, code);
        Assert.Contains("> show", output);
        foreach (var control in new[] { "btnFiles [button]", "btnOutputEnabled [button]", "lblSoftwareVersion \"1.0.0\"", "txtStatus \"System Status: IDLE\"",
            "SegmentPillContainer", "PropertiesHeaderTitle", "btnRunCalibrationTest [button] \"Run Calibration Test\"" })
            Assert.Contains(control, output);
        // The network tab is inactive only on a PC.
        Assert.Equal(!on3110, output.Contains("NetworkTab (inactive)"));
        // The absence of any "> call" echo shows that the line after quit was never read.
        Assert.DoesNotContain("> call", output);
    }
}
