/*
 * Carries the old password plus a new password and username, all mandatory.
 */
namespace OispRest.Models;

public class FirstLoginRequest
{
    public required string OldPassword { get; set; }
    public required string NewPassword { get; set; }
    public required string NewUsername { get; set; }
}
