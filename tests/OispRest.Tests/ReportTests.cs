/// <summary>
/// Drives the running app end to end: lines pushed through the report server are read back from the
/// admin reports API and from the server-sent event stream. Storage happens some time after a line
/// is sent, so reads poll or wait. The event test also checks through reflection that closing the
/// stream drops its subscriber.
/// </summary>
[Collection("app")]
public class ReportTests(AppFixture app)
{
    /// <summary>
    /// Tries up to 51 times, 100 ms apart, and returns once the reports array is non-empty. After
    /// the last try it returns whatever came back, so the caller's assertions fail instead of the
    /// loop running forever.
    /// </summary>
    async Task<JsonElement> ReportAsync(string sessionId)
    {
        for (var tries = 0; ; tries++)
        {
            var report = await (await app.Admin.GetAsync($"/api/reports/{sessionId}")).Json();
            if (report.GetProperty("reports").GetArrayLength() > 0 || tries == 50)
                return report;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task RelayedReports_AreStored_AndAFailedSessionGetsAdvice()
    {
        // The failed session carries a failure type, which the API is expected to turn into an
        // advice message. The second session succeeds and has no failure.
        await app.SendReportServerLineAsync("""{"report":{"session_id":"failed-1","type":"AUTHENTICATE","success":false,"failure":{"type":"FAILED_TO_CONNECT_TO_B","event":3}}}""");
        await app.SendReportServerLineAsync("""{"report":{"session_id":"ok-1","type":"AUTHENTICATE","success":true}}""");

        var failed = await ReportAsync("failed-1");
        Assert.Equal("Check the node (B) is running and reachable from A", failed.GetProperty("message").GetString());
        Assert.Equal("FAILED_TO_CONNECT_TO_B", failed.GetProperty("reports")[0].GetProperty("failure").GetProperty("type").GetString());
        var ok = await ReportAsync("ok-1");
        Assert.Equal(1, ok.GetProperty("reports").GetArrayLength());
        Assert.Equal("no diagnostic available", ok.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Events_CarryRelayedLinesAndDeviceChanges()
    {
        await app.ResetAsync();
        var device = await app.CreateDeviceAsync("watched", 1, "ASSET");
        // ResponseHeadersRead returns as soon as the headers arrive, without waiting for the
        // endless event body to be buffered.
        using var events = await app.Admin.GetAsync("/api/events", HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", events.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync());
        // Gives the server time to register this subscriber before the events below are produced.
        await Task.Delay(500);

        await app.SendReportServerLineAsync("""{"report":{"type":"AUTHENTICATE","success":true}}""");
        await app.SendReportServerLineAsync("""{"status":{"up":true}}""");
        await app.Admin.PutAsJsonAsync($"/api/devices/{device}", new { description = "moved" });

        var seen = new HashSet<string>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Each event takes three lines: the name, the data and a blank separator. The three events
        // may arrive in any order, so they are collected in a set and compared sorted. The token
        // stops a read after 10 seconds.
        while (seen.Count < 3)
        {
            var name = (await reader.ReadLineAsync(timeout.Token))!;
            var data = (await reader.ReadLineAsync(timeout.Token))!;
            await reader.ReadLineAsync(timeout.Token);
            seen.Add(name + " " + data);
        }
        Assert.Equal(new[]
        {
            $"event: device_changed data: {{\"doispAddress\":\"{device}\"}}",
            "event: report data: {\"type\":\"AUTHENTICATE\",\"success\":true}",
            "event: status data: {\"up\":true}",
        }, seen.Order());

        // A browser that leaves is no longer written to.
        var subscribers = (System.Collections.ICollection)typeof(OispRest.Controllers.TcpToSseRelay)
            .GetField("_subscribers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        // The open stream above is the only subscriber.
        Assert.Single(subscribers);
        reader.Dispose();
        events.Dispose();
        // The subscriber is removed some time after the connection closes, so this polls for up to
        // about 5 seconds.
        for (var tries = 0; subscribers.Count > 0 && tries < 50; tries++)
            await Task.Delay(100);
        Assert.Empty(subscribers);
    }
}
