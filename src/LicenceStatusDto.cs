/// <summary>
/// A licence status paired with the message that explains it.
/// </summary>
public class LicenceStatusDto
{
    public LicenceStatus Status { get; set; }
    public required string Message { get; set; }
}
