/*
 * Tests cookie login and API-key access against the shared app. The seeded admin's session lists
 * devices. A new user goes through TOTP enrolment, a password change and logout. The system users'
 * keys are checked per role.
 */
using OispRest.Crypto;

[Collection("app")]
public class AuthTests(AppFixture app)
{
    [Fact]
    public async Task Start_AdminFromTheLogListsDevices()
    {
        await app.ResetAsync();
        var response = await app.Admin.GetAsync("/api/devices");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("[]", await response.Content.ReadAsStringAsync());
        // A fresh client has no session cookie, so the same request is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("/api/devices")).StatusCode);
    }

    [Fact]
    public async Task Login_EnrolsTotp_SignsIn_ChangesPassword_LogsOut()
    {
        using (var db = app.Db())
        {
            var salt = Crypto.GenerateSalt();
            // Writes the user straight to the database, salting and hashing the password the same
            // way Program does for the admin.
            db.Users.Add(new User { Username = "operator", Role = UserRole.Admin, Salt = salt, PasswordHash = Crypto.HashPassword("first", salt) });
            await db.SaveChangesAsync();
        }
        var client = app.CreateClient();

        var enrolment = await AppFixture.LoginAsync(client, "operator", "first", null);
        Assert.Equal(HttpStatusCode.Unauthorized, enrolment.StatusCode);
        var secret = (await enrolment.Json()).GetProperty("newTotp").GetString()!;
        // A wrong code leaves enrolment unfinished, and the next request shows no session was
        // granted.
        Assert.Equal(HttpStatusCode.Unauthorized, (await AppFixture.LoginAsync(client, "operator", "first", AppFixture.WrongCode(secret))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/devices")).StatusCode);

        var login = await AppFixture.LoginAsync(client, "operator", "first", AppFixture.Code(secret), newPassword: "second");
        Assert.Equal("Login successful", (await login.Json()).GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/devices")).StatusCode);

        var other = app.CreateClient();
        // After the change, the old password fails even with a valid code.
        Assert.Equal(HttpStatusCode.Unauthorized, (await AppFixture.LoginAsync(other, "operator", "first", AppFixture.Code(secret))).StatusCode);
        var noCode = await AppFixture.LoginAsync(other, "operator", "second", null);
        // Once enrolled, a login with the right password but no code reports that a code is
        // required.
        Assert.True((await noCode.Json()).GetProperty("totpRequired").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/devices")).StatusCode);
    }

    [Fact]
    public async Task ApiKeys_OneARole_OpenMc_WrongCodeOrKeyAnswers401()
    {
        var keys = await app.GenerateKeysAsync();
        // One key per system user; sorted by username these are Admin, MC and PBS.
        Assert.Equal(new[] { "Admin", "MC", "PBS" }, keys.Keys.Order());

        var mc = app.SystemClient("MC", keys["MC"]);
        int devices;
        using (var db = app.Db())
            devices = db.Devices.Count();
        Assert.Equal(devices, (await (await mc.GetAsync("/api/mc/get-device-count")).Json()).GetProperty("deviceCount").GetInt32());

        var wrongCode = await app.Admin.GetAsync("/api/api-key/generate-all-api-keys?totp=" + AppFixture.WrongCode(app.TotpSecret));
        Assert.Equal(HttpStatusCode.Unauthorized, wrongCode.StatusCode);
        // A refused key request leaves the existing MC key working.
        Assert.Equal(HttpStatusCode.OK, (await mc.GetAsync("/api/mc/get-device-count")).StatusCode);

        // A key works only with its own username, and the PBS user is refused on the MC route even
        // with its own key.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.SystemClient("MC", keys["PBS"]).GetAsync("/api/mc/get-device-count")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.SystemClient("PBS", keys["PBS"]).GetAsync("/api/mc/get-device-count")).StatusCode);
    }
}
