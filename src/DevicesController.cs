/*
 * Exposes admin-only REST endpoints for listing, reading, creating, editing and deleting devices,
 * resetting their stored hashes, and storing a per-device behaviour configuration, all backed by
 * the injected AppDbContext. Device responses go through Filter, and creation input goes through
 * DeserializeDeviceWithWhitelist, so only whitelisted keys cross the API boundary in either
 * direction. On creation, a tunnel address can be picked automatically: AllocateLocalEndpoint
 * finds the numerically highest stored localEndpoint and uses NextIP to step past it within the
 * range set by the TUNNELCIDR environment variable. Edit, create and delete each call
 * TcpToSseRelay.InjectEventAsync with "device_changed" after saving.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Net;
using System.Buffers.Binary;
using OispRest.Controllers;
using OispRest.Models;


[ApiController]
[Route("api/devices")]
[Authorize(Roles = "Admin")]
public class DevicesController : ControllerBase
{
    private readonly AppDbContext _context;

    public DevicesController(AppDbContext context)
    {
        _context = context;
    }

    // Eligible filters: doispAddress, name, deviceType, deviceState, hostname, version, arch, ipAddress, portNumber, description, groupId, cacheSurviveReboot, localEndpoint.
    private Dictionary<string, object> Filter(Device obj)
    {
        HashSet<string> whitelist = new()
        {
            "doispAddress", "name", "deviceType", "deviceState", "hostname",
            "version", "arch", "ipAddress", "portNumber", "description",
            "groupId", "cacheSurviveReboot", "localEndpoint"
        };

        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        var json = JsonSerializer.Serialize(obj, options);
        Dictionary<string, object> dict = JsonSerializer.Deserialize<Dictionary<string, object>>(json, options)!;

        var keysToRemove = dict.Keys.Where(key => !whitelist.Contains(key)).ToList();
        foreach (var key in keysToRemove)
            dict.Remove(key);

        return dict;

    }

    /// <summary>
    /// Builds a Device from raw JSON values by keeping only the whitelisted keys, re-serializing
    /// them and deserializing the result. Key matching here is case-sensitive, but the final
    /// deserialization ignores case, and enums may arrive as camelCase names or as integers.
    /// </summary>
    private Device DeserializeDeviceWithWhitelist(Dictionary<string, JsonElement> raw, HashSet<string> whitelist)
    {
        var deviceOnly = raw
       .Where(kvp => whitelist.Contains(kvp.Key))
       .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        string filteredJson = JsonSerializer.Serialize(deviceOnly);
        return JsonSerializer.Deserialize<Device>(filteredJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        })!;
    }

    [HttpGet]
    public async Task<IActionResult> ListDevices([FromQuery] Dictionary<string, string> queryParams)
    {
        var devices = await _context.Devices.ToListAsync();

        // Whitelist of allowed filterable properties
        var allowedParams = new HashSet<string>
    {
        "doispAddress", "name", "deviceType", "deviceState", "hostname",
        "version", "arch", "ipAddress", "portNumber", "description",
        "groupId", "cacheSurviveReboot", "localEndpoint"
    };

        // Filter only valid query params
        var filteredParams = queryParams
            .Where(kvp => allowedParams.Contains(kvp.Key))
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        // If there are valid filter parameters, apply them
        if (filteredParams.Count > 0)
        {
            devices = devices.Where(device =>
            {
                foreach (var kvp in filteredParams)
                {
                    // The lookup is case-sensitive, so a key that names no public Device property
                    // is skipped rather than rejecting the device.
                    var prop = typeof(Device).GetProperty(kvp.Key);
                    if (prop == null)
                        continue;

                    var value = prop.GetValue(device)?.ToString();
                    if (value == null || !value.Contains(kvp.Value, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                return true;
            }).ToList();
        }

        // Filter sensitive fields before returning
        return Ok(devices.Select(device => Filter(device)).ToList());
    }

    [HttpGet("{doispAddress}")]
    public IActionResult GetByDoispAddress(Guid doispAddress)
    {
        var device = _context.Devices.Find(doispAddress);
        if (device == null)
            return NotFound(new { message = $"Device {doispAddress} not found" });

        return Ok(Filter(device));


    }


    [HttpPut("{doispAddress}")]
    public IActionResult EditDevice(Guid doispAddress, [FromBody] DeviceUpdateRequest update)
    {
        var device = _context.Devices.Find(doispAddress);
        if (device == null)
            return NotFound(new { message = $"Device {doispAddress} not found" });

        if (!ModelState.IsValid)
            return BadRequest(new { message = "Validation failed" });

        if (update.groupId.HasValue)
        {
            // A groupId of 0 is refused here and also on create.
            if (update.groupId.Value == 0)
                return BadRequest(new { message = "groupId cannot be 0" });
        }

        // Apply only non-null fields
        if (update.name != null)
            device.name = update.name;
        if (update.description != null)
            device.description = update.description;
        if (update.ipAddress != null)
            device.ipAddress = update.ipAddress;
        if (update.portNumber.HasValue)
            device.portNumber = update.portNumber;
        if (update.groupId.HasValue)
            device.groupId = update.groupId;
        if (update.cacheSurviveReboot.HasValue)
            device.cacheSurviveReboot = update.cacheSurviveReboot;

        // Validate name if provided
        if (update.name != null)
        {
            if (string.IsNullOrWhiteSpace(update.name))
                return BadRequest(new { message = "name cannot be empty" });

            // Only allow hostnames/domains: letters, digits, hyphen, 1-63 chars, can't start/end with hyphen
            if (!Regex.IsMatch(update.name, @"^[a-zA-Z0-9]([a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?$"))
                return BadRequest(new { message = "name can only contain letters, numbers, and hyphens" });

            // Name uniqueness ignores case, and the device being edited is excluded from the
            // check.
            if (_context.Devices.Any(d => (d.name ?? "").ToLower() == (update.name ?? "").ToLower() && d.doispAddress != doispAddress))
                return Conflict(new { message = "name must be unique" });
        }

        device.dateUpdated = DateTime.UtcNow;
        _context.SaveChanges();

        // Notify relay that a device changed (so SSE push triggers)
        TcpToSseRelay.InjectEventAsync("device_changed", new { doispAddress });
        return Ok(new { message = "Device updated", doispAddress });
    }

    public string? AllocateLocalEndpoint(string cidrRange)
    {
        if (string.IsNullOrEmpty(cidrRange)) return null;

        var parts = cidrRange.Split('/');
        var networkIP = IPAddress.Parse(parts[0]);
        int prefixLength = int.Parse(parts[1]);

        byte[] networkBytes = networkIP.GetAddressBytes();
        // Builds the netmask from the prefix length. For /24 this is 0xFFFFFF00. It is reversed on
        // little-endian machines so that the bytes read FF FF FF 00 in network order, matching
        // GetAddressBytes.
        uint mask = uint.MaxValue << (32 - prefixLength);
        byte[] maskBytes = BitConverter.GetBytes(mask);
        if (BitConverter.IsLittleEndian) Array.Reverse(maskBytes);

        // Network base IP
        for (int i = 0; i < 4; i++) networkBytes[i] &= maskBytes[i];
        var networkBase = new IPAddress(networkBytes);

        // Fetch the highest local IP currently assigned, compared as numbers, not as strings
        var maxIP = _context.Devices
            .Where(d => d.localEndpoint != null)
            .Select(d => d.localEndpoint!)
            .AsEnumerable()
            .MaxBy(e => BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(e.Split('/')[0]).GetAddressBytes()));

        if (maxIP == null)
        {
            // No devices yet, start from networkBase + 2
            var firstAlloc = NextIP($"{networkBase}/{prefixLength}");
            return NextIP(firstAlloc);
        }

        return NextIP(maxIP);
    }

    // Utility to increment IP in CIDR and check range
    public static string NextIP(string cidrIP)
    {
        var parts = cidrIP.Split('/');
        var ip = IPAddress.Parse(parts[0]);
        int prefixLength = int.Parse(parts[1]);

        byte[] bytes = ip.GetAddressBytes();

        // Increment last byte first (simple)
        for (int i = bytes.Length - 1; i >= 0; i--)
        {
            if (++bytes[i] != 0)
                break;
        }

        var nextIp = new IPAddress(bytes);

        // Check if nextIp is inside the CIDR range
        uint mask = uint.MaxValue << (32 - prefixLength);
        byte[] maskBytes = BitConverter.GetBytes(mask);
        if (BitConverter.IsLittleEndian) Array.Reverse(maskBytes);

        // For IPv4 (assumes only IPv4)
        byte[] networkBytes = ip.GetAddressBytes();
        for (int i = 0; i < 4; i++) networkBytes[i] &= maskBytes[i];

        var networkBase = new IPAddress(networkBytes);

        byte[] nextIpBytes = nextIp.GetAddressBytes();
        for (int i = 0; i < 4; i++)
        {
            if ((nextIpBytes[i] & maskBytes[i]) != networkBytes[i])
                throw new InvalidOperationException("No more available IPs in CIDR range " + cidrIP);
        }

        return $"{nextIp}/{prefixLength}";
    }

    // Validate if given IP (with mask) is in CIDR range
    public static bool IpInCidr(string ipWithMask, string cidr)
    {
        // Expected ipWithMask format: "10.1.1.3/24"

        if (ipWithMask == null || cidr == null) return false;

        // Split IP and mask for the device IP
        var ipParts = ipWithMask.Split('/');
        var cidrParts = cidr.Split('/');

        // A device address that does not parse is not in the range.
        if (!IPAddress.TryParse(ipParts[0], out var ip)) return false;
        var network = IPAddress.Parse(cidrParts[0]);
        int prefixLength = int.Parse(cidrParts[1]);

        byte[] ipBytes = ip.GetAddressBytes();
        byte[] netBytes = network.GetAddressBytes();

        uint mask = uint.MaxValue << (32 - prefixLength);
        byte[] maskBytes = BitConverter.GetBytes(mask);
        if (BitConverter.IsLittleEndian) Array.Reverse(maskBytes);

        // Apply mask to both IPs
        for (int i = 0; i < 4; i++)
        {
            if ((ipBytes[i] & maskBytes[i]) != (netBytes[i] & maskBytes[i]))
                return false;
        }

        return true;
    }

    [HttpPost]
    public async Task<IActionResult> CreateDevice([FromBody] Dictionary<string, JsonElement> values)
    {
        HashSet<string> createWhitelist = new()
        {
            "doispAddress", "name", "description", "ipAddress", "portNumber",
            "deviceType", "groupId", "localEndpoint"
        };

        // Validate doispAddress if provided
        if (values.TryGetValue("doispAddress", out var doisp))
        {
            // doispAddress must be a JSON string holding a GUID that is not already in use.
            if (doisp.ValueKind != JsonValueKind.String)
                return BadRequest(new { message = "Invalid format for 'doispAddress'" });

            var raw = doisp.GetString();
            if (!Guid.TryParse(raw, out var parsedGuid))
                return BadRequest(new { message = "'doispAddress' is not a valid GUID" });

            var existing = _context.Devices.Find(parsedGuid);
            if (existing != null)
                return Conflict(new { message = $"Device {parsedGuid} already exists" });
        }

        // Validate name existence, non-empty, pattern, length?
        if (!values.TryGetValue("name", out var nameEl))
            return BadRequest(new { message = "name is required" });

        if (nameEl.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(nameEl.GetString()))
            return BadRequest(new { message = "name cannot be empty" });

        if (!Regex.IsMatch(nameEl.GetString() ?? "", @"^[a-zA-Z0-9]([a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?$"))
            return BadRequest(new { message = "name can only contain letters, numbers, and hyphens" });

        // The same case-insensitive uniqueness rule as on edit. No device is excluded because this
        // one is new.
        if (_context.Devices.Any(d => (d.name ?? "").ToLower() == (nameEl.GetString() ?? "").ToLower()))
            return Conflict(new { message = "name must be unique" });

        // Validate groupId existence and != 0
        if (!values.TryGetValue("groupId", out var grEl))
            return BadRequest(new { message = "groupId is required" });

        // groupId must be a JSON number that fits in a long and is not 0. A missing groupId gets a
        // separate message.
        if (grEl.ValueKind != JsonValueKind.Number || !grEl.TryGetInt64(out var grId) || grId == 0)
            return BadRequest(new { message = "groupId cannot be 0" });

        // Validate deviceType existence and parseable
        if (!values.TryGetValue("deviceType", out var dtEl))
            return BadRequest(new { message = "deviceType is required" });

        // Matches the enum name ignoring case. An unknown value lists the allowed names in the
        // error.
        if (dtEl.ValueKind != JsonValueKind.String || !Enum.TryParse<DeviceType>(dtEl.GetString(), true, out var devType))
        {
            var allowedValues = string.Join(", ", Enum.GetNames(typeof(DeviceType)));
            return BadRequest(new { message = $"deviceType must be one of: {allowedValues}" });
        }

        string? cidrRange = Environment.GetEnvironmentVariable("TUNNELCIDR");
        // A supplied localEndpoint is never replaced by an allocated one, and it also disables the
        // retry on save failure.
        bool userProvidedLocal = values.ContainsKey("localEndpoint");
        const int maxRetries = 10;

        // Each attempt rebuilds the device from the request so that an allocation can start again
        // from the latest database state.
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                var device = DeserializeDeviceWithWhitelist(values, createWhitelist);

                if (userProvidedLocal)
                {
                    var val = values["localEndpoint"];
                    // An explicit null or blank value leaves the device without a tunnel address,
                    // and no allocation is done.
                    if (val.ValueKind == JsonValueKind.Null ||
                       (val.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(val.GetString())))
                    {
                        device.localEndpoint = null;
                    }
                    else if (val.ValueKind == JsonValueKind.String)
                    {
                        var ipStr = val.GetString();
                        // The range check is skipped when TUNNELCIDR is not set. The duplicate
                        // check compares the exact stored string, including its prefix.
                        if (!string.IsNullOrEmpty(cidrRange) && !IpInCidr(ipStr!, cidrRange))
                            return BadRequest(new { message = $"localEndpoint {ipStr} is outside allowed range {cidrRange}" });

                        if (_context.Devices.Any(d => d.localEndpoint == ipStr))
                            return BadRequest(new { message = $"localEndpoint {ipStr} is already in use" });

                        device.localEndpoint = ipStr;
                    }
                    else
                    {
                        return BadRequest(new { message = "Invalid format for localEndpoint" });
                    }
                }
                else
                {
                    try
                    {
                        // When TUNNELCIDR is unset, the value passed is null and the allocator
                        // returns null.
                        device.localEndpoint = AllocateLocalEndpoint(cidrRange!);
                    }
                    catch (InvalidOperationException ex)
                    {
                        return BadRequest(new { message = "Failed allocating the tunnel IP: " + ex.Message });
                    }
                }

                device.deviceState = DeviceState.DEVICECREATED;

                _context.Devices.Add(device);
                await _context.SaveChangesAsync();

                TcpToSseRelay.InjectEventAsync("device_changed", new { doispAddress = device.doispAddress });
                return Ok(new { message = "Device created", doispAddress = device.doispAddress });
            }
            catch (DbUpdateException) when (!userProvidedLocal && attempt < maxRetries - 1)
            {
                // Only retry if user did NOT provide localEndpoint to avoid overriding user input silently
                _context.ChangeTracker.Clear(); // detach failed entity
                await Task.Delay(100 * (attempt + 1));
            }
        }

        return StatusCode(500, new { message = "Failed to create device after multiple attempts" });
    }

    [HttpDelete("{doispAddress}")]
    public async Task<IActionResult> Delete(Guid doispAddress)
    {
        var device = await _context.Devices.FindAsync(doispAddress);
        if (device == null)
            return NotFound(new { message = $"Device {doispAddress} not found" });

        var coreElements = new List<DeviceType>
            {
            DeviceType.RS,
            DeviceType.AGENT,
            DeviceType.MC
            };
        if (coreElements.Contains(device.deviceType))
            return StatusCode(403, new { message = "Cannot Delete Core Backend Element." });

        int? groupid = device.groupId;

        var existingCommands = await _context.CommandRequests
                           .Where(cr => cr.DoispAddress == doispAddress && !cr.Completed).ToListAsync();
        _context.CommandRequests.RemoveRange(existingCommands);
        _context.Devices.Remove(device);
        await _context.SaveChangesAsync();

        // groupId is treated as a bit mask. A remaining device receives a DELETE command naming
        // the removed address when its groupId shares any set bit. For example, a deleted device
        // with groupId 6 notifies devices with groupId 2 or 4, but not 1. The removed device is
        // already gone, so it does not receive one.
        if (groupid != null)
        {
            var devicesInGroup = await _context.Devices
                .Where(d => d.groupId != null && ((d.groupId.Value & groupid.Value) != 0))
                .Select(d => d.doispAddress)
                .ToListAsync();
            var deleteCommands = devicesInGroup.Select(addr => new CommandRequest
            {
                DoispAddress = addr,
                CommandType = "DELETE",
                Params = JsonSerializer.SerializeToElement(new[] { doispAddress }),
                Completed = false,
                CreatedAt = DateTime.UtcNow
            }).ToList();
            _context.CommandRequests.AddRange(deleteCommands);
            await _context.SaveChangesAsync();
        }

        TcpToSseRelay.InjectEventAsync("device_changed", new { doispAddress });
        return Ok(new { message = "Device deleted", doispAddress });
    }

    [HttpPut("{doispAddress}/reset/hardware")]
    public IActionResult ResetHardware(Guid doispAddress)
    {
        var device = _context.Devices.Find(doispAddress);
        if (device == null)
            return NotFound(new { message = $"Device {doispAddress} not found" });

        device.hardwareSignatureHash = null;

        device.dateUpdated = DateTime.UtcNow;
        _context.SaveChanges();

        return Ok(new { message = "Device updated", doispAddress });
    }

    [HttpPut("{doispAddress}/reset/behaviour")]
    public IActionResult ResetBehaviour(Guid doispAddress)
    {
        var device = _context.Devices.Find(doispAddress);
        if (device == null)
            return NotFound(new { message = $"Device {doispAddress} not found" });

        device.behaviourPropertyHash = null;
        device.dateUpdated = DateTime.UtcNow;
        _context.SaveChanges();

        return Ok(new { message = "Device updated", doispAddress });

    }

    [HttpGet("{doispAddress}/behaviour")]
    public IActionResult GetBehaviour(Guid doispAddress)
    {
        var behaviourConfig = _context.DeviceBehaviourConfigurations.Find(doispAddress);

        if (behaviourConfig == null)
            return Ok(new { }); // No behaviour config found

        return Ok(JsonSerializer.Deserialize<object>(behaviourConfig.configuration));
    }

    [HttpPut("{doispAddress}/behaviour")]
    public async Task<IActionResult> UpdateBehaviour(Guid doispAddress, [FromBody] Dictionary<string, JsonElement> behaviourConfig)
    {
        var device = _context.Devices.Find(doispAddress);
        if (device == null)
            return NotFound(new { message = $"Device {doispAddress} not found" });

        var existingConfig = await _context.DeviceBehaviourConfigurations.FindAsync(doispAddress);

        // Check if behaviourConfig is null or empty to remove it
        if (behaviourConfig == null || behaviourConfig.Count == 0)
        {
            if (existingConfig != null)
            {
                _context.DeviceBehaviourConfigurations.Remove(existingConfig);
                await _context.SaveChangesAsync();
            }

            return Ok(new { }); // No config means no behaviour
        }

        if (existingConfig == null)
        {
            existingConfig = new DeviceBehaviourConfiguration
            {
                doispAddress = doispAddress,
                configuration = JsonSerializer.Serialize(behaviourConfig)
            };

            _context.DeviceBehaviourConfigurations.Add(existingConfig);
        }
        else
        {
            existingConfig.configuration = JsonSerializer.Serialize(behaviourConfig);
        }

        await _context.SaveChangesAsync();
        return Ok(new { });
    }
}
