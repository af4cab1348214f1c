/*
 * Configures and starts the web service. It sets up controllers with enums serialised as strings,
 * a PostgreSQL context, sessions, cookie logins and an API-key middleware. It then creates the
 * schema and the first admin, starts the relay to the report server and serves requests.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using OispRest.Controllers;
using OispRest.Crypto;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers()
    .AddJsonOptions(o => o.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddDbContext<AppDbContext>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddScoped<ILicenceService, LicenceService>();
builder.Services.Configure<ApiAuthOptions>(builder.Configuration.GetSection("ApiAuth"));
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o =>
    {
        // There is no login page to redirect to: answer with the status code itself.
        o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = 401; return Task.CompletedTask; };
        o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = 403; return Task.CompletedTask; };
    });
builder.Services.AddAuthorization();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    // EnsureCreated builds the schema, seeds included, only when the database does not exist yet.
    // It applies no migrations to an existing one.
    db.Database.EnsureCreated();

    // No endpoint creates users, so the first start creates the admin that logs in.
    if (!db.Users.Any())
    {
        var password = Crypto.GenerateRandomPassword();
        var salt = Crypto.GenerateSalt();
        db.Users.Add(new User { Username = "admin", Role = UserRole.Admin, Salt = salt, PasswordHash = Crypto.HashPassword(password, salt) });
        db.SaveChanges();
        app.Logger.LogWarning("Created user admin with password {Password}", password);
    }
}

app.UseSession();
app.UseAuthentication();
// The API-key middleware runs between cookie authentication and authorisation, so a request
// carrying an API key is identified before authorisation decides on it.
app.UseMiddleware<ApiKeyAuthenticationMiddleware>();
app.UseAuthorization();
app.MapControllers();

TcpToSseRelay.Start(app.Configuration["ReportServer:Host"]!, app.Configuration.GetValue<int>("ReportServer:Port"), app.Services);
// Shutdown blocks on the relay's stop, so the relay finishes before the host goes down.
app.Lifetime.ApplicationStopping.Register(() => TcpToSseRelay.StopAsync().GetAwaiter().GetResult());

app.Run();

public partial class Program { }
