using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System.Threading.Tasks;

namespace OispRest.Attributes
{
    public class RequireSystemUserRoleAttribute : Attribute, IAsyncActionFilter
    {
        private readonly SystemUserRole _requiredRole;

        public RequireSystemUserRoleAttribute(SystemUserRole requiredRole)
        {
            _requiredRole = requiredRole;
        }

        /// <summary>
        /// Reads the SystemUser that other code placed in HttpContext.Items under the "SystemUser"
        /// key.
        /// </summary>
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // Check if the SystemUser is set in the context and validate the role
            if (context.HttpContext.Items.TryGetValue("SystemUser", out var userObject) &&
                userObject is SystemUser systemUser &&
                systemUser.Role == _requiredRole)
            {
                await next(); // Authorized, continue to the action
                return;
            }

            // Return 401 Unauthorized if role doesn't match
            context.Result = new UnauthorizedResult();
        }
    }
}
