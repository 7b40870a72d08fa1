/*
 * Adds to the ASP.NET Core pipeline the middleware that authenticates UI request posts before
 * later steps run.
 */
namespace Oblatix.ManicTime.Server.Ui
{
    public static class UiConfigurationExtensions
    {
        public static IApplicationBuilder UseUi(this IApplicationBuilder app)
        {
            return app.UseMiddleware<UiRequestAuthenticationMiddleware>();
        }
    }
}
