/*
 * Login account storing a per-user Salt alongside PasswordHash, a required Role, and an optional
 * OtpSecret; FirstLoginCompleted stays false unless set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class User
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Required]
    [MaxLength(100)]
    public required string Username { get; set; }

    public required string Salt { get; set; }

    public required string PasswordHash { get; set; }

    public string? OtpSecret { get; set; }

    public required UserRole Role { get; set; }

    public bool FirstLoginCompleted { get; set; }
}
