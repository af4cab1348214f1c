/// <summary>
/// Licence handling: listing, adding from JSON, checking monitoring licence status and verifying
/// signatures.
/// </summary>
public interface ILicenceService
{
    // Get a summary of all licences.
    Task<IEnumerable<LicenceDto>> GetAllLicencesAsync();

    // Add a new licence from JSON content.
    Task<bool> AddLicenceAsync(string jsonContent);

    // Check if software is licensed for monitoring
    Task<bool> IsSoftwareLicensedAsync();

    // Returns the OK/Blocked status
    Task<LicenceStatusDto> GetLicenceStatusAsync();

    // Verify if the signature in the licence is valid.
    bool IsSignatureValid(Licence licence);
}
