using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Windows;

/// <summary>One inventory entry paired with the backend which currently resolves it.</summary>
public sealed record MappingAuditEntry(
	string Id,
	string Prompt,
	SettingStorageKind StorageKind,
	Guid? FormSetGuid,
	ushort? QuestionId,
	string StorageIdentity,
	SettingBackendRoute? Route,
	string Provider,
	string Target,
	bool Resolved,
	string Detail);

/// <summary>A mapping entry which was analyzed but not used.</summary>
public sealed record UnusedMappingEntry(
	string Kind,
	string ProviderKey,
	string Identity);
