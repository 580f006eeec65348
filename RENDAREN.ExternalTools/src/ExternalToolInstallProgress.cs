/*
 * Install progress: stage name, completed amount, optional known total.
 */
namespace RENDAREN.ExternalTools;

public sealed record ExternalToolInstallProgress(string Stage, long Completed, long? Total);
