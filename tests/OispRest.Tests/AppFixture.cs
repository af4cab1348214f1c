/*
 * Every test class in the "app" collection shares one fixture, one database and one logged-in
 * admin, so state carries over between tests. InitializeAsync must finish before any test runs. It
 * starts the listener whose port goes into the configuration, drops the database so Program
 * recreates it, and reads the admin password from the captured log. Helpers then mint API keys,
 * build system-user clients, clear device rows, create devices and feed report-server lines.
 */
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OtpNet;

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }

/// <summary>
/// The real Program over a database of the tests' own, made anew each run, with a TcpListener
/// standing in for the report server. The admin logs in as an operator would: with the password
/// from the log and the TOTP enrolment.
/// </summary>
public class AppFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    const string ConnectionString = "Host=localhost;Database=oisp_tests;Username=oisp;Password=oisp";
    /// <summary>
    /// Port 0 lets the OS pick a free port. ConfigureWebHost reads the chosen port back when
    /// CreateClient builds the host, which happens after Start in InitializeAsync.
    /// </summary>
    readonly TcpListener _reportServer = new(IPAddress.Loopback, 0);
    readonly List<string> _log = new();
    StreamWriter? _reportStream;
    public string TotpSecret = "";
    public HttpClient Admin = null!;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = ConnectionString,
            ["ReportServer:Port"] = ((IPEndPoint)_reportServer.LocalEndpoint).Port.ToString(),
        }));
        builder.ConfigureLogging(logging => logging.AddProvider(new LogCapture(_log)));
    }

    public async Task InitializeAsync()
    {
        _reportServer.Start();
        // Dropping the database before the host exists makes Program's start-up recreate it and
        // seed a fresh admin, whose password is logged once.
        using (var db = Db())
            await db.Database.EnsureDeletedAsync();

        Admin = CreateClient();
        string password;
        lock (_log)
            password = _log.Single(l => l.StartsWith("Created user admin with password ")).Split(' ').Last();
        var enrolment = await LoginAsync(Admin, "admin", password, null);
        // A first login without a code is refused with 401 and returns a new TOTP secret to enrol.
        Assert.Equal(HttpStatusCode.Unauthorized, enrolment.StatusCode);
        TotpSecret = (await enrolment.Json()).GetProperty("newTotp").GetString()!;
        Assert.Equal("Login successful", (await (await LoginAsync(Admin, "admin", password, Code(TotpSecret))).Json()).GetProperty("message").GetString());
    }

    Task IAsyncLifetime.DisposeAsync()
    {
        _reportServer.Stop();
        return Task.CompletedTask;
    }

    public AppDbContext Db() => new(new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(ConnectionString).Options);

    /// <summary>
    /// Computes the current six-digit code for a Base32 secret. WrongCode below shifts it by half
    /// the code space: 123456 becomes 623456, 700000 becomes 200000, and 500123 becomes "000123"
    /// after D6 padding.
    /// </summary>
    public static string Code(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    /// <summary>A code half the code space away from the current one.</summary>
    public static string WrongCode(string secret) => ((int.Parse(Code(secret)) + 500000) % 1000000).ToString("D6");

    public static Task<HttpResponseMessage> LoginAsync(HttpClient client, string username, string password, string? totp, string? newPassword = null) =>
        client.PostAsJsonAsync("/api/auth/login", new { username, password, totp, newPassword });

    public async Task<Dictionary<string, string>> GenerateKeysAsync()
    {
        // Each call needs a fresh admin TOTP code. The response lists one username and key pair
        // per system user.
        var response = await Admin.GetAsync("/api/api-key/generate-all-api-keys?totp=" + Code(TotpSecret));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Json()).GetProperty("apiKeys").EnumerateArray()
            .ToDictionary(k => k.GetProperty("username").GetString()!, k => k.GetProperty("apikey").GetString()!);
    }

    public HttpClient SystemClient(string username, string apiKey)
    {
        // A new client carries no admin cookie, so only the two headers identify it.
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-Username", username);
        client.DefaultRequestHeaders.Add("X-API-Key", apiKey);
        return client;
    }

    public async Task<HttpClient> SystemClientAsync(string role) => SystemClient(role, (await GenerateKeysAsync())[role]);

    /// <summary>
    /// Command requests and behaviour configurations are deleted before devices. Groups,
    /// configurations, users and licences are left alone, so edits to them persist across tests.
    /// </summary>
    public async Task ResetAsync()
    {
        using var db = Db();
        await db.CommandRequests.ExecuteDeleteAsync();
        await db.DeviceBehaviourConfigurations.ExecuteDeleteAsync();
        await db.Devices.ExecuteDeleteAsync();
    }

    public async Task<Guid> CreateDeviceAsync(string name, int groupId, string deviceType, object? extra = null)
    {
        var body = new Dictionary<string, object> { ["name"] = name, ["groupId"] = groupId, ["deviceType"] = deviceType };
        // Serialising extra to a JsonElement lets an anonymous object add fields to the body. A
        // field named like a base field replaces it.
        foreach (var field in JsonSerializer.SerializeToElement(extra ?? new { }).EnumerateObject())
            body[field.Name] = field.Value;
        var response = await Admin.PostAsJsonAsync("/api/devices", body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Json()).GetProperty("doispAddress").GetGuid();
    }

    /// <summary>Writes one line as the report server would, to the relay's connection.</summary>
    public async Task SendReportServerLineAsync(string line)
    {
        // The first call waits up to ten seconds for the relay to connect, then reuses that one
        // connection for all later lines.
        _reportStream ??= new StreamWriter((await _reportServer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10))).GetStream()) { AutoFlush = true };
        await _reportStream.WriteLineAsync(line);
    }

    sealed class LogCapture(List<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (lines)
                lines.Add(formatter(state, exception));
        }
        public void Dispose() { }
    }
}

public static class ResponseExtensions
{
    public static async Task<JsonElement> Json(this HttpResponseMessage response) =>
        await response.Content.ReadFromJsonAsync<JsonElement>();
}
