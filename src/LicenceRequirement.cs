/// <summary>
/// Three licence requirement levels, numbered implicitly from None at 0 to DeviceLimit at 2.
/// </summary>
public enum LicenceRequirement
{
    None,
    ValidLicence,
    DeviceLimit
}
