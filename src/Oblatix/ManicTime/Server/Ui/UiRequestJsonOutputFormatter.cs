/*
 * Holds one shared MVC JSON output formatter that writes responses with the UI request serializer
 * options.
 */
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class UiRequestJsonOutputFormatter
    {
        public static readonly SystemTextJsonOutputFormatter Default = new SystemTextJsonOutputFormatter(UiRequestJsonOptions.Default);
    }
}
