/*
 * Gives admin-only endpoints over the CommandRequests table to list all rows, fetch one by id and
 * delete one by id. All three actions are POSTs that take the id from a JSON body as an IdRequest.
 * Lookups use Find, which returns null for an unknown id, and that null becomes a 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace OispRest.Controllers;

[ApiController]
[Route("api/command-requests")]
[Authorize(Roles = "Admin")]
public class CommandRequestController : ControllerBase
{
    private readonly AppDbContext _context;

    public CommandRequestController(AppDbContext context)
    {
        _context = context;
    }

    [HttpPost("all")]
    public IActionResult GetAll()
    {
        return Ok(_context.CommandRequests.ToList());
    }

    [HttpPost("get")]
    public IActionResult GetById([FromBody] IdRequest idRequest)
    {
        var cr = _context.CommandRequests.Find(idRequest.Id);
        if (cr == null)
            return NotFound(new { error = "Request not found" });

        return Ok(cr);
    }

    [HttpPost("delete")]
    public IActionResult Delete([FromBody] IdRequest idRequest)
    {
        var cr = _context.CommandRequests.Find(idRequest.Id);
        if (cr == null)
            return NotFound(new { error = "Request not found" });

        _context.CommandRequests.Remove(cr);
        // Remove only marks the entity as deleted, and SaveChanges carries out the delete.
        _context.SaveChanges();

        return Ok(new { message = "Request deleted", id = cr.Id });
    }
}
