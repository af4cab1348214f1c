/// <summary>
/// Drives the device endpoints as the admin. It covers inventory queries and edits, tunnel endpoint
/// allocation from the TUNNELCIDR variable, hash resets with behaviour round trips, and the admin
/// add-device route. Each test first clears devices and their dependent rows with ResetAsync, since
/// the collection shares one database.
/// </summary>
[Collection("app")]
public class DeviceTests(AppFixture app)
{
    [Fact]
    public async Task Inventory_CreateListGetEditDelete()
    {
        await app.ResetAsync();
        var a = await app.CreateDeviceAsync("web-a", 1, "ASSET");
        var b = await app.CreateDeviceAsync("web-b", 3, "ASSET");
        var c = await app.CreateDeviceAsync("db-c", 2, "ASSET");
        var agent = await app.CreateDeviceAsync("agent", 1, "AGENT");

        // The name filter ignores case and matches substrings: WEB finds web-a and web-b but not
        // db-c. The type filter drops the agent.
        var listed = await (await app.Admin.GetAsync("/api/devices?name=WEB&deviceType=ASSET")).Json();
        Assert.Equal(new[] { a, b }.Order(), listed.EnumerateArray().Select(d => d.GetProperty("doispAddress").GetGuid()).Order());

        Assert.Equal(HttpStatusCode.OK, (await app.Admin.PutAsJsonAsync($"/api/devices/{a}", new { description = "front" })).StatusCode);
        var device = await (await app.Admin.GetAsync($"/api/devices/{a}")).Json();
        Assert.Equal("front", device.GetProperty("description").GetString());
        Assert.Equal("DEVICECREATED", device.GetProperty("deviceState").GetString());
        // csn is absent from the admin's device view.
        Assert.False(device.TryGetProperty("csn", out _));

        Assert.Equal(HttpStatusCode.BadRequest, (await app.Admin.PostAsJsonAsync("/api/devices", new { name = "", groupId = 1, deviceType = "ASSET" })).StatusCode);
        // Names clash regardless of case, so WEB-A conflicts with web-a.
        Assert.Equal(HttpStatusCode.Conflict, (await app.Admin.PostAsJsonAsync("/api/devices", new { name = "WEB-A", groupId = 1, deviceType = "ASSET" })).StatusCode);
        // Deleting an AGENT device is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await app.Admin.DeleteAsync($"/api/devices/{agent}")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await app.Admin.DeleteAsync($"/api/devices/{a}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Admin.GetAsync($"/api/devices/{a}")).StatusCode);
        using var db = app.Db();
        var commands = db.CommandRequests.ToList();
        // The test expects requests for b (group 3) and the agent, none for c (group 2). Each
        // request carries the deleted device's address as a one-element JSON array.
        Assert.Equal(new[] { b, agent }.Order(), commands.Select(r => r.DoispAddress).Order());
        Assert.All(commands, r => Assert.Equal($"[\"{a}\"]", r.Params.GetRawText()));
        Assert.DoesNotContain(c, commands.Select(r => r.DoispAddress));
    }

    [Fact]
    public async Task TunnelEndpoints_ComeInTurnFromTheRange()
    {
        await app.ResetAsync();
        try
        {
            // The variable is set while the host is already running, so the test relies on it
            // being read when each device is created. The finally block clears it for other tests.
            Environment.SetEnvironmentVariable("TUNNELCIDR", "10.8.0.0/24");
            for (int i = 2; i <= 13; i++)
            {
                var id = await app.CreateDeviceAsync($"tunnel{i}", 1, "ASSET");
                Assert.Equal($"10.8.0.{i}/24", (await (await app.Admin.GetAsync($"/api/devices/{id}")).Json()).GetProperty("localEndpoint").GetString());
            }
            var outside = await app.Admin.PostAsJsonAsync("/api/devices", new { name = "outside", groupId = 1, deviceType = "ASSET", localEndpoint = "10.9.0.5/24" });
            // An explicit endpoint outside the configured range is rejected.
            Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);

            await app.ResetAsync();
            // A /29 spans .0 to .7. Starting at .2, six devices take .2 through .7, so a seventh
            // finds no address.
            Environment.SetEnvironmentVariable("TUNNELCIDR", "10.9.0.0/29");
            for (int i = 2; i <= 7; i++)
                await app.CreateDeviceAsync($"small{i}", 1, "ASSET");
            var full = await app.Admin.PostAsJsonAsync("/api/devices", new { name = "full", groupId = 1, deviceType = "ASSET" });
            Assert.Equal(HttpStatusCode.BadRequest, full.StatusCode);
            Assert.StartsWith("Failed allocating the tunnel IP: No more available IPs in CIDR range", (await full.Json()).GetProperty("message").GetString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("TUNNELCIDR", null);
        }
    }

    [Fact]
    public async Task ResetHashes_AndBehaviourRoundTrip()
    {
        await app.ResetAsync();
        var id = await app.CreateDeviceAsync("hashed", 1, "ASSET");
        using (var db = app.Db())
        {
            var stored = db.Devices.Find(id)!;
            stored.hardwareSignatureHash = "hardware";
            stored.behaviourPropertyHash = "behaviour";
            db.SaveChanges();
        }
        // Each reset clears only its own hash; the hardware reset leaves behaviourPropertyHash
        // set.
        Assert.Equal(HttpStatusCode.OK, (await app.Admin.PutAsync($"/api/devices/{id}/reset/hardware", null)).StatusCode);
        using (var db = app.Db())
            Assert.Equal((null, "behaviour"), (db.Devices.Find(id)!.hardwareSignatureHash, db.Devices.Find(id)!.behaviourPropertyHash));
        Assert.Equal(HttpStatusCode.OK, (await app.Admin.PutAsync($"/api/devices/{id}/reset/behaviour", null)).StatusCode);
        using (var db = app.Db())
            Assert.Null(db.Devices.Find(id)!.behaviourPropertyHash);

        await app.Admin.PutAsJsonAsync($"/api/devices/{id}/behaviour", new { mode = "strict", limits = new { cpu = 2 } });
        Assert.Equal("{\"mode\":\"strict\",\"limits\":{\"cpu\":2}}", await app.Admin.GetStringAsync($"/api/devices/{id}/behaviour"));
        // Putting an empty object deletes the stored behaviour row, and the GET then answers {}.
        await app.Admin.PutAsJsonAsync($"/api/devices/{id}/behaviour", new { });
        Assert.Equal("{}", await app.Admin.GetStringAsync($"/api/devices/{id}/behaviour"));
        using (var db = app.Db())
            Assert.Null(db.DeviceBehaviourConfigurations.Find(id));
    }

    [Fact]
    public async Task AdminAddDevice_StoresACreatedDevice()
    {
        await app.ResetAsync();
        var response = await app.Admin.PostAsJsonAsync("/api/admin/add-device", new { name = "added", groupId = 2, deviceType = "MC" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var db = app.Db();
        var device = db.Devices.Single();
        // The add-device route stores the created state and keeps the type and group from the
        // body.
        Assert.Equal((DeviceType.MC, DeviceState.DEVICECREATED, 2), (device.deviceType, device.deviceState, device.groupId!.Value));
        Assert.Equal($"doisp address: {device.doispAddress} name: added", (await response.Json()).GetProperty("message").GetString());
    }
}
