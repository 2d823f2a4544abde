/*
 * Tests that a payload id is accepted only as a bare string of 64 hexadecimal digits, and that
 * each startup check finds its own launch argument at any position but ignores the other one.
 */
using PelroTro.Privileged.Installation;
using PelroTro.Transport.Screen;
using PelroTro.Transport.Updates;
using Xunit;

namespace PelroTro.Tests;

public sealed class StartTests
{
    [Fact]
    public void PayloadIdIsSixtyFourHexadecimalDigits()
    {
        // 32 lowercase letters, 31 uppercase letters and one digit make 64 characters, so mixed
        // case is accepted.
        Assert.True(ProtectedPayloadIdentity.IsPayloadId(new string('a', 32) + new string('F', 31) + "9"));
        Assert.False(ProtectedPayloadIdentity.IsPayloadId(new string('a', 63)));
        Assert.False(ProtectedPayloadIdentity.IsPayloadId(new string('a', 63) + "g"));
        // A path prefix is rejected even though it ends in 64 valid digits.
        Assert.False(ProtectedPayloadIdentity.IsPayloadId(@"C:\Program Files\PelroTro\Privileged\" + new string('a', 64)));
    }

    [Fact]
    public void EachLaunchArgumentIsFoundOnlyWhenGiven()
    {
        Assert.True(LocalScreenStartup.IsRequested(["--other", LocalScreenStartup.LaunchArgument]));
        Assert.False(LocalScreenStartup.IsRequested(["--other", UpdateStartupOptions.StartHiddenArgument]));
        Assert.True(UpdateStartupOptions.ShouldStartHidden([UpdateStartupOptions.StartHiddenArgument, "--other"]));
        Assert.False(UpdateStartupOptions.ShouldStartHidden([LocalScreenStartup.LaunchArgument]));
    }
}
