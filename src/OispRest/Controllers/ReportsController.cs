/*
 * Returns every stored report for a session, oldest first, to Admin users along with a diagnostic
 * message. The message stays at its default unless some report lacks "success": true. In that case
 * the reports are reparsed as SessionReport, the latest report in each role category is kept, and
 * OutcomeReckoner's advice is used when it reports a known outcome.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using OispRest.SessionOutcome;
using OispRest.DTOs;

namespace OispRest.Controllers;

[ApiController]
[Route("api/reports")]
[Authorize(Roles = "Admin")]
public class ReportsController : ControllerBase
{
    private readonly AppDbContext _context;

    public ReportsController(AppDbContext context)
    {
        _context = context;
    }

    // GET /reports/:sessionId
    [HttpGet("{sessionId}")]
    public async Task<IActionResult> GetBySessionId(string sessionId)
    {
        // Default message
        string message = "no diagnostic available";
        var failed = false;

        // An unknown session yields an empty list, no failure and the default message.
        var reports = await _context.Reports
            .Where(r => r.sessionId == sessionId)
            .OrderBy(r => r.timestamp)
            .ToListAsync();

        // Parse JSON strings
        var parsedJsonForSuccessCheck = reports
            .Select(r => JsonSerializer.Deserialize<JsonElement>(r.report))
            .ToList();

        // Check for failure
        foreach (var reportContent in parsedJsonForSuccessCheck)
        {
            // A missing "success" property, false, or a non-boolean such as the string "true" all
            // count as failure.
            if (!reportContent.TryGetProperty("success", out var successProp) || successProp.ValueKind != JsonValueKind.True)
            {
                failed = true;
                break;
            }
        }

        if (failed)
        {
            var sessionReports = reports
                .Select(r => JsonSerializer.Deserialize<SessionReport>(r.report))
                .ToList();

            SessionReport? initialProvisionRequestReport = null,
                handledReportB = null,
                handledReportP = null,
                handledReportMC = null,
                handledReportAgent = null;

            // Because the reports are sorted by timestamp, a later report in the same category
            // replaces an earlier one; unlisted types are skipped.
            foreach (var r in sessionReports)
            {
                if (r == null || string.IsNullOrEmpty(r.type))
                    continue;

                switch (r.type)
                {
                    case "AUTHENTICATE":
                    case "INITIAL_PROVISION":
                    case "PROVISION":
                        initialProvisionRequestReport = r;
                        break;

                    case "HANDLED_AUTH_B":
                    case "HANDLED_PROVISION_B":
                        handledReportB = r;
                        break;

                    case "HANDLED_AUTH_P":
                    case "HANDLED_PROVISION_P":
                        handledReportP = r;
                        break;

                    case "HANDLED_PROVISION_MC":
                        handledReportMC = r;
                        break;

                    case "HANDLED_PROVISION_AGENT":
                        handledReportAgent = r;
                        break;
                }
            }

            var outcomeReckoner = new OutcomeReckoner();
            var outcome = outcomeReckoner.GetOutcome(
                initialProvisionRequestReport,
                handledReportB,
                handledReportP,
                handledReportMC,
                handledReportAgent
            );

            if (outcome.outcome_known)
            {
                message = outcome.advice;
            }
        }

        var result = new
        {
            message,
            reports = parsedJsonForSuccessCheck
        };

        return Ok(result);
    }
}
