/// <summary>
/// Three licence status values with implicit numbers: Ok 0, Warning 1, LimitExceeded 2.
/// </summary>
public enum LicenceStatus
{
    Ok,
    Warning,
    LimitExceeded
}
