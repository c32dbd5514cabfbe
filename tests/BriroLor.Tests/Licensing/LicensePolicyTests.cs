/*
 * Exercises LicensePolicy.Authorize and GetSerialKind on records built from
 * LicenseRecord.FreshTrial with fields overridden through with-expressions. Every case uses the
 * fixed Today and LicenseConstants.ReleaseDate, so the expected states are reproducible. The cases
 * cover the trial window, a future trial start, serial classification, the need for server
 * confirmation, entitlement expiry and offline grace.
 */
using BriroLor.Licensing;
using Xunit;

namespace BriroLor.Tests.Licensing;

public class LicensePolicyTests
{
    /// <summary>
    /// These are internal so the persistence and server tests can reuse them as recognized serials.
    /// </summary>
    internal const string Permanent = "MDKPLG01241234562027";
    internal const string Subscription = "MDKPLG41201234562027";
    private static readonly DateOnly Today = new(2026, 9, 1);

    /// <summary>
    /// Records hold dates as yyyy-MM-dd strings, so test dates are formatted the same way.
    /// </summary>
    private static string Day(DateOnly date) => date.ToString("yyyy-MM-dd");

    /// <summary>
    /// Builds a server-confirmed record whose trial began Today, with the given serial, expiration
    /// string and last-verification date.
    /// </summary>
    private static LicenseRecord Confirmed(string serial, string expiration, DateOnly verified) =>
        LicenseRecord.FreshTrial(Today) with
        {
            PluginSerial = serial,
            ServerConfirmed = true,
            LicenseExpirationDate = expiration,
            LastVerifiedDate = Day(verified)
        };

    /// <summary>
    /// Remaining days follow 30 minus elapsed: 29 elapsed leaves 1 and is still valid, while 30
    /// elapsed leaves 0 and blocks.
    /// </summary>
    [Theory]
    [InlineData(29, LicenseState.TrialValid, 1)]
    [InlineData(30, LicenseState.BlockedTrialExpired, 0)]
    public void Trial_RunsForTrialDays_ThenBlocks(int elapsed, LicenseState state, int remaining)
    {
        var decision = LicensePolicy.Authorize(LicenseRecord.FreshTrial(Today.AddDays(-elapsed)), LicenseConstants.ReleaseDate, Today);

        Assert.Equal(state, decision.State);
        Assert.Equal(state == LicenseState.TrialValid, decision.Allowed);
        Assert.Equal(remaining, decision.TrialDaysRemaining);
    }

    [Fact]
    public void Trial_StartingInTheFuture_IsBlocked()
    {
        // A trial start one day after Today is treated as expired, not as unused time.
        var decision = LicensePolicy.Authorize(LicenseRecord.FreshTrial(Today.AddDays(1)), LicenseConstants.ReleaseDate, Today);

        Assert.Equal(LicenseState.BlockedTrialExpired, decision.State);
        Assert.False(decision.Allowed);
    }

    [Theory]
    [InlineData(Permanent, SerialKind.Permanent)]
    [InlineData(" " + Subscription + " ", SerialKind.Subscription)]
    [InlineData("MDKPLG01201234562027", SerialKind.Unknown)]
    [InlineData(LicenseConstants.TrialSerial, SerialKind.Unknown)]
    public void SerialKind_FollowsTheSerialFormats(string serial, SerialKind kind)
    {
        Assert.Equal(kind, LicensePolicy.GetSerialKind(serial));
    }

    [Fact]
    public void RecognizedSerial_WithoutServerConfirmation_IsBlockedEvenInsideTheTrial()
    {
        // An empty expiration and Today as the verification date isolate the missing confirmation
        // as the only reason for the block.
        var record = Confirmed(Permanent, "", Today) with { ServerConfirmed = false };

        var decision = LicensePolicy.Authorize(record, LicenseConstants.ReleaseDate, Today);

        Assert.Equal(LicenseState.BlockedOnlineLicenseRequired, decision.State);
        Assert.False(decision.Allowed);
    }

    // A permanent serial is measured against the release date (08.18.2026), a subscription
    // against today; the expiry day itself is still allowed.
    [Theory]
    [InlineData(Permanent, "2026-08-17", LicenseState.EntitlementExpired)]
    [InlineData(Permanent, "2026-08-18", LicenseState.Full)]
    [InlineData(Subscription, "2026-08-31", LicenseState.EntitlementExpired)]
    [InlineData(Subscription, "2026-09-01", LicenseState.Full)]
    [InlineData(Subscription, "someday", LicenseState.BlockedOnlineLicenseRequired)]
    public void Entitlement_ExpiresAgainstReleaseOrToday(string serial, string expiration, LicenseState state)
    {
        var decision = LicensePolicy.Authorize(Confirmed(serial, expiration, Today), LicenseConstants.ReleaseDate, Today);

        Assert.Equal(state, decision.State);
        // Only Full is allowed; EntitlementExpired is not.
        Assert.Equal(state == LicenseState.Full, decision.Allowed);
    }

    /// <summary>
    /// With an empty expiration, access rests on grace alone. Verification 29 days ago leaves 1
    /// grace day, 30 days ago blocks with 0, and a verification dated tomorrow (-1) blocks with no
    /// grace count.
    /// </summary>
    [Theory]
    [InlineData(29, LicenseState.Full, 1)]
    [InlineData(30, LicenseState.BlockedOnlineLicenseRequired, 0)]
    [InlineData(-1, LicenseState.BlockedOnlineLicenseRequired, null)]
    public void OfflineGrace_RunsFromTheLastVerification(int daysAgo, LicenseState state, int? graceRemaining)
    {
        var decision = LicensePolicy.Authorize(Confirmed(Subscription, "", Today.AddDays(-daysAgo)), LicenseConstants.ReleaseDate, Today);

        Assert.Equal(state, decision.State);
        Assert.Equal(graceRemaining, decision.GraceDaysRemaining);
    }
}
