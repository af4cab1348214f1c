/*
 * Device group entity: Id is generated by the database; name is required and capped at 12
 * characters.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class Group
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Required]
    [MaxLength(12)]
    public string? name { get; set; }
    public string? description { get; set; }
}
