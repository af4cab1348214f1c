/*
 * Stores licences, verifies their Ed25519 signatures and judges whether the device count is
 * covered. AddLicenceAsync parses JSON through Licence.FromJson and stores it only if the
 * signature checks out. IsSoftwareLicensedAsync and GetLicenceStatusAsync both keep only licences
 * that are in date and correctly signed, then subtract the free base devices from the device
 * total. The largest DeviceCount among those licences is the limit, and a 0 anywhere means no
 * limit. GetLicenceStatus turns the result into Ok, Warning or LimitExceeded with a message.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;

public class LicenceService : ILicenceService
{
    private readonly AppDbContext _context;
    
    // Ed25519 public key for signature verification
    private const string Ed25519PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEAaySBU1k7O3oF1VynLfmg+EvMm1xNX5Ae4pf+AJjs0tM=\n-----END PUBLIC KEY-----\n";
    
    // Licence status thresholds
    private const int BaseDeviceCount = 5;
    private const int ExpiryWarningDays = 30;
    private const double DeviceWarningThreshold = 0.8; // 80%

    public LicenceService(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns every stored licence, expired ones included. Select is lazy, so the signature checks
    /// run when the result is enumerated and again on each enumeration.
    /// </summary>
    public async Task<IEnumerable<LicenceDto>> GetAllLicencesAsync()
    {
        var licences = await _context.Licences.ToListAsync();
        return licences.Select(licence => new LicenceDto
        {
            Id = licence.Id,
            IssuedTo = licence.IssuedTo,
            SignedBy = licence.SignedBy,
            IssueDate = licence.IssueDate,
            ExpiryDate = licence.ExpiryDate,
            DeviceCount = licence.DeviceCount,
            Contact = licence.Contact,
            IsSignatureValid = IsSignatureValid(licence)
        });
    }


    /// <summary>
    /// Returns false for a bad signature or any exception from parsing or saving. Returns true both
    /// when a new row is saved and when the licence is already stored.
    /// </summary>
    public async Task<bool> AddLicenceAsync(string jsonContent)
    {
        try
        {
            var licence = Licence.FromJson(jsonContent);

            // Verify signature before storing
            if (!IsSignatureValid(licence))
            {
                return false;
            }

            // Check if this specific licence signature already exists
            var existingLicence = await _context.Licences
                .FirstOrDefaultAsync(l => l.Signature == licence.Signature);

            // Duplicates are detected by exact Signature text, so the same licence submitted twice
            // is stored only once.
            if (existingLicence != null)
            {
                return true; // Already stored, but that's ok since it's valid
            }

            _context.Licences.Add(licence);
            await _context.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A licence counts only if IssueDate &lt;= now &lt; ExpiryDate and its signature verifies.
    /// With no such licence the result is false, even when there are five or fewer devices.
    /// </summary>
    public async Task<bool> IsSoftwareLicensedAsync()
    {
        var now = DateTime.UtcNow;
        var licences = await _context.Licences
            .Where(l => l.IssueDate <= now && l.ExpiryDate > now)
            .ToListAsync();

        var validLicences = licences.Where(IsSignatureValid).ToList();

        if (!validLicences.Any())
        {
            return false;
        }

        // Get the maximum device count from all valid licences (0 means unlimited)
        var maxLicensedDevices = validLicences.Any(l => l.DeviceCount == 0) 
            ? 0 
            : validLicences.Max(l => l.DeviceCount);

        if (maxLicensedDevices == 0)
        {
            return true;
        }

        // The base devices are included without a licence
        var actualDeviceCount = await _context.Devices.CountAsync();
        // The first five devices are free: 12 devices give 7 licensed, which passes against a
        // limit of 10 and fails against a limit of 5; 3 devices give 0.
        var licensedDeviceCount = Math.Max(0, actualDeviceCount - BaseDeviceCount);

        return licensedDeviceCount <= maxLicensedDevices;
    }

    /// <summary>
    /// Applies the same filtering as IsSoftwareLicensedAsync. It passes the count after subtracting
    /// the base devices, so GetLicenceStatus compares limits against licensed devices, not the raw
    /// total.
    /// </summary>
    public async Task<LicenceStatusDto> GetLicenceStatusAsync()
    {
        var now = DateTime.UtcNow;
        var licences = await _context.Licences
            .Where(l => l.IssueDate <= now && l.ExpiryDate > now)
            .ToListAsync();

        var validLicences = licences.Where(IsSignatureValid).ToList();
            
        var actualDeviceCount = await _context.Devices.CountAsync();

        // The base devices are included without a licence
        var licensedDeviceCount = Math.Max(0, actualDeviceCount - BaseDeviceCount);

        return GetLicenceStatus(validLicences, licensedDeviceCount);
    }

    /// <summary>
    /// Checks run in a fixed order: no licence or a breached limit returns LimitExceeded at once,
    /// and only then are the expiry and usage warnings gathered. Any warning turns the result into
    /// Warning, with the messages joined by ", ".
    /// </summary>
    public LicenceStatusDto GetLicenceStatus(IEnumerable<Licence> validLicences, int actualDeviceCount)
    {
        var licences = validLicences.ToList();
        
        if (!licences.Any())
        {
            return new LicenceStatusDto
            {
                Status = LicenceStatus.LimitExceeded,
                Message = "No valid licence found"
            };
        }

        // Get the maximum device count from all valid licences (0 means unlimited)
        var maxLicensedDevices = licences.Any(l => l.DeviceCount == 0) 
            ? 0 
            : licences.Max(l => l.DeviceCount);

        // Check device limit
        if (maxLicensedDevices > 0 && actualDeviceCount > maxLicensedDevices)
        {
            return new LicenceStatusDto
            {
                Status = LicenceStatus.LimitExceeded,
                Message = $"Device limit exceeded: {actualDeviceCount}/{maxLicensedDevices} devices"
            };
        }

        // Check for warnings
        var warnings = new List<string>();
        var now = DateTime.UtcNow;
        
        // Check expiry date soon (within warning period)
        var hasACurrentLicence = licences.Any(l => (int)((l.ExpiryDate - now).TotalDays) > ExpiryWarningDays);
        if (!hasACurrentLicence)
        {
            var earliestExpiry = licences.Min(l => l.ExpiryDate);
            // The warning reports the earliest expiry among all valid licences; 0.7 days truncates
            // to 0 and reads "expires today".
            var daysUntilExpiry = (int)((earliestExpiry - now).TotalDays);
            
            if (daysUntilExpiry == 0)
                warnings.Add("Licence expires today");
            else if (daysUntilExpiry == 1)
                warnings.Add("Licence expires tomorrow");
            else
                warnings.Add($"Licence expires in {daysUntilExpiry} days");
        }

        // Check approaching device limit
        if (maxLicensedDevices > 0 && actualDeviceCount >= maxLicensedDevices * DeviceWarningThreshold)
        {
            // Usage of at least 80% of the limit warns: a limit of 10 warns from 8 devices, giving
            // "Device usage high: 8/10 devices".
            warnings.Add($"Device usage high: {actualDeviceCount}/{maxLicensedDevices} devices");
        }

        if (warnings.Any())
        {
            return new LicenceStatusDto
            {
                Status = LicenceStatus.Warning,
                Message = string.Join(", ", warnings)
            };
        }

        return new LicenceStatusDto
        {
            Status = LicenceStatus.Ok,
            Message = "Licence is valid"
        };
    }


    /// <summary>
    /// Rebuilds the signed message by concatenating DeviceCount, ExpiryDate to the second,
    /// IssueDate with six fractional digits, IssuedTo and SignedBy, with no separators. Contact is
    /// not covered. The dates are formatted as stored, with a literal +00:00, so they must already
    /// be UTC. Bad base64, an unreadable key or any other exception gives false.
    /// </summary>
    public bool IsSignatureValid(Licence licence)
    {
        if (string.IsNullOrEmpty(licence.Signature))
        {
            return false;
        }
        
        try
        {
            // Create licence data in the format that was signed
            var expiryDateStr = licence.ExpiryDate.ToString("yyyy-MM-ddTHH:mm:ss+00:00");
            var issueDateStr = licence.IssueDate.ToString("yyyy-MM-ddTHH:mm:ss.ffffff+00:00");

            // With DeviceCount 10, IssuedTo "A" and SignedBy "B", the text is "10", the expiry
            // string, the issue string, then "AB"; a null name adds nothing.
            var signData = $"{licence.DeviceCount}{expiryDateStr}{issueDateStr}{licence.IssuedTo}{licence.SignedBy}";
            
            var messageBytes = Encoding.UTF8.GetBytes(signData);

            // Convert signature from base64
            var signature = Convert.FromBase64String(licence.Signature);
            
            // Read the public key from PEM
            var pemReader = new PemReader(new StringReader(Ed25519PublicKeyPem));
            // The PEM is parsed on every call, and the cast throws if it holds a key of another
            // type, which also ends in false.
            var publicKey = (Ed25519PublicKeyParameters)pemReader.ReadObject();

            var verifier = new Ed25519Signer();
            // false puts the signer in verification mode.
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(messageBytes, 0, messageBytes.Length);
            
            return verifier.VerifySignature(signature);
        }
        catch
        {
            return false;
        }
    }
}
