/*
 * Lets an admin rotate every API key at once. The caller's userId claim locates their user record,
 * and that record's stored base32 OTP secret must verify the submitted code. Then all system users
 * are deleted and one new system user is created per SystemUserRole value. Only an HMAC of each
 * key is stored, using the secret read at construction, and the plaintext keys are returned once
 * in the response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using OispRest.Models;
using OtpNet;

namespace OispRest.Controllers
{
    [ApiController]
    [Route("api/api-key")]
    public class ApiKeyController : ControllerBase
    {
        private readonly AppDbContext _db;
        private readonly ILogger<ApiKeyController> _logger;
        private readonly IConfiguration _config;
        private readonly string _hmacSecret;

        public ApiKeyController(ILogger<ApiKeyController> logger, AppDbContext db,  IConfiguration config)
        {
            _logger = logger;
            _db = db;
            _config = config;
            // Reading the secret here makes the controller fail to construct when the setting is
            // blank or missing, so every request to it fails.
            var secret = config["ApiAuth:HmacSecret"];
            if (string.IsNullOrWhiteSpace(secret))
            {
                throw new InvalidOperationException("HMAC Secret secret key is missing. Please set 'ApiAuth:HmacSecret' in appsettings.");
            }
            _hmacSecret = secret;
        }

        [HttpGet("generate-all-api-keys")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> GenerateAllApiKeys([FromQuery] GenerateAllApiKeysRequest request)
        {
            var userId = User.Claims.FirstOrDefault(c => c.Type == "userId")?.Value;

            // A missing or non-integer userId claim gets the same vague reply as a wrong code, so
            // the response does not reveal which check failed.
            if (userId is null || !int.TryParse(userId, out var parsedUserId)) return Unauthorized("Invalid Request");

            User? user = await _db.Users.FindAsync(parsedUserId);
            if (user is null || string.IsNullOrEmpty(user.OtpSecret)) return Unauthorized("Invalid Request");

            var key = Base32Encoding.ToBytes(user.OtpSecret);
            var totp = new Totp(key, step: 30, OtpHashMode.Sha1, totpSize: 6);
            
            // Codes are 6 digits over 30-second steps using SHA-1; the RFC network-delay window
            // also accepts the code for the step just before or just after the current one.
            if (totp.VerifyTotp(request.totp, out _, VerificationWindow.RfcSpecifiedNetworkDelay) == false)
            {
                return Unauthorized("Invalid Request");
            }
            
            // Remove all existing Systemusers
            var existingSystemUsers = await _db.SystemUsers.ToListAsync();
            _db.SystemUsers.RemoveRange(existingSystemUsers);
            try
            {
                // The deletion is committed on its own, before the new keys exist, so if the later
                // save fails the table is left with no system users.
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save changes to db.");
                return StatusCode(500, "A database error occurred.");
            }

            // Generate new SystemUsers (API Keys)
            List<object> new_keys_to_send = new List<object>();
            foreach (SystemUserRole role in Enum.GetValues(typeof(SystemUserRole)))
            {
                // The role name doubles as the username, so each role ends up with exactly one key
                // named after it.
                string apikey_username = role.ToString();
                string apikey = Crypto.Crypto.GenerateApiKey(32);
                string apikey_hash = Crypto.Crypto.HashApiKey(apikey, _hmacSecret);

                SystemUser su = new SystemUser
                {
                    Username = apikey_username,
                    Role = role,
                    ApiKeyHash = apikey_hash
                };

                _db.SystemUsers.Add(su);
                new_keys_to_send.Add(new
                {
                    username = apikey_username,
                    apikey = apikey
                });
            }
            try
            {
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save changes to db.");
                return StatusCode(500, "A database error occurred.");
            }

            return Ok(new
            {
                message = "API keys generated successfully.",
                apiKeys = new_keys_to_send
            });
        }
    }
}
