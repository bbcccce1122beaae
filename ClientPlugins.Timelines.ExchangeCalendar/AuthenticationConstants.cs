/*
 * Holds the MSAL client id, redirect URI and Microsoft Graph scopes that Office365Authentication
 * uses.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "YOUR-AZURE-APP-CLIENT-ID";
    public const string ReplyUri = "http://localhost";
    public static string[] GraphScopes = new string[] { "User.Read", "Mail.Read", "<graph-scope-3>", "<graph-scope-4>" };
}
