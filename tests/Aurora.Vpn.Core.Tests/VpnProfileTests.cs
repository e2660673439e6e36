/*
 * Checks that profile validation cleans up the application list and rejects bad profiles, and that
 * the retry delay grows, is capped and has a floor. Each rejection is identified by the `Code`
 * string carried on the thrown `VpnException`.
 */
using Aurora.Vpn;

namespace Aurora.Vpn.Core.Tests;

public class VpnProfileTests
{
    [Fact]
    public void ValidateNormalisesDeduplicatesAndSortsApplications()
    {
        var root = Path.GetFullPath(Path.GetTempPath());
        // The first path has a `b/..` detour, and the other two differ only in letter case. The
        // expected result has two entries, so validation resolves `..`, treats the case variants
        // as one application and orders the list with alpha before Zed.
        var profile = new VpnProfile("eu-central", Applications: [Path.Combine(root, "b", "..", "Zed.exe"), Path.Combine(root, "alpha.exe"), Path.Combine(root, "ALPHA.EXE")]).Validate();
        Assert.Equal([Path.Combine(root, "alpha.exe"), Path.Combine(root, "Zed.exe")], profile.Applications!);
    }

    [Theory]
    [InlineData("nowhere", "x.exe", null, "invalid_profile")]
    [InlineData("eu-central", "relative.exe", null, "invalid_application")]
    [InlineData("eu-central", null, 3_600_001L, "invalid_time_budget")]
    public void ValidateRefusesBadProfiles(string region, string? application, long? budget, string code)
    {
        var profile = new VpnProfile(region, Applications: application is null ? null : [application], SessionBudgetMilliseconds: budget);
        Assert.Equal(code, Assert.Throws<VpnException>(() => profile.Validate()).Code);
    }

    [Fact]
    public void RetryDelayDoublesWithJitterAndCapsAtSixtySeconds()
    {
        Assert.Equal(TimeSpan.FromSeconds(6), RetryPolicy.Delay(3, 0.5));
        Assert.Equal(TimeSpan.FromSeconds(60), RetryPolicy.Delay(10, 7));
        // The three cases cover a middle value, the 60-second cap reached from a high attempt
        // count, and attempt zero with a negative second argument, which gives half a second.
        Assert.Equal(TimeSpan.FromSeconds(0.5), RetryPolicy.Delay(0, -1));
    }
}
