/*
 * Entity for a registered device, keyed by the Guid doispAddress. It holds a required name and
 * type, optional network details, group id and state, a set of hash fields, platform info and
 * created/updated timestamps. Each instance built through the constructor starts with a random
 * csn.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class Device
{
    public Device()
    {
        // Fills 32 bytes from the cryptographic RNG and writes each byte as two lowercase hex
        // digits, so the generated csn has 64 characters; byte 0x0a becomes "0a".
        Span<byte> secretBytes = stackalloc byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(secretBytes);
        var sb = new System.Text.StringBuilder(64);
        foreach (var b in secretBytes)
        {
            sb.AppendFormat("{0:x2}", b);
        }
        csn = sb.ToString();
    }
    
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    
    /// <summary>
    /// The key is doispAddress, not Id, even though both are marked as generated by the database.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid doispAddress { get; set; }
    
    [Required]
    [MaxLength(100)]
    public required string name { get; set; }
    public string? description { get; set; }

    public string? ipAddress { get; set; }
    public string? localEndpoint { get; set; }
    public int? portNumber { get; set; }

    public int? groupId { get; set; }
    public required DeviceType deviceType { get; set; }
    public DeviceState? deviceState { get; set; }

    public string? serialNumberHash { get; set; }
    public string? digitalInfoHash { get; set; }
    public string? behaviourPropertyHash { get; set; }
    public string? hardwareSignatureHash { get; set; }
    public string? programBinaryHash { get; set; }
    public bool? cacheSurviveReboot { get; set; }

    public DateTime dateCreated { get; set; }
    public DateTime dateUpdated { get; set; }

    public string? hostname { get; set; }
    public string? version { get; set; }
    public string? arch { get; set; }

    public string? csn { get; set; }
}
