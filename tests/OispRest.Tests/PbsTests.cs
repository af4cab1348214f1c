/*
 * Seeds devices through the admin API, then calls PbsController methods with a context of their
 * own and a bare HttpContext. Results are checked by their IActionResult type. Configuration
 * results are dictionaries from file paths to file contents. A separate test merges configurations
 * without the database.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using OispRest.Controllers;
using OispRest.DTOs;

/// <summary>
/// /api/pbs stands behind the licence check, so these call the controller directly.
/// </summary>
[Collection("app")]
public class PbsTests(AppFixture app)
{
    /// <summary>
    /// A 64-character hex string, the form the hash updates accept and "zz" lacks.
    /// </summary>
    static readonly string Hash = new('a', 64);

    /// <summary>
    /// Each call gets a new controller over the given context; the DefaultHttpContext supplies a
    /// request with no user or headers.
    /// </summary>
    PbsController Pbs(AppDbContext db) => new(db) { ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext() } };

    static Dictionary<string, object> Files(IActionResult result) => (Dictionary<string, object>)Assert.IsType<OkObjectResult>(result).Value!;

    [Fact]
    public async Task Configurations_ForAnAgentAnMcAndAnRs()
    {
        await app.ResetAsync();
        var agent = await app.CreateDeviceAsync("agent1", 4, "AGENT", new { ipAddress = "agent.test", portNumber = 26001 });
        var mc = await app.CreateDeviceAsync("mc1", 1, "MC", new { ipAddress = "mc.test" });
        var rs = await app.CreateDeviceAsync("rs1", 1, "RS", new { ipAddress = "rs.test", portNumber = 26002 });
        await app.Admin.PutAsJsonAsync($"/api/devices/{agent}/behaviour", new { mode = "strict" });
        await app.Admin.PutAsJsonAsync("/api/configurations/AGENT", new { log_level = "debug", this_device = new { name = "forced" } });
        using var db = app.Db();

        // The agent's oispd.json lists the agent itself as a backend agent, with its port as a
        // string, and points at the RS device as report server. It takes log_level from the AGENT
        // defaults, which also override this_device.name while group_id stays the device's own.
        var agentFiles = Files(await Pbs(db).GetConfiguration(agent));
        var oispd = JsonSerializer.SerializeToElement(agentFiles["/etc/oisp/oispd.json"]);
        Assert.Equal(agent, oispd.GetProperty("backend_agents")[0].GetProperty("doisp_address").GetGuid());
        Assert.Equal("26001", oispd.GetProperty("backend_agents")[0].GetProperty("port").GetString());
        Assert.Equal(rs, oispd.GetProperty("report_server_doisp_address").GetGuid());
        Assert.Equal("debug", oispd.GetProperty("log_level").GetString());
        Assert.Equal("forced", oispd.GetProperty("this_device").GetProperty("name").GetString());
        Assert.Equal(4, oispd.GetProperty("this_device").GetProperty("group_id").GetInt32());
        // behaviour.json is the device's stored behaviour, and {} for a device without one, as the
        // MC shows.
        Assert.Equal("{\"mode\":\"strict\"}", JsonSerializer.Serialize(agentFiles["/etc/oisp/behaviour.json"]));

        var mcFiles = Files(await Pbs(db).GetConfiguration(mc));
        Assert.Equal("{}", JsonSerializer.Serialize(mcFiles["/etc/oisp/behaviour.json"]));
        // An MC gets oispd_genesis.json, with its own address as management_controller_ip and
        // operator type GENESIS.
        var genesis = JsonSerializer.SerializeToElement(mcFiles["/etc/oisp/oispd_genesis.json"]);
        Assert.Equal("mc.test", genesis.GetProperty("management_controller_ip").GetString());
        Assert.Equal("GENESIS", genesis.GetProperty("this_device").GetProperty("operator_type").GetString());

        var rsConfig = JsonSerializer.SerializeToElement(Files(await Pbs(db).GetConfiguration(rs))["/etc/oisp/oispd.json"]);
        Assert.Equal("rs.test", rsConfig.GetProperty("report_reader_ip").GetString());
        // An RS's config names its own address as report_reader_ip and has no report_server_ip.
        Assert.False(rsConfig.TryGetProperty("report_server_ip", out _));

        Assert.IsType<NotFoundObjectResult>(await Pbs(db).GetConfiguration(Guid.NewGuid()));
    }

    [Fact]
    public async Task InfoSecretsInstallAndPbh()
    {
        await app.ResetAsync();
        var id = await app.CreateDeviceAsync("asset1", 1, "ASSET");
        string[] fields = ["SerialNumberHash", "BehaviourPropertyHash", "HardwareSignatureHash", "DigitalInfoHash", "ProgramBinaryHash"];
        var hashes = fields.ToDictionary(f => f, _ => Hash);
        using (var db = app.Db())
        {
            Assert.IsType<OkObjectResult>(await Pbs(db).UpdateDeviceInfo(id, new() { ["hostname"] = "host1", ["arch"] = "arm64" }));
            // Only known info properties are accepted; the DResponse error names the unknown one.
            var unknown = Assert.IsType<BadRequestObjectResult>(await Pbs(db).UpdateDeviceInfo(id, new() { ["colour"] = "red" }));
            Assert.Equal("Invalid property colour", ((DResponse<string>)unknown.Value!).Data);

            // Storing the hashes moves the device to DEPLOYED.
            Assert.IsType<OkObjectResult>(await Pbs(db).UpdateDeviceHashes(id, hashes));
            var stored = db.Devices.Find(id)!;
            Assert.Equal(("host1", DeviceState.DEPLOYED, Hash), (stored.hostname, stored.deviceState, stored.serialNumberHash));
        }
        using (var db = app.Db())
        {
            var changed = new Dictionary<string, string>(hashes) { ["SerialNumberHash"] = new('b', 64) };
            // Once stored, a different serial number hash is refused, and the last check confirms
            // the original stays.
            Assert.IsType<BadRequestObjectResult>(await Pbs(db).UpdateDeviceHashes(id, changed));
            Assert.IsType<OkObjectResult>(await Pbs(db).StartInstall(id));
            Assert.IsType<NotFoundObjectResult>(await Pbs(db).StartInstall(Guid.NewGuid()));
            // The program binary hash is checked for form and, unlike the serial number hash, can
            // be replaced.
            Assert.IsType<BadRequestObjectResult>(await Pbs(db).UpdateProgramBinaryHash(id, new() { ["ProgramBinaryHash"] = "zz" }));
            Assert.IsType<OkObjectResult>(await Pbs(db).UpdateProgramBinaryHash(id, new() { ["ProgramBinaryHash"] = new('c', 64) }));
        }
        using (var db = app.Db())
            Assert.Equal((Hash, new string('c', 64)), (db.Devices.Find(id)!.serialNumberHash, db.Devices.Find(id)!.programBinaryHash));
    }

    [Fact]
    public void MergeConfigurations_DefaultsWinOneLevelDeep()
    {
        var config = new Dictionary<string, object>
        {
            ["a"] = new Dictionary<string, object> { ["x"] = 1, ["y"] = 2 },
            ["only"] = "kept",
            ["b"] = "mine",
        };
        var defaults = JsonSerializer.Deserialize<Dictionary<string, object>>("""{"a":{"x":9},"b":"theirs","c":true}""")!;
        // Defaults replace b and add c. The nested a takes x=9 from the defaults but keeps y=2,
        // and "only" is kept. Keys keep the config's order, with new ones appended.
        Assert.Equal("""{"a":{"x":9,"y":2},"only":"kept","b":"theirs","c":true}""", JsonSerializer.Serialize(PbsController.MergeConfigurations(config, defaults)));
    }
}
