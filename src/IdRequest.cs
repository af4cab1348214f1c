/// <summary>
/// Carries a single Guid value, Id, with no validation or other members.
/// </summary>
public class IdRequest
{
    public Guid Id { get; set; }
}
