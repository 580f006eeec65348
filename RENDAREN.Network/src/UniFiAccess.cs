/*
 * Turns UniFi controller JSON into DiscoveredDevice lists, each entry optionally linked by MAC to
 * the device it hangs off. There are two request paths. The first reads the per-site device and
 * station endpoints and passes them to ParseClassic. The second pages through the device and
 * client lists with PagedAsync, adds per-device detail responses, and passes the result to
 * ParseIntegration. Every request goes through AccessSession.GetJsonAsync, which receives the
 * caller's prepare callback, and AccountSitesAsync supplies the site names used by the classic
 * path's URLs.
 */
using System.Text.Json;

namespace RENDAREN.Network;

/// <summary>Topology through Ubiquiti's own controller APIs.</summary>
internal static partial class UniFiAccess
{
	public const string Source = "UniFi";

	/// <summary>
	/// Runs prepare on the request and returns the same instance, so setup can be chained inline.
	/// </summary>
	private static HttpRequestMessage With(this HttpRequestMessage request, Action<HttpRequestMessage> prepare)
	{
		prepare(request);
		return request;
	}

	private static async Task<IReadOnlyList<string>> AccountSitesAsync(
		AccessSession session, HttpClient http, string prefix, Action<HttpRequestMessage> prepare, CancellationToken token)
	{
		JsonElement body = await session.GetJsonAsync(http, prefix + "/api/self/sites", token, prepare);
		// A blank Scope keeps every site; otherwise a site matches on either name or desc,
		// ignoring case, but only its name is returned. For example, scope " office " matches desc
		// "Office" and yields that site's name.
		string filter = session.Access.Scope.Trim();
		string[] sites = [.. JsonFields.Items(body, "data")
			.Where(s => filter.Length == 0
				|| string.Equals(JsonFields.Str(s, "name"), filter, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(JsonFields.Str(s, "desc"), filter, StringComparison.OrdinalIgnoreCase))
			.Select(s => JsonFields.Str(s, "name"))
			.OfType<string>()];
		// An empty result is an error: NoSite names the unmatched filter, and Empty covers an
		// account with no named sites.
		return sites.Length > 0
			? sites
			: throw new AccessException(filter.Length > 0 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, DiscoveryStrings.Access_NoSite, filter) : DiscoveryStrings.Access_Empty);
	}

	private static async Task<IReadOnlyList<DiscoveredDevice>> ClassicAsync(
		AccessSession session, HttpClient http, string prefix, string site, Action<HttpRequestMessage> prepare, CancellationToken token)
	{
		// The site name is escaped because it is placed in the path; devices are fetched before
		// stations.
		JsonElement hardware = await session.GetJsonAsync(http, prefix + "/api/s/" + Uri.EscapeDataString(site) + "/stat/device", token, prepare);
		JsonElement stations = await session.GetJsonAsync(http, prefix + "/api/s/" + Uri.EscapeDataString(site) + "/stat/sta", token, prepare);
		return ParseClassic(hardware, stations);
	}

	/// <summary>
	/// Unrecognised or missing type codes give a null kind rather than a guess.
	/// </summary>
	private static TopologyKind? Kind(string? type) => type switch
	{
		"ugw" or "udm" or "uxg" => TopologyKind.Gateway,
		"usw" => TopologyKind.Switch,
		"uap" => TopologyKind.AccessPoint,
		_ => null,
	};

	internal static IReadOnlyList<DiscoveredDevice> ParseClassic(JsonElement hardware, JsonElement stations)
	{
		JsonElement[] devices = [.. JsonFields.Items(hardware, "data")];
		// Port tables are indexed by normalised MAC plus port_idx so that uplinks and clients can
		// look up names and speeds. Devices whose MAC cannot be normalised contribute no ports,
		// and a repeated key keeps the last entry.
		var ports = new Dictionary<(string, long), JsonElement>();
		foreach (JsonElement d in devices)
		{
			string? mac = DiscoveredDevices.Mac(JsonFields.Str(d, "mac"));
			if (mac is null)
			{
				continue;
			}
			foreach (JsonElement port in JsonFields.Items(d, "port_table"))
			{
				if (JsonFields.Num(port, "port_idx") is { } index)
				{
					ports[(mac, index)] = port;
				}
			}
		}

		// When the MAC or index is missing, a positive index still gives a generic label (index 3
		// gives "Port 3"); otherwise the table's name, or null if the port is absent, goes through
		// ManagementAccess.PortName.
		string? PortName(string? device, long? index)
		{
			string? mac = DiscoveredDevices.Mac(device);
			if (mac is null || index is null)
			{
				return index is > 0 ? "Port " + index : null;
			}
			return ManagementAccess.PortName(ports.TryGetValue((mac, index.Value), out JsonElement entry)
				? JsonFields.Str(entry, "name") : null, index);
		}

		// Unknown devices or ports report speed 0 rather than null.
		long PortSpeed(string? device, long? index)
		{
			string? mac = DiscoveredDevices.Mac(device);
			return mac is not null && index is not null
				&& ports.TryGetValue((mac, index.Value), out JsonElement entry)
				? JsonFields.Num(entry, "speed") ?? 0
				: 0;
		}

		var parsed = new List<DiscoveredDevice>();
		foreach (JsonElement device in devices)
		{
			DiscoveredUplink? uplink = null;
			// The live uplink takes precedence over last_uplink, and a link without uplink_mac
			// produces no uplink.
			if ((JsonFields.Get(device, "uplink") ?? JsonFields.Get(device, "last_uplink")) is { } link)
			{
				string? uplinkMac = JsonFields.Str(link, "uplink_mac");
				if (uplinkMac is not null)
				{
					bool wireless = JsonFields.Str(link, "type") == "wireless";
					long? remote = JsonFields.Num(link, "uplink_remote_port");
					// Wireless links get no remote port name, and only a negative signal or rssi
					// is kept. Speed comes from the link itself, falling back to the upstream
					// port's table speed. The local port name is looked up on this device's own
					// port_idx.
					uplink = new DiscoveredUplink(uplinkMac, wireless ? null
						: PortName(uplinkMac, remote),
						JsonFields.Num(link, "speed") ?? PortSpeed(uplinkMac, remote),
						wireless,
						wireless && JsonFields.Num(link, "signal", "rssi") is < 0 and var signal
							? (int)signal : null,
						null, null, true,
						JsonFields.Num(link, "port_idx") is { } local
							? PortName(JsonFields.Str(device, "mac"), local) : null,
						null, false);
				}
			}
			var topology = new List<TopologyFact>();
			// Uptime is given in seconds and rendered with the shared MNDP formatter.
			if (JsonFields.Num(device, "uptime") is { } uptime)
			{
				topology.Add(new(DiscoveryStrings.Fact_Uptime,
					MndpDiscovery.Uptime(TimeSpan.FromSeconds(uptime))));
			}
			if (JsonFields.Num(device, "num_sta") is { } clients)
			{
				topology.Add(new(DiscoveryStrings.Found_Clients, clients.ToString(System.Globalization.CultureInfo.CurrentCulture)));
			}
			parsed.Add(new(Source,
				JsonFields.Str(device, "ip"), JsonFields.Str(device, "name"),
				JsonFields.Str(device, "model_name", "shortname", "model"),
				JsonFields.Str(device, "version"), JsonFields.Str(device, "serial"),
				JsonFields.Str(device, "mac"), null,
				Kind(JsonFields.Str(device, "type")), "Ubiquiti", topology,
				uplink));
		}
		// Wired stations take their parent from sw_mac, then uplink_mac, then last_uplink_mac;
		// wireless stations use ap_mac.
		foreach (JsonElement client in JsonFields.Items(stations, "data"))
		{
			bool wired = JsonFields.Bool(client, "is_wired") is true;
			string? uplinkMac = wired
				? JsonFields.Str(client, "sw_mac", "uplink_mac", "last_uplink_mac")
				: JsonFields.Str(client, "ap_mac");
			long? uplinkPort = JsonFields.Num(client, "sw_port");
			var topology = new List<TopologyFact>();
			if (JsonFields.Str(client, "network") is { } network)
			{
				topology.Add(new(DiscoveryStrings.Found_Network, network));
			}
			if (JsonFields.Bool(client, "is_guest") is true)
			{
				topology.Add(new(DiscoveryStrings.Fact_Guest, DiscoveryStrings.Value_On));
			}
			// Wired clients borrow port name and speed from the switch's port table, and the flag
			// after the SSID is true only when sw_port was reported. For wireless clients, the
			// faster of tx_rate and rx_rate is divided by 1000, so 866000 and 433000 give 866.
			DiscoveredUplink? upstream = uplinkMac is null ? null
				: wired
				? new DiscoveredUplink(uplinkMac, PortName(uplinkMac, uplinkPort),
					PortSpeed(uplinkMac, uplinkPort), false, null, null, null, uplinkPort is not null,
					null, null, false)
				: new DiscoveredUplink(uplinkMac, JsonFields.Str(client, "radio_name", "radio"),
					Math.Max(JsonFields.Num(client, "tx_rate") ?? 0,
						JsonFields.Num(client, "rx_rate") ?? 0) / 1_000,
					true, JsonFields.Num(client, "signal") is < 0 and var signal
						? (int)signal : null,
					JsonFields.Str(client, "essid"),
					null, true, null, JsonFields.Num(client, "channel") is { } channel
					? (int)channel : null, false);
			// The oui field fills the vendor slot that devices set to "Ubiquiti".
			parsed.Add(new(Source, JsonFields.Str(client, "ip", "last_ip"),
				JsonFields.Str(client, "name", "hostname"), null, null, null,
				JsonFields.Str(client, "mac"), null, null,
				JsonFields.Str(client, "oui"), topology, upstream));
		}
		return parsed;
	}

	private static async Task<IReadOnlyList<DiscoveredDevice>> IntegrationAsync(
		AccessSession session, HttpClient http, string root, string site, Action<HttpRequestMessage> prepare, CancellationToken token)
	{
		// Only the first 64 listed devices get a detail request. A failed detail request falls
		// back to the list entry, and listed devices without an id are left out of the combined
		// set.
		IReadOnlyList<JsonElement> devices = await PagedAsync(session, http,
			root + "/sites/" + site + "/devices", prepare, token);
		var details = new List<JsonElement>();
		foreach (JsonElement device in devices.Take(64))
		{
			if (JsonFields.Str(device, "id") is { } id)
			{
				try
				{
					details.Add(await session.GetJsonAsync(http,
						$"{root}/sites/{site}/devices/{id}", token, prepare));
				}
				catch (AccessException)
				{
					details.Add(device);
				}
			}
		}
		IReadOnlyList<JsonElement> clients = await PagedAsync(session, http,
			root + "/sites/" + site + "/clients", prepare, token);
		var combined = new List<JsonElement>();
		combined.AddRange(details);
		// Devices past the first 64 are passed on as their list entries.
		combined.AddRange(devices.Skip(64));
		return ParseIntegration(combined, clients);
	}

	private static async Task<IReadOnlyList<JsonElement>> PagedAsync(
		AccessSession session, HttpClient http, string path, Action<HttpRequestMessage> prepare, CancellationToken token)
	{
		var all = new List<JsonElement>();
		// Requests pages of 200 and advances by the count actually returned, stopping on a short
		// or empty page, once offset reaches totalCount, or when offset passes 5000. For example,
		// totalCount 450 requests offsets 0, 200 and 400, and stops after the third page returns
		// 50.
		for (int offset = 0; offset < 5_000; )
		{
			JsonElement body = await session.GetJsonAsync(http,
				$"{path}?offset={offset}&limit=200", token, prepare);
			JsonElement[] page = [.. JsonFields.Items(body, "data")];
			all.AddRange(page);
			offset += page.Length;
			if (page.Length < 200 || JsonFields.Num(body, "totalCount") is { } total
				&& offset >= total)
			{
				break;
			}
		}
		return all;
	}

	internal static IReadOnlyList<DiscoveredDevice> ParseIntegration(
		IReadOnlyList<JsonElement> devices, IReadOnlyList<JsonElement> clients)
	{
		// Maps device id to MAC so that uplinks given by id can be expressed as MACs; for a
		// duplicate id, the first device wins.
		Dictionary<string, string> names = devices
			.Where(d => JsonFields.Str(d, "id") is not null && JsonFields.Str(d, "macAddress") is not null)
			.GroupBy(d => JsonFields.Str(d, "id")!)
			.ToDictionary(g => g.Key, g => JsonFields.Str(g.First(), "macAddress")!);
		var parsed = new List<DiscoveredDevice>();
		foreach (JsonElement device in devices)
		{
			// Non-string feature entries are ignored, and the kind is chosen in priority order:
			// gateway, then switching, then access point.
			string[] features = [.. JsonFields.Items(device, "features")
				.Select(f => f.ValueKind == JsonValueKind.String ? f.GetString() : null)
				.OfType<string>()];
			TopologyKind? kind = features.Contains("gateway") ? TopologyKind.Gateway
				: features.Contains("switching") ? TopologyKind.Switch
				: features.Contains("accessPoint") ? TopologyKind.AccessPoint : null;
			// An uplink id not found among the listed devices yields no uplink; resolved uplinks
			// carry no port and speed 0.
			string? upstream = JsonFields.Str(device, "uplink.deviceId") is { } id && names.TryGetValue(id, out string? mac)
				? mac : null;
			parsed.Add(new(Source, JsonFields.Str(device, "ipAddress"), JsonFields.Str(device, "name"),
				JsonFields.Str(device, "model"), JsonFields.Str(device, "firmwareVersion"), null,
				JsonFields.Str(device, "macAddress"), null, kind, "Ubiquiti", null,
				upstream is null ? null
				: new DiscoveredUplink(upstream, null, 0, false, null, null, null, true, null, null, false)));
		}
		foreach (JsonElement client in clients)
		{
			string? upstream = JsonFields.Str(client, "uplinkDeviceId") is { } id
				&& names.TryGetValue(id, out string? mac) ? mac : null;
			// Wireless is detected by an exact, case-sensitive match on "WIRELESS".
			bool wireless = JsonFields.Str(client, "type") == "WIRELESS";
			parsed.Add(new(Source, JsonFields.Str(client, "ipAddress"), JsonFields.Str(client, "name"),
				null, null, null, JsonFields.Str(client, "macAddress"), null, null, null, null,
				upstream is null ? null
				: new DiscoveredUplink(upstream, null, 0, wireless, null, null, null, true, null, null, false)));
		}
		return parsed;
	}
}
