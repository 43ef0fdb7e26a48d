/*
 * Pins the small text helpers: taking the program path out of a startup command, formatting sizes
 * and counts, and quoting names for PowerShell.
 */
using System;
using Revv;
using Xunit;

public class HelperTests
{
    [Fact]
    public void ExeFromCommand_takes_the_program_out_of_a_startup_command()
    {
        // A quoted path keeps its spaces and loses the quotes. An unquoted one ends before the
        // first argument and keeps its letter case.
        Assert.Equal(@"C:\Program Files\Tool\tool.exe", StartupManager.ExeFromCommand("\"C:\\Program Files\\Tool\\tool.exe\" --minimized"));
        Assert.Equal(@"C:\Tools\Updater.EXE", StartupManager.ExeFromCommand(@"C:\Tools\Updater.EXE /silent /check"));
        // The variable is set in this process so the %...% expansion has a known value. The
        // backslash after it is kept as written.
        Environment.SetEnvironmentVariable("REVV_TEST_APPS", "/apps");
        Assert.Equal(@"/apps\tool.exe", StartupManager.ExeFromCommand(@"%REVV_TEST_APPS%\tool.exe -quiet"));
    }

    [Fact]
    public void Fmt_writes_sizes_and_counts_plainly()
    {
        // Zero bytes is shown as 1 MB rather than 0.
        Assert.Equal("1 MB", Fmt.Bytes(0));
        Assert.Equal("380 MB", Fmt.Bytes(380 * 1048576.0));
        Assert.Equal("2.4 GB", Fmt.Bytes(2.4 * 1073741824.0));
        Assert.Equal("1 app", Fmt.Count(1, "app"));
        Assert.Equal("3 apps", Fmt.Count(3, "app"));
    }

    [Fact]
    public void Quote_doubles_single_quotes_for_PowerShell()
    {
        Assert.Equal("'Bob''s service','WSearch'", Elevation.Quote(new[] { "Bob's service", "WSearch" }));
    }
}
