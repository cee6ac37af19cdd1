/*
 * Checks that CommandRoot reduces a service ImagePath to its program file. Quotes and trailing
 * arguments go, a leading \??\ is removed, and forward slashes become backslashes. Environment
 * variables stay unexpanded, and blank or null input gives null.
 */
using ZalsaNia.Core;
using Xunit;

namespace ZalsaNia.Tests;

public sealed class ServiceImagePathTests
{
    [Theory]
    [InlineData("\"C:\\Program Files\\Foo\\svc.exe\" -k run", "C:\\Program Files\\Foo\\svc.exe")]
    [InlineData("\\??\\C:\\Program Files\\Foo\\drv.sys", "C:\\Program Files\\Foo\\drv.sys")]
    [InlineData("C:/Program Files/Foo/svc.exe /service", "C:\\Program Files\\Foo\\svc.exe")]
    [InlineData("%SystemRoot%\\system32\\svchost.exe -k netsvcs", "%SystemRoot%\\system32\\svchost.exe")]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void CommandRoot_IsTheProgramFileInBackslashForm(string? imagePath, string? expected) =>
        Assert.Equal(expected, ServiceImagePath.CommandRoot(imagePath));
}
