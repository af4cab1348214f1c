/*
 * Username and password are mandatory; totp and NewPassword are optional and default to null.
 */
namespace OispRest.Models;

public class LoginRequest
{
    public required string Username { get; set; }
    public required string Password { get; set; }
    public string? totp { get; set; } 
    public string? NewPassword { get; set; }
}
