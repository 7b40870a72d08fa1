namespace Oblatix.ManicTime.Shared.People;

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}
