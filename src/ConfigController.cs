/*
 * Serves admin-only configuration: a small JavaScript module exposing the DDA_ADDRESS environment
 * value, a read of every stored device-type defaults document, and a replace of one such document.
 * Defaults are kept as JSON text in the Configurations table. Reads parse that text back into
 * objects, and writes serialize the request body over it.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using OispRest;

[Authorize(Roles = "Admin")]
[ApiController]
public class ConfigController : ControllerBase
{
    private readonly AppDbContext _context;
    public ConfigController(AppDbContext context)
    {
        _context = context;
    }

    [HttpGet("/config.js")]
    public ContentResult GetConfigJs()
    {
        // When the variable is unset, the placeholder text is embedded instead, so the script
        // still loads and carries the message as its address.
        string DdaAddress = Environment.GetEnvironmentVariable("DDA_ADDRESS") ?? "<<Please set the DDA_ADDRESS env variable>>";
        var jsConfig = $"export const DDA_ADDRESS = '{DdaAddress}';";
        return Content(jsConfig, "application/javascript");
    }
    
    [HttpGet("/api/configurations")]
    public async Task<IActionResult> GetConfigurations()
    {
        var configurationsList = await _context.Configurations.ToListAsync();

        // Each row becomes one entry keyed by device type, with its parsed JSON as the value;
        // duplicate device types would make ToDictionary throw.
        var configurations = configurationsList.ToDictionary(c => c.deviceType, c => System.Text.Json.JsonSerializer.Deserialize<object>(c.defaults));

        return Ok(configurations);
    }

    [HttpPut("/api/configurations/{deviceType}")]
    public async Task<IActionResult> UpdateConfiguration(DeviceType deviceType, [FromBody] Dictionary<string, System.Text.Json.JsonElement>? deviceConfig)
    {
        if (deviceConfig == null)
        {
            return BadRequest(new { error = "Device configuration cannot be null" });
        }

        var configuration = await _context.Configurations.FindAsync(deviceType);
        if (configuration == null)
        {
            return NotFound(new { error = $"Device type {deviceType} not found" });
        }

        try
        {
            // The body replaces the stored defaults outright, so keys absent from it are dropped
            // rather than merged.
            configuration.defaults = System.Text.Json.JsonSerializer.Serialize(deviceConfig);
            
            await _context.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            return BadRequest(new { error = "Invalid configuration payload"});
        }

        return Ok(new { });
    }
}
