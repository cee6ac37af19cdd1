/*
 * Checks how UninstallCommand.Parse splits an uninstall command line into an executable and
 * arguments. The arguments are kept verbatim, including inner quotes and doubled spaces. It also
 * checks which inputs give null, and how an existence probe ends an executable path that has no
 * extension.
 */
using ZalsaNia.Core;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class UninstallCommandTests
{
    [Theory]
    [InlineData("\"C:\\Program Files\\X\\unins000.exe\" /SILENT", "C:\\Program Files\\X\\unins000.exe", "/SILENT")]
    [InlineData("C:\\Program Files\\X\\unins000.exe /S", "C:\\Program Files\\X\\unins000.exe", "/S")]
    [InlineData("C:\\Program Files\\X\\unins000.exe", "C:\\Program Files\\X\\unins000.exe", null)]
    [InlineData("MsiExec.exe /X{12345678-ABCD-EF01-2345-6789ABCDEF01}", "MsiExec.exe", "/X{12345678-ABCD-EF01-2345-6789ABCDEF01}")]
    [InlineData("rundll32.exe C:\\Windows\\x.dll,Entry 1", "rundll32.exe", "C:\\Windows\\x.dll,Entry 1")]
    [InlineData("\\??\\C:\\Windows\\system32\\drivers\\x.sys", "C:\\Windows\\system32\\drivers\\x.sys", null)]
    [InlineData("%ProgramFiles%\\X\\u.exe /log \"%TEMP%\\u.log\"", "%ProgramFiles%\\X\\u.exe", "/log \"%TEMP%\\u.log\"")]
    [InlineData("\"C:\\A B\\u.exe\"  --path \"C:\\x y\"  -q", "C:\\A B\\u.exe", "--path \"C:\\x y\"  -q")]
    public void Parse_SplitsExecutableFromVerbatimArguments(string commandLine, string executable, string? arguments)
    {
        var command = UninstallCommand.Parse(commandLine);

        Assert.NotNull(command);
        Assert.Equal(executable, command.Executable);
        Assert.Equal(arguments, command.Arguments);
    }

    /// <summary>
    /// Null is expected for null, empty or blank input, an unclosed quote, an empty quoted path,
    /// and a bare \??\ with nothing after it.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("\"C:\\Program Files\\X\\unins000.exe /S")]
    [InlineData("\"\" /S")]
    [InlineData("\\??\\")]
    public void Parse_BlankOrUnparseable_IsNull(string? commandLine) =>
        Assert.Null(UninstallCommand.Parse(commandLine));

    [Fact]
    public void Parse_WithProbe_EndsTheExecutableAtTheFileThatExists()
    {
        // No program extension marks the end here, so only the probe can find it.
        const string file = "C:\\Program Files\\My App\\uninstall";

        // The probe answers true only for the exact file. The executable therefore ends after
        // uninstall rather than at an earlier space, and /quiet becomes the arguments.
        var command = UninstallCommand.Parse(file + " /quiet", p => p == file);

        Assert.Equal(new UninstallCommand(file, "/quiet"), command);
    }
}
