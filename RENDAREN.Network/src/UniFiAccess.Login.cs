/*
 * Reads devices from a UniFi controller in one of two ways, chosen by the access method. An API
 * key is sent as a header on every integration API request, and the matching sites are read one by
 * one. An account logs in, keeps the session cookie in a CookieContainer and the CSRF token from
 * the login response, then reads the classic API of every site it finds.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace RENDAREN.Network;

internal static partial class UniFiAccess
{
	/// <summary>
	/// An API key (method "key") reads the integration API of UniFi OS; an account signs in, on UniFi OS
	/// at /api/auth/login with the Network application under /proxy/network, else at a classic
	/// controller's /api/login, and reads the classic API of each site.
	/// </summary>
	internal static async Task<IReadOnlyList<DiscoveredDevice>> ReadAsync(AccessSession session, CancellationToken token)
	{
		var account = session.Access.Method == "account";
		var http = session.Http(session.Base(443), null, account ? new CookieContainer() : null);
		var filter = session.Access.Scope.Trim();
		if (!account)
		{
			// Every integration request gets the key header through this callback.
			void Key(HttpRequestMessage request) => request.Headers.TryAddWithoutValidation("X-API-KEY", session.Access.Secret);
			const string root = "/proxy/network/integration/v1";
			// An empty scope takes every site; otherwise a site matches by name or
			// internalReference, ignoring case, and only its id is kept.
			var sites = JsonFields.Items(await session.GetJsonAsync(http, root + "/sites", token, Key), "data")
				.Where(s => filter.Length == 0
					|| string.Equals(JsonFields.Str(s, "name"), filter, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(JsonFields.Str(s, "internalReference"), filter, StringComparison.OrdinalIgnoreCase))
				.Select(s => JsonFields.Str(s, "id")).OfType<string>().ToArray();
			if (sites.Length == 0)
				throw new AccessException(filter.Length > 0 ? string.Format(DiscoveryStrings.Access_NoSite, filter) : DiscoveryStrings.Access_Empty);
			var found = new List<DiscoveredDevice>();
			foreach (var site in sites)
				found.AddRange(await IntegrationAsync(session, http, root, Uri.EscapeDataString(site), Key, token));
			return found;
		}

		string? csrf = null;
		// Reads csrf at call time, so requests built after login carry the token captured there;
		// while it is null no header is added.
		void Csrf(HttpRequestMessage request)
		{
			if (csrf is not null) request.Headers.TryAddWithoutValidation("X-CSRF-Token", csrf);
		}
		HttpRequestMessage Login(string path) => new(HttpMethod.Post, path)
		{
			Content = new StringContent(JsonSerializer.Serialize(new { username = session.Access.User, password = session.Access.Secret, remember = false }),
				Encoding.UTF8, "application/json"),
		};
		string prefix;
		try
		{
			await session.TextAsync(http, Login("/api/auth/login"), token,
				response => csrf = response.Headers.TryGetValues("X-CSRF-Token", out var values) ? values.FirstOrDefault() : null);
			prefix = "/proxy/network";
		}
		catch (AccessException notFound) when (notFound.Message != DiscoveryStrings.Access_Denied)
		{
			// Any AccessException other than denied access on the UniFi OS login falls back to the
			// classic login with an empty prefix; denied access propagates.
			await session.TextAsync(http, Login("/api/login"), token);
			prefix = "";
		}
		var result = new List<DiscoveredDevice>();
		foreach (var site in await AccountSitesAsync(session, http, prefix, Csrf, token))
			result.AddRange(await ClassicAsync(session, http, prefix, site, Csrf, token));
		return result;
	}
}
