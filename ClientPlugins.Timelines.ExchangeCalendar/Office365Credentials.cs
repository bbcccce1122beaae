/*
 * Holds one Office 365 sign-in state (expiry, access token, account email, serialized token cache
 * and its format) for the Exchange calendar timeline. It is filled either from a fresh MSAL
 * AuthenticationResult or from values saved on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// Leaves SerializedTokenCacheFormat null; only the two setter methods assign it.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            this.ValidUntilUtc = validUntilUtc;
            this.AccessToken = accessToken;
            this.Email = email;
            this.SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Converting to UTC keeps ValidUntilUtc in UTC whatever offset ExpiresOn carries.
            this.ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            this.Email = authResult.Account.Username;
            this.SerializedTokenCache = serializedTokenCache;
            this.AccessToken = authResult.AccessToken;
            this.SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // A saved string with no offset is read in the local time zone.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentNullException)
            {
                // A missing or unparseable saved expiry becomes MinValue, so the restored token
                // counts as already expired.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            this.AccessToken = timeline.AccessToken;
            // Each saved element is cast to byte to rebuild the cache; a null collection throws
            // here, because this line is outside the try.
            this.SerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte)x).ToArray();
            this.SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
