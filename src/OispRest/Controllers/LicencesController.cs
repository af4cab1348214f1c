/*
 * Provides admin-only endpoints to read licence status and to upload a licence file, delegating
 * all checking and storage to ILicenceService. Get combines the overall status and message with
 * the full list, and Upload passes the file's text to the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace OispRest.Controllers;

[ApiController]
[Route("api/licences")]
[Authorize(Roles = "Admin")]
public class LicencesController : ControllerBase
{
    private readonly ILicenceService _licenceService;

    public LicencesController(ILicenceService licenceService)
    {
        _licenceService = licenceService;
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var status = await _licenceService.GetLicenceStatusAsync();
        var licences = await _licenceService.GetAllLicencesAsync();

        return Ok(new
        {
            status = status.Status,
            message = status.Message,
            licences = licences
        });
    }

    [HttpPost]
    public async Task<IActionResult> Upload([FromForm] IFormFile? file)
    {
        if (file == null)
        {
            return BadRequest(new { message = "No file provided" });
        }

        // Reads the whole upload as text. The service decides whether it is valid, and a false
        // result becomes a 400 response.
        using var reader = new StreamReader(file.OpenReadStream());
        var content = await reader.ReadToEndAsync();
        var result = await _licenceService.AddLicenceAsync(content);

        if (!result)
        {
            return BadRequest(new { message = "Invalid licence or signature" });
        }

        return Ok();
    }
}
