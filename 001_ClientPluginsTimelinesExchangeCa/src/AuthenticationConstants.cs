/*
 * Holds the app registration identifier, redirect URI and Microsoft Graph scopes that
 * Office365Authentication passes to MSAL.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        public const string ReplyUri = "http://localhost";
        public static string[] GraphScopes = { "User.Read", "Calendars.Read", "MailboxSettings.Read" };
    }
}
