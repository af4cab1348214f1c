/// <summary>
/// A stored licence as listed to admins, with the outcome of its signature check.
/// </summary>
public class LicenceDto
{
    public Guid Id { get; set; }
    public string? IssuedTo { get; set; }
    public string? SignedBy { get; set; }
    public DateTime IssueDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int DeviceCount { get; set; }
    public string? Contact { get; set; }
    public bool IsSignatureValid { get; set; }
}
