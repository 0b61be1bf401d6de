/*
 * Acquires Microsoft Graph tokens through MSAL and hands each result to Office365Credentials
 * together with a serialized token cache. AuthenticateAsync signs the user in interactively.
 * RefreshTokenSilentlyAsync loads the stored cache from the credentials, restores it into a new
 * MSAL client through a before-access callback, and tries a silent acquisition, falling back to
 * interactive sign-in when MSAL demands UI. An after-access callback replaces savedTokenCache
 * whenever MSAL changes the cache, so the bytes passed to SetGlobalCredentials reflect any change
 * MSAL made.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials globalCredentials;
        private const string MsalCacheSerializationFormat = "MsalV3";
        /// <summary>
        /// Shared between calls and callbacks: loaded from the credentials at the start of a
        /// refresh, read by TryReadTokenCache and replaced by SaveTokensAfterAccess.
        /// </summary>
        private byte[] savedTokenCache;

        public Office365Authentication(
            Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            var clientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdMultipleOrgs, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();
            // Registered before the interactive call so the cache written after sign-in lands in
            // savedTokenCache before SetGlobalCredentials reads it.
            clientApplication.UserTokenCache.SetAfterAccess(SaveTokensAfterAccess);

            var authenticationResult = await clientApplication
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);

            globalCredentials.SetGlobalCredentials(authenticationResult, savedTokenCache, MsalCacheSerializationFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            // Loaded first so both the silent and the interactive path hand the stored bytes on
            // even when MSAL leaves the cache unchanged.
            savedTokenCache = globalCredentials.SerializedTokenCache;

            try
            {
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }
                var clientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();
                // The new client starts with an empty cache, and this hook fills it from
                // savedTokenCache so GetAccountsAsync can find the previously signed-in account.
                clientApplication.UserTokenCache.SetBeforeAccess(TryReadTokenCache);

                var accounts = await clientApplication.GetAccountsAsync().ConfigureAwait(false);

                // Registered only after the accounts are read, so saving starts with the silent
                // acquisition.
                clientApplication.UserTokenCache.SetAfterAccess(SaveTokensAfterAccess);
                // With no cached account, FirstOrDefault yields null and MSAL throws
                // MsalUiRequiredException, which the catch turns into interactive sign-in.
                var result = await clientApplication.
                    AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).
                    ExecuteAsync();

                globalCredentials.SetGlobalCredentials(result, savedTokenCache, MsalCacheSerializationFormat);

            } catch (Exception ex)
            {
                // Only a UI-required error leads to interactive sign-in; other errors are logged
                // and swallowed, and SetGlobalCredentials is not called on that path.
                if (ex is MsalUiRequiredException)
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                else
                    ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Tries the MSAL v3 format first and the ADAL v3 format if that throws; if both fail, the
        /// errors are only logged and no exception reaches MSAL.
        /// </summary>
        private void TryReadTokenCache(TokenCacheNotificationArgs args)
        {
            if (savedTokenCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(savedTokenCache);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(savedTokenCache);
                    } 
                    catch (Exception e) {
                        ApplicationLog.WriteError(e);
                    }
                }
            }
        }

        private void SaveTokensAfterAccess(TokenCacheNotificationArgs args)
        {
            // Serializes only when MSAL reports a change, so an unchanged cache keeps the loaded
            // bytes; new bytes are MSAL v3, matching MsalCacheSerializationFormat.
            if (args.HasStateChanged)
            {
                savedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
