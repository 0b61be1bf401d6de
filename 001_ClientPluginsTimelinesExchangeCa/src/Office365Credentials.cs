/*
 * Holds an Office 365 access token, its UTC expiry, the account email and a serialized token
 * cache, filled by the constructor, from an MSAL sign-in result or from a timeline's stored
 * options.
 */
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class Office365Credentials
	{
		internal System.DateTimeOffset ValidUntilUtc { get; private set; }
		internal string AccessToken { get; private set; }
		internal string Email { get; private set; }
		internal byte[] SerializedTokenCache { get; private set; }
		internal string SerializedTokenCacheFormat { get; private set; }

		/// <summary>
		/// Leaves SerializedTokenCacheFormat null.
		/// </summary>
		public Office365Credentials(
			System.DateTimeOffset validUntilUtc,
			string accessToken,
			string email,
			byte[] serializedTokenCache)
		{
			ValidUntilUtc = validUntilUtc;
			AccessToken = accessToken;
			Email = email;
			SerializedTokenCache = serializedTokenCache;
		}

		public Office365Credentials()
		{
		}

		public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
		{
			// Converted to UTC so ValidUntilUtc always holds a UTC value.
			ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
			AccessToken = authResult.AccessToken;
			Email = authResult.Account.Username;
			SerializedTokenCache = serializedTokenCache;
			SerializedTokenCacheFormat = serializedTokenCacheFormat;
		}

		public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
		{
			try
			{
				// An unparsable stored string falls back to MinValue, earlier than any real
				// expiry.
				ValidUntilUtc = System.DateTimeOffset.Parse(timeline.ValidUntilUtc);
			}
			catch (System.FormatException)
			{
				ValidUntilUtc = System.DateTimeOffset.MinValue;
			}

			// Email is not read from the timeline, so it keeps any earlier value.
			AccessToken = timeline.AccessToken;
			// Each stored element is cast down to a byte.
			SerializedTokenCache = timeline.SerializedTokenCache.Select(value => (byte)value).ToArray();
			SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
		}
	}
}
