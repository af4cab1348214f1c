/*
 * Optional device settings for an update; each property is nullable and stays null when omitted.
 */
namespace OispRest.Models;

public class DeviceUpdateRequest
{
    public string? name { get; set; }
    public string? description { get; set; }
    public string? ipAddress { get; set; }
    public int? portNumber { get; set; }
    public int? groupId { get; set; }
    public bool? cacheSurviveReboot { get; set; }
}
