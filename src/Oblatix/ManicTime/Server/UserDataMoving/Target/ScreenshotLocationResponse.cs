/*
 * Response body carrying one screenshot's location as a string.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotLocationResponse
    {
        public string Location { get; set; }
    }
}
