/*
 * Carries one user name, which the required modifier forces every caller to set.
 */
namespace OispRest.Models;

public class CheckFirstLoginRequest
{
    public required string UserName { get; set; }
}
