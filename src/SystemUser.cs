/*
 * Machine account that ApiKeyAuthenticationMiddleware looks up by Username. Its ApiKeyHash is
 * checked against the X-API-Key header, and its Role becomes the role claim.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class SystemUser
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Required]
    [MaxLength(100)]
    public required string Username { get; set; }

    public required SystemUserRole Role { get; set; }

    public required string ApiKeyHash { get; set; }
}
