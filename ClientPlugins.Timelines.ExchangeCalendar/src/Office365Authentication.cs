/*
 * Signs a user in to Microsoft identity through MSAL and passes the resulting token and a
 * serialized token cache to the shared Office365Credentials. RefreshTokenSilentlyAsync seeds a
 * private cache field from the stored credentials. It loads that cache into a new client through
 * the before-access hook and requests a token silently for the first cached account. When the
 * caller asks for it, or when MSAL requires user interaction, it switches to interactive sign-in
 * in AuthenticateAsync. The after-access hook keeps the field up to date whenever MSAL changes the
 * cache, so SetGlobalCredentials receives the latest state.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
    public const string ClientId = "00000000-0000-0000-0000-000000000000";
    public const string ReplyUri = "http://localhost";

    /// <summary>
    /// The same scopes are used for interactive and silent requests; Offline_access lets MSAL hold
    /// a refresh token for later silent renewal.
    /// </summary>
    public static string[] GraphScopes = ["User.Read", "Calendars.ReadBasic", "Offline_access"];
}

public class Office365Authentication(Office365Credentials globalCredentials)
{
    private readonly Office365Credentials globalCredentials = globalCredentials;

    /// <summary>
    /// Seeded from the credentials, replaced by the after-access hook, then handed back to the
    /// credentials.
    /// </summary>
    private byte[]? serializedTokenCache;

    const string serializedTokenCacheFormat = "MsalV3";

    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
        var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
            .WithRedirectUri(AuthenticationConstants.ReplyUri)
            .Build();

        // No before-access hook is set, so this client does not load the stored cache, and the
        // sign-in result replaces the field.
        publicClientApplication.UserTokenCache.SetAfterAccess(this.AfterAccessNotification);

        var result = await publicClientApplication.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
            .ExecuteAsync(cancellationToken);

        globalCredentials.SetGlobalCredentials(result, serializedTokenCache, serializedTokenCacheFormat);
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
        try
        {
            serializedTokenCache = globalCredentials.SerializedTokenCache;

            if (shouldAuthenticate)
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Attached before GetAccountsAsync so the accounts come from the stored cache; the
            // after hook is attached only afterwards, so only changes made by the silent token
            // call are captured.
            publicClientApplication.UserTokenCache.SetBeforeAccess(this.BeforeAccessNotification);

            var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);

            publicClientApplication.UserTokenCache.SetAfterAccess(this.AfterAccessNotification);

            // With no cached account, FirstOrDefault yields null and MSAL throws
            // MsalUiRequiredException, which leads to interactive sign-in below.
            var result = await publicClientApplication.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                .ExecuteAsync(cancellationToken);

            globalCredentials.SetGlobalCredentials(result, serializedTokenCache, serializedTokenCacheFormat);
            publicClientApplication = null;
        }
        catch (Exception e)
        {
            // Only UI-required errors fall back to interactive sign-in; any other error, including
            // cancellation, is logged and rethrown.
            if (e is not MsalUiRequiredException)
            {
                ApplicationLog.WriteError(e);
                throw;
            }
            else
            {
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
        if (serializedTokenCache != null)
        {
            try
            {
                // The MSAL v3 format is tried first, then ADAL v3; if both fail, the cache stays
                // empty and the silent request will need interaction.
                args.TokenCache.DeserializeMsalV3(serializedTokenCache);
            }
            catch (Exception msalException)
            {
                ApplicationLog.WriteError(msalException);

                try
                {
                    args.TokenCache.DeserializeAdalV3(serializedTokenCache);
                }
                catch (Exception adalException)
                {
                    ApplicationLog.WriteError(adalException);
                }
            }
        }
    }

    void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
        // Accesses that changed nothing are skipped, so the field keeps the last serialized bytes.
        if (args.HasStateChanged)
        {
            // see https://aka.ms/msal.net/microsoft-identity-web/token-cache-serialization
            serializedTokenCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
