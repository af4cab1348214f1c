/*
 * Entity for an imported licence, plus the parser that builds it from JSON. FromJson reads contact
 * and signature from the top level. It reads issued_to, signed_by, issue_date, expiry_date and
 * device_count from a nested "license" object. Both dates are normalised to UTC, so stored values
 * match the +00:00 text that LicenceService.IsSignatureValid rebuilds when it verifies them.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

public class Licence
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public Guid Id { get; set; }

    public string? IssuedTo { get; set; }
    public string? SignedBy { get; set; }
    public DateTime IssueDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int DeviceCount { get; set; }
    public string? Contact { get; set; }
    public string? Signature { get; set; }

    public static Licence FromJson(string jsonContent)
    {
        var jsonDoc = JsonSerializer.Deserialize<JsonElement>(jsonContent);
        
        // A missing property throws KeyNotFoundException. A null date string becomes empty, which
        // makes DateTime.Parse throw FormatException; AddLicenceAsync catches these and returns
        // false.
        var issueDate = DateTime.Parse(jsonDoc.GetProperty("license").GetProperty("issue_date").GetString() ?? string.Empty);
        var expiryDate = DateTime.Parse(jsonDoc.GetProperty("license").GetProperty("expiry_date").GetString() ?? string.Empty);
        
        // Dates without a zone are tagged UTC unchanged; dates with an offset or Z, which Parse
        // returns as local time, are converted back, so a +02:00 value moves back two hours.
        var licence = new Licence
        {
            Contact = jsonDoc.GetProperty("contact").GetString(),
            IssuedTo = jsonDoc.GetProperty("license").GetProperty("issued_to").GetString(),
            SignedBy = jsonDoc.GetProperty("license").GetProperty("signed_by").GetString(),
            IssueDate = issueDate.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(issueDate, DateTimeKind.Utc) : issueDate.ToUniversalTime(),
            ExpiryDate = expiryDate.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(expiryDate, DateTimeKind.Utc) : expiryDate.ToUniversalTime(),
            DeviceCount = jsonDoc.GetProperty("license").GetProperty("device_count").GetInt32(),
            Signature = jsonDoc.GetProperty("signature").GetString()
        };

        return licence;
    }
}
