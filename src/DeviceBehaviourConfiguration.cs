/*
 * One configuration text per device, keyed by doispAddress, the same Guid field Device uses as its
 * key.
 */
using System.ComponentModel.DataAnnotations;

public class DeviceBehaviourConfiguration
{
    [Key]
    public Guid doispAddress { get; set; }
    public required string configuration { get; set; }
}
