/*
 * Carries the name, group and device type needed to add a device; all three are mandatory.
 */
using System.ComponentModel.DataAnnotations;

namespace OispRest.Models;

public class AdminAddDeviceRequest
{
    [Required]
    public required string name { get; set; }
    [Required]
    public required int groupId { get; set; }
    [Required]
    public required DeviceType deviceType { get; set; }
}
