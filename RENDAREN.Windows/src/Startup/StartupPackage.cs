/*
 * Holds identity, display and path strings describing one package.
 */
namespace RENDAREN.Windows.Startup;

public sealed record StartupPackage(
 string FamilyName,
 string DisplayName,
 string Publisher,
 string ManifestPath,
 string InstallPath);
