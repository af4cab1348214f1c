/*
 * Authenticates a request from its X-Username and X-API-Key headers, then always passes it on.
 * When both headers are present, the matching SystemUser is loaded without tracking. The key is
 * checked by Crypto.VerifyApiKey against the stored hash, using the HMAC secret read once from
 * ApiAuthOptions at construction. On success the user goes into context.Items and context.User
 * gets name and role claims. In every other case the request continues unchanged, so rejecting it
 * is left to later authorization.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using OispRest.Crypto;

public class ApiKeyAuthenticationMiddleware
{
    private readonly RequestDelegate _next;
    private readonly string _hmacSecret;

	public ApiKeyAuthenticationMiddleware(RequestDelegate next, IOptions<ApiAuthOptions> options)
    {
        _next = next;
        _hmacSecret = options.Value.HmacSecret;
    }

    public async Task InvokeAsync(HttpContext context, AppDbContext db)
    {
        var username = context.Request.Headers["X-Username"].FirstOrDefault();
        var apiKeyProvided = context.Request.Headers["X-API-Key"].FirstOrDefault();

        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(apiKeyProvided))
        {
            // SingleOrDefault throws if more than one row shares the username; no match leaves
            // context.User as it was.
            var user = db.SystemUsers
                .AsNoTracking()
                .Where(u => u.Username == username)
                .SingleOrDefault();
            if (user != null)
            {
                var verified = Crypto.VerifyApiKey(apiKeyProvided, _hmacSecret, user.ApiKeyHash);
                if (verified)
                {
                    // Stash for downstream handlers
                    context.Items["SystemUser"] = user;

                    // Build claims principal for role-based authorization
                    var roleValue = user.Role.ToString();
                    var claims = new List<Claim>
                    {
                        new Claim(ClaimTypes.Name, user.Username),
                        new Claim(ClaimTypes.Role, roleValue)
                    };
                    // Giving an authentication type makes the identity report IsAuthenticated as
                    // true; the role claim holds the enum member's name.
                    var identity = new ClaimsIdentity(claims, authenticationType: "ApiKey");
                    var principal = new ClaimsPrincipal(identity);
                    context.User = principal;
                }
            }
        }

        await _next(context);
    }
}
