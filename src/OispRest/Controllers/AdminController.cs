/*
 * Lets an admin register a device. The request's name, type and group are copied into a new entity
 * in the created state and saved, and the reply echoes the device's doispAddress and name.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OispRest.Models;

namespace OispRest.Controllers
{
    [ApiController]
    [Route("api/admin")]
    public class AdminController : ControllerBase
    {
        private readonly AppDbContext _db;
        private readonly ILogger<AdminController> _logger;
        private readonly IConfiguration _config;

        public AdminController(ILogger<AdminController> logger, AppDbContext db, IConfiguration config)
        {
            _logger = logger;
            _db = db;
            _config = config;
        }

        [HttpPost("add-device")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> AdminAddDevice([FromBody] AdminAddDeviceRequest request)
        {
            Device newDevice = new Device
            {
                name = request.name,
                deviceType = request.deviceType,
                groupId = request.groupId,
                deviceState = DeviceState.DEVICECREATED
            };
            _db.Devices.Add(newDevice);
            try
            {
                await _db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save changes to db.");
                // Save failures are logged with the exception, but the client receives only a
                // generic 500 text.
                return StatusCode(500, "A database error occurred.");
            }

            // doispAddress is read after the save, so the reply shows whatever the entity holds
            // once it has been persisted.
            return Ok(new { message = $"doisp address: {newDevice.doispAddress} name: {newDevice.name}" });
        }

    }
}
