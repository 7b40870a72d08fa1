/*
 * Identifies one screenshot when user data is moved by user id, environment, capture time and
 * sequence number, with a factory that sets all four.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotDocumentsResource
    {
        public string OpenIdConnectUserId { get; set; }
        public string EnvironmentId { get; set; }
        public DateTimeOffset ScreenshotTime { get; set; }
        public long Sequence { get; set; }

        /// <summary>
        /// Copies the arguments as given, with no validation. Null ids are stored as null.
        /// </summary>
        public static ScreenshotDocumentsResource Create(string openIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
        {
            return new ScreenshotDocumentsResource {OpenIdConnectUserId = openIdConnectUserId, EnvironmentId = environmentId, ScreenshotTime = screenshotTime, Sequence = sequence};
        }
    }
}
