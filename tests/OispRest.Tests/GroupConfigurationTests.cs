/// <summary>
/// Tests the group and per-type configuration endpoints and the generated config.js. The tests read
/// and change the rows seeded at start-up.
/// </summary>
[Collection("app")]
public class GroupConfigurationTests(AppFixture app)
{
    [Fact]
    public async Task Groups_ListGetEdit()
    {
        var groups = await (await app.Admin.GetAsync("/api/groups")).Json();
        // Single relies on the seed being the only group. The edit made here stays for the rest of
        // the run.
        var id = groups.EnumerateArray().Single().GetProperty("id").GetInt32();
        Assert.Equal(HttpStatusCode.OK, (await app.Admin.GetAsync($"/api/groups/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Admin.GetAsync("/api/groups/999")).StatusCode);

        var edited = await app.Admin.PutAsJsonAsync($"/api/groups/{id}", new { name = "core", description = "backend" });
        Assert.Equal("core", (await edited.Json()).GetProperty("name").GetString());
        // A name with a space is rejected, and the failed edit leaves the earlier description in
        // place.
        Assert.Equal(HttpStatusCode.BadRequest, (await app.Admin.PutAsJsonAsync($"/api/groups/{id}", new { name = "two words" })).StatusCode);
        Assert.Equal("backend", (await (await app.Admin.GetAsync($"/api/groups/{id}")).Json()).GetProperty("description").GetString());
    }

    [Fact]
    public async Task Configurations_ListPutAndConfigJs()
    {
        Assert.Equal(HttpStatusCode.OK, (await app.Admin.PutAsJsonAsync("/api/configurations/ASSET", new { persist = true })).StatusCode);
        var configurations = await (await app.Admin.GetAsync("/api/configurations")).Json();
        Assert.Equal("{\"persist\":true}", configurations.GetProperty("ASSET").GetRawText());
        // The configurations object has one key per DeviceType name.
        Assert.Equal(Enum.GetNames<DeviceType>().Order(), configurations.EnumerateObject().Select(c => c.Name).Order());

        Environment.SetEnvironmentVariable("DDA_ADDRESS", "https://dda.test");
        try
        {
            // config.js is an ES module exporting the DDA_ADDRESS environment variable, read at
            // request time.
            Assert.Equal("export const DDA_ADDRESS = 'https://dda.test';", await app.Admin.GetStringAsync("/config.js"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DDA_ADDRESS", null);
        }
    }
}
