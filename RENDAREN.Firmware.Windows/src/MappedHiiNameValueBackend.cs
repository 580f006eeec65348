/*
 * Forwards firmware HII name/value targets to a provider backend under an explicitly configured
 * provider key and, optionally, provider option values. Each public operation first looks for
 * exactly one mapping whose FormSet GUID, Store GUID, VarStoreId, Name string id and Question id
 * all equal the target's. It then copies the target with the mapped key and options and hands that
 * copy to the provider. The provider's outcome comes back with a detail prefixed by the original
 * target description and the provider key. Mappings are trimmed and validated once in the
 * constructor, so every later lookup works on a fixed, normalized array.
 */
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Windows;

/// <summary>
/// Applies a provider OS machine-mapping to exact firmware HII NameValueVar keys.
/// </summary>
/// <remarks>
/// The Form Browser structure remains the identity authority (Store GUID, VarStoreId,
/// Name string and Question) while the provider component translates its key and
/// values only at the exchange boundary.
/// </remarks>
public sealed class MappedHiiNameValueBackend :
	IHiiNameValueTextBackend,
	IHiiNameValueOrderedListBackend,
	IHiiNameValueBackendResolution
{
	private readonly IHiiNameValueBackend _provider;
	/// <summary>
	/// Normalized mappings, fixed after construction and scanned linearly on every call.
	/// </summary>
	private readonly HiiNameValueProviderMapping[] _mappings;

	/// <param name="provider">Backend which understands the provider OS machine-map.</param>
	/// <param name="mappings">
	/// Exact IFR-to-provider NameValueVar mappings. This backend intentionally does not infer a
	/// mapping from display text.
	/// </param>
	public MappedHiiNameValueBackend(
		IHiiNameValueBackend provider,
		IEnumerable<HiiNameValueProviderMapping> mappings)
	{
		_provider = provider
			?? throw new ArgumentNullException(nameof(provider));

		// Normalizing before validation means a whitespace-only or null ProviderKey becomes empty
		// and is then rejected.
		_mappings = mappings
			.Select(Normalize)
			.ToArray();

		// Any invalid entry makes construction throw InvalidDataException, so an instance never
		// holds a partially valid mapping set.
		ValidateMappings(_mappings);
	}

	/// <inheritdoc />
	public string Name => _provider.Name + " / explicit HII name/value map";

	/// <inheritdoc />
	public bool TryResolveBackend(HiiNameValueTarget target, out SettingBackendResolution? resolution)
	{
		// Stays null on every false return.
		resolution = null;

		if (!TryResolve(target, out var mapping, out _))
			return false;

		if (!TryProviderTarget(target, mapping!, out var providerTarget, out _))
			return false;

		var providerName = _provider.Name;

		// A provider that can resolve the translated target supplies its own Provider name. If it
		// can't, or its resolution fails, the provider's plain Name is used.
		if (_provider is IHiiNameValueBackendResolution pathResolver &&
			pathResolver.TryResolveBackend(providerTarget!, out var providerResolution))
		{
			providerName = providerResolution!.Provider;
		}

		// The reported target is the provider key, not the IFR key, and the route is always
		// MappedHiiNameValue.
		resolution = new SettingBackendResolution(
			SettingBackendRoute.MappedHiiNameValue,
			providerName,
			mapping!.ProviderKey,
			$"IFR name/value key '{target.Key}' is explicitly mapped to OEM key '" +
				$"{mapping.ProviderKey}'.");

		return true;
	}

	/// <inheritdoc />
	public HiiNameValueBackendReadResult Read(HiiNameValueTarget target)
	{
		if (!TryResolve(target, out var mapping, out var detail))
		{
			return new HiiNameValueBackendReadResult(
				false,
				null,
				detail);
		}

		if (!TryProviderTarget(target, mapping!, out var providerTarget, out detail))
		{
			return new HiiNameValueBackendReadResult(
				false,
				null,
				detail);
		}

		// The provider is called only after both resolution steps succeed. Only Detail is
		// replaced, so the provider's success flag and value are kept as returned.
		var result = _provider.Read(providerTarget!);

		return result with
		{
			Detail =
				Describe(target) +
				" -> '" +
				mapping!.ProviderKey +
				"' via " +
				_provider.Name +
				": " +
				result.Detail
		};
	}

	/// <inheritdoc />
	public HiiNameValueBackendWriteResult Write(
		HiiNameValueTarget target,
		ulong expectedValue,
		ulong newValue)
	{
		if (!TryResolve(target, out var mapping, out var detail))
			return new HiiNameValueBackendWriteResult(false, detail);

		if (!TryProviderTarget(
				target,
				mapping!,
				out var providerTarget,
				out detail))
		{
			return new HiiNameValueBackendWriteResult(
				false,
				detail);
		}

		// expectedValue and newValue are passed through unchanged. Only the key and option list in
		// the provider target differ from the IFR target.
		var result = _provider.Write(
			providerTarget!,
			expectedValue,
			newValue);

		return new HiiNameValueBackendWriteResult(
			result.Success,
			Describe(target) + " -> '" + mapping!.ProviderKey + "' via " +
				_provider.Name + ": " + result.Detail);
	}

	/// <inheritdoc />
	public HiiNameValueBackendWriteResult WriteText(
		HiiNameValueTarget target,
		string expectedValue,
		string newValue)
	{
		// Capability is checked before any mapping lookup, so an unmapped target on a non-text
		// provider reports the missing String support rather than the missing mapping.
		if (_provider is not IHiiNameValueTextBackend textProvider)
			return new HiiNameValueBackendWriteResult(false, _provider.Name + ": provider does not support String writes.");

		if (!TryResolve(target, out var mapping, out var detail))
			return new HiiNameValueBackendWriteResult(false, detail);

		if (!TryProviderTarget(target, mapping!, out var providerTarget, out detail))
			return new HiiNameValueBackendWriteResult(false, detail);

		var result = textProvider.WriteText(providerTarget!, expectedValue, newValue);
		return new HiiNameValueBackendWriteResult(result.Success,
			Describe(target) + " -> '" + mapping!.ProviderKey + "' via " + _provider.Name + ": " + result.Detail);
	}

	/// <inheritdoc />
	public HiiNameValueBackendWriteResult WriteOrderedList(
		HiiNameValueTarget target,
		IReadOnlyList<byte> expectedValue,
		IReadOnlyList<byte> newValue)
	{
		// As in WriteText, the OrderedList capability check comes before mapping resolution.
		if (_provider is not IHiiNameValueOrderedListBackend orderedProvider)
			return new HiiNameValueBackendWriteResult(false,
				_provider.Name + ": provider does not support OrderedList writes.");

		if (!TryResolve(target, out var mapping, out var detail))
			return new HiiNameValueBackendWriteResult(false, detail);

		if (!TryProviderTarget(target, mapping!,
				out var providerTarget, out detail))
			return new HiiNameValueBackendWriteResult(false, detail);

		var result = orderedProvider.WriteOrderedList(
			providerTarget!, expectedValue, newValue);
		return new HiiNameValueBackendWriteResult(result.Success,
			Describe(target) + " -> '" + mapping!.ProviderKey + "' via " +
			_provider.Name + ": " + result.Detail);
	}

	private bool TryResolve(
		HiiNameValueTarget target,
		out HiiNameValueProviderMapping? mapping,
		out string detail)
	{
		// Key is not part of the match. A target matches on the five identity fields alone,
		// whatever its IFR key text.
		var matches = _mappings
			.Where(x =>
				x.FormSetGuid == target.FormSetGuid &&
				x.StoreGuid == target.StoreGuid &&
				x.VarStoreId == target.VarStoreId &&
				x.NameStringId == target.NameStringId &&
				x.QuestionId == target.QuestionId)
			.ToArray();

		if (matches.Length == 1)
		{
			mapping = matches[0];
			detail = string.Empty;
			return true;
		}

		mapping = null;
		// Zero matches and several matches produce different messages; both return no mapping.
		detail = matches.Length == 0
			? Describe(target) + ": no explicit OS-provider mapping exists."
			: $"{Describe(target)}: explicit OS-provider mapping is ambiguous ({matches.Length} entries).";
		return false;
	}

	private static bool TryProviderTarget(
		HiiNameValueTarget target,
		HiiNameValueProviderMapping mapping,
		out HiiNameValueTarget? providerTarget,
		out string detail)
	{
		var options = target.Options;

		// With no mapped options, the IFR options are forwarded untouched.
		if (mapping.Options.Count != 0)
		{
			// Only raw HII -> raw OEM -> raw HII mappings are allowed. No semantic inference.
			var ifrValues = target.Options.Select(x => x.Value).Order().ToArray();
			var providerValues = mapping.Options.Select(x => x.Value).Order().ToArray();
			// Sorting makes order irrelevant. For example, IFR values {0,1} match mapped values
			// {1,0}, while {0,1,2} against {0,1} fails and the provider is not called.
			if (!ifrValues.SequenceEqual(providerValues))
			{
				providerTarget = null;
				detail = Describe(target) + " -> '" + mapping.ProviderKey +
					"': mapped option values must exactly match the IFR option value set.";
				return false;
			}

			// Each raw value is paired with its provider value, so the provider sees the same raw
			// values labelled in its own vocabulary.
			options = mapping.Options
				.Select(x => new HiiNameValueOption(x.Value, x.ProviderValue))
				.ToArray();
		}

		// The copy keeps every identity field of the original target.
		providerTarget = target with
		{
			Key = mapping.ProviderKey,
			Options = options,
		};

		detail = string.Empty;
		return true;
	}

	private static HiiNameValueProviderMapping Normalize(HiiNameValueProviderMapping mapping)
	{
		// A null ProviderKey, null Options or null ProviderValue becomes empty, and the remaining
		// text is trimmed, so later checks never see null.
		var normalized = mapping with
		{
			ProviderKey = mapping.ProviderKey?.Trim() ?? string.Empty,
			Options = mapping.Options?.Select(x => x with { ProviderValue = x.ProviderValue?.Trim() ?? string.Empty })
				.ToArray() ?? Array.Empty<HiiNameValueProviderOption>()
		};

		return normalized;
	}

	private static void ValidateMappings(
		IReadOnlyList<HiiNameValueProviderMapping> mappings)
	{
		foreach (var mapping in mappings)
		{
			// ProviderKey is already trimmed here, so this also rejects keys that were only
			// whitespace.
			if (mapping.ProviderKey.Length == 0)
			{
				throw new InvalidDataException(
					"Every HII name/value mapping requires a non-empty ProviderKey.");
			}

			if (mapping.NameStringId == 0)
			{
				throw new InvalidDataException(
					"Name/value mapping '" + mapping.ProviderKey +
					"' requires a non-zero NameStringId.");
			}

			if (mapping.QuestionId == 0)
			{
				throw new InvalidDataException(
					"Name/value mapping '" + mapping.ProviderKey +
					"' requires a non-zero QuestionId.");
			}

			if (mapping.Options.Any(x => string.IsNullOrWhiteSpace(x.ProviderValue)))
			{
				throw new InvalidDataException(
					"Name/value mapping '" + mapping.ProviderKey +
					"' contains an empty provider option.");
			}

			// Raw values must be unique within a mapping. For example, two options both with value
			// 1 give a distinct count of 1 against 2 options, which throws.
			if (mapping.Options
				.Select(x => x.Value)
				.Distinct()
				.Count() != mapping.Options.Count)
			{
				throw new InvalidDataException(
					"Name/value mapping '" + mapping.ProviderKey +
					"' contains duplicate raw option values.");
			}

			// Ordinal comparison keeps provider values that differ only in case, such as "On" and
			// "on", distinct.
			if (mapping.Options
				.Select(x => x.ProviderValue)
				.Distinct(StringComparer.Ordinal)
				.Count() != mapping.Options.Count)
			{
				throw new InvalidDataException(
					"Name/value mapping '" + mapping.ProviderKey +
					"' contains duplicate provider option values.");
			}
		}

		// Runs after every per-mapping check and rejects two mappings with the same five-field
		// identity, the same tuple TryResolve matches on.
		if (mappings.GroupBy(x => (
				x.FormSetGuid,
				x.StoreGuid,
				x.VarStoreId,
				x.NameStringId,
				x.QuestionId)).Any(x => x.Count() > 1))
		{
			throw new InvalidDataException(
				"HII name/value mapping contains duplicate exact target identities.");
		}
	}

	/// <summary>
	/// Ids are printed as four-digit uppercase hex, so VarStoreId 1 appears as 0x0001. The doubled
	/// braces put literal braces around the Store GUID.
	/// </summary>
	private static string Describe(HiiNameValueTarget target)
		=> $"store {{{target.StoreGuid}}} 0x{target.VarStoreId:X4} " +
			$"name 0x{target.NameStringId:X4} question 0x{target.QuestionId:X4} '{target.Key}'";
}
