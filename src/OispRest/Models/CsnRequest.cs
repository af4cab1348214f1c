/*
 * Pairs a device address with a CSN string, which may be null.
 */
#nullable disable
namespace OispRest.Models;

public class CsnRequest
{
    public Guid doispAddress { get; set; }
    public String CSN { get; set; }
}
