/*
 * Handles cookie-based login and logout with a password plus a time-based one-time code. Login
 * first checks the password hash against the stored salt and then branches on the code. A supplied
 * code is verified, marks the first login as done, optionally changes the password, and writes the
 * username and role to both the session and the auth cookie. Without a code, a user who has not
 * finished first login is given a fresh OTP secret to enrol, while one who has is told a code is
 * required. Logout removes the cookie and clears the session.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using OispRest.Models;

using OtpNet;

namespace OispRest.Controllers
{
    [ApiController]
    [Route("api/auth")]
    public class AuthController : ControllerBase
    {
        private readonly AppDbContext _db;
        private readonly ILogger<AuthController> _logger;
        private readonly IConfiguration _config;
        
        public AuthController(ILogger<AuthController> logger, AppDbContext db, IConfiguration config)
        {
            _logger = logger;
            _db = db;
            _config = config;
        }

        [HttpPost("login")]
        public async Task<IActionResult> Login([FromBody] LoginRequest request)
        {
            _logger.LogInformation("User attempted login from {Username}", request.Username);

            User? user = _db.Users.SingleOrDefault(u => u.Username == request.Username);
            // Unknown users, and users without a salt or hash, get the same message as a wrong
            // password, so responses don't tell which usernames exist.
            if (user == null || user.Salt == null || user.PasswordHash == null)
            {
                return Unauthorized(new { error = "Invalid username, password or TOTP." });
            }

            string computedHash = Crypto.Crypto.HashPassword(request.Password, user.Salt);

            if (!Crypto.Crypto.FixedTimeEquals(computedHash, user.PasswordHash))
            {
                return Unauthorized(new { error = "Invalid username, password or TOTP." });
            }

            // Any non-empty code takes this branch. A code sent as an empty string skips it, and
            // because the later branch tests only for null, such a user who has completed first
            // login ends at the generic rejection at the bottom.
            if (!string.IsNullOrEmpty(request.totp))
            {
                var otpKeyBytes = Base32Encoding.ToBytes(user.OtpSecret!);

                var totp = new Totp(otpKeyBytes, step: 30, OtpHashMode.Sha1, totpSize: 6);
                if (!totp.VerifyTotp(request.totp, out _, VerificationWindow.RfcSpecifiedNetworkDelay))
                {
                    return Unauthorized(new { error = "Invalid username, password or TOTP."});
                }

                // Setting this on the first verified code completes enrolment, so later logins
                // without a code get TotpRequired instead of a new secret.
                user.FirstLoginCompleted = true;
                try
                {
                    _db.SaveChanges();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to save changes to the database.");
                    return StatusCode(500, "An error occurred while saving changes to the database.");
                }

                // A password change is only possible after the code verifies, and it uses a
                // freshly generated salt rather than the old one.
                if (!string.IsNullOrEmpty(request.NewPassword))
                {
                    var newSalt = Crypto.Crypto.GenerateSalt();
                    user.PasswordHash = Crypto.Crypto.HashPassword(request.NewPassword, newSalt);
                    user.Salt = newSalt;
                    try
                    {
                        _db.SaveChanges();
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Failed to save changes to the database.");
                        return StatusCode(500, "An error occurred while saving changes to the database.");
                    }
                }

                HttpContext.Session.SetString("Username", user.Username);
                HttpContext.Session.SetString("Role", user.Role.ToString());

                // Reading the values back confirms that the session store accepted them before any
                // cookie is issued.
                var sanityUsername = HttpContext.Session.GetString("Username");
                var sanityRole = HttpContext.Session.GetString("Role");
                if (string.IsNullOrEmpty(sanityUsername) || string.IsNullOrEmpty(sanityRole))
                {
                    return StatusCode(500, "Failed to save session data.");
                }

                try
                {
                    // ✅ Issue authentication cookie
                    var claims = new List<Claim>
                    {
                        new Claim(ClaimTypes.Name, user.Username),
                        new Claim(ClaimTypes.Role, user.Role.ToString()), // Ensures role-based security works
                        new Claim("userId", user.Id.ToString())
                    };

                    // The userId claim set here is what ApiKeyController reads to find the caller,
                    // and the role claim is what the Authorize(Roles = "Admin") checks match
                    // against.
                    var identity = new ClaimsIdentity(claims, "Cookies");
                    var principal = new ClaimsPrincipal(identity);

                    await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);
                    Console.WriteLine("🔹 Authentication cookie set for user: " + user.Username);
                    
                    _logger.LogInformation("User {Username} successfully logged in", user.Username);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to set authentication cookie for user {Username}", user.Username);
                    return StatusCode(500, "Failed to set authentication cookie.");
                }

                return Ok(new { message = "Login successful" });
            }
            else if (!user.FirstLoginCompleted)
            {
                // Each login without a code before enrolment replaces the secret, so only the most
                // recently returned key will verify.
                var newKey = Crypto.Crypto.GenerateOtpKey();

                user.OtpSecret = newKey;

                try
                {
                    _db.SaveChanges();
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to save changes to the database.");
                    return StatusCode(500, "An error occurred while saving changes to the database.");
                }

                // The new secret is sent back in the 401 body for the user to add to an
                // authenticator app; they then log in again with a code.
                return Unauthorized(new 
                { 
                    NewTotp = newKey, 
                    error = "OTP not setup. Please enter this code into your authenticator and login again."
                });
            }
            else if (user.FirstLoginCompleted && request.totp == null)
            {
                return Unauthorized(new { TotpRequired = true, error = "TOTP Required" });
            }

            return Unauthorized(new { error = "Invalid username, password or TOTP."});
        }

        [HttpPost("logout")]
        [Authorize]
        public async Task<IActionResult> Logout()
        {
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            // Clearing the session as well drops the username and role stored at login, not just
            // the cookie.
            HttpContext.Session.Clear();
            Console.WriteLine("🔹 User logged out and session cleared.");

            _logger.LogInformation("User successfully logged out");
            return Ok(new { message = "Logout successful" });
        }
    }
}
