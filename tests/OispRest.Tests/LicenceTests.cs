/// <summary>
/// Covers licences in two ways. Through the app, with no licence stored, it checks the status,
/// refused uploads and the PBS gate. Directly on LicenceService, it checks status thresholds and
/// signature checks.
/// </summary>
[Collection("app")]
public class LicenceTests(AppFixture app)
{
    [Fact]
    public async Task Licences_NoneValid_ReportsLimitExceeded_RefusesBadUploads_BlocksPbs()
    {
        var status = await (await app.Admin.GetAsync("/api/licences")).Json();
        Assert.Equal("LimitExceeded", status.GetProperty("status").GetString());

        // A form without a file and a licence whose signature does not verify are both refused,
        // and nothing is stored.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Admin.PostAsync("/api/licences", new MultipartFormDataContent())).StatusCode);
        var unsigned = """{"contact":"c","signature":"AAAA","license":{"issued_to":"i","signed_by":"s","issue_date":"2026-01-01T00:00:00+00:00","expiry_date":"2099-01-01T00:00:00+00:00","device_count":0}}""";
        var upload = new MultipartFormDataContent { { new StringContent(unsigned), "file", "licence.json" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Admin.PostAsync("/api/licences", upload)).StatusCode);
        using (var db = app.Db())
            Assert.Empty(db.Licences);

        var pbs = await app.SystemClientAsync("PBS");
        // Without a valid licence, PBS calls answer 402 Payment Required.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await pbs.GetAsync($"/api/pbs/install/{Guid.NewGuid()}")).StatusCode);
    }
}

public class LicenceServiceTests
{
    /// <summary>
    /// Constructed with a null argument; the two methods under test run without it here.
    /// </summary>
    readonly LicenceService _service = new(null!);

    /// <summary>
    /// The issue date is a day back so the licence has started. The extra hour keeps the remaining
    /// whole days at daysLeft while the test runs.
    /// </summary>
    static Licence Licence(int deviceCount, int daysLeft) => new()
    {
        DeviceCount = deviceCount,
        IssueDate = DateTime.UtcNow.AddDays(-1),
        ExpiryDate = DateTime.UtcNow.AddDays(daysLeft).AddHours(1),
    };

    /// <summary>
    /// With 10 allowed, 7 devices is Ok, 8 warns and 11 exceeds. With 0 allowed, 1000 devices is
    /// still Ok. Expiry in 10 days warns.
    /// </summary>
    [Theory]
    [InlineData(-1, 0, 0, LicenceStatus.LimitExceeded, "No valid licence found")]
    [InlineData(10, 365, 11, LicenceStatus.LimitExceeded, "Device limit exceeded: 11/10 devices")]
    [InlineData(0, 365, 1000, LicenceStatus.Ok, "Licence is valid")]
    [InlineData(10, 10, 0, LicenceStatus.Warning, "Licence expires in 10 days")]
    [InlineData(10, 365, 8, LicenceStatus.Warning, "Device usage high: 8/10 devices")]
    [InlineData(10, 365, 7, LicenceStatus.Ok, "Licence is valid")]
    public void GetLicenceStatus(int deviceCount, int daysLeft, int devices, LicenceStatus status, string message)
    {
        // A negative deviceCount stands for no licence at all.
        var licences = deviceCount < 0 ? new List<Licence>() : new List<Licence> { Licence(deviceCount, daysLeft) };
        var result = _service.GetLicenceStatus(licences, devices);
        Assert.Equal((status, message), (result.Status, result.Message));
    }

    [Fact]
    public void IsSignatureValid_RefusesAnUnsignedOrForgedLicence()
    {
        var licence = Licence(10, 365);
        Assert.False(_service.IsSignatureValid(licence));
        licence.Signature = Convert.ToBase64String(new byte[64]);
        Assert.False(_service.IsSignatureValid(licence));
    }
}
