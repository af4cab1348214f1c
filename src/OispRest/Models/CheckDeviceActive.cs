/*
 * Holds one DoispAddress Guid, which stays Guid.Empty if never set.
 */
namespace OispRest.Models;
public class CheckDeviceActive
{
    public Guid DoispAddress { get; set; }
}
