/*
 * Gates controller actions on licence state. As an attribute that is also an action filter, it
 * runs before the action and either lets it proceed or short-circuits with HTTP 402 and an error
 * body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class RequireLicenceAttribute : Attribute, IAsyncActionFilter
{
    private readonly LicenceRequirement _requirement;

    public RequireLicenceAttribute(LicenceRequirement requirement)
    {
        _requirement = requirement;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        if (_requirement == LicenceRequirement.None)
        {
            await next();
            return;
        }

        // The service is fetched from the request's container because the attribute is built by
        // the runtime, not by dependency injection.
        var licenceService = context.HttpContext.RequestServices.GetRequiredService<ILicenceService>();

        switch (_requirement)
        {
            case LicenceRequirement.ValidLicence:
                if (!await licenceService.IsSoftwareLicensedAsync())
                {
                    context.Result = new ObjectResult(new { error = "Valid licence required" }) { StatusCode = 402 };
                    return;
                }
                break;

            case LicenceRequirement.DeviceLimit:
                var status = await licenceService.GetLicenceStatusAsync();
                // Only LimitExceeded blocks the action; any other status, like a requirement value
                // not matched by the switch, falls through to the action.
                if (status.Status == LicenceStatus.LimitExceeded)
                {
                    context.Result = new ObjectResult(new { error = status.Message }) { StatusCode = 402 };
                    return;
                }
                break;
        }
        await next();
    }
}
