/*
 * Authenticates requests routed to the UiRequests controller's Post action whose request type is
 * marked as needing access. The request name from the route is resolved to a type through
 * RequestTypeCache. If that type's own UiRequestAttribute has any Access other than None, the
 * default authorization policy is evaluated for authentication. The outcome is left to later
 * steps, and the request always continues down the pipeline.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Routing;
using System.Reflection;

namespace Oblatix.ManicTime.Server.Ui
{
    public class UiRequestAuthenticationMiddleware
    {
        readonly RequestDelegate _next;

        public UiRequestAuthenticationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // A null name means the request is not a UI request post, and it passes through
            // untouched.
            if (GetUiRequestName(context.GetRouteData()) is { } requestName)
            {
                await AuthenticateUiRequestAsync(context, requestName);
            }
            
            await _next(context);            
        }

        /// <summary>
        /// Returns the route's requestName only when controller is exactly "UiRequests" and action
        /// is exactly "Post". The comparison is ordinal and case-sensitive. Any other route gives
        /// null.
        /// </summary>
        private static string GetUiRequestName(RouteData routeData)
        {
            if (routeData.Values["controller"] as string == "UiRequests" && routeData.Values["action"] as string == "Post")
            {
                return routeData.Values["requestName"] as string;
            }

            return null;
        }

        private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
        {
            var typeCache = context.RequestServices.GetRequiredService<RequestTypeCache>();
            var requestType = typeCache.GetType(requestName);
            // An unknown request name yields a null type and so no authentication. Passing false
            // means only an attribute declared on the type itself counts, not one inherited from a
            // base class.
            var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);
            if (uiRequestAttribute != null && uiRequestAttribute.Access != UiRequestAccess.None)
            {
                var authorizationPolicyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
                var defaultPolicy = await authorizationPolicyProvider.GetDefaultPolicyAsync();
                var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>(); 
                // Runs the default policy's authentication schemes so that context.User reflects
                // the authenticated caller for the middleware and endpoints that follow.
                await policyEvaluator.AuthenticateAsync(defaultPolicy, context);
            }
        }
        
    }
}
