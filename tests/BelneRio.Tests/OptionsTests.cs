/*
 * Checks Options.Load: --output becomes a full path, --minimized a flag and --diagnostic a
 * positive whole number of seconds. Anything else, including a missing value, is rejected with a
 * message that holds the usage line.
 */
namespace BelneRio.Tests;

public class OptionsTests
{
    [Fact]
    public void ReadsTheOptionsTheUpdateHelperPassesOn()
    {
        var options = Options.Load(new[] { "--output", "out", "--minimized", "--diagnostic", "5" });
        Assert.Equal(Path.GetFullPath("out"), options.OutputDirectory);
        Assert.True(options.Minimized);
        Assert.Equal(5, options.DiagnosticSeconds);
        // With no arguments, the output folder defaults to one named MIRINOR Stream Feeder.
        Assert.EndsWith("MIRINOR Stream Feeder", Options.Load(new string[0]).OutputDirectory);
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--output")]
    [InlineData("--diagnostic", "0")]
    [InlineData("--diagnostic", "-3")]
    [InlineData("--diagnostic", "1.5")]
    public void RefusesOtherArgumentsWithTheUsageLine(params string[] args) =>
        Assert.Contains("Usage:", Assert.Throws<ArgumentException>(() => Options.Load(args)).Message);
}
