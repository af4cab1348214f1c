/*
 * Holds one mandatory totp string and no other data.
 */
namespace OispRest.Models;

public class GenerateAllApiKeysRequest
{
    public required string totp { get; set; }
}
