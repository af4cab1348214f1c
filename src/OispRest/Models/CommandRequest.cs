/*
 * Describes a device command and its retry bookkeeping; on creation each instance gets a fresh Id,
 * the current creation time and immediate retry eligibility.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace OispRest.Models;

public class CommandRequest
{
    public Guid Id { get; set; } = Guid.NewGuid();

    [Required(ErrorMessage = "DoispAddress is required")]
    public Guid DoispAddress { get; set; }

    /// <summary>
    /// Only the exact strings DELETE or PROVISION_WITH_AGENT pass, so lowercase or padded values
    /// fail.
    /// </summary>
    [Required]
    [RegularExpression("^(DELETE|PROVISION_WITH_AGENT)$", ErrorMessage = "CommandType must be DELETE or PROVISION_WITH_AGENT")]
    public string CommandType { get; set; }

    /// <summary>
    /// Defaults to an empty JSON array, so Params always holds a defined JsonElement.
    /// </summary>
    [Required]
    public JsonElement Params { get; set; } = JsonSerializer.SerializeToElement(Array.Empty<string>());

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool Completed { get; set; } = false;
    public DateTime? CompletedAt { get; set; }
    public DateTime LastAttemptAt { get; set; } = DateTime.UnixEpoch;
    public int RetryCount { get; set; } = 0;
    public DateTime NextRetryAt { get; set; } = DateTime.UtcNow;
}
