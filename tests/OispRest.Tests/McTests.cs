/// <summary>
/// Drives the management-controller API as the MC system user. It follows a command request from
/// add through retries and completion to deletion. It also covers the device calls that read and
/// set state, hashes and the CSN.
/// </summary>
[Collection("app")]
public class McTests(AppFixture app)
{
    [Fact]
    public async Task CommandRequests_AddListCompleteFailDelete()
    {
        await app.ResetAsync();
        var device = await app.CreateDeviceAsync("target", 1, "ASSET");
        var mc = await app.SystemClientAsync("MC");

        // DELETE takes device addresses as its parameters, so a non-UUID string is rejected.
        var bad = await mc.PostAsJsonAsync("/api/mc/command-requests/add", new { DoispAddress = device, CommandType = "DELETE", Params = new[] { "not-a-uuid" } });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        var added = await mc.PostAsJsonAsync("/api/mc/command-requests/add", new { DoispAddress = device, CommandType = "DELETE", Params = new[] { device.ToString() } });
        var id = (await added.Json()).GetProperty("id").GetGuid();

        async Task<Guid[]> Incomplete() => (await (await mc.PostAsync("/api/mc/command-requests/incomplete", null)).Json())
            .EnumerateArray().Select(r => r.GetProperty("id").GetGuid()).ToArray();
        Assert.Equal(new[] { id }, await Incomplete());
        Assert.Equal("DELETE", (await (await mc.PostAsJsonAsync("/api/mc/command-requests/get", id)).Json()).GetProperty("commandType").GetString());

        // Each failure increments retryCount and schedules the next try 10 seconds per retry
        // ahead: 10s after the first, 20s after the second. The two-second slack allows for
        // request time.
        for (int retry = 1; retry <= 2; retry++)
        {
            var failed = await (await mc.PostAsJsonAsync("/api/mc/command-requests/failed", new { Id = id })).Json();
            Assert.Equal(retry, failed.GetProperty("retryCount").GetInt32());
            var delay = (failed.GetProperty("nextRetryAt").GetDateTime() - DateTime.UtcNow).TotalSeconds;
            Assert.InRange(delay, 10 * retry - 2, 10 * retry);
        }
        // A request waiting for its retry time is not listed as incomplete.
        Assert.Empty(await Incomplete());

        Assert.Equal(HttpStatusCode.OK, (await mc.PostAsJsonAsync("/api/mc/command-requests/complete", new { Id = id })).StatusCode);
        using (var db = app.Db())
            Assert.True(db.CommandRequests.Find(id)!.Completed);

        // The admin routes take the id inside an object, while the MC get route takes the bare
        // Guid.
        var all = await (await app.Admin.PostAsync("/api/command-requests/all", null)).Json();
        Assert.Equal(id, all.EnumerateArray().Single().GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.OK, (await app.Admin.PostAsJsonAsync("/api/command-requests/get", new { Id = id })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await app.Admin.PostAsJsonAsync("/api/command-requests/delete", new { Id = id })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Admin.PostAsJsonAsync("/api/command-requests/get", new { Id = id })).StatusCode);

        // PROVISION_WITH_AGENT is accepted without Params.
        var second = (await (await mc.PostAsJsonAsync("/api/mc/command-requests/add", new { DoispAddress = device, CommandType = "PROVISION_WITH_AGENT" })).Json()).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.OK, (await mc.PostAsJsonAsync("/api/mc/command-requests/delete", new { Id = second })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await mc.PostAsJsonAsync("/api/mc/command-requests/get", second)).StatusCode);
    }

    [Fact]
    public async Task DeviceCalls()
    {
        await app.ResetAsync();
        var device = await app.CreateDeviceAsync("node", 1, "ASSET");
        var mc = await app.SystemClientAsync("MC");
        var body = new { DoispAddress = device };

        Assert.Equal(HttpStatusCode.OK, (await mc.PostAsJsonAsync("/api/mc/set-genesis-deployed", body)).StatusCode);
        // Until a serial number hash is stored, get-snh answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await mc.PostAsJsonAsync("/api/mc/get-snh", body)).StatusCode);
        string csn;
        using (var db = app.Db())
        {
            var stored = db.Devices.Find(device)!;
            Assert.Equal(DeviceState.GENESISDEPLOYED, stored.deviceState);
            stored.serialNumberHash = "snh";
            db.SaveChanges();
            // The stored csn is kept to compare with what the MC routes return.
            csn = stored.csn!;
        }
        Assert.Equal("snh", (await (await mc.PostAsJsonAsync("/api/mc/get-snh", body)).Json()).GetProperty("result").GetString());
        // One device, since ResetAsync cleared the rest.
        Assert.Equal(1, (await (await mc.GetAsync("/api/mc/get-device-count")).Json()).GetProperty("deviceCount").GetInt32());
        Assert.True((await (await mc.PostAsJsonAsync("/api/mc/check-device-active", body)).Json()).GetProperty("active").GetBoolean());
        // An unknown address is reported as inactive rather than 404.
        Assert.False((await (await mc.PostAsJsonAsync("/api/mc/check-device-active", new { DoispAddress = Guid.NewGuid() })).Json()).GetProperty("active").GetBoolean());
        Assert.Equal(csn, (await (await mc.PostAsJsonAsync("/api/mc/get-device", body)).Json()).GetProperty("csn").GetString());

        // Without CSN in the body the route returns the current value; with it, the route sets it.
        Assert.Equal(csn, (await (await mc.PostAsJsonAsync("/api/mc/command-requests/csn", new { doispAddress = device })).Json()).GetProperty("csn").GetString());
        var newCsn = new string('A', 64);
        var set = await (await mc.PostAsJsonAsync("/api/mc/command-requests/csn", new { doispAddress = device, CSN = newCsn })).Json();
        // A 64-character hex CSN is stored lower-cased. 'g' is not a hex digit, so 64 of them are
        // refused.
        Assert.Equal(newCsn.ToLowerInvariant(), set.GetProperty("csn").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await mc.PostAsJsonAsync("/api/mc/command-requests/csn", new { doispAddress = device, CSN = new string('g', 64) })).StatusCode);
    }
}
