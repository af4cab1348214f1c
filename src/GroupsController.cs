/*
 * Serves admin-only endpoints to list groups, fetch one by id, and edit a group's name and
 * description. Edits copy the non-null fields onto the tracked group, check the resulting name,
 * save, and send "group_changed" through TcpToSseRelay. Any exception during an edit is logged and
 * returned as a 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using OispRest.Controllers;

[Route("api/groups")]
[Authorize(Roles = "Admin")]
public class GroupsController : ControllerBase
{
    private readonly AppDbContext _context;
    private readonly ILogger<GroupsController> _logger;

    public GroupsController(ILogger<GroupsController> logger, AppDbContext context)
    {
        _logger = logger;
        _context = context;
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        var groups = await _context.Groups.ToListAsync();
        return Ok(groups);
    }

    [HttpGet("{groupId}")]
    public async Task<IActionResult> GetByGroupID(int groupId)
    {
        var group = await _context.Groups.FindAsync(groupId);
        if (group == null)
            return NotFound(new { message = $"Group {groupId} not found" });

        return Ok(group);
    }

    [HttpPut("{groupId}")]
    public async Task<IActionResult> EditGroup(int groupId, [FromBody] Group updateModel)
    {
        try
        {
            var group = await _context.Groups.FindAsync(groupId);
            if (group == null)
            {
                return NotFound(new { message = $"Group {groupId} not found" });
            }

            if (updateModel.name != null)
                group.name = updateModel.name;
            if (updateModel.description != null)
                group.description = updateModel.description;

            // The length check comes first, so a long name gets the specific message. The regex
            // below also limits names to 1 to 12 letters, digits or hyphens, with no hyphen at
            // either end.
            if (group.name?.Length > 12)
                return BadRequest(new { message = "Group name cannot exceed 12 characters" });

            // A group left with a null name tests as "" here and is rejected.
            if (!Regex.IsMatch(group.name ?? "", @"^[a-zA-Z0-9]([a-zA-Z0-9\-]{0,10}[a-zA-Z0-9])?$"))
                return BadRequest(new { message = "Group name can only contain letters, numbers, and hyphens" });

            // Uniqueness ignores case and excludes the group being edited.
            bool nameExists = await _context.Groups.AnyAsync(g => (g.name ?? "").ToLower() == (group.name ?? "").ToLower() && g.Id != group.Id);
            if (nameExists)
                return Conflict(new { message = "Group name must be unique" });

            await _context.SaveChangesAsync();

            // Notify relay that a Group changed (so SSE push triggers)
            TcpToSseRelay.InjectEventAsync("group_changed", new { groupId });
            return Ok(group);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save changes to db.");
            return BadRequest(new { message = "Invalid request" });
        }
    }
}
