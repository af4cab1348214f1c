/*
 * Serves the device-facing endpoints under api/pbs. The class attributes limit them to the PBS
 * system-user role and require a valid licence. GetConfiguration builds a map from file paths on
 * the device to JSON objects. It gathers topology data for the device from the Devices table
 * (agents, the MC, the RS), then passes each file body through ApplyConfig, which loads the
 * per-DeviceType defaults row and folds it in with MergeConfigurations. The other endpoints write
 * device-reported info and hash values back to the Devices table. Every handler shares the
 * injected AppDbContext and saves only once all of its checks have passed.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using OispRest.Attributes;
using OispRest.DTOs;
using OispRest.Models;

namespace OispRest.Controllers;

[ApiController]
[Route("api/pbs")]
[RequireSystemUserRole(SystemUserRole.PBS)]
[RequireLicence(LicenceRequirement.ValidLicence)]
public class PbsController : ControllerBase
{

    private readonly AppDbContext _context;

    public PbsController(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The null-conditional length check makes a null input return false, and \A and \z anchor the
    /// whole string, so a trailing newline fails the check. For example, 64 'f' characters pass,
    /// while 63 characters or a single 'g' fail.
    /// </summary>
    private static bool IsValidHexHash(string value) =>
        value?.Length == 64 && Regex.IsMatch(value, @"\A[0-9a-fA-F]{64}\z");

    // GET pbs/configurations/{id}
    [HttpGet("configurations/{doispAddress}")]
    public async Task<IActionResult> GetConfiguration(Guid doispAddress)
    {
        try
        {
            // Each key is an absolute file path on the device and each value is that file's JSON
            // body; Ok serialises the map as one JSON object.
            var configs = new Dictionary<string, object>();
            var device = await _context.Devices.FindAsync(doispAddress);
            // Exceptions thrown anywhere in this method reach the catch at the end and are
            // answered with 404 and the exception message.
            if (device == null) throw new KeyNotFoundException($"Device {doispAddress} not found");

            var deviceType = device.deviceType;

            var config = new Dictionary<string, object>();

            // Get all agents
            var agents = await _context.Devices.Where(d => d.deviceType == DeviceType.AGENT).ToListAsync();
            // Every AGENT device is listed, including the requested device when it is itself an
            // agent; a missing IP or port becomes an empty string, not null.
            config["backend_agents"] = agents.Select(a => new Dictionary<string, object>
            {
                ["doisp_address"] = a.doispAddress.ToString(),
                ["ip"] = a.ipAddress ?? "",
                ["port"] = a.portNumber?.ToString() ?? ""
            }).ToArray();

            // This device info
            config["this_device"] = new Dictionary<string, object>
            {
                ["port"] = device.portNumber?.ToString() ?? "",
                ["group_id"] = device.groupId ?? 0,
                ["operator_type"] = device.deviceType,
                ["doisp_address"] = doispAddress,
                ["name"] = device.name ?? ""
            };

            // Local endpoint
            if (!string.IsNullOrEmpty(device.localEndpoint))
            {
                // The as-cast cannot yield null here because "this_device" was assigned a
                // Dictionary just above, which is what the null-forgiving operator relies on.
                var configThis = config["this_device"] as Dictionary<string, object>;
                configThis!["local_endpoint"] = device.localEndpoint;
            }

            if (deviceType == DeviceType.FOG)
            {
                // Management controller
                var mc = await _context.Devices.SingleOrDefaultAsync(d => d.deviceType == DeviceType.MC);

                if (mc == null)
                    throw new KeyNotFoundException("Cannot find the MC");

                config["management_controller_ip"] = mc.ipAddress;
                // Ports are sent as strings, and a missing MC port falls back to "26000".
                config["management_controller_port"] = mc.portNumber?.ToString() ?? "26000";
            }

            // ASSET specific configuration
            if (deviceType == DeviceType.ASSET)
            {
                config["persist-cache"] = device.cacheSurviveReboot ?? false;
            }

            // Report reader / Report server config
            if (deviceType == DeviceType.RS)
            {
                // An RS device's configuration also requires exactly one MC row; otherwise the
                // request fails with 404.
                var mc = await _context.Devices.SingleOrDefaultAsync(d => d.deviceType == DeviceType.MC);
                if (mc == null)
                    throw new KeyNotFoundException("Cannot find the MC");

                config["report_reader_ip"] = device.ipAddress;

                // Get this server's IP on the connection
                var localIpAddress = HttpContext.Connection.LocalIpAddress?.ToString();
                config["report_reader_allowed_ips"] = localIpAddress != null
                    ? new List<string> { localIpAddress }
                    : new List<string>();
            }
            else
            {
                // Every non-RS device gets the report-server keys only when an RS row exists; with
                // no RS the keys are simply absent before the defaults are merged in.
                var reportServer = await _context.Devices.SingleOrDefaultAsync(d => d.deviceType == DeviceType.RS);
                if (reportServer != null)
                {
                    config["report_server_ip"] = reportServer.ipAddress;
                    config["report_server_port"] = reportServer.portNumber?.ToString() ?? "26000";
                    config["report_server_doisp_address"] = reportServer.doispAddress;
                }
            }

            // Apply configuration (serialized JSON from DB merged with defaults)
            configs["/etc/oisp/oispd.json"] = await ApplyConfig(deviceType, config);

            // Genesis configuration
            if (deviceType == DeviceType.MC)
            {
                // Only an MC device gets a second file, built from the GENESIS defaults, that
                // describes a genesis operator in the same group.
                var mc = await _context.Devices.SingleOrDefaultAsync(d => d.deviceType == DeviceType.MC);
                if (mc == null)
                    throw new KeyNotFoundException("Cannot find the MC");

                var configGenesis = new Dictionary<string, object>();
                configGenesis["management_controller_ip"] = mc.ipAddress;
                configGenesis["management_controller_port"] = mc.portNumber?.ToString() ?? "26000";

                var thisDevice = new Dictionary<string, object>
                {
                    ["group_id"] = device.groupId ?? 0,
                    ["operator_type"] = "GENESIS",
                    ["name"] = "genesis"                   
                };

                string thisDeviceString = JsonSerializer.Serialize(thisDevice);

                // The dictionary is round-tripped through JSON into a JsonElement;
                // MergeConfigurations treats an Object-kind JsonElement the same as a Dictionary,
                // so the merge handles either form.
                configGenesis["this_device"] = JsonSerializer.Deserialize<JsonElement>(thisDeviceString);
                // This is the same array instance placed in the oispd.json config above.
                configGenesis["backend_agents"] = config["backend_agents"];

                configs["/etc/oisp/oispd_genesis.json"] = await ApplyConfig(DeviceType.GENESIS, configGenesis);
            }

            // Behaviour configuration
            var behaviourConfig = await _context.DeviceBehaviourConfigurations.FindAsync(doispAddress);
            if (behaviourConfig != null)
            {
                // A behaviour row whose configuration is null produces no behaviour.json entry,
                // whereas a missing row produces an empty object "{}".
                if(behaviourConfig.configuration != null)
                {
                    var behaviour =
                        JsonSerializer.Deserialize<Dictionary<string, object>>(behaviourConfig.configuration);

                    // Deserialize returns null when the stored text is the JSON literal null; a
                    // malformed string throws instead, and both end in a 404.
                    if (behaviour == null)
                        throw new FormatException($"Cannot parse {doispAddress} behaviour configuration");

                    configs["/etc/oisp/behaviour.json"] = behaviour;
                }                
            }
            else
            {
                configs["/etc/oisp/behaviour.json"] = JsonSerializer.Deserialize<JsonElement>("{}");
            }

            return Ok(configs);
        }
        catch (Exception ex)
        {
            return NotFound(new DResponse<string>(ex.Message));
        }
    }

    // PUT pbs/info/{id}
    [HttpPut("info/{doispAddress}")]
    public async Task<IActionResult> UpdateDeviceInfo(Guid doispAddress, [FromBody] Dictionary<string, object> deviceData)
    {
        try
        {
            var device = await _context.Devices.FindAsync(doispAddress);
            if (device == null) return NotFound(new DResponse<string>($"Device {doispAddress} not found"));

            // Update each property from the dictionary
            foreach (var key in deviceData.Keys)
            {
                switch (key)
                {
                    case "arch":
                        // A JSON null value clears the field, since ?.ToString() yields null.
                        device.arch = deviceData[key]?.ToString();
                        break;
                    case "hostname":
                        device.hostname = deviceData[key]?.ToString();
                        break;
                    case "ipAddress":
                        device.ipAddress = deviceData[key]?.ToString();
                        break;
                    case "version":
                        device.version = deviceData[key]?.ToString();
                        break;
                    default:
                        return BadRequest(new DResponse<string>("Invalid property " + key));
                }
            }

            // The timestamp is refreshed even when the body is an empty object.
            device.dateUpdated = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            // The change event is raised only after the save has succeeded and carries just the
            // device address.
            TcpToSseRelay.InjectEventAsync("device_changed", new { doispAddress });
            return Ok(new DResponse<string>($"Device {doispAddress} updated successfully"));
        }
        catch (Exception ex)
        {
            return BadRequest(new DResponse<string>(ex.Message));
        }
    }

    // PUT pbs/secrets/{id}
    [HttpPut("secrets/{doispAddress}")]
    public async Task<IActionResult> UpdateDeviceHashes(Guid doispAddress, [FromBody] Dictionary<string, string> deviceData)
    {
        try
        {
            var device = await _context.Devices.FindAsync(doispAddress);
            if (device == null) return NotFound(new DResponse<string>($"Device {doispAddress} not found"));

            // Validate required fields are present
            var requiredFields = new[] { "SerialNumberHash", "BehaviourPropertyHash", "HardwareSignatureHash", "DigitalInfoHash", "ProgramBinaryHash" };
            // Checks and assignments alternate field by field, so a failure on a later field
            // returns before SaveChangesAsync and the earlier assignments are not saved.
            foreach (var field in requiredFields)
            {
                if (!deviceData.TryGetValue(field, out var hashValue))
                {
                    return BadRequest(new DResponse<string>("Missing required field " + field));
                }

                if (!IsValidHexHash(hashValue))
                {
                    return BadRequest(new DResponse<string>(field + " must be a 64-character hexadecimal string"));
                }

                // Also validate property exists
                var property = typeof(Device).GetProperty(field, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                if (property == null)
                {
                    return BadRequest(new DResponse<string>("Invalid field " + field));
                }

                // Once registered the hashes are immutable: a value differing from
                // the stored one is answered with a 400 instead of being overwritten.
                var existing = property.GetValue(device) as string;
                // The comparison ignores case, so a stored "AB…" matches an incoming "ab…", and
                // the stored value is then rewritten in the incoming casing.
                if (existing == null || string.Equals(existing, hashValue, StringComparison.OrdinalIgnoreCase))
                {
                    property.SetValue(device, hashValue);
                }
                else
                {
                    return BadRequest(new DResponse<string>($"{field} mismatch for device {doispAddress}"));
                }
            }

            // The device becomes DEPLOYED only after all five hashes have passed validation and
            // the match check.
            device.deviceState = DeviceState.DEPLOYED;
            device.dateUpdated = DateTime.UtcNow;

            await _context.SaveChangesAsync();

            return Ok(new DResponse<string>($"Device {doispAddress} updated successfully"));
        }
        catch (Exception ex)
        {
            return BadRequest(new DResponse<string>(ex.Message));
        }
    }

    // GET /pbs/install/{id}
    [HttpGet("install/{doispAddress}")]
    public async Task<IActionResult> StartInstall(Guid doispAddress)
    {
        // Only the device's existence is checked; no row is changed.
        var device = await _context.Devices.FindAsync(doispAddress);
        if (device == null)
        {
            return NotFound(new DResponse<string>($"Device {doispAddress} not found"));
        }


        return Ok(new DResponse<string>("ok"));
    }

    /// <summary>
    /// Records the ProgramBinaryHash reported by a device.
    /// Accepts a single field: ProgramBinaryHash.
    /// </summary>
    /// <param name="doispAddress">DOISP address of the device.</param>
    /// <param name="deviceData">Dictionary containing "ProgramBinaryHash".</param>
    /// <returns>200 on success or a 4xx error response.</returns>
    [HttpPut("pbh/{doispAddress}")]
    public async Task<IActionResult> UpdateProgramBinaryHash(Guid doispAddress, [FromBody] Dictionary<string, string> deviceData)
    {
        try
        {
            var device = await _context.Devices.FindAsync(doispAddress);
            if (device == null) return NotFound(new DResponse<string>($"Device {doispAddress} not found"));

            if (!deviceData.TryGetValue("ProgramBinaryHash", out var hash))
                return BadRequest(new DResponse<string>("Missing required field ProgramBinaryHash"));

            if (!IsValidHexHash(hash))
                return BadRequest(new DResponse<string>("ProgramBinaryHash must be a 64-character hexadecimal string"));

            // Unlike the secrets endpoint, this overwrites any stored value without a match check
            // and leaves deviceState unchanged.
            device.programBinaryHash = hash;
            device.dateUpdated = DateTime.UtcNow;

            await _context.SaveChangesAsync();

            return Ok(new DResponse<string>($"ProgramBinaryHash updated for device {doispAddress}"));
        }
        catch (Exception ex)
        {
            return BadRequest(new DResponse<string>(ex.Message));
        }
    }

    /// <summary>
    /// Defaults are stored as JSON text keyed by DeviceType; after parsing, their values are
    /// JsonElements, which is why MergeConfigurations has to handle that form.
    /// </summary>
    private async Task<Dictionary<string, object>> ApplyConfig(DeviceType deviceType, Dictionary<string, object> config)
    {
        // Get defaults from database
        var dbConfig = await _context.Configurations.FindAsync(deviceType);
        if (dbConfig == null || dbConfig.defaults == null)
            throw new KeyNotFoundException($"No configuration found for {deviceType}");

        var defaults = JsonSerializer.Deserialize<Dictionary<string, object>>(dbConfig.defaults);
        if (defaults == null)
            throw new FormatException($"Cannot parse {deviceType} defaults");

        return MergeConfigurations(config, defaults);
    }

    /// <summary>
    /// Mutates and returns the config dictionary it is given. For each default key: if both values
    /// are JSON objects, the default's sub-keys overwrite the matching config sub-keys one level
    /// deep and config-only sub-keys are kept; otherwise the default value replaces the config
    /// value. Keys found only in config stay untouched. For example, config this_device
    /// {port:"9000", name:"x"} merged with default this_device {port:"1"} gives {port:"1",
    /// name:"x"}.
    /// </summary>
    public static Dictionary<string, object> MergeConfigurations(Dictionary<string, object> config, Dictionary<string, object> defaults)
    {
        foreach (var key in defaults.Keys)
        {
            if (config.ContainsKey(key))
            {
                var configValue = config[key];
                var defaultValue = defaults[key];

                // Check if both values are dictionaries (or JsonElements representing dictionaries)
                bool configIsDict = configValue is Dictionary<string, object> ||
                                   (configValue is JsonElement jeConfig && jeConfig.ValueKind == JsonValueKind.Object);
                bool defaultIsDict = defaultValue is Dictionary<string, object> ||
                                    (defaultValue is JsonElement jeDefault && jeDefault.ValueKind == JsonValueKind.Object);

                if (configIsDict && defaultIsDict)
                {
                    // Convert JsonElements to Dictionaries if needed
                    var configDict = configValue as Dictionary<string, object> ??
                                    (configValue is JsonElement jeConfigVal ?
                                     JsonSerializer.Deserialize<Dictionary<string, object>>(jeConfigVal.GetRawText()) : null);
                    var defaultDict = defaultValue as Dictionary<string, object> ??
                                     (defaultValue is JsonElement jeDefaultVal ?
                                      JsonSerializer.Deserialize<Dictionary<string, object>>(jeDefaultVal.GetRawText()) : null);

                    if (configDict != null && defaultDict != null)
                    {
                        // Copy keys from defaults, overriding config values
                        foreach (var subKey in defaultDict.Keys)
                        {
                            configDict[subKey] = defaultDict[subKey];
                        }

                        config[key] = configDict;
                    }
                }
                else
                {
                    // Override config value with default
                    config[key] = defaults[key];
                }
            }
            else
            {
                // Add missing key from defaults
                config[key] = defaults[key];
            }
        }

        return config;
    }
}
