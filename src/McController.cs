/*
 * An ASP.NET Core API controller under api/mc that reads and updates device rows and runs a
 * database-backed queue of command requests. Device endpoints look a device up by its doispAddress
 * and report or change its state, serial-number hash, CSN or full details. Queue endpoints work
 * together: Add validates a request and makes it due at once, GetIncomplete lists unfinished due
 * requests oldest first, complete marks one done, and failed pushes its next retry time back by
 * exponential backoff taken from configuration, which hides it from the incomplete list until that
 * time passes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using OispRest.Attributes;
using OispRest.Models;
using System.Data.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using System.Net.Sockets;

/// <summary>
/// The role attribute sits on the class, so it applies to every action below rather than to single
/// endpoints.
/// </summary>
[ApiController]
[Route("api/mc")]
[RequireSystemUserRole(SystemUserRole.MC)]
public class McController : ControllerBase
{

    private readonly AppDbContext _db;
    private readonly ILogger<McController> _logger;
    /// <summary>
    /// Only MarkFailed reads configuration, for the CommandRetryPolicy section.
    /// </summary>
    private readonly IConfiguration _config;

    public McController(ILogger<McController> logger, AppDbContext db, IConfiguration config)
    {
        _logger = logger;
        _db = db;
        _config = config;
    }

    [HttpPost("set-genesis-deployed")]
    public IActionResult SetGenesisDeployed([FromBody] SetGenesisDeployedRequest request)
    {
        try
        {
            // The entity is tracked here (no AsNoTracking), so changing it and calling SaveChanges
            // writes the new state. SingleOrDefault throws if two devices share an address, and
            // that error ends in the generic catch as a 500.
            var device = _db.Devices
                .SingleOrDefault(d => d.doispAddress == request.DoispAddress);
            if (device == null)
            {
                return NotFound(new { Error = $"Device {request.DoispAddress} not found" });
            }
            // Setting the state again on a device already in GENESISDEPLOYED still returns Ok.
            device.deviceState = DeviceState.GENESISDEPLOYED;
            _db.SaveChanges();
            return Ok( new {Result = $"{device.doispAddress} set to GENESISDEPLOYED"});
        }
        catch (DbException ex)
        {
            // Database failures are caught before the general handler so they map to 503 rather
            // than 500.
            _logger.LogError(ex, "Database connection failed.");
            return StatusCode(503, "Unable to connect to the database.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error.");
            return StatusCode(500, "An unexpected error occurred.");
        }
    }

    [HttpPost("get-snh")]
    public IActionResult getSnh([FromBody] GetSnhRequest request)
    {
        try
        {
            // Read-only lookup, so change tracking is skipped.
            var device = _db.Devices.AsNoTracking()
                .SingleOrDefault(d => d.doispAddress == request.DoispAddress);
            if (device == null)
            {
                return NotFound(new { Error = $"Device {request.DoispAddress} not found" });
            }
            // A device that exists but has no hash still gets a 404, with its own message so
            // callers can tell the two cases apart.
            if (device.serialNumberHash == null)
            {
                return NotFound(new { Error = $"Device {request.DoispAddress} does not have SNH set" });
            }
            return Ok( new {Header = $"SNH For {device.doispAddress}", Result = device.serialNumberHash});
        }
        catch (DbException ex)
        {
            _logger.LogError(ex, "Database connection failed.");
            return StatusCode(503, "Unable to connect to the database.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error.");
            return StatusCode(500, "An unexpected error occurred.");
        }
    }

    [HttpGet("get-device-count")]
    public IActionResult getDeviceCount()
    {
        try
        {
            // Counts every row in the table, so an empty table gives 0.
            int count = _db.Devices.AsNoTracking().Count();
            return Ok(new { DeviceCount = count });
        }
        catch (DbException ex)
        {
            _logger.LogError(ex, "Failed to get device count.");
            return StatusCode(503, "Database unavailable.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while getting device count.");
            return StatusCode(500, "An error occurred.");
        }
    }

    [HttpPost("check-device-active")]
    public IActionResult checkDeviceActive([FromBody] CheckDeviceActive request)
    {
        try
        {
            var device = _db.Devices.AsNoTracking()
                .SingleOrDefault(d => d.doispAddress == request.DoispAddress);
            // A missing device is not an error here: the reply is 200 with Active false. Active
            // only means a row exists; deviceState is not checked.
            if (device == null)
            {
                return Ok( new {Result = $"Device {request.DoispAddress} was not found", Active = false});
            }
            return Ok(new {Result = $"Device {request.DoispAddress} is active", Active = true});
        }
        catch (DbException ex)
        {
            _logger.LogError(ex, "Database connection failed.");
            return StatusCode(503, "Unable to connect to the database.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error.");
            return StatusCode(500, "An unexpected error occurred.");
        }
    }

    

    [HttpPost("get-device")]
    public IActionResult getDevice([FromBody] GetDeviceRequest request)
    {
        try
        {
            var device = _db.Devices.AsNoTracking()
            .SingleOrDefault(d => d.doispAddress == request.DoispAddress);
            if (device == null)
            {
                return NotFound(new { Error = $"Device {request.DoispAddress} not found" });
            }

            // Hash columns are returned under short keys, and any unset value is passed through as
            // null.
            return Ok(new {Header = $"Device Details For {device.doispAddress}", 
            ipAddress = device.ipAddress, portNumber = device.portNumber, groupId = device.groupId,
            deviceType = device.deviceType, deviceState = device.deviceState, DIH = device.digitalInfoHash,
            SNH = device.serialNumberHash, BPH = device.behaviourPropertyHash, HSH = device.hardwareSignatureHash,
            PBH = device.programBinaryHash, CSN = device.csn});
            }
        catch (DbException ex)
        {
            _logger.LogError(ex, "Database connection failed.");
            return StatusCode(503, "Unable to connect to the database.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error.");
            return StatusCode(500, "An unexpected error occurred.");
        }
    }

// === CSN readback/update (MC/SysUser only) ============================
[HttpPost("command-requests/csn")] 
public IActionResult GetOrSetCsn([FromBody] CsnRequest? request)
{
    // An unbound or omitted Guid arrives as Guid.Empty, so it is treated the same as a missing
    // address.
    if (request is null || request.doispAddress == Guid.Empty)
        return BadRequest(new { Error = "Missing or invalid doispAddress" });

    // Tracked lookup so a CSN change can be saved. FirstOrDefault means duplicate addresses do not
    // throw here, unlike the other device lookups.
    var device = _db.Devices.FirstOrDefault(d => d.doispAddress == request.doispAddress);
    if (device is null)
        return NotFound(new { Error = $"Device {request.doispAddress} not found" });

    // If CSN supplied, perform set
    if (!string.IsNullOrWhiteSpace(request.CSN))
    {
        // Both checks must pass: exactly 64 characters, all hexadecimal. A CSN that is empty or
        // only whitespace skips this branch and falls through to a readback.
        if (request.CSN.Length != 64 || !Regex.IsMatch(request.CSN, @"\A\b[0-9a-fA-F]+\b\z"))
            return BadRequest(new { Error = "Invalid CSN format. Expected a 64-character hexadecimal string." });

        // Mixed case is accepted but stored in lowercase, so an input starting "AB12" is saved and
        // echoed as "ab12".
        device.csn = request.CSN.ToLowerInvariant();
        _db.SaveChanges();
        return Ok(new { Result = "CSN updated to " + device.csn, CSN = device.csn });
    }

    // Readback path; the stored value may be null if no CSN was ever set.
    return Ok(new { CSN = device.csn });
}



    [HttpPost("command-requests/add")]
    public IActionResult Add([FromBody] CommandRequest request)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        // An unknown address gives 400 rather than 404, because the request body itself is
        // invalid.
        if (!_db.Devices.Any(d => d.doispAddress == request.DoispAddress))
            return BadRequest(new { Error = $"DoispAddress {request.DoispAddress} does not exist" });

                try
        {
            // Upper-casing makes the command type case-insensitive, so "delete" matches too.
            switch (request.CommandType.ToUpper())
            {
                case "DELETE":
                    {
                        // Params must be a JSON array of strings. An object, number or malformed
                        // text throws JsonException, which becomes the 400 below, and the JSON
                        // literal null deserializes to null and fails the check that follows.
                        var uuids = JsonSerializer.Deserialize<List<string>>(request.Params);
                        if (uuids is null || uuids.Count == 0)
                            return BadRequest(new { Error = "Params must contain at least one UUID string for DELETE" });

                        foreach (var uuid in uuids)
                        {
                            // The first bad entry rejects the whole request. Duplicate UUIDs are
                            // not checked.
                            if (!Guid.TryParse(uuid, out _))
                                return BadRequest(new { Error = $"'{uuid}' in Params is not a valid UUID" });
                        }
                        break;
                    }
                // Params is not parsed for this type, so any content is stored as sent.
                case "PROVISION_WITH_AGENT":
                    // No extra checks or processing needed, just accept the request
                    break;
                default:
                    return BadRequest(new { Error = "Unsupported command type" });
            }
        }
        catch (JsonException)
        {
            return BadRequest(new { Error = "Params must be a valid JSON array" });
        }

        // Server-set fields overwrite anything the client sent in the body.
        request.Id = Guid.NewGuid();
        request.CreatedAt = DateTime.UtcNow;
        request.Completed = false;
        request.CompletedAt = null;
        // The Unix epoch marks a request that has never been attempted.
        request.LastAttemptAt = DateTime.UnixEpoch;
        // Due immediately, so the next GetIncomplete call picks it up.
        request.NextRetryAt = DateTime.UtcNow;

        _db.CommandRequests.Add(request);
        _db.SaveChanges();

        return Ok(new { Result = "Request created", Id = request.Id });
    }

    [HttpPost("command-requests/all")]
    public IActionResult GetAll()
    {
        // Returns every request, completed ones included, with no filter or ordering.
        return Ok(_db.CommandRequests.ToList());
    }

    [HttpPost("command-requests/incomplete")]
    public IActionResult GetIncomplete()
    {
        // The time is taken once so the whole query uses one cutoff. Requests whose backoff has
        // not yet expired are left out until they are due.
        var now = DateTime.UtcNow;
        var result = _db.CommandRequests
            .Where(r => !r.Completed && r.NextRetryAt <= now)
            .OrderBy(r => r.CreatedAt)
            .ToList();
        return Ok(result);
    }

    [HttpPost("command-requests/get")]
    public IActionResult GetById([FromBody] Guid id)
    {
        // The body is a bare JSON GUID string. Find checks entities already tracked by the context
        // before it queries the database.
        var request = _db.CommandRequests.Find(id);
        if (request == null)
            return NotFound(new { Error = "Request not found" });

        return Ok(request);
    }

    [HttpPost("command-requests/complete")]
    public IActionResult MarkComplete([FromBody] IdRequest request)
    {
        var item = _db.CommandRequests.Find(request.Id);
        if (item == null)
            return NotFound(new { Error = "Request not found" });

        // Repeat calls change nothing: the first CompletedAt is kept and the reply is still Ok.
        if (!item.Completed)
        {
            item.Completed = true;
            item.CompletedAt = DateTime.UtcNow;
            _db.SaveChanges();
        }

        return Ok(new { Result = "Marked as completed", Id = request.Id });
    }

    [HttpPost("command-requests/delete")]
    public IActionResult Delete([FromBody] IdRequest request)
    {
        var item = _db.CommandRequests.Find(request.Id);
        if (item == null)
            return NotFound(new { Error = "Request not found" });

        // This removes the row itself, so the request drops out of every list, completed or not.
        _db.CommandRequests.Remove(item);
        _db.SaveChanges();

        return Ok(new { Result = "Request deleted", Id = request.Id });
    }

    [HttpPost("command-requests/failed")]
    public IActionResult MarkFailed([FromBody] IdRequest request)
    {
        var item = _db.CommandRequests.Find(request.Id);
        if (item == null)
            return NotFound(new { Error = "Request not found" });

        // Keys missing from configuration read as 0, so a missing InitialDelaySeconds gives a zero
        // delay and an immediate retry.
        var retryPolicy = _config.GetSection("CommandRetryPolicy");
        var initialDelay = retryPolicy.GetValue<int>("InitialDelaySeconds");
        var backoff = retryPolicy.GetValue<double>("BackoffMultiplier");
        var maxDelay = retryPolicy.GetValue<int>("MaxDelaySeconds");
        var maxRetries = retryPolicy.GetValue<int>("MaxRetries");

        item.LastAttemptAt = DateTime.UtcNow;
        // The count goes up before the delay is computed, so the first failure uses exponent 0 and
        // waits exactly the initial delay.
        item.RetryCount += 1;

        // With initial 10, multiplier 2 and max 300: retries 1, 2 and 3 wait 10, 20 and 40
        // seconds, and retry 6 would wait 320 but is capped to 300.
        var delay = Math.Min(initialDelay * Math.Pow(backoff, item.RetryCount - 1), maxDelay);
        // The delay is a double, so fractional seconds are kept.
        item.NextRetryAt = DateTime.UtcNow.AddSeconds(delay);

        _db.SaveChanges();

        return Ok(new { Result = "Marked as failed and backoff applied", Id = request.Id, RetryCount = item.RetryCount, NextRetryAt = item.NextRetryAt });
    }

}
