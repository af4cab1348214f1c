/*
 * Identifies a device solely by its DoispAddress Guid.
 */
namespace OispRest.Models;

public class GetDeviceRequest
{
    public Guid DoispAddress { get; set; }
}
