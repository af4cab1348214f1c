/*
 * One row of defaults text per DeviceType, which serves as the key.
 */
using System.ComponentModel.DataAnnotations;

public class Configuration
{
    [Key]
    public DeviceType deviceType { get; set; }
    public required string defaults { get; set; }
}
