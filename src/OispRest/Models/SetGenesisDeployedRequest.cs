/*
 * Carries the DoispAddress Guid of one device and no other data.
 */
namespace OispRest.Models;

public class SetGenesisDeployedRequest
{
    public Guid DoispAddress {get; set;}
}
