/*
 * Gets Microsoft Graph tokens through MSAL and passes each result, with the serialized token cache
 * and the "MsalV3" format name, to Office365Credentials. The serializedCacheBytes field links the
 * steps: RefreshTokenSilentlyAsync loads it from the credentials, the before-access hook
 * deserializes it into MSAL's cache, and the after-access hook refreshes it when MSAL changes the
 * cache. A silent request for the first cached account is tried first, and the interactive path
 * runs when the caller asks for it or MSAL demands user interaction. Other failures are logged and
 * not rethrown.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Linq;
#nullable enable
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
    private readonly Office365Credentials globalCredentials;
    /// <summary>
    /// Shared by both cache hooks; it stays null until it is loaded from the credentials or a cache
    /// change is serialized.
    /// </summary>
    private byte[]? serializedCacheBytes;
	
    private const string serializationFormatV3 = "MsalV3";

    public Office365Authentication(Office365Credentials globalCredentials)
	{
		this.globalCredentials = globalCredentials;
	}

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
	{
		IPublicClientApplication clientApp = PublicClientApplicationBuilder
            .Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
			.Build();

		// No before-access hook is set here, so unless MSAL reports a change, the field keeps
		// whatever bytes it already had.
		clientApp.UserTokenCache.SetAfterAccess(CacheAfterAccess);

		var authResult = await clientApp.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);

		globalCredentials.SetGlobalCredentials(authResult, this.serializedCacheBytes, serializationFormatV3);
	}

    
    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
	{
		try
		{
			serializedCacheBytes = globalCredentials.SerializedTokenCache;

			if (shouldAuthenticate)
			{
				await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
				return;
			}

			IPublicClientApplication clientApp = PublicClientApplicationBuilder
            .Create(AuthenticationConstants.ClientId)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
			.Build();

			clientApp.UserTokenCache.SetBeforeAccess(CacheBeforeAccess);

			var accounts = await clientApp.GetAccountsAsync().ConfigureAwait(false);

			clientApp.UserTokenCache.SetAfterAccess(CacheAfterAccess);

			// With an empty cache the account is null, MSAL throws MsalUiRequiredException, and
			// the catch below starts the interactive login.
			var authResult = await clientApp.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())                
                .ExecuteAsync();

			globalCredentials.SetGlobalCredentials(authResult, serializedCacheBytes, serializationFormatV3);
		}
		catch (Microsoft.Identity.Client.MsalUiRequiredException)
		{
			await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}
	}

    void CacheBeforeAccess(TokenCacheNotificationArgs args)
	{
		if (serializedCacheBytes != null)
		{
			try
			{
                args.TokenCache.DeserializeMsalV3(serializedCacheBytes, shouldClearExistingCache: false);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex); 
				// Bytes that are not in MSAL v3 format are retried as ADAL v3; if that also fails,
				// the error is only logged.
				try
				{
					args.TokenCache.DeserializeAdalV3(serializedCacheBytes);
				}
				catch (Exception e)
				{
					ApplicationLog.WriteError(e); 
				}
			}
		}
	}

    void CacheAfterAccess(TokenCacheNotificationArgs args)
	{
		// Serializing only on change leaves the last saved bytes in place after read-only access.
		if (args.HasStateChanged)
		{
            serializedCacheBytes = args.TokenCache.SerializeMsalV3();
		}
	}

}
