namespace RENDAREN.Crash;

/// <summary>A module whose image and PDB are looked up in the symbol store.</summary>
/// <remarks>
/// The image is keyed by its timestamp and size, the PDB by its GUID and age. When no PDB is named, the PDB the
/// downloaded image names is looked up instead.
/// </remarks>
public sealed record SymbolRequest(
	string Module,
	string Image,
	uint Timestamp,
	uint Size,
	bool HasImage,
	string Pdb,
	Guid PdbId,
	uint PdbAge);
