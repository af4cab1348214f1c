/*
 * Unit-tests three pieces: how OutcomeReckoner combines per-party session reports into one
 * outcome, the CIDR address helpers on DevicesController, and the JSON readers for licences and
 * reports. The JSON tests focus on time zones and on missing fields.
 */
using OispRest.SessionOutcome;

public class OutcomeReckonerTests
{
    /// <summary>
    /// A null failure leaves the report without a failure, which the reckoner treats as a report
    /// that did not fail.
    /// </summary>
    static SessionReport? Report(string type, string? failure, bool success = false) =>
        new() { type = type, success = success, failure = failure == null ? null! : new SessionReport.Failure { failure_type = failure } };

    [Fact]
    public void ASuccessFromAOrBWins_AndWithoutEitherTheOutcomeIsUnknown()
    {
        var reckoner = new OutcomeReckoner();
        // A's failure is outweighed by B's success. In the second call only P reports, which is
        // not enough to decide.
        var success = reckoner.GetOutcome(Report("AUTHENTICATE", "FAILED_TO_CONNECT_TO_B")!, Report("HANDLED_AUTH_B", null, success: true)!, null!, null!, null!);
        Assert.True(success.outcome_known && success.success);

        var unknown = reckoner.GetOutcome(null!, null!, Report("HANDLED_AUTH_P", "P_A_IS_NOT_KNOWN")!, null!, null!);
        Assert.False(unknown.outcome_known);
        Assert.Equal("Need report from A or B to know outcome", unknown.failure_description);
    }

    /// <summary>
    /// Columns are A's type, then failures from A, B, P and MC, then the expected failure type. A
    /// row's other parties are passed as null reports. Some rows yield a type no party reported,
    /// such as A_CANNOT_CONNECT_TO_B from A's FAILED_TO_CONNECT_TO_B plus an MC failure. A P
    /// failure counts only when A's report is a PROVISION, and otherwise gives NOT_SET.
    /// </summary>
    [Theory]
    [InlineData("AUTHENTICATE", "FAILED_TO_CONNECT_TO_B", null, "P_ALREADY_IN_SESSION_WITH_A", null, "P_ALREADY_IN_SESSION_WITH_A")]
    [InlineData("AUTHENTICATE", "FAILED_TO_CONNECT_TO_B", null, null, "MC_A_IS_NOT_IN_THE_DB", "A_CANNOT_CONNECT_TO_B")]
    [InlineData("AUTHENTICATE", "A_BHASH_DID_NOT_MATCH", null, null, "MC_A_IS_NOT_IN_THE_DB", "MC_A_IS_NOT_IN_THE_DB")]
    [InlineData("AUTHENTICATE", "A_BHASH_DID_NOT_MATCH", "COULD_NOT_FIND_PROXY_ON_B", null, null, "A_BHASH_DID_NOT_MATCH")]
    [InlineData("AUTHENTICATE", "A_B_CLOCK_SYNC", "COULD_NOT_FIND_PROXY_ON_B", null, null, "COULD_NOT_FIND_A_PROXY")]
    [InlineData("AUTHENTICATE", null, "COULD_NOT_FIND_PROXY_ON_B", "P_A_CLOCK_SYNC", null, "P_A_CLOCK_SYNC")]
    [InlineData("AUTHENTICATE", "A_B_CLOCK_SYNC", "B_ACM_HASH_MISMATCH", null, null, "A_B_CLOCK_SYNC")]
    [InlineData("AUTHENTICATE", null, "B_ACM_HASH_MISMATCH", "P_A_IS_NOT_KNOWN", null, "B_ACM_HASH_MISMATCH")]
    [InlineData("AUTHENTICATE", null, null, "P_ASD_FROM_A_DOES_NOT_MATCH", null, "NOT_SET")]
    [InlineData("PROVISION", null, null, "P_ASD_FROM_A_DOES_NOT_MATCH", null, "P_ASD_FROM_A_DOES_NOT_MATCH")]
    public void TheFirstFailureInTheOrderIsReported(string aType, string? a, string? b, string? p, string? mc, string expected)
    {
        var outcome = new OutcomeReckoner().GetOutcome(Report(aType, a)!,
            b == null ? null! : Report("HANDLED_AUTH_B", b)!,
            p == null ? null! : Report("HANDLED_AUTH_P", p)!,
            mc == null ? null! : Report("HANDLED_PROVISION_MC", mc)!, null!);
        Assert.Equal(expected, outcome.session_failure_type);
        // NOT_SET means no failure was chosen, and the outcome then stays unknown.
        Assert.Equal(expected != "NOT_SET", outcome.outcome_known);
        // Only the PROVISION row is a provisioning outcome.
        Assert.Equal(expected == "P_ASD_FROM_A_DOES_NOT_MATCH", outcome.provisioning);
    }
}

public class ParsingTests
{
    [Fact]
    public void NextIP_AndIpInCidr_AtTheEdgeOfTheRange()
    {
        Assert.Equal("10.0.1.0/23", DevicesController.NextIP("10.0.0.255/23"));
        Assert.Throws<InvalidOperationException>(() => DevicesController.NextIP("10.0.1.255/23"));
        Assert.True(DevicesController.IpInCidr("10.0.1.255/32", "10.0.0.0/23"));
        Assert.False(DevicesController.IpInCidr("10.0.2.0/32", "10.0.0.0/23"));
    }

    [Fact]
    public void Licence_FromJson_TakesUtcDates_AndThrowsOnAMissingField()
    {
        var json = """{"contact":"c","signature":"s","license":{"issued_to":"i","signed_by":"b","issue_date":"2026-01-01T00:00:00","expiry_date":"2027-01-01T02:00:00+02:00","device_count":3}}""";
        var licence = Licence.FromJson(json);
        // A date without an offset is taken as UTC. The expiry's +02:00 is shifted back two hours
        // to midnight UTC.
        Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), licence.IssueDate);
        Assert.Equal(new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc), licence.ExpiryDate);
        Assert.Equal(3, licence.DeviceCount);
        // Renaming a required key makes the reader throw, not default the count.
        Assert.Throws<KeyNotFoundException>(() => Licence.FromJson(json.Replace("\"device_count\":3", "\"devices\":3")));
    }

    [Fact]
    public void Report_FromJson_TakesTimestampsAsUtcInAnyZone_TheReceiveTimeWithoutOne_AndThrowsWithoutAReport()
    {
        // A server whose own zone is not UTC.
        var zone = Environment.GetEnvironmentVariable("TZ");
        // On Unix the local zone comes from TZ. Clearing the cache makes TimeZoneInfo.Local reread
        // it, so a local-time conversion would show up as a nine-hour shift.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var stamped = Report.FromJson("""{"report":{"session_id":"s","timestamp":"2026-03-04T05:06:07"}}""");
            Assert.Equal(("s", new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc)), (stamped.sessionId, stamped.timestamp));
            // The same instant written with an offset converts to the same UTC value.
            Assert.Equal(stamped.timestamp, Report.FromJson("""{"report":{"timestamp":"2026-03-04T07:06:07+02:00"}}""").timestamp);
        }
        finally
        {
            // The old zone is restored even if an assertion fails, so other tests keep their zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
        var unstamped = Report.FromJson("""{"report":{"type":"X"}}""");
        // With no timestamp, the receive time is used. It must fall within the last minute, up to
        // the moment of the check.
        Assert.InRange(unstamped.timestamp, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Assert.Equal("", unstamped.sessionId);
        // Fields outside a "report" object are not accepted.
        Assert.Throws<KeyNotFoundException>(() => Report.FromJson("""{"type":"X"}"""));
    }
}
